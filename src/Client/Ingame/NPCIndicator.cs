using System.Collections.Generic;
using NPC;
using Shared;
using UnityEngine;
using UnityEngine.UI;
using Welremex;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The indicators over npcs (or at a place) that the server sends (ClientMessageType.Indicator, Server.Indicator):
	/// an item icon, struck through or not, green or red, or the npc's health; each for the time the server gives.
	/// The message: its kind (byte: an NPCIndicatorType, or EffectType HealthChange or Remove), what it is linked to
	/// (byte: IndicatorState.PacketUseNPCID with the npc id as a variable int, or PacketUseLocation with a Vector3),
	/// then for an icon the IndicatorState, for a health change the time to show and the health left (0 to 1).
	/// An npc whose health drops to 0 falls as a ragdoll.
	/// </summary>
	public class NPCIndicator : MonoBehaviour
	{
		const float HeightAboveNPC = 1.6f;

		static readonly List<NPCIndicator> instances = new List<NPCIndicator>();
		static GameObject prefab;
		static Transform parent;

		[SerializeField]
		Image background;
		[SerializeField]
		RawImage icon;
		[SerializeField]
		GameObject strikeThrough;
		[SerializeField]
		Slider health;

		bool isLinkedToNPC;
		NPCIdentifier npc;
		Vector3 position;
		double hideTime;

		public IndicatorState State { get; private set; }

		public float Health { get; private set; }

		public static void Receive(ByteReader data)
		{
			byte kind = data.ReadU8();
			bool linkedToNPC = data.ReadU8() == IndicatorState.PacketUseNPCID;
			NPCIdentifier id = default(NPCIdentifier);
			Vector3 location = default(Vector3);
			if (linkedToNPC)
			{
				id = (NPCIdentifier)data.ReadVariableInt();
			}
			else
			{
				location = data.ReadVector3Single();
			}

			switch (kind)
			{
				case (byte)EffectType.Remove:
					if (linkedToNPC)
					{
						Remove(id);
					}
					break;
				case (byte)EffectType.HealthChange:
					float timeToShow = data.ReadF32();
					float healthLeft = data.ReadF32();
					if (linkedToNPC && healthLeft <= 0f)
					{
						Remove(id);
						NPCManager.Ragdoll(id);
						break;
					}
					Get(linkedToNPC, id, location).ShowHealth(timeToShow, healthLeft);
					break;
				default:
					IndicatorState state = new IndicatorState((NPCIndicatorType)kind, data);
					Get(linkedToNPC, id, location).ShowIcon(state);
					break;
			}
		}

		/// <summary>
		/// Each frame: the indicators follow their npcs and face the camera; those whose time is up, or whose npc is gone, go.
		/// </summary>
		public static void UpdateInstances()
		{
			double now = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			Vector3 camera = PlayerBody.PositionFakeCamera;
			for (int i = instances.Count - 1; i >= 0; i--)
			{
				NPCIndicator indicator = instances[i];
				if (indicator == null)
				{
					instances.RemoveAt(i);
					continue;
				}
				Vector3 fakePosition;
				if (now >= indicator.hideTime || !indicator.TryGetPosition(out fakePosition))
				{
					instances.RemoveAt(i);
					Object.Destroy(indicator.gameObject);
					continue;
				}
				Transform shown = indicator.transform;
				shown.position = fakePosition;
				shown.LookAt(fakePosition - (camera - fakePosition), Vector3.up);
			}
		}

		static void Remove(NPCIdentifier id)
		{
			for (int i = instances.Count - 1; i >= 0; i--)
			{
				NPCIndicator indicator = instances[i];
				if (indicator == null || (indicator.isLinkedToNPC && indicator.npc.Equals(id)))
				{
					instances.RemoveAt(i);
					if (indicator != null)
					{
						Object.Destroy(indicator.gameObject);
					}
				}
			}
		}

		/// <summary>
		/// The indicator of the npc (or at the place), made if there is none.
		/// </summary>
		static NPCIndicator Get(bool linkedToNPC, NPCIdentifier id, Vector3 location)
		{
			for (int i = 0; i < instances.Count; i++)
			{
				NPCIndicator indicator = instances[i];
				if (indicator != null && indicator.isLinkedToNPC == linkedToNPC && (linkedToNPC ? indicator.npc.Equals(id) : indicator.position == location))
				{
					return indicator;
				}
			}
			if (prefab == null)
			{
				prefab = Resources.Load<GameObject>("NPCIndicator");
			}
			if (parent == null)
			{
				parent = new GameObject("NPCIndicator Parent").transform;
			}
			GameObject obj = Object.Instantiate(prefab, parent);
			NPCIndicator made = obj.GetComponent<NPCIndicator>();
			if (made == null)
			{
				made = obj.AddComponent<NPCIndicator>();
			}
			made.isLinkedToNPC = linkedToNPC;
			made.npc = id;
			made.position = location;
			instances.Add(made);
			return made;
		}

		bool TryGetPosition(out Vector3 fakePosition)
		{
			if (isLinkedToNPC)
			{
				NPCBase npcBase = npc.GetNPC();
				if (npcBase == null)
				{
					fakePosition = default(Vector3);
					return false;
				}
				fakePosition = npcBase.body.GetTransform().position + new Vector3(0f, HeightAboveNPC, 0f);
				return true;
			}
			fakePosition = FloatingOrigin.RealToFake(position);
			return true;
		}

		void ShowIcon(IndicatorState state)
		{
			State = state;
			hideTime = Welremex.Time.SecondsSinceStartDoubleThisFrame + state.TimeToShowIndicator;
			health.gameObject.SetActive(false);
			icon.gameObject.SetActive(true);
			icon.texture = ItemTypesClient.GetIconByType(state.Data);
			background.color = state.GreenColor ? Color.green : Color.red;
			strikeThrough.SetActive(state.StrikeThrough);
		}

		void ShowHealth(float timeToShow, float healthLeft)
		{
			Health = healthLeft;
			hideTime = Welremex.Time.SecondsSinceStartDoubleThisFrame + timeToShow;
			icon.gameObject.SetActive(false);
			strikeThrough.SetActive(false);
			background.color = Color.green;
			health.gameObject.SetActive(true);
			health.value = healthLeft;
		}
	}
}
