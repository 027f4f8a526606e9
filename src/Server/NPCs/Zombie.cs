using NPC;
using Server.AI;
using Server.NPCs;
using UnityEngine;
using Welremex;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

namespace Server.Monsters.NPC
{
	/// <summary>
	/// A monster that walks from where it spawned to the banner of the player it came for. On its way it goes for the
	/// colonists and players near it and punches those in reach; at the banner it punches the banner (see
	/// Colony.TakeMonsterHit). It dies when its health runs out, and when monsters may no longer be about (daybreak).
	/// </summary>
	public class Zombie : IMonster
	{
		private const int PunchRange = 2;
		private const int ChaseRange = 15;
		private const double RetargetSeconds = 2.0;
		private const double SendSeconds = 0.4;
		private const float IndicatorSeconds = 3f;

		private readonly int id;
		private readonly NPCType type;
		private readonly NPCTypeMonsterSettings settings;
		private readonly Players.Player originalGoal;
		private Vector3Int bannerGoal;
		private Path path;
		private float pathIndex;
		private Vector3 position;
		private Quaternion rotation = new Quaternion(0f, 0f, 0f, 1f);
		private float health;
		private bool isValid = true;
		private long nextPunch;
		private double nextRetarget;
		private double lastSent = double.MinValue;
		private BoxedDictionary tempValues;

		/// <summary>
		/// A zombie of the monster type at the start of path, which leads to a banner of originalGoal.
		/// </summary>
		public Zombie(NPCType type, Path path, Players.Player originalGoal)
		{
			this.id = ZombieID.GetNext();
			this.type = type;
			type.TryGetSettings(out settings);
			this.originalGoal = originalGoal;
			this.path = path;
			this.bannerGoal = path.Goal;
			this.position = path.GetAt(0).Vector;
			this.health = settings.initialHealth;
		}

		public int ID { get { return id; } }

		public Vector3 Position { get { return position; } }

		/// <summary>
		/// The middle of the body.
		/// </summary>
		public Vector3 PositionToAimFor { get { return new Vector3(position.x, position.y + 0.5f, position.z); } }

		public Players.Player OriginalGoal { get { return originalGoal; } }

		public bool IsValid { get { return isValid; } }

		public float TotalHealth { get { return settings.initialHealth; } }

		public float CurrentHealth { get { return health; } }

		public float MovementSpeed { get { return settings.movementSpeed; } }

		/// <summary>
		/// False once the zombie is gone, for MonsterTracker to remove it.
		/// </summary>
		public bool Update()
		{
			WorldSettings worldSettings = ServerManager.WorldSettings;
			if (isValid && (!worldSettings.ZombiesEnabled || !(TimeCycle.ShouldSpawnMonsters || worldSettings.MonstersDayTime)))
			{
				OnRagdoll();
			}
			if (!isValid)
			{
				return false;
			}
			Vector3Int chunkOld = new Vector3Int(position).ToChunk();
			long nowMS = Time.MillisecondsSinceStartThisFrame;
			double now = Time.SecondsSinceStartDoubleThisFrame;
			if (nowMS >= nextPunch && TryPunch(nowMS))
			{
				nextPunch = nowMS + settings.punchCooldownMS;
			}
			else if (!Move(now))
			{
				OnRagdoll();
				return false;
			}
			Vector3Int chunkNew = new Vector3Int(position).ToChunk();
			if (chunkNew != chunkOld)
			{
				MonsterTracker.UpdateMonsterChunk(chunkOld, chunkNew, id);
			}
			if (now - lastSent >= SendSeconds)
			{
				lastSent = now;
				NPCBase.SendPosition(type.Type, id, position, rotation, false);
			}
			return true;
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
				OnRagdoll();
				return;
			}
			Indicator.SendHealthToAllNear(id, IndicatorSeconds, health / settings.initialHealth, new Vector3Int(position));
		}

		/// <summary>
		/// The zombie dies and falls for the players nearby (its health at 0); MonsterTracker removes it at its next Update.
		/// </summary>
		public void OnRagdoll()
		{
			if (isValid)
			{
				Indicator.SendHealthToAllNear(id, IndicatorSeconds, 0f, new Vector3Int(position));
			}
			OnDiscard();
		}

