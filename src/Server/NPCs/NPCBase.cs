using BlockTypes.Builtin;
using General.Networking;
using Server.AI;
using Server.NPCs;
using Shared;
using UnityEngine;
using Welremex;
using Welremex.JSON;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
	/// <summary>
	/// A colonist of a player's colony, on the server. It eats from the colony's stockpile, works its job (walking to the
	/// job and to the stockpile as the job asks), sleeps in a bed at night and idles at the banner while it has no job.
	/// NPCTracker updates it, saves it and removes it when it dies.
	/// </summary>
	public class NPCBase
	{
		[System.Flags]
		public enum UpdateResult
		{
			None = 0,
			Remove = 1
		}

		/// <summary>
		/// Where a job sends its npc next.
		/// </summary>
		public enum NPCGoal : byte
		{
			Job,
			Stockpile
		}

		/// <summary>
		/// What a job works with while its npc is at the job or the stockpile.
		/// </summary>
		public struct NPCState
		{
			/// <summary>
			/// The items the npc carries; they go into the stockpile when it gets there.
			/// </summary>
			public NPCInventory Inventory;

			/// <summary>
			/// Set by the job when the npc is done at the job's location: the job is asked for the next goal.
			/// </summary>
			public bool JobIsDone;

			/// <summary>
			/// Seconds the npc stays (working) before its next action.
			/// </summary>
			public float Cooldown;
		}

		private const float HealthMax = 100f;
		private const float IndicatorSeconds = 3f;
		private const double PathRetrySeconds = 5.0;
		private const double SearchSeconds = 10.0;
		private const double SendMovingSeconds = 0.4;
		private const double SendIdleSeconds = 2.0;

		private static int nextID = 1;

		private readonly int id;
		private readonly Colony colony;
		private NPCType npcType;
		private float movementSpeed;
		private IJob job;
		private NPCState state;
		private NPCGoal goal;
		private bool goalDirty = true;
		private float health = HealthMax;
		private float food;
		private bool isStarving;
		private bool isValid = true;
		private BedBlock bed;
		private bool isSleeping;

		private Vector3 position;
		private Quaternion rotation = new Quaternion(0f, 0f, 0f, 1f);
		private Vector3Int trackedChunk;
		private Vector3Int goalPosition = Vector3Int.invalidPos;
		private bool atGoal;
		private Path path;
		private float pathIndex;

		private double nextPathAttempt;
		private double nextSearch;
		private double nextFoodAttempt;
		private double lastSent = double.MinValue;
		private bool sendNow;
		private IndicatorState indicator;
		private double indicatorEnd;

		/// <summary>
		/// A new colonist of the colony at position.
		/// </summary>
		public NPCBase(NPCType type, Vector3 position, Colony colony)
		{
			this.id = nextID++;
			this.colony = colony;
			this.position = position;
			SetNPCType(type);
			state.Inventory = new NPCInventory(InventoryCapacity);
			Register();
		}

		/// <summary>
		/// A colonist of owner's colony as TryGetJSON saved it; it comes back without job (the job's tracker gives it back).
		/// </summary>
		public NPCBase(Players.Player owner, JSONNode node)
		{
			int savedID = node.GetAsOrDefault("id", 0);
			this.id = (savedID <= 0 || NPCTracker.Contains(savedID)) ? nextID : savedID;
			nextID = System.Math.Max(nextID, id + 1);
			this.colony = Colony.Get(owner);
			this.position = ((Vector3Int)node["position"]).Vector;
			health = node.GetAsOrDefault("health", HealthMax);
			food = node.GetAsOrDefault("food", 0f);
			SetNPCType(NPCType.GetByKeyNameOrDefault("welremex.laborer"));
			JSONNode inventoryNode;
			state.Inventory = node.TryGetChild("inventory", out inventoryNode) ? new NPCInventory(InventoryCapacity, inventoryNode) : new NPCInventory(InventoryCapacity);
			Register();
		}

		public int ID { get { return id; } }

		public bool IsValid { get { return isValid; } }

		public Colony Colony { get { return colony; } }

		public NPCType NPCType { get { return npcType; } }

		public IJob Job { get { return job; } }

		/// <summary>
		/// The voxel the npc stands in.
		/// </summary>
		public Vector3Int Position { get { return new Vector3Int(position); } }

		private float InventoryCapacity
		{
			get
			{
				NPCTypeStandardSettings settings;
				return npcType.TryGetSettings(out settings) && settings != null ? settings.inventoryCapacity : 0f;
			}
		}

		public UpdateResult Update()
		{
			if (!isValid)
			{
				return UpdateResult.Remove;
			}
			double now = Time.SecondsSinceStartDoubleThisFrame;
			float deltaSeconds = NPCTracker.UpdateTimeReal;
			Eat(now);
			if (job != null && (!job.IsValid || job.NPC != this))
			{
				LoseJob();
			}
			if (!TimeCycle.IsDay)
			{
				goalDirty = true;
				UpdateNight(now, deltaSeconds);
			}
			else
			{
				if (bed != null)
				{
					LeaveBed();
				}
				if (job == null)
				{
					UpdateLaborer(now, deltaSeconds);
				}
				else if (isStarving)
				{
					SetIndicatorState(new IndicatorState(IndicatorSeconds, BuiltinBlocks.Bread, true, false));
				}
				else
				{
					UpdateJob(now, deltaSeconds);
				}
			}
			UpdateTracking(now);
			return UpdateResult.None;
		}

		/// <summary>
		/// Gives the npc the job (its npc type becomes the job's); a job it had goes back to the open jobs.
		/// </summary>
		public void TakeJob(IJob newJob)
		{
			IJob oldJob = job;
			job = newJob;
			if (oldJob != null && oldJob.NPC == this)
			{
				oldJob.NPC = null;
				JobTracker.Add(oldJob);
			}
			newJob.NPC = this;
			SetNPCType(newJob.NPCType);
			ResetGoal();
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnNPCJobChanged, new TupleStruct<NPCBase, IJob, IJob>(this, oldJob, newJob));
		}

		/// <summary>
		/// Shows the indicator above the npc to the players nearby, unless it shows the same one already (or force).
		/// </summary>
		public void SetIndicatorState(IndicatorState newState, bool force = false)
		{
			double now = Time.SecondsSinceStartDoubleThisFrame;
			if (!force && now < indicatorEnd && newState.Equals(indicator))
			{
				return;
			}
			indicator = newState;
			indicatorEnd = now + newState.TimeToShowIndicator;
			Server.Indicator.SendIconIndicatorNear(Position, id, newState);
		}

		public void OnHit(float damage, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None)
		{
			if (!isValid)
			{
				return;
			}
			health -= damage;
			if (health <= 0f)
			{
				OnDeath();
				return;
			}
			Server.Indicator.SendHealthToAllNear(id, IndicatorSeconds, health / HealthMax, Position);
		}

		/// <summary>
		/// The npc dies: it leaves its colony, bed and job (which opens again), and falls for the players nearby (its
		/// health at 0). Its next Update asks NPCTracker to remove it.
		/// </summary>
		public void OnDeath()
		{
			if (!isValid)
			{
				return;
			}
			isValid = false;
			Server.Indicator.SendHealthToAllNear(id, IndicatorSeconds, 0f, Position);
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnNPCDied, this);
			if (bed != null)
			{
				LeaveBed();
			}
			if (job != null)
			{
				IJob oldJob = job;
				job = null;
				if (oldJob.NPC == this)
				{
					oldJob.NPC = null;
					JobTracker.Add(oldJob);
				}
			}
			ClearPath();
			colony.RemoveNPC(this);
		}

		public bool TryGetJSON(out JSONNode node)
		{
			if (!isValid)
			{
				node = null;
				return false;
			}
			node = new JSONNode(NodeType.Object)
				.SetAs("id", id)
				.SetAs("position", (JSONNode)Position)
				.SetAs("health", health)
				.SetAs("food", food)
				.SetAs("inventory", state.Inventory.GetJSON());
			return true;
		}

		private void Register()
		{
			trackedChunk = Position.ToChunk();
			colony.RegisterNPC(this);
			NPCTracker.Add(this);
		}

		private void SetNPCType(NPCType type)
		{
			npcType = type;
			NPCTypeStandardSettings settings;
			movementSpeed = type.TryGetSettings(out settings) && settings != null ? settings.movementSpeed : 2.3f;
			if (state.Inventory != null)
			{
				state.Inventory.Capacity = InventoryCapacity;
			}
		}

		private void ResetGoal()
		{
			goalDirty = true;
			state.JobIsDone = false;
			state.Cooldown = 0f;
			nextSearch = 0.0;
		}

		/// <summary>
		/// The job became invalid or took another npc: the npc becomes a laborer again.
		/// </summary>
		private void LoseJob()
		{
			IJob oldJob = job;
			job = null;
			if (oldJob.NPC == this)
			{
				oldJob.NPC = null;
			}
			SetNPCType(NPCType.GetByKeyNameOrDefault("welremex.laborer"));
			ResetGoal();
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnNPCJobChanged, new TupleStruct<NPCBase, IJob, IJob>(this, oldJob, null));
			colony.SendUpdate();
		}

		/// <summary>
		/// Uses up food as in-game hours pass, taking more from the stockpile when it runs out.
		/// </summary>
		private void Eat(double now)
		{
			food -= NPCTracker.UpdateTimeIngameHours * colony.FoodUsePerHour;
			if (food > 0f || now < nextFoodAttempt)
			{
				return;
			}
			float eaten = 0f;
			colony.UsedStockpile.TryRemoveFood(ref eaten, colony.FoodUsePerHour - food);
			food += eaten;
			isStarving = food <= 0f;
			if (isStarving)
			{
				nextFoodAttempt = now + SearchSeconds;
			}
		}

		private void UpdateLaborer(double now, float deltaSeconds)
		{
			if (now >= nextSearch)
			{
				nextSearch = now + SearchSeconds;
				Vector3Int laborerPosition = colony.GetLaborerPosition(this);
				if (laborerPosition.IsValid)
				{
					MoveTo(laborerPosition, deltaSeconds, now);
					return;
				}
			}
			if (goalPosition.IsValid)
			{
				MoveTo(goalPosition, deltaSeconds, now);
			}
		}

		private void UpdateJob(double now, float deltaSeconds)
		{
			if (state.Cooldown > 0f)
			{
				state.Cooldown -= deltaSeconds;
				return;
			}
			Vector3Int location = goalPosition;
			if (goalDirty)
			{
				goalDirty = false;
				goal = job.CalculateGoal(ref state);
				location = goal == NPCGoal.Stockpile ? colony.GetClosestStockpileCrate(Position) : job.GetJobLocation();
				if (!location.IsValid)
				{
					goalDirty = true;
					state.Cooldown = (float)PathRetrySeconds;
					return;
				}
			}
			if (!MoveTo(location, deltaSeconds, now))
			{
				return;
			}
			if (goal == NPCGoal.Stockpile)
			{
				state.Inventory.Dump(colony.UsedStockpile);
				job.OnNPCAtStockpile(ref state);
				goalDirty = true;
			}
			else
			{
				job.OnNPCAtJob(ref state);
				if (state.JobIsDone)
				{
					state.JobIsDone = false;
					goalDirty = true;
				}
			}
		}

		/// <summary>
		/// At night the npc walks to a free bed of its colony and sleeps there; without one it stays where it is.
		/// </summary>
		private void UpdateNight(double now, float deltaSeconds)
		{
			if (bed != null && !bed.IsValid)
			{
				bed = null;
				isSleeping = false;
			}
			if (bed == null)
			{
				if (now < nextSearch)
				{
					return;
				}
				nextSearch = now + SearchSeconds;
				bed = BedBlockTracker.GetClosest(colony.Owner.ID, Position);
				if (bed == null)
				{
					return;
				}
				bed.SetUsed();
			}
			isSleeping = MoveTo(bed.KeyLocation, deltaSeconds, now);
		}

		private void LeaveBed()
		{
			if (bed.IsValid)
			{
				bed.SetUnUsed();
			}
			bed = null;
			isSleeping = false;
			nextSearch = 0.0;
			sendNow = true;
		}

		/// <summary>
		/// Walks towards goal (to the closest voxel next to it where it can stand); true once there.
		/// A path that is not found is tried again after a while.
		/// </summary>
		private bool MoveTo(Vector3Int goal, float deltaSeconds, double now)
		{
			if (goal != goalPosition)
			{
				goalPosition = goal;
				atGoal = false;
				nextPathAttempt = 0.0;
				ClearPath();
			}
			if (atGoal)
			{
				return true;
			}
			if (path == null)
			{
				if (now < nextPathAttempt)
				{
					return false;
				}
				nextPathAttempt = now + PathRetrySeconds;
				Vector3Int stand = AIManager.ClosestPosition(goal, Position);
				if (stand == Position)
				{
					atGoal = true;
					return true;
				}
				if (!stand.IsValid || AIManager.NPCPathFinder.TryFindPath(Position, stand, out path) != EPathFindingResult.Success)
				{
					ClearPath();
					return false;
				}
				pathIndex = 0f;
			}
			if (!path.ValidMove(pathIndex))
			{
				ClearPath();
				return false;
			}
			Vector3 previous = position;
			if (!path.MovePath(ref position, ref pathIndex, true, movementSpeed * deltaSeconds))
			{
				position = path.GetAt(path.Count - 1).Vector;
				ClearPath();
				atGoal = true;
				sendNow = true;
			}
			rotation = Turn(rotation, position - previous);
			return atGoal;
		}

		private void ClearPath()
		{
			if (path != null)
			{
				Path.Pool.Return(path);
				path = null;
			}
		}

		/// <summary>
		/// Keeps NPCTracker's chunk of the npc up to date and sends the npc to the players nearby.
		/// </summary>
		private void UpdateTracking(double now)
		{
			Vector3Int chunk = Position.ToChunk();
			if (chunk != trackedChunk)
			{
				NPCTracker.UpdateNPCChunk(id, trackedChunk, chunk);
				trackedChunk = chunk;
			}
			if (!sendNow && now - lastSent < (path != null ? SendMovingSeconds : SendIdleSeconds))
			{
				return;
			}
			lastSent = now;
			sendNow = false;
			if (isSleeping)
			{
				Vector3 sleepPosition = bed.KeyLocation.Vector;
				Quaternion sleepRotation;
				bed.GetSleepData(ref sleepPosition, out sleepRotation);
				SendPosition(npcType.Type, id, sleepPosition, sleepRotation, true);
			}
			else
			{
				SendPosition(npcType.Type, id, position, rotation, false);
			}
		}

		/// <summary>
		/// The rotation facing the horizontal direction moved in; the old one when it did not move sideways.
		/// </summary>
		public static Quaternion Turn(Quaternion old, Vector3 moved)
		{
			if (moved.x * moved.x + moved.z * moved.z < 0.0001f)
			{
				return old;
			}
			return Quaternion.LookRotation(new Vector3(moved.x, 0f, moved.z), Vector3.up);
		}

		/// <summary>
		/// Sends an npc's (or monster's) body to the players that draw its position, as the client's NPCManager reads it:
		/// fullyServerControlled places it exactly (asleep in a bed), else the client lifts it onto the block it stands in.
		/// </summary>
		public static void SendPosition(ushort type, int id, Vector3 position, Quaternion rotation, bool fullyServerControlled)
		{
			if (Players.CountConnected == 0)
			{
				return;
			}
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ClientMessageType.NPCUpdate);
				builder.WriteVariable(type);
				builder.WriteVariable(id);
				builder.Write(position);
				builder.Write(RotationByte(rotation.x));
				builder.Write(RotationByte(rotation.y));
				builder.Write(RotationByte(rotation.z));
				builder.Write(RotationByte(rotation.w));
				builder.Write(fullyServerControlled);
				Players.SendToNearbyDrawDistance(new Vector3Int(position), builder.ToArray(), int.MaxValue, NetworkMessageReliability.Unreliable);
			}
		}

		private static byte RotationByte(float value)
		{
			return (byte)Welremex.Math.Clamp(Welremex.Math.RoundToInt((value + 1f) * 127f), 0, 254);
		}
	}
}
