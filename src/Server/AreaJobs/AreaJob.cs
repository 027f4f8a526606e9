using NPC;
using Server.NPCs;
using Shared;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// An area a player made with the command tool (SelectionMade), kept by AreaJobTracker, and the job of one colonist:
	/// JobTracker gives it to a laborer, which walks to each block its definition picks (the sub position) and works it
	/// there, and takes what it carries to the stockpile. An area whose work is all done (a builder's or digger's)
	/// removes itself once its colonist has brought its load home.
	/// </summary>
	public class AreaJob : IAreaJob, IAreaJobSubArguments, IJob
	{
		readonly AreaJobDefinition definition;
		readonly Players.Player owner;
		readonly Vector3Int minimum;
		readonly Vector3Int maximum;
		NPCBase npc;
		bool isValid = true;
		bool toStockpile;
		Vector3Int positionSub = Vector3Int.invalidPos;
		ushort blockType;

		public AreaJob(AreaJobDefinition definition, Players.Player owner, Vector3Int minimum, Vector3Int maximum)
		{
			this.definition = definition;
			this.owner = owner;
			this.minimum = Vector3Int.Min(minimum, maximum);
			this.maximum = Vector3Int.Max(minimum, maximum);
		}

		public AreaJobDefinition Definition { get { return definition; } }

		public Vector3Int Minimum { get { return minimum; } }

		public Vector3Int Maximum { get { return maximum; } }

		public Players.Player Owner { get { return owner; } }

		public NPCBase NPC
		{
			get { return npc; }
			set { npc = value; }
		}

		public bool IsValid { get { return isValid; } }

		public EAreaMeshType AreaTypeMesh { get { return definition.AreaTypeMesh; } }

		public EAreaType AreaType { get { return definition.AreaType; } }

		/// <summary>
		/// The block the sub-argument named (what a builder builds, what a digger digs out); 0 if none.
		/// </summary>
		public ushort BlockType { get { return blockType; } }

		public Vector3Int KeyLocation { get { return minimum; } }

		public bool NeedsNPC { get { return isValid && npc == null; } }

		public NPCType NPCType { get { return definition.UsedNPCType; } }

		public InventoryItem RecruitementItem { get { return definition.RecruitmentItem; } }

		/// <summary>
		/// The sub-argument of SelectionType.MakeAreaWithSubArgument: {"type": block name}.
		/// </summary>
		public void SetArgument(JSONNode args)
		{
			string typeName;
			if (args != null && args.TryGetAs("type", out typeName) && !ItemTypes.IndexLookup.TryGetIndex(typeName, out blockType))
			{
				Log.WriteWarning("Area job {0}: unknown block type {1}", definition.Identifier, typeName);
			}
		}

		/// <summary>
		/// Back to the stockpile when the definition asked for it, or when there is no work left and the colonist carries
		/// something; else on to the next block of the area.
		/// </summary>
		public NPCBase.NPCGoal CalculateGoal(ref NPCBase.NPCState state)
		{
			if (!toStockpile)
			{
				definition.CalculateSubPosition(this, ref positionSub);
				toStockpile = !positionSub.IsValid && !state.Inventory.IsEmpty;
			}
			return toStockpile ? NPCBase.NPCGoal.Stockpile : NPCBase.NPCGoal.Job;
		}

		/// <summary>
		/// Where the colonist stands to work the sub position; invalid if there is nothing to do (a finished area is
		/// removed then, once its blocks are loaded).
		/// </summary>
		public Vector3Int GetJobLocation()
		{
			if (!positionSub.IsValid)
			{
				if (definition.IsDoneWhenWorkedOut && isValid && definition.IsLoaded(this))
				{
					AreaJobTracker.RemoveJob(this);
				}
				return Vector3Int.invalidPos;
			}
			return definition.GetStandPosition(positionSub, npc == null ? positionSub : npc.Position);
		}

		public void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			bool shouldDumpInventory = false;
			if (positionSub.IsValid)
			{
				definition.OnNPCAtJob(this, ref positionSub, ref state, ref shouldDumpInventory);
			}
			toStockpile = shouldDumpInventory || state.Inventory.Full;
			state.JobIsDone = true;
		}

		public void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			toStockpile = false;
		}

		/// <summary>
		/// Removed from AreaJobTracker (or never tracked): no longer an open job; its colonist becomes a laborer again.
		/// </summary>
		public void OnRemove()
		{
			if (!isValid)
			{
				return;
			}
			isValid = false;
			JobTracker.Remove(owner, KeyLocation);
			definition.OnRemove(this);
		}

		public void SaveAreaJob()
		{
			if (!isValid)
			{
				return;
			}
			JSONNode node = new JSONNode(NodeType.Object)
				.SetAs("min", (JSONNode)minimum)
				.SetAs("max", (JSONNode)maximum)
				.SetAs("npc", npc != null && npc.IsValid ? npc.ID : 0);
			if (blockType != 0)
			{
				node.SetAs("type", ItemTypes.IndexLookup.GetName(blockType));
			}
			definition.SaveJob(owner, node);
		}
	}
}
