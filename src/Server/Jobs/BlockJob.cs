using NPC;
using Server.NPCs;
using Welremex;
using Welremex.JSON;

namespace Server.Jobs
{
	/// <summary>
	/// The job at a block a player placed (a crafting block, the science lab), kept by BlockJobTracker: JobTracker gives
	/// it to a laborer, which goes to the stockpile for what the job needs (OnNPCAtStockpile) and works it at the block
	/// (OnNPCAtJob). Saved as its position and its colonist's id, which takes it back when the world is loaded.
	/// </summary>
	public abstract class BlockJob : TrackedBlock, IJob
	{
		protected NPCBase npc;
		protected bool toStockpile = true;
		int savedNPC;

		protected BlockJob()
		{
		}

		protected BlockJob(Vector3Int position, Players.Player owner) : base(position, owner)
		{
		}

		public NPCBase NPC
		{
			get { return npc; }
			set { npc = value; }
		}

		public bool NeedsNPC { get { return isValid && npc == null; } }

		public abstract NPCType NPCType { get; }

		public InventoryItem RecruitementItem { get { return InventoryItem.Empty; } }

		public NPCBase.NPCGoal CalculateGoal(ref NPCBase.NPCState state)
		{
			return toStockpile ? NPCBase.NPCGoal.Stockpile : NPCBase.NPCGoal.Job;
		}

		public Vector3Int GetJobLocation()
		{
			return position;
		}

		public abstract void OnNPCAtJob(ref NPCBase.NPCState state);

		public abstract void OnNPCAtStockpile(ref NPCBase.NPCState state);

		/// <summary>
		/// Its colonist (the saved one, when loading) takes the job, else it is an open job.
		/// </summary>
		public void Start()
		{
			NPCBase saved;
			if (savedNPC > 0 && NPCTracker.TryGetNPC(savedNPC, out saved) && saved.IsValid && saved.Job == null && saved.Colony.Owner == owner)
			{
				saved.TakeJob(this);
			}
			else
			{
				JobTracker.Add(this);
			}
		}

		/// <summary>
		/// The block is gone: no longer an open job; its colonist becomes a laborer again.
		/// </summary>
		public override void OnRemove()
		{
			base.OnRemove();
			JobTracker.Remove(owner, position);
		}

		public override ITrackableBlock InitializeFromJSON(Players.Player player, JSONNode node)
		{
			owner = player;
			position = (Vector3Int)node["position"];
			savedNPC = node.GetAsOrDefault("npc", 0);
			return this;
		}

		public override JSONNode GetJSON()
		{
			if (!isValid)
			{
				return null;
			}
			return new JSONNode(NodeType.Object)
				.SetAs("position", (JSONNode)position)
				.SetAs("npc", npc != null && npc.IsValid ? npc.ID : 0);
		}
	}
}
