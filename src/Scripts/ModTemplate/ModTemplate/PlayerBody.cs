/*
 * Simulates the local first-person player body in a voxel world. Each call to UpdateStatic runs
 * UpdateInstance, which applies gravity and drag to a private velocity, sweeps the body's bounds
 * through voxels with CheckCollisions (and StepCheck for climbing steps), then writes the result
 * back to the transform. Move takes a BodyInputs snapshot each frame and either moves the
 * transform directly when flying, or turns the inputs into accelerations for the physics step. The
 * transform holds floating-origin "fake" coordinates, which are converted to "real" block
 * coordinates for world queries, audio and network messages. Static members read through one
 * instance set in Start, and damage, respawn and position updates go to the server as byte
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;
using Welremex.JSON;
using Welremex.Networking;
using ColonySurvival.Client.IO;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.UI.Ingame;

[ModLoader.ModManager]
public class PlayerBody : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// A snapshot of movement intent that Move copies into lastInputs. Forward and Right are look
	/// vectors, and Move flattens them to the horizontal plane unless the body is flying or inside
	/// a solid block.
	/// </summary>
	public struct BodyInputs
	{
		public bool IsFlying;
		public bool HasTorchLit;
		public bool ToJump;
		public bool ToMoveLeft;
		public bool ToMoveRight;
		public bool ToMoveForward;
		public bool ToMoveBack;
		public bool ToMoveUp;
		public bool ToMoveDown;
		public UnityEngine.Vector3 Forward;
		public UnityEngine.Vector3 Right;

		/// <summary>
		/// True only when walking rather than flying with a horizontal key held; AddDrag uses it to
		/// choose between the two grounded drag values. The up and down keys don't count.
		/// </summary>
		public bool ToMoveAny { get { return !IsFlying && (ToMoveLeft || ToMoveRight || ToMoveForward || ToMoveBack); } }
		/// <summary>
		/// Resets the intent flags and both vectors but leaves IsFlying and HasTorchLit, so the
		/// flying and torch state survive a clear.
		/// </summary>
		public void Clear()
		{
			ToJump = false;
			ToMoveLeft = false;
			ToMoveRight = false;
			ToMoveForward = false;
			ToMoveBack = false;
			ToMoveUp = false;
			ToMoveDown = false;

			Forward = UnityEngine.Vector3.zero;
			Right = UnityEngine.Vector3.zero;
		}
	}
	/// <summary>
	/// Set in Start. The static accessors below read through it, and most of them return a neutral
	/// value while it is null.
	/// </summary>
	private static PlayerBody instance = null;

	public static PlayerBody Instance { get { return instance; } }

	/// <summary>
	/// Reports grounded when no body exists.
	/// </summary>
	public static bool IsGrounded { get { return instance == null ? true : instance.isGrounded; } }

	//These positions are in block - float. No real / fake
	public static UnityEngine.Vector3 PositionFakeCamera { get { return instance == null ? UnityEngine.Vector3.zero : instance.transform.position + PlayerController.CameraOffset; } }
	/// <summary>
	/// The camera position is the transform plus PlayerController.CameraOffset in fake space, then
	/// converted to real. With no instance this converts the zero fallback, so the result is not
	/// necessarily zero.
	/// </summary>
	public static UnityEngine.Vector3 PositionRealCamera { get { return FloatingOrigin.FakeToReal(PositionFakeCamera); } }

	public static UnityEngine.Vector3 PositionFake { get { return instance == null ? UnityEngine.Vector3.zero : instance.transform.position; } }
	public static UnityEngine.Vector3 PositionReal { get { return FloatingOrigin.FakeToReal(PositionFake); } }

	/// <summary>
	/// These are the raw look vectors from the last Move call, not flattened; TryRaycast uses
	/// Forward as its ray direction.
	/// </summary>
	public static UnityEngine.Vector3 Forward { get { return instance == null ? UnityEngine.Vector3.zero : instance.lastInputs.Forward; } }
	public static UnityEngine.Vector3 Right { get { return instance == null ? UnityEngine.Vector3.zero : instance.lastInputs.Right; } }

	public static bool Exists { get { return instance != null; } }
	/// <summary>
	/// True once a body and a world exist and the voxel at the real position answers TryIsSolid.
	/// Until then UpdateInstance holds the body still, so it can't fall through terrain that hasn't
	/// loaded yet.
	/// </summary>
	public static bool IsLoaded
	{
		get
		{
			bool solid;
			return Exists && Data.World != null && Data.World.TryIsSolid(new Welremex.Vector3Int(PositionReal), out solid);
		}
	}

	private WaterFog waterFog;

	private UnityEngine.Vector3 velocity;
	/// <summary>
	/// Time of the last SendPosition message; UpdateInstance sends again once more than 0.16
	/// seconds have passed.
	/// </summary>
	private double lastSendUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
	private BodyInputs lastInputs;
	/// <summary>
	/// Measured in UnityEngine.Time.time seconds and compared against JumpCooldown.
	/// </summary>
	private float lastJump;
	/// <summary>
	/// The rendered frame of the last jump, which AddGravity reads to cap gravity on that frame.
	/// </summary>
	private int lastJumpFrame = -1;
	/// <summary>
	/// Last time the head and feet were both out of water, and zero while the head is under. Jump
	/// compares against it to choose the partial swim push or the on-cooldown swim push.
	/// </summary>
	private double lastOutOfWater = 0;

	private bool isGrounded;
	/// <summary>
	/// Move clears this while flying or inside a block, and UpdateInstance then zeroes velocity and
	/// skips gravity and collisions.
	/// </summary>
	private bool physicsEnabled;
	private bool hasFeetUnderWater;
	private bool hasHeadUnderWater;

	private float health;
	private float healthMax;

	/// <summary>
	/// Real position of the last footstep sound. CheckFootStepWalking plays another step once the
	/// body is farther than FootStepCooldown from this point.
	/// </summary>
	private UnityEngine.Vector3 lastFootStepWalking;

	public static float Health { get { return instance == null ? 100 : instance.health; } }
	public static float HealthMax { get { return instance == null ? 100 : instance.healthMax; } }

	/// <summary>
	/// Forwards to the instance, so a body has to exist; the read accessors, by contrast, have null
	/// fallbacks.
	/// </summary>
	public static void SetHealth(float health, float healthMax)
	{
		instance.SetHealthInstance(health, healthMax);
	}

	/// <summary>
	/// The transform is in fake coordinates, so it is moved opposite to the origin shift to keep
	/// the body at the same real position.
	/// </summary>
	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.playeroriginshift")]
	private static void OnShift(Welremex.Vector3Int shift)
	{
		if (instance != null)
			instance.transform.position -= shift.Vector;
	}

	/// <summary>
	/// Adds v straight to velocity with no delta-time scaling; a body has to exist.
	/// </summary>
	public static void AddForce(UnityEngine.Vector3 v)
	{
		instance.velocity += v;
	}

	/// <summary>
	/// Lifts the server position by 1.3 blocks before converting it to fake space. It then echoes
	/// the position back at once through SendUpdate, which subtracts 1 from y, and passes the
	/// lifted position to the mod callbacks.
	/// </summary>
	public static void SetPosition(UnityEngine.Vector3 realPosition)
	{
		Log.Write("Received player position: {0}", realPosition);
		realPosition.y += 1.3f;
		instance.transform.position = FloatingOrigin.RealToFake(realPosition);
		instance.SendUpdate();
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerPositionReceived, realPosition);
	}

	/// <summary>
	/// Does nothing without a body. Otherwise the damage is only reported to the server; local
	/// health changes only through SetHealth.
	/// </summary>
	public static void TakeDamage(float dmg)
	{
		if (instance != null)
			instance.InstanceTakeDamage(dmg);

	}

	/// <summary>
	/// A reused scratch list of world-space boxes near the feet, filled by the crouch edge check in
	/// CheckCollisions.
	/// </summary>
	private List<UnityEngine.Bounds> crouchCollisionBounds = new List<UnityEngine.Bounds>();

	/// <summary>
	/// Converts each server-defined body point, offset from the real position, to a voxel
	/// coordinate and compares it with the given voxel. For example, position (3,10,4) with point
	/// (0,-1,0) matches voxel (3,9,4).
	/// </summary>
	public bool StandsInInstance(Welremex.Vector3Int voxel)
	{
		UnityEngine.Vector3 v = PositionReal;
		List<UnityEngine.Vector3> temp = ServerProvidedSettings.Instance.BodyPoints;
		for (int i = 0; i < temp.Count; i++)
			if (voxel == new Welremex.Vector3Int(v + temp[i]))
				return true;
		return false;
	}

	/// <summary>
	/// Returns false when no body exists.
	/// </summary>
	public static bool StandsIn(Welremex.Vector3Int voxel)
	{
		if (instance == null)
			return false;
		return instance.StandsInInstance(voxel);
	}

	/// <summary>
	/// Stores health and mirrors it into the HUD. At zero or below it sends a respawn request,
	/// closes the escape menu if it is open, and shows the death popup; each such call sends
	/// another request.
	/// </summary>
	public void SetHealthInstance(float health, float healthMax)
	{
		this.health = health;
		this.healthMax = healthMax;
		HealthBar.Health = health;
		HealthBar.HealthMax = healthMax;
		if (health <= 0)
		{
			// dead
			using (Welremex.ByteBuilder bb = Welremex.ByteBuilder.Get())
			{
				bb.Write(General.Networking.ServerMessageType.ClientRespawn);
				ClientWrapper.Send(bb.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
			// Tests the EscapeMenu bit of the first-person scene state, so the menu is unloaded
			// before the popup opens.
			if ((SceneManagerWrapper.GetStateFirstPerson() & SceneStateIngame.EscapeMenu) != 0)
			{
				SceneManagerWrapper.UnloadEscapeMenu();
			}
			ManagementObject.ActivatePopup("Death");
		}
	}

	/// <summary>
	/// Casts from the real camera position along the last input Forward. The overloads below supply
	/// an all-layers mask, or the build distance with a cached mask.
	/// </summary>
	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, float range, int layerMask, out Shared.VoxelRayCastHit hit)
	{
		return VoxelPhysics.RayCast(PositionRealCamera, Forward, range, rayType, layerMask, out hit);
	}

	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, float range, out Shared.VoxelRayCastHit hit)
	{
		// ~0 sets every bit, so no layer is filtered out.
		return TryRaycast(rayType, range, ~0, out hit);
	}

	/// <summary>
	/// The mask is built from layer names on first use and then reused.
	/// </summary>
	static int defaultLayerMask;
	static bool setDefaultLayerMask;
	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, out Shared.VoxelRayCastHit hit)
	{
		if (!PlayerBody.setDefaultLayerMask)
		{
			PlayerBody.defaultLayerMask = UnityEngine.LayerMask.GetMask(
			new string[] {
			"NPCRoughCollider"
			});
			PlayerBody.setDefaultLayerMask = true;
		}
		return TryRaycast(rayType, ServerProvidedSettings.Instance.BuildDistance, PlayerBody.defaultLayerMask, out hit);
	}

	/// <summary>
	/// Has two independent effects. A grounded jump is gated by JumpCooldown, and whenever the feet
	/// are in water an upward swim acceleration is added as well. The swim push is the Full value
	/// with the head under, the Partial value once more than SwimUpPowerCooldown seconds have
	/// passed since the body was last fully out of water, and the on-cooldown value otherwise.
	/// </summary>
	public void Jump()
	{
		if (isGrounded && UnityEngine.Time.time - lastJump > ServerProvidedSettings.Instance.JumpCooldown)
		{
			lastJump = UnityEngine.Time.time;
			// Recorded so that AddGravity caps the time step on the frame of the jump.
			lastJumpFrame = UnityEngine.Time.renderedFrameCount;
			PlayFootStep(PositionReal);
			// VelocityChange adds JumpPower to velocity with no delta-time scaling.
			AddForce(UnityEngine.Vector3.up * ServerProvidedSettings.Instance.JumpPower, UnityEngine.ForceMode.VelocityChange);
		}
		if (hasFeetUnderWater)
		{
			if (hasHeadUnderWater)
			{
				AddForce(UnityEngine.Vector3.up * ServerProvidedSettings.Instance.SwimUpPowerFull, UnityEngine.ForceMode.Acceleration);
			}
			else if (Welremex.Time.SecondsSinceStartDoubleThisFrame - lastOutOfWater > ServerProvidedSettings.Instance.SwimUpPowerCooldown)
			{
				AddForce(UnityEngine.Vector3.up * ServerProvidedSettings.Instance.SwimUpPowerPartial, UnityEngine.ForceMode.Acceleration);
			}
			else
			{
				AddForce(UnityEngine.Vector3.up * ServerProvidedSettings.Instance.SwimUpPowerOnCooldown, UnityEngine.ForceMode.Acceleration);
			}
		}
	}

	/// <summary>
	/// The flying branch moves the transform directly, while the walking branch only adds
	/// acceleration, which UpdateInstance later integrates and clips against voxels.
	/// </summary>
	public void Move(BodyInputs inputs)
	{
		// Being inside a solid block is handled like flying at 0.2 of the base fly speed, with no
		// collision checks.
		bool blockFly = this.IsInBlock;
		lastInputs = inputs;
		UnityEngine.Vector3 moveVec = new UnityEngine.Vector3();
		UnityEngine.Vector3 right = inputs.Right;
		UnityEngine.Vector3 forward = inputs.Forward;
		// Flattening before Normalize keeps walking speed the same whatever the camera pitch,
		// while a flying body moving forward climbs or dives with the view.
		if (!inputs.IsFlying && !blockFly)
		{
			forward.y = 0;
			right.y = 0;
		}

		// Expects a Light component on the same GameObject; the torch is this light, switched on
		// and off by input.
		UnityEngine.Light light = GetComponent<UnityEngine.Light>();
		light.enabled = inputs.HasTorchLit;

		forward.Normalize();
		right.Normalize();
		if (inputs.ToJump)
			Jump();
		if (inputs.ToMoveForward)
			moveVec += forward;
		if (inputs.ToMoveLeft)
			moveVec -= right;
		if (inputs.ToMoveBack)
			moveVec -= forward;
		if (inputs.ToMoveRight)
			moveVec += right;

		// Normalizing after summing keeps diagonal movement from being faster: forward plus right
		// has length 1 rather than about 1.41. Opposite keys cancel to zero, and Normalize leaves
		// zero unchanged.
		moveVec.Normalize();

		if (inputs.IsFlying || blockFly)
		{
			physicsEnabled = false;
			// Up and down are added after normalizing, so vertical flight speed stacks on top of
			// horizontal speed.
			if (inputs.ToMoveUp)
				moveVec += UnityEngine.Vector3.up;
			if (inputs.ToMoveDown)
				moveVec -= UnityEngine.Vector3.up;
			float speedModifier = 1;
			if (inputs.IsFlying)
			{
				// Boost and slow apply only if InputManager saw the key within the last 0.1
				// seconds of real time, and both can multiply together.
				if (UnityEngine.Time.realtimeSinceStartup - InputManager.FlyingSpeedQuickLast < 0.1f)
					speedModifier *= ServerProvidedSettings.Instance.FlySpeedBoost;
				if (UnityEngine.Time.realtimeSinceStartup - InputManager.FlyingSpeedSlowLast < 0.1f)
					speedModifier *= ServerProvidedSettings.Instance.FlySpeedSlower;
			}
			else
			{
				speedModifier = 0.2f;
			}

			// For example, FlySpeedBase 10, deltaTime 0.02 and modifier 0.2 move the body 0.04
			// blocks along moveVec.
			base.transform.position = base.transform.position + moveVec * ServerProvidedSettings.Instance.FlySpeedBase * UnityEngine.Time.deltaTime * speedModifier;
		}
		else
		{
			// Airborne steering is scaled by UngroundedControl before the move power is applied.
			if (!isGrounded)
				moveVec *= ServerProvidedSettings.Instance.UngroundedControl;
			physicsEnabled = true;
			float power;
			// Crouch wins over sprint when both keys are held.
			if (InputManager.GetKeyState(InputManager.KeyEntries.Crouch))
			{
				power = ServerProvidedSettings.Instance.MovePowerCrouch;
			}
			else if (InputManager.GetKeyState(InputManager.KeyEntries.Sprint))
			{
				power = ServerProvidedSettings.Instance.MovePowerSprint;
			}
			else
			{
				power = ServerProvidedSettings.Instance.MovePower;
			}
			// Acceleration mode multiplies by deltaTime inside AddForce, so power is a per-second
			// rate.
			AddForce(moveVec * power, UnityEngine.ForceMode.Acceleration);
		}
	}
	/// <summary>
	/// False when the voxel at the real position can't be queried, as well as when it is passable.
	/// </summary>
	private bool IsInBlock
	{
		get
		{
			bool solid;
			return Data.World.TryIsSolid(new Welremex.Vector3Int(PositionReal), out solid) && solid;
		}
	}

	// Start is called before the first frame update
	void Start()
	{
		waterFog = new WaterFog();
		// Assigning here replaces any earlier body as the one that every static member reads.
		instance = this;
		physicsEnabled = true;
	}

	void PlayFootStep(UnityEngine.Vector3 posReal)
	{
		// The sound plays half a block above the point, and recording the point restarts the
		// walking-distance count.
		AudioManager.Play(posReal + new UnityEngine.Vector3(0, 0.5f, 0), "footStep", 1);
		lastFootStepWalking = posReal;
	}

	void CheckFootStepWalking()
	{
		// Footsteps are spaced by distance travelled rather than by time; this method is only
		// called while grounded.
		if ((PositionReal - lastFootStepWalking).magnitude > ServerProvidedSettings.Instance.FootStepCooldown)
		{
			PlayFootStep(PositionReal);
		}
	}

	/// <summary>
	/// The per-frame simulation entry point, which does nothing until Start has set the instance.
	/// </summary>
	public static void UpdateStatic()
	{
		if (instance != null)
			instance.UpdateInstance();
	}

	private void UpdateInstance()
	{
		// Until the voxel under the body is loaded, velocity stays at zero and the body counts as
		// grounded, so it neither falls nor keeps old momentum.
		if (!IsLoaded)
		{
			velocity = UnityEngine.Vector3.zero;
			isGrounded = true;
			return;
		}
		// The working position in real coordinates. Collisions and world lookups use it, and the
		// transform is set back from it in fake space.
		UnityEngine.Vector3 position = FloatingOrigin.FakeToReal(transform.position);
		if (physicsEnabled)
		{
			Chunk currentChunk = Data.World.GetChunk(new Welremex.Vector3Int(position).ToChunk());
			// When the chunk check fails, velocity is left as it is and the transform stays put,
			// but the light, stats and network code below still run.
			if (currentChunk != null && currentChunk.chunkType >= ChunkType.Physics) //physics is attached to a chunk when there is a 3x3x3 area around said body. If there isn't, then don't update it.
			{
				// Gravity and drag change velocity first; only then is this frame's displacement
				// derived and clipped against voxels.
				AddGravity();
				AddDrag();
				UnityEngine.Vector3 deltaPos = velocity * UnityEngine.Time.deltaTime;
				// May shorten deltaPos and raise position for a step-up, and returns the faces
				// touched.
				VoxelSide voxelSides = CheckCollisions(ref position, ref deltaPos);

				// yMin marks ground contact. Landing after being airborne triggers the fall-damage
				// check and one footstep; velocity.y is zeroed only after this, so OnHittingGround
				// still reads the impact speed.
				if ((voxelSides & VoxelSide.yMin) != 0)
				{
					if (!isGrounded)
					{
						OnHittingGround();
						isGrounded = true;
						PlayFootStep(PositionReal);
					}
				}
				else
				{
					isGrounded = false;
				}

				// Velocity on a blocked axis is zeroed so it doesn't build up against a wall or
				// floor, while the other axes keep sliding.
				if ((voxelSides & (VoxelSide.xMax | VoxelSide.xMin)) != 0)
					velocity.x = 0;
				if ((voxelSides & (VoxelSide.yMax | VoxelSide.yMin)) != 0)
					velocity.y = 0;
				if ((voxelSides & (VoxelSide.zMax | VoxelSide.zMin)) != 0)
					velocity.z = 0;
				transform.position = FloatingOrigin.RealToFake(position + deltaPos);
				if (isGrounded)
				{
					CheckFootStepWalking();
				}
			}
		}
		else
		{
			isGrounded = true;
			velocity = UnityEngine.Vector3.zero;
		}

		// The torch light is re-read from server settings on every update.
		GetComponent<UnityEngine.Light>().range = ServerProvidedSettings.Instance.LightRange;
		GetComponent<UnityEngine.Light>().intensity = ServerProvidedSettings.Instance.LightIntensity;
		GetComponent<UnityEngine.Light>().color = ServerProvidedSettings.Instance.LightColor;

		DebugStats.SetStat(DebugStats.NumberType.PositionX, position.x);
		// Y is shown one block lower, the same offset SendUpdate applies.
		DebugStats.SetStat(DebugStats.NumberType.PositionY, position.y - 1d);
		DebugStats.SetStat(DebugStats.NumberType.PositionZ, position.z);

		// Sent at most about every 0.16 seconds, and only while ClientWrapper.IsAlive.
		if (ClientWrapper.IsAlive && Welremex.Time.SecondsSinceStartDoubleThisFrame - lastSendUpdate > 0.16)
			SendUpdate();

		if (Data.World == null)
			return;

		CheckWaterSplashing(position);

		// Zeroed while the head is under and refreshed every frame while fully dry, so with only
		// the feet in water it keeps the moment the body last entered.
		if (hasHeadUnderWater)
		{
			lastOutOfWater = 0;
		}
		if (!hasHeadUnderWater && !hasFeetUnderWater)
		{
			lastOutOfWater = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		}

		waterFog.Check();
	}

	/// <summary>
	/// Timestamp in milliseconds of the last fall damage, used to space out damage events.
	/// </summary>
	long lastFallDamage;
	/// <summary>
	/// Only sends a DamagePlayer message and leaves local health unchanged.
	/// </summary>
	private void InstanceTakeDamage(float dmg)
	{
		using (Welremex.ByteBuilder bb = Welremex.ByteBuilder.Get())
		{
			bb.Write(General.Networking.ServerMessageType.DamagePlayer);
			bb.Write(dmg);
			ClientWrapper.Send(bb.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	const int MILLISECOND_FALL_DAMAGE = 250;

	/// <summary>
	/// Damage grows linearly with landing speed above the safe speed. For example, safe speed 10,
	/// base 2, per-unit 0.5 and a landing at 16 give 2 + 6 × 0.5 = 5. Landings within 250 ms of the
	/// last damage are ignored.
	/// </summary>
	private void OnHittingGround()
	{
		float downVelocity = -velocity.y;
		if (downVelocity < ServerProvidedSettings.Instance.FallDamageSafeSpeed)
		{
			return;
		}

		if (Welremex.Time.MillisecondsSinceStartThisFrame - lastFallDamage < MILLISECOND_FALL_DAMAGE)
		{
			return;
		}

		lastFallDamage = Welremex.Time.MillisecondsSinceStartThisFrame;

		downVelocity -= ServerProvidedSettings.Instance.FallDamageSafeSpeed;
		float dmg = ServerProvidedSettings.Instance.FallDamageBaseDamage + downVelocity * ServerProvidedSettings.Instance.FallDamagePerUnit;
		InstanceTakeDamage(dmg);
		AudioManager.Play(PositionReal, "bodyFall", 1);
	}

	/// <summary>
	/// Sends, unreliably, the real position with y lowered by one, plus the main camera's yaw in
	/// degrees.
	/// </summary>
	private void SendUpdate()
	{
		lastSendUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;

		using (Welremex.ByteBuilder bb = Welremex.ByteBuilder.Get())
		{
			bb.Write(General.Networking.ServerMessageType.SendPosition);
			UnityEngine.Vector3 actualPosition = PositionReal;
			actualPosition.y--; // Subtract 1 so server doesn't see our head as our position.
			bb.Write(actualPosition);
			bb.Write(UnityEngine.Camera.main.transform.rotation.eulerAngles.y);
			ClientWrapper.Send(bb.ToArray(), NetworkMessageReliability.Unreliable);
		}
	}

	/// <summary>
	/// MARGIN is how far probes reach beyond a move, MARGIN_HOLD is the gap kept between the body
	/// and a hit face, and MARGIN_AVOID is the slack within which a hit still counts as on this
	/// move's path.
	/// </summary>
	const float MARGIN = 0.015f;
	const float MARGIN_HOLD = 0.009f;
	const float MARGIN_AVOID = 0.003f;

	/// <summary>
	/// Builds the body's axis-aligned box from the server's BodyPointsMin and BodyPointsMax around
	/// position and may step it up. It then sweeps the box along deltaPos, stopping each hit axis
	/// MARGIN_HOLD short of the face, and follows with short probes on the moving axes to catch
	/// faces already within MARGIN. While crouching on ground it also keeps the feet from sliding
	/// past an edge. Returns the union of the faces touched.
	/// </summary>
	private VoxelSide CheckCollisions(ref UnityEngine.Vector3 position, ref UnityEngine.Vector3 deltaPos)
	{
		UnityEngine.Bounds b = new UnityEngine.Bounds(position, UnityEngine.Vector3.zero);
		b.Encapsulate(ServerProvidedSettings.Instance.BodyPointsMin + position);
		b.Encapsulate(ServerProvidedSettings.Instance.BodyPointsMax + position);

		bool crouching = InputManager.GetKeyState(InputManager.KeyEntries.Crouch);

		VoxelSide sides = VoxelSide.None;
		// Step-up is skipped while crouching.
		if (!crouching)
			StepCheck(ref b, ref position, ref deltaPos);
		Shared.VoxelRayCastHit hit;
		int iterations = 0;
		// The counter is checked after the cast and allows at most 50 passes. Each pass recasts
		// with the clipped deltaPos, so sliding along one face can still run into another.
		while (VoxelPhysics.RayCastVoxel(b.center, b.size, deltaPos.normalized, deltaPos.magnitude + MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit) && iterations++ < 50)
		{
			// A hit beyond the whole move plus MARGIN_AVOID lies only in the probe margin, not on
			// this frame's path.
			if (hit.distanceToHit >= deltaPos.magnitude + MARGIN_AVOID)
				break;
			// This is the point along the original direction at the hit distance. Only the axes of
			// the hit face take its value, offset by MARGIN_HOLD back toward the body.
			UnityEngine.Vector3 newDeltaPos = hit.distanceToHit * deltaPos.normalized;
			if ((hit.voxelSideHit & VoxelSide.xMin) != 0)
				deltaPos.x = newDeltaPos.x - MARGIN_HOLD;
			if ((hit.voxelSideHit & VoxelSide.xMax) != 0)
				deltaPos.x = newDeltaPos.x + MARGIN_HOLD;
			if ((hit.voxelSideHit & VoxelSide.yMax) != 0)
				deltaPos.y = newDeltaPos.y - MARGIN_HOLD;
			if ((hit.voxelSideHit & VoxelSide.yMin) != 0)
				deltaPos.y = newDeltaPos.y + MARGIN_HOLD;
			if ((hit.voxelSideHit & VoxelSide.zMax) != 0)
				deltaPos.z = newDeltaPos.z - MARGIN_HOLD;
			if ((hit.voxelSideHit & VoxelSide.zMin) != 0)
				deltaPos.z = newDeltaPos.z + MARGIN_HOLD;
			sides |= hit.voxelSideHit;
		}
		//Check if still too close.
		if (((sides & VoxelSide.xMax) == 0) && (deltaPos.x < 0))
		{
			// If the sweep found no face on this side but the body moves toward it, a MARGIN-long
			// probe corrects the move to keep MARGIN_HOLD from a face that is already close. For
			// example, a face 0.004 away gives deltaPos.x = 0.009 - 0.004 = 0.005, moving away
			// from it.
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.left, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.x = MARGIN_HOLD - hit.distanceToHit;
			}
		}
		else if (((sides & VoxelSide.xMin) == 0) && (deltaPos.x > 0))
		{
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.right, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.x = hit.distanceToHit - MARGIN_HOLD;
			}
		}
		if (((sides & VoxelSide.yMin) == 0) && (deltaPos.y < 0))
		{
			// The same correction on the vertical axis; its side flags join the result just like
			// sweep hits.
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.down, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.y = MARGIN_HOLD - hit.distanceToHit;
			}
		}
		else if (((sides & VoxelSide.yMax) == 0) && (deltaPos.y > 0))
		{
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.up, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.y = hit.distanceToHit - MARGIN_HOLD;
			}
		}
		if (((sides & VoxelSide.zMin) == 0) && (deltaPos.z < 0))
		{
			// The same correction on the z axis.
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.back, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.z = MARGIN_HOLD - hit.distanceToHit;
			}
		}
		else if (((sides & VoxelSide.zMax) == 0) && (deltaPos.z > 0))
		{
			if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.forward, MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			{
				sides |= hit.voxelSideHit;
				deltaPos.z = hit.distanceToHit - MARGIN_HOLD;
			}
		}

		// The crouch edge guard, which applies only when the body touched ground this frame.
		if (crouching)
		{
			//we have to check once more, as crouch-force allows to go over the edge.
			if ((sides & VoxelSide.yMin) == 0)
				return sides;

			// Collects world boxes from a 3×3 area around headPoint over the layer it is in and
			// the layer below. Solid blocks add unit cubes, and blocks that collide with the
			// player add their box colliders.
			crouchCollisionBounds.Clear();

			// headPoint lies LengthFeetToEyes below the real position, the same offset that
			// CheckWaterSplashing uses for the feet.
			UnityEngine.Vector3 headPoint = position - (UnityEngine.Vector3.up * ServerProvidedSettings.Instance.LengthFeetToEyes);
			Welremex.Vector3Int roundedHeadPoint = new Welremex.Vector3Int(headPoint);
			for (int x = -1; x <= 1; x++)
			{
				for (int y = -1; y < 1; y++)
				{
					for (int z = -1; z <= 1; z++)
					{
						ushort type;
						Welremex.Vector3Int boundsCheck = roundedHeadPoint.Add(x, y, z);
						if (Data.World.TryGetTypeAt(boundsCheck, out type))
						{
							ItemTypes.ItemType blockType = ItemTypes.GetType(type);
							if (blockType.IsSolid)
							{
								crouchCollisionBounds.Add(new UnityEngine.Bounds(boundsCheck.Vector, UnityEngine.Vector3.one));
							}
							else if (blockType.CollidePlayer && blockType.BoxColliders != null)
							{
								for (int i = 0; i < blockType.BoxColliders.Count; i++)
								{
									Welremex.BoundsPip box = blockType.BoxColliders[i];
									box.Shift(boundsCheck.Vector);
									crouchCollisionBounds.Add(new UnityEngine.Bounds(box.Center, box.Size));
								}
							}
						}
						else
						{
							return sides; //Don't check with embedded chunks
						}
					}
				}
			}

			if (crouchCollisionBounds.Count == 0) //no chunks around us fully specced i.e. generated solid/passable/everything, or no bounding marked as solid.
			{
				return sides;
			}

			// Each box is widened so that each horizontal side grows by BodyWidth - MARGIN. A
			// downward ray from headPoint then hits any box under the body's footprint, and the
			// nearest hit sets the landing height.
			float closestRayHit = float.MaxValue;
			float expandWidth = 2f * (ServerProvidedSettings.Instance.BodyWidth - MARGIN);
			UnityEngine.Vector3 expandBy = new UnityEngine.Vector3(expandWidth, 0, expandWidth);
			UnityEngine.Ray headToGroundCheck = new UnityEngine.Ray(headPoint, UnityEngine.Vector3.down);

			for (int i = 0; i < crouchCollisionBounds.Count; i++)
			{
				float newClosest;
				UnityEngine.Bounds tempBounds = crouchCollisionBounds[i];
				tempBounds.Expand(expandBy);
				if (tempBounds.IntersectRay(headToGroundCheck, out newClosest))
				{
					closestRayHit = Welremex.Math.Min(newClosest, closestRayHit);
				}
			}

			if (closestRayHit == float.MaxValue) //no block in the way in the feet-eyes distance
			{
				return sides;
			}
			UnityEngine.Vector3 newFeetPositionOnCollision = headPoint + (UnityEngine.Vector3.down * closestRayHit);

			//with the new collision position, raycast against the colliders we already know for where they are going to be, to discard if needed
			UnityEngine.Vector3 plannedGlobalPosition = headPoint + deltaPos;
			UnityEngine.Vector3 planClosestPoint = UnityEngine.Vector3.zero;
			float closestDistance = float.MaxValue;
			// The allowed squared horizontal reach is 10% over this frame's planned horizontal
			// move. For example, deltaPos (0.3, y, 0.4) allows 0.25 × 1.1 = 0.275.
			float maxPlannedSquareMagFeetPos = ((deltaPos.x * deltaPos.x) + (deltaPos.z * deltaPos.z)) * 1.1f;
			expandBy.x -= 0.03f; //I have NO IDEA why we don't hit the wall if we don't have this little extra space.  we have 6 cubes over and under so we're not OUTSIDE, and -if- we get hit on an edge the collisions push us back, so what..
			expandBy.z -= 0.03f;

			for (int i = 0; i < crouchCollisionBounds.Count; i++)
			{
				UnityEngine.Bounds tempBounds = crouchCollisionBounds[i];
				tempBounds.Expand(expandBy);
				// A box's nearest point to the planned position counts only if it is level with
				// the landing height within MARGIN and within reach of the landing point. Of
				// those, the point nearest in xz wins.
				UnityEngine.Vector3 pointClosest = tempBounds.ClosestPoint(plannedGlobalPosition);
				if (Welremex.Math.Abs(pointClosest.y - newFeetPositionOnCollision.y) <= MARGIN) //dont move us to the closest not verticle enough to matter
				{
					//check if the point is too far away from where our feet are going to land
					UnityEngine.Vector3 closestToPlanPoint = pointClosest - newFeetPositionOnCollision;
					float closestToPlanPointSMag = (closestToPlanPoint.x * closestToPlanPoint.x) + (closestToPlanPoint.z * closestToPlanPoint.z);
					if (closestToPlanPointSMag <= maxPlannedSquareMagFeetPos)
					{
						//check who is the closest to our planned position
						UnityEngine.Vector3 ourPoint = pointClosest - plannedGlobalPosition;
						float ourPointSMag = (ourPoint.x * ourPoint.x) + (ourPoint.z * ourPoint.z);
						if (ourPointSMag <= closestDistance)
						{
							closestDistance = ourPointSMag;
							planClosestPoint = pointClosest;
						}
					}
				}
			}

			// The horizontal move becomes the offset from the landing point to that box point,
			// which holds a crouching body on its supporting boxes; y keeps its collision result.
			if (closestDistance != float.MaxValue)
			{
				deltaPos.x = planClosestPoint.x - newFeetPositionOnCollision.x;
				deltaPos.z = planClosestPoint.z - newFeetPositionOnCollision.z;
			}
		}
		return sides;
	}

	/// <summary>
	/// Climbs steps and runs only when grounded or with the feet in water. A horizontal sweep must
	/// hit a side face whose top is between MARGIN and the player's AutoClimbStepSize above the
	/// body's bottom. The path straight up must be clear, the move is then retried at the raised
	/// height, and a downward cast there must find ground before the bounds, position and deltaPos
	/// are replaced.
	/// </summary>
	private static void StepCheck(ref UnityEngine.Bounds b, ref UnityEngine.Vector3 position, ref UnityEngine.Vector3 deltaPos)
	{
		if (!IsGrounded && !instance.hasFeetUnderWater)
			return;
		UnityEngine.Vector3 deltaPosXZ = deltaPos;
		deltaPosXZ.y = 0;
		// Tiny moves are stretched to MARGIN so the probe has some length; a zero move stays zero
		// because its normalized vector is zero.
		if (deltaPosXZ.magnitude < MARGIN)
			deltaPosXZ = deltaPosXZ.normalized * MARGIN;
		Shared.VoxelRayCastHit hit;
		if (!VoxelPhysics.RayCastVoxel(b.center, b.size, deltaPosXZ.normalized, deltaPosXZ.magnitude + MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			return;
		if ((hit.voxelSideHit & (VoxelSide.xMax | VoxelSide.xMin | VoxelSide.zMax | VoxelSide.zMin)) == 0)
			return;
		// For example, a block top at 11.0 and a body bottom at 10.02 give a height of 0.98.
		// Adding MARGIN_HOLD then lifts the body just clear of the top.
		float height = hit.voxelBoundsHit.Max.y - b.min.y;
		if (height < MARGIN || height > SavedVariables.Get.AutoClimbStepSize)
			return;

		height += MARGIN_HOLD;

		UnityEngine.Vector3 raisedCenter = b.center + UnityEngine.Vector3.up * height;
		if (VoxelPhysics.RayCastVoxel(b.center, b.size, UnityEngine.Vector3.up, height, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			return;
		if (VoxelPhysics.RayCastVoxel(raisedCenter, b.size, deltaPosXZ.normalized, deltaPosXZ.magnitude + MARGIN, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
			deltaPosXZ = deltaPosXZ.normalized * (hit.distanceToHit - MARGIN_HOLD);
		else
			deltaPosXZ = deltaPosXZ.normalized * (deltaPosXZ.magnitude + MARGIN);
		if (VoxelPhysics.RayCastVoxel(raisedCenter + deltaPosXZ, b.size, UnityEngine.Vector3.down, height, VoxelPhysics.RayCastType.PlayerCollisions, out hit))
		{
			b.center = raisedCenter;
			// A successful step drops the vertical part of the move, and
			// PlayerController.StepOffset is lowered by the same height as the body.
			deltaPos = deltaPosXZ;
			position.y += height;
			PlayerController.StepOffset -= height;
		}
	}

	private void AddGravity()
	{
		// On the frame the jump happened, the time step for gravity is capped at 0.04 s, so a long
		// frame takes off at most that much of the jump impulse.
		if (UnityEngine.Time.renderedFrameCount - 1 < lastJumpFrame)
		{
			velocity += UnityEngine.Vector3.down * ServerProvidedSettings.Instance.Gravity * Welremex.Math.Min(0.04f, UnityEngine.Time.deltaTime);
		}
		else
		{
			velocity += UnityEngine.Vector3.down * ServerProvidedSettings.Instance.Gravity * UnityEngine.Time.deltaTime;
		}
	}

	/// <summary>
	/// Drag values are per-second multipliers turned into per-frame factors by raising them to
	/// deltaTime, which keeps damping independent of frame rate. For example, 0.01 over 0.5 s
	/// scales velocity by 0.1, the same as two 0.25 s frames (0.316 × 0.316).
	/// </summary>
	private void AddDrag()
	{
		float dragHorizontal;
		float dragVertical;
		if (hasHeadUnderWater)
		{
			dragHorizontal = ServerProvidedSettings.Instance.DragPowerHeadWater;
			dragVertical = ServerProvidedSettings.Instance.DragPowerWaterVertical;
		}
		else if (hasFeetUnderWater)
		{
			dragHorizontal = ServerProvidedSettings.Instance.DragPowerFeetWater;
			dragVertical = ServerProvidedSettings.Instance.DragPowerWaterVertical;
		}
		else
		{
			// Grounded drag applies only while the body isn't rising, so the first frames of a
			// jump use the airborne drag.
			if (isGrounded && velocity.y <= 0)
			{
				if (lastInputs.ToMoveAny)
					dragHorizontal = ServerProvidedSettings.Instance.DragPowerGrounded;
				else
					dragHorizontal = ServerProvidedSettings.Instance.DragPowerGroundedNotMoving;
			}
			else
			{
				dragHorizontal = ServerProvidedSettings.Instance.DragPowerUngrounded;
			}
			dragVertical = ServerProvidedSettings.Instance.DragPowerVertical;
		}
		dragHorizontal = UnityEngine.Mathf.Pow(dragHorizontal, UnityEngine.Time.deltaTime);
		dragVertical = UnityEngine.Mathf.Pow(dragVertical, UnityEngine.Time.deltaTime);
		velocity.x *= dragHorizontal;
		velocity.y *= dragVertical;
		velocity.z *= dragHorizontal;
	}

	void AddForce(UnityEngine.Vector3 v, UnityEngine.ForceMode mode)
	{
		// Acceleration is scaled by deltaTime, and any other mode adds v unscaled.
		if (mode == UnityEngine.ForceMode.Acceleration)
			v *= UnityEngine.Time.deltaTime;
		velocity += v;
	}

	/// <summary>
	/// Reads the voxel at the real eye position for the head and the voxel LengthFeetToEyes below
	/// it for the feet, playing a sound when either flag changes. If the head voxel can't be read,
	/// neither flag changes; if only the feet voxel can't be read, the head result still stands.
	/// </summary>
	private void CheckWaterSplashing(UnityEngine.Vector3 originalPos)
	{
		bool oldInWater = hasHeadUnderWater;
		ushort type;
		if (!Data.World.TryGetTypeAt(new Welremex.Vector3Int(originalPos), out type))
		{
			return;
		}
		hasHeadUnderWater = type == BlockTypes.Builtin.BuiltinBlocks.Water;

		if (oldInWater != hasHeadUnderWater)
		{
			if (hasHeadUnderWater)
			{
				// The underwater audio weight is set on going under and cleared on coming up.
				AudioManager.SetUnderWaterWeight(0.85f);
				AudioManager.Play(originalPos, "waterSubmergeHead", 1);
			}
			else
			{
				AudioManager.SetUnderWaterWeight(0f);
				AudioManager.Play(originalPos, "waterEmergeHead", 1);
			}
		}
		oldInWater = hasFeetUnderWater;
		if (!Data.World.TryGetTypeAt(new Welremex.Vector3Int(originalPos - new UnityEngine.Vector3(0, ServerProvidedSettings.Instance.LengthFeetToEyes, 0)), out type))
		{
			return;
		}
		hasFeetUnderWater = type == BlockTypes.Builtin.BuiltinBlocks.Water;
		if (oldInWater != hasFeetUnderWater)
		{
			// The feet splash plays both on entering and on leaving water.
			AudioManager.Play(originalPos, "waterSplashFeet", 1);
		}
	}
}
