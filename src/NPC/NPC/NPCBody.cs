/*
 * Drives one NPC's client-side body. It spawns a GameObject from a shared prefab under a shared
 * parent, takes a movement speed from the NPC type's settings, and eases the visible position and
 * rotation toward goals set by network updates. SetNetworkUpdate records a goal and per-axis
 * speeds, or snaps through SetPosition on a large jump. UpdateVisualPosition then walks
 * selfPosition toward that goal each frame, picks the walk or idle animation and swaps the mesh by
 * distance. Positions are held in real coordinates and converted to floating-origin space only
 * when written to the transform.
 */
using static AnimationManager;
using System;
using System.Collections.Generic;
using Client;
using static ModLoader;
using Welremex;
using UnityEngine;
using ColonySurvival.Client;

namespace NPC
{
	public class NPCBody
	{
		/// <summary>
		/// Statics.Check must run before GetNewBody so the prefab and parent exist. Normal settings
		/// give the normal movement speed and monster settings the monster speed; any other
		/// settings type, or no settings at all, leaves speed at zero.
		/// </summary>
		public NPCBody (Client.NPCs.NPCType type, NPCIdentifier npcID)
		{
			Statics.Check();
			this.type = type;
			body = Statics.GetNewBody();
			bodyTransform = body.transform;
			bodyFilter = body.GetComponent<MeshFilter>();

			body.name = string.Format("NPCID:{0}", npcID.ID);

			Client.NPCs.INPCTypeSettings settings;
			if (type.TryGetRawSettings(out settings))
			{
				// Any settings type other than normal settings marks the animator as a zombie.
				animator.IsZombie = !(settings is Client.NPCs.NPCTypeNormalSettings);
				if (!animator.IsZombie)
				{
					Client.NPCs.NPCTypeNormalSettings normal = (Client.NPCs.NPCTypeNormalSettings)settings;
					speed = normal.movementSpeed;
				}
				else if(settings is Client.NPCs.NPCTypeMonsterSettings)
				{
					Client.NPCs.NPCTypeMonsterSettings monster = (Client.NPCs.NPCTypeMonsterSettings)settings;
					speed = monster.movementSpeed;
				}
			}

			RefreshMaterial();
		}

		/// <summary>
		/// Places the body at once with no easing. Goal and current values are set equal, so
		/// UpdateVisualPosition sees no gap and chooses Idle. The 0.4 lift is added here, so
		/// callers pass the unlifted position.
		/// </summary>
		public void SetPosition(Vector3 pos, Quaternion rot)
		{
			this.lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			this.networkGoalPosition = pos;
			this.networkGoalPosition.y = this.networkGoalPosition.y + 0.4f;
			this.networkGoalRotation = rot;
			this.selfPosition = this.networkGoalPosition;
			this.selfRotation = this.networkGoalRotation;
			// The stored positions stay in real coordinates; only the transform receives the
			// origin-shifted value.
			pos = FloatingOrigin.RealToFake(networkGoalPosition);
			bodyTransform.SetPositionAndRotation(pos, rot);
		}

		public void SetNetworkUpdate(Vector3 pos, Quaternion rot, bool isFullyServerControlled)
		{
			// Unless the server fully controls the NPC, the block type at pos adds its NPC height
			// offset.
			float offsetY = 0f;
			ushort type;
			if (!isFullyServerControlled && Data.World.TryGetTypeAt(new Welremex.Vector3Int(pos), out type))
			{
				offsetY = ItemTypesClient.GetNPCHeightOffset(type);
			}

			networkGoalPosition = pos;
			networkGoalPosition.y += 0.4f + offsetY;
			// Each axis gets its own catch-up speed of 0.95 × max(speed/2, speed × gap). With
			// speed 2 and a 3-unit x gap this gives 0.95 × max(1, 6) = 5.7 units per second, so
			// the gap closes in about 0.53 s; small gaps still close at 0.95 units per second or
			// more.
			networkSpeed.x = 0.95f * Welremex.Math.Max(speed * 0.5f, Welremex.Math.Abs(speed * (networkGoalPosition.x - selfPosition.x)));
			networkSpeed.y = 0.95f * Welremex.Math.Max(speed * 0.5f, Welremex.Math.Abs(speed * (networkGoalPosition.y - selfPosition.y)));
			networkSpeed.z = 0.95f * Welremex.Math.Max(speed * 0.5f, Welremex.Math.Abs(speed * (networkGoalPosition.z - selfPosition.z)));

			// A gap of 4 or more snaps instead of easing. offsetY is added to pos first because
			// SetPosition adds only the 0.4, so both paths reach the same goal height.
			if (Welremex.Helpers.MathHelper.MaxMagnitudeAbs(networkGoalPosition - selfPosition) >= 4f)
			{
				pos.y += offsetY;
				this.SetPosition(pos, rot);
				return;
			}
			// The eased path leaves selfPosition alone; UpdateVisualPosition closes the gap over
			// the following frames.
			this.lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			this.networkGoalRotation = rot;
		}

		public void OnDiscard()
		{
			UnityEngine.Object.Destroy(this.body);
		}

		/// <summary>
		/// A ragdoll is spawned, with the type's material, only where RagdollTracker allows it; the
		/// body is destroyed in both cases.
		/// </summary>
		public void OnRagdoll()
		{
			Vector3 pos = this.body.transform.position;
			if (RagdollTracker.ShouldRagdoll(pos))
			{
				Material material;
				MaterialPropertyBlock prop;
				NPCMaterial.Get(this.type, out material, out prop);
				this.animator.SpawnRagdoll(pos, this.body.transform.rotation, material, prop, ChildsToMoveOnRagdoll);
			}
			this.OnDiscard();
		}