		public void OnDiscard()
		{
			isValid = false;
			ClearPath();
		}

		public BoxedDictionary GetTempValues(bool allocateIfNull = false)
		{
			if (allocateIfNull && tempValues.BaseDictionary == null)
			{
				tempValues.BaseDictionary = new System.Collections.Generic.Dictionary<string, object>(3);
			}
			return tempValues;
		}

		public void SetTempValues(BoxedDictionary dict)
		{
			tempValues = dict;
		}

		/// <summary>
		/// Punches a colonist or player in reach, or the banner once there; false if there is nothing to punch.
		/// </summary>
		private bool TryPunch(long nowMS)
		{
			NPCBase npc;
			if (NPCTracker.TryGetNear(position, PunchRange, out npc))
			{
				rotation = NPCBase.Turn(rotation, npc.Position.Vector - position);
				npc.OnHit(settings.punchDamage, this);
				ServerManager.SendAudio(npc.Position.Vector, "punch");
				return true;
			}
			Players.Player player;
			double distanceSqr;
			if (Players.FindClosestAlive(position, out player, out distanceSqr) && distanceSqr < PunchRange * PunchRange)
			{
				rotation = NPCBase.Turn(rotation, player.Position - position);
				Players.TakeHit(player, settings.punchDamage, this);
				return true;
			}
			if (path == null && (bannerGoal - new Vector3Int(position)).MaxPartAbs <= PunchRange)
			{
				Colony colony = Colony.Get(originalGoal);
				if (colony.FollowerCount > 0)
				{
					colony.TakeMonsterHit(nowMS, settings.punchCooldownMS * 10);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Walks its path; every few seconds it picks its goal again: the closest colonist or player in chase range,
		/// else its banner (the closest one of its player if that one is gone). False when its player has no banner left.
		/// </summary>
		private bool Move(double now)
		{
			if (now >= nextRetarget)
			{
				nextRetarget = now + RetargetSeconds;
				if (!BannerTracker.Contains(originalGoal, bannerGoal))
				{
					Banner banner = BannerTracker.GetClosest(originalGoal, new Vector3Int(position));
					if (banner == null)
					{
						return false;
					}
					bannerGoal = banner.KeyLocation;
				}
				Vector3Int target = FindTarget();
				if ((path == null || path.Goal != target) && target != new Vector3Int(position) && !TryPath(target) && path == null)
				{
					TryPath(bannerGoal);
				}
			}
			if (path == null)
			{
				return true;
			}
			if (!path.ValidMove(pathIndex))
			{
				ClearPath();
				nextRetarget = now;
				return true;
			}
			Vector3 previous = position;
			if (!path.MovePath(ref position, ref pathIndex, true, settings.movementSpeed * MonsterTracker.DeltaTimeUpdate))
			{
				position = path.GetAt(path.Count - 1).Vector;
				ClearPath();
			}
			rotation = NPCBase.Turn(rotation, position - previous);
			return true;
		}

		private Vector3Int FindTarget()
		{
			NPCBase npc;
			if (NPCTracker.TryGetNear(position, ChaseRange, out npc))
			{
				return npc.Position;
			}
			Players.Player player;
			double distanceSqr;
			if (Players.FindClosestAlive(position, out player, out distanceSqr) && distanceSqr < ChaseRange * ChaseRange)
			{
				return player.VoxelPosition;
			}
			return bannerGoal;
		}

		private bool TryPath(Vector3Int goal)
		{
			Path found;
			if (AIManager.ZombiePathFinder.TryFindPath(new Vector3Int(position), goal, out found) != EPathFindingResult.Success)
			{
				if (found != null)
				{
					Path.Pool.Return(found);
				}
				return false;
			}
			ClearPath();
			path = found;
			pathIndex = 0f;
			return true;
		}

		private void ClearPath()
		{
			if (path != null)
			{
				Path.Pool.Return(path);
				path = null;
			}
		}
	}
}
