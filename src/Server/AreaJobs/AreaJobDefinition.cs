using System.Collections.Generic;
using NPC;
using Server.AI;
using Server.NPCs;
using Shared;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// A kind of area job, as gamedata/areajobs.json describes it under the identifier that the client's command tool
	/// sends ("welremex." and its EAreaType in lower case: welremex.builderarea, welremex.diggerspecial, welremex.2 ...):
	/// the colonists' npc type, the item a laborer needs to take the job, the seconds a block takes. Its areas are saved
	/// in the world's areajobs/IDENTIFIER.json, by owner, and made again at start, each with its colonist.
	/// </summary>
	public abstract class AreaJobDefinition : IAreaJobDefinition
	{
		protected static readonly Vector3Int[] Sides = { new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) };

		readonly string identifier;
		readonly string npcTypeName;
		readonly EAreaType areaType;
		readonly InventoryItem recruitmentItem;
		readonly float secondsPerBlock;
		JSONNode savedJobs;

		protected AreaJobDefinition(string identifier, JSONNode node)
		{
			this.identifier = identifier;
			npcTypeName = node.GetAsOrDefault("npcType", "welremex.laborer");
			areaType = (EAreaType)node.GetAsOrDefault("areaType", 0);
			secondsPerBlock = node.GetAsOrDefault("secondsPerBlock", 1f);
			string recruitment;
			ushort recruitmentType;
			if (node.TryGetAs("recruitmentItem", out recruitment) && ItemTypes.IndexLookup.TryGetIndex(recruitment, out recruitmentType))
			{
				recruitmentItem = new InventoryItem(recruitmentType, 1);
			}
			else
			{
				recruitmentItem = InventoryItem.Empty;
			}
		}

		public string Identifier { get { return identifier; } }

		public NPCType UsedNPCType { get { return NPCType.GetByKeyNameOrDefault(npcTypeName); } }

		public EAreaType AreaType { get { return areaType; } }

		public virtual EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.ThreeD; } }

		public InventoryItem RecruitmentItem { get { return recruitmentItem; } }

		/// <summary>
		/// Seconds the colonist works on a block.
		/// </summary>
		public float SecondsPerBlock { get { return secondsPerBlock; } }

		/// <summary>
		/// Whether an area with nothing left to do is removed (builders and diggers), or waits for more (farms).
		/// </summary>
		public virtual bool IsDoneWhenWorkedOut { get { return true; } }

		string SaveFile { get { return string.Format("gamedata/savegames/{0}/areajobs/{1}.json", ServerManager.WorldName, identifier); } }

		/// <summary>
		/// A new area of the owner: its colonist (by id, when loading) takes it back, else it is an open job.
		/// </summary>
		public IAreaJob CreateAreaJob(Players.Player owner, Vector3Int min, Vector3Int max, int npcID = 0)
		{
			AreaJob job = new AreaJob(this, owner, min, max);
			NPCBase npc;
			if (npcID > 0 && NPCTracker.TryGetNPC(npcID, out npc) && npc.IsValid && npc.Job == null && npc.Colony.Owner == owner)
			{
				npc.TakeJob(job);
			}
			else
			{
				JobTracker.Add(job);
			}
			return job;
		}

		/// <summary>
		/// An area as SaveJob saved it.
		/// </summary>
		public IAreaJob CreateAreaJob(Players.Player owner, JSONNode node)
		{
			IAreaJob job = CreateAreaJob(owner, (Vector3Int)node["min"], (Vector3Int)node["max"], node.GetAsOrDefault("npc", 0));
			JSONNode typeNode;
			if (node.TryGetChild("type", out typeNode))
			{
				((AreaJob)job).SetArgument(node);
			}
			return job;
		}

		public void SaveJob(Players.Player owner, JSONNode node)
		{
			if (savedJobs == null)
			{
				savedJobs = new JSONNode(NodeType.Object);
			}
			JSONNode list;
			if (!savedJobs.TryGetChild(owner.IDString, out list))
			{
				list = new JSONNode(NodeType.Array);
				savedJobs[owner.IDString] = list;
			}
			list.AddToArray(node);
		}

		/// <summary>
		/// Writes the areas that SaveJob collected (none: an empty file, so that removed areas stay removed).
		/// </summary>
		public void FinishSaving()
		{
			JSON.Serialize(SaveFile, savedJobs ?? new JSONNode(NodeType.Object), 2);
			savedJobs = null;
		}

		public void StartLoading()
		{
			JSONNode root;
			if (!JSON.Deserialize(SaveFile, out root, false))
			{
				return;
			}
			int count = 0;
			foreach (KeyValuePair<string, JSONNode> owner in root.LoopObject())
			{
				NetworkID id;
				if (!NetworkID.TryParse(owner.Key, out id))
				{
					Log.WriteError("Failed to parse {0} as ID, skipping its {1} areas", owner.Key, identifier);
					continue;
				}
				Players.Player player = Players.GetPlayer(id);
				foreach (JSONNode node in owner.Value.LoopArray())
				{
					IAreaJob job = CreateAreaJob(player, node);
					if (AreaJobTracker.RegisterAreaJob(job))
					{
						count++;
					}
					else
					{
						job.OnRemove();
					}
				}
			}
			Log.Write("[Initializing] Loaded {0} {1} areas", count, identifier);
		}

		public void FinishLoading()
		{
		}

		public virtual void OnRemove(IAreaJob job)
		{
		}

		public abstract void CalculateSubPosition(IAreaJob job, ref Vector3Int positionSub);

		public abstract void OnNPCAtJob(IAreaJob job, ref Vector3Int positionSub, ref NPCBase.NPCState state, ref bool shouldDumpInventory);

		/// <summary>
		/// Whether every chunk of the area and the places around it has its blocks: only then can an area with nothing
		/// found to do be done.
		/// </summary>
		public bool IsLoaded(IAreaJob job)
		{
			Vector3Int min = job.Minimum.Add(-1, -1, -1).ToChunk(), max = job.Maximum.Add(1, 2, 1).ToChunk();
			for (int x = min.x; x <= max.x; x += 16)
			{
				for (int y = min.y; y <= max.y; y += 16)
				{
					for (int z = min.z; z <= max.z; z += 16)
					{
						Chunk chunk = World.GetChunk(new Vector3Int(x, y, z));
						if (chunk == null || chunk.DataState != Chunk.ChunkDataState.DataFull)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The place closest to from where a colonist can stand to work the block: beside it, a step above or below.
		/// Invalid if there is none.
		/// </summary>
		public virtual Vector3Int GetStandPosition(Vector3Int work, Vector3Int from)
		{
			Vector3Int best = Vector3Int.invalidPos;
			int bestDistance = int.MaxValue;
			for (int dy = -1; dy <= 1; dy++)
			{
				for (int i = 0; i < Sides.Length; i++)
				{
					Vector3Int stand = work + Sides[i] + new Vector3Int(0, dy, 0);
					int distance = (stand - from).SumAbs;
					if (distance < bestDistance && AIManager.CanStandAt(stand))
					{
						best = stand;
						bestDistance = distance;
					}
				}
			}
			return best;
		}
	}
}