		public void SetType(Client.NPCs.NPCType type)
		{
			// The material is refreshed only when the type number actually changes.
			if (type.Type != this.type.Type)
			{
				this.type = type;
				RefreshMaterial();
			}
		}

		/// <summary>
		/// Called every frame by the manager. It returns the seconds since the last network update
		/// or SetPosition, which the caller compares against a timeout.
		/// </summary>
		public float UpdateVisualPosition(ref VisualUpdateData data)
		{
			// While the body is culled its rotation is left as it is; otherwise it turns toward
			// the goal at up to 360 degrees per second. Position keeps advancing either way,
			// because the manager tracks chunks by selfPosition.
			if (!data.isCulled)
			{
				if (selfRotation.x != networkGoalRotation.x || selfRotation.y != networkGoalRotation.y || selfRotation.z != networkGoalRotation.z || selfRotation.w != networkGoalRotation.w)
				{
					this.selfRotation = Quaternion.RotateTowards(this.selfRotation, this.networkGoalRotation, 360f * data.timeDelta);
					bodyTransform.localRotation = selfRotation;
				}
			}
			if (selfPosition.x != networkGoalPosition.x || selfPosition.y != networkGoalPosition.y || selfPosition.z != networkGoalPosition.z)
			{
				Vector3 position;
				position.x = networkGoalPosition.x - selfPosition.x;
				position.y = networkGoalPosition.y - selfPosition.y;
				position.z = networkGoalPosition.z - selfPosition.z;
				// Each axis moves by the smaller of its remaining gap and speed × timeDelta. It
				// never overshoots and lands exactly on the goal, which switches the animation to
				// Idle on the next call.
				selfPosition.x = selfPosition.x + (position.x >= 0f ? 1 : -1) * Welremex.Math.Min(position.x >= 0f ? position.x : -position.x, networkSpeed.x * data.timeDelta);
				selfPosition.y = selfPosition.y + (position.y >= 0f ? 1 : -1) * Welremex.Math.Min(position.y >= 0f ? position.y : -position.y, networkSpeed.y * data.timeDelta);
				selfPosition.z = selfPosition.z + (position.z >= 0f ? 1 : -1) * Welremex.Math.Min(position.z >= 0f ? position.z : -position.z, networkSpeed.z * data.timeDelta);
				// Subtracting data.origin turns the real position into the origin-shifted position
				// written to the transform.
				position = selfPosition;
				position.x -= data.origin.x;
				position.y -= data.origin.y;
				position.z -= data.origin.z;
				bodyTransform.localPosition = position;
				this.animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
			}
			else
			{
				this.animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
			}
			this.animator.Update(data.timeDelta);
			if (!data.isCulled)
			{
				// The mesh is chosen by the squared distance to the chunk centre, and sharedMesh
				// is assigned only when that mesh changes.
				Mesh mesh = this.animator.GetMesh(data.chunkCenterDistance);
				if (mesh != this.bodyMesh)
				{
					this.bodyMesh = mesh;
					this.bodyFilter.sharedMesh = this.bodyMesh;
				}
			}
			return (float)(data.timeNow - this.lastUpdate);
		}

		public Transform GetTransform()
		{
			return this.body.transform;
		}

		private void RefreshMaterial()
		{
			NPCMaterial.Get(this.type, body.GetComponent<MeshRenderer>());
		}

		private Client.NPCs.NPCType type = new Client.NPCs.NPCType();
		private const float BodyHeightOffset = -0.25f;
		private readonly GameObject body;
		private MeshFilter bodyFilter;
		private Mesh bodyMesh;
		private Transform bodyTransform;
		private float speed;
		private double lastUpdate;
		/// <summary>
		/// Current eased position in real coordinates; the manager reads it to decide which chunk
		/// list holds the NPC.
		/// </summary>
		public Vector3 selfPosition;
		private Quaternion selfRotation;
		/// <summary>
		/// Per-axis speed in units per second, recomputed on every network update.
		/// </summary>
		private Vector3 networkSpeed;
		private Vector3 networkGoalPosition;
		private Quaternion networkGoalRotation;
		private AnimationManager.Animator animator;
		public List<Transform> ChildsToMoveOnRagdoll;

		/// <summary>
		/// Holds the prefab and parent shared by all NPC and network bodies, both created lazily by
		/// Check.
		/// </summary>
		[ModManager]
		public static class Statics
		{
			public static void Check()
			{
				if (BodyPrefab == null)
				{
					BodyPrefab = Resources.Load<GameObject>("GenericBodyCollider");
				}
				if (BodyParent == null)
				{
					BodyParent = new GameObject("NPCBody Parent").transform;
				}
			}

			public static GameObject GetNewBody()
			{
				return UnityEngine.Object.Instantiate(BodyPrefab, BodyParent);
			}

			/// <summary>
			/// On an origin shift, every body under BodyParent moves by the negative shift, so it
			/// stays in place in real space until its next position write.
			/// </summary>
			[ModCallback(EModCallbackType.OnOriginShift, "welremex.client.npcbodyshift")]
			private static void Shift(Welremex.Vector3Int shift)
			{
				if (BodyParent == null)
				{
					return;
				}
				int count = BodyParent.childCount;
				Vector3 change = -shift.Vector;
				for (int i = 0; i < count; i++)
				{
					Transform child = BodyParent.GetChild(i);
					child.localPosition += change;
				}
			}

			private static Transform BodyParent;
			private static GameObject BodyPrefab;
		}

		/// <summary>
		/// Per-frame inputs shared by every NPC in one chunk; the manager fills the culling flag
		/// and the camera distance once per chunk.
		/// </summary>
		public struct VisualUpdateData
		{
			public double timeNow;

			public float timeDelta;

			public Vector3 origin;

			public bool isCulled;

			public float chunkCenterDistance;
		}
	}
}
