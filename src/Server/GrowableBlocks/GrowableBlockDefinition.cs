using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace Server.GrowableBlocks
{
	/// <summary>
	/// A plant of gamedata/growables.json: its stages (a block type each, and the in-game hours it takes to grow into the
	/// next). GrowableBlockManager tracks each block of its first stage placed in the world, grows it stage by stage as
	/// TimeCycle's hours pass, and saves the growing ones (the world's growables/NAME.json).
	/// </summary>
	public class GrowableBlockDefinition : IGrowableBlockDefinition
	{
		readonly string name;
		readonly List<IGrowableStage> stages = new List<IGrowableStage>();
		JSONNode savedBlocks;

		public GrowableBlockDefinition(string name, JSONNode node)
		{
			this.name = name;
			foreach (JSONNode stage in node["stages"].LoopArray())
			{
				stages.Add(new GrowableStage(stage.GetAs<string>("type"), stage.GetAsOrDefault("hours", 0f)));
			}
		}

		public string Name { get { return name; } }

		public IList<IGrowableStage> GrowableStages { get { return stages; } }

		string SaveFile { get { return string.Format("gamedata/savegames/{0}/growables/{1}.json", ServerManager.WorldName, name); } }

		public IGrowableBlock MakeGrowableBlock(Vector3Int position, ushort type, Players.Player player)
		{
			for (int i = 0; i < stages.Count; i++)
			{
				if (stages[i].BlockTypeIndex == type)
				{
					return new GrowableBlock(this, position, (byte)i, 0f);
				}
			}
			return null;
		}

		/// <summary>
		/// Grows the block by the hours since its last update, a stage at a time (each a block change that keeps it
		/// tracked); false once it is fully grown, or no longer the stage it was (removed). A block of a chunk not loaded
		/// waits.
		/// </summary>
		public bool UpdateBlock(IGrowableBlock block, double timeNowHours, out double nextUpdateHours)
		{
			nextUpdateHours = timeNowHours;
			ushort type;
			if (!World.TryGetTypeAt(block.Position, out type))
			{
				nextUpdateHours = timeNowHours + 1.0;
				return true;
			}
			if (type != stages[block.CurrentStageIndex].BlockTypeIndex)
			{
				return false;
			}
			double hours = timeNowHours - block.LastUpdateHours;
			block.LastUpdateHours = timeNowHours;
			int stage = block.CurrentStageIndex;
			float growth = block.Growth;
			while (stage < stages.Count - 1)
			{
				float stageHours = stages[stage].GrowthTime;
				if (stageHours > 0f && (1f - growth) * stageHours > hours)
				{
					growth += (float)(hours / stageHours);
					break;
				}
				hours -= (1f - growth) * stageHours;
				growth = 0f;
				stage++;
				block.CurrentStageIndex = (byte)stage;
				ServerManager.TryChangeBlock(block.Position, stages[stage].BlockTypeIndex, null, ServerManager.SetBlockFlags.None);
			}
			block.Growth = growth;
			if (stage >= stages.Count - 1)
			{
				return false;
			}
			nextUpdateHours = timeNowHours + (1f - growth) * stages[stage].GrowthTime;
			return true;
		}

		public void PrepareSaving(IGrowableBlock block)
		{
		}

		public void SaveBlock(IGrowableBlock block)
		{
			if (block.Definition != this || !block.IsValid)
			{
				return;
			}
			if (savedBlocks == null)
			{
				savedBlocks = new JSONNode(NodeType.Array);
			}
			savedBlocks.AddToArray(block.GetJSON());
		}

		public void FinishSaving()
		{
			JSON.Serialize(SaveFile, savedBlocks ?? new JSONNode(NodeType.Array), 2);
			savedBlocks = null;
		}

		public void StartLoading()
		{
			JSONNode root;
			if (!JSON.Deserialize(SaveFile, out root, false))
			{
				return;
			}
			foreach (JSONNode node in root.LoopArray())
			{
				GrowableBlockManager.RegisterGrowableBlock(new GrowableBlock(this, node));
			}
			Log.Write("[Initializing] Loaded {0} growing {1} blocks", root.ChildCount, name);
		}

		public void FinishLoading()
		{
		}
	}

	public class GrowableStage : IGrowableStage
	{
		readonly string blockType;
		readonly float growthTime;
		ushort blockTypeIndex;

		public GrowableStage(string blockType, float growthTime)
		{
			this.blockType = blockType;
			this.growthTime = growthTime;
			ItemTypes.IndexLookup.TryGetIndex(blockType, out blockTypeIndex);
		}

		public string BlockType { get { return blockType; } }

		public ushort BlockTypeIndex { get { return blockTypeIndex; } }

		/// <summary>
		/// In-game hours to grow into the next stage.
		/// </summary>
		public float GrowthTime { get { return growthTime; } }
	}

	public class GrowableBlock : IGrowableBlock
	{
		readonly GrowableBlockDefinition definition;
		readonly Vector3Int position;
		bool isValid = true;

		public GrowableBlock(GrowableBlockDefinition definition, Vector3Int position, byte stage, float growth)
		{
			this.definition = definition;
			this.position = position;
			CurrentStageIndex = stage;
			Growth = growth;
		}

		public GrowableBlock(GrowableBlockDefinition definition, JSONNode node)
			: this(definition, (Vector3Int)node["position"], (byte)node.GetAsOrDefault("stage", 0), node.GetAsOrDefault("growth", 0f))
		{
		}

		public IGrowableBlockDefinition Definition { get { return definition; } }

		public Vector3Int Position { get { return position; } }

		/// <summary>
		/// How far the current stage grew towards the next, 0 to 1.
		/// </summary>
		public float Growth { get; set; }

		public byte CurrentStageIndex { get; set; }

		public double LastUpdateHours { get; set; }

		public bool IsValid { get { return isValid; } }

		public void OnStopTracking()
		{
			isValid = false;
		}

		public void SetInvalid()
		{
			isValid = false;
		}

		public JSONNode GetJSON()
		{
			return new JSONNode(NodeType.Object)
				.SetAs("position", (JSONNode)position)
				.SetAs("stage", CurrentStageIndex)
				.SetAs("growth", Growth);
		}
	}
}
