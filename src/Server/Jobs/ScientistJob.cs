using NPC;
using Server.NPCs;
using Server.Science;
using Shared;
using Welremex;

namespace Server.Jobs
{
	/// <summary>
	/// A scientist at a science lab: at the stockpile it takes what one iteration of its owner's active research needs
	/// (IResearchable.GetScienceRequirements); at the lab it uses them up and adds one iteration of progress.
	/// </summary>
	public class ScientistJob : BlockJob
	{
		/// <summary>
		/// Seconds one iteration takes.
		/// </summary>
		public const float ResearchCooldown = 3f;

		/// <summary>
		/// Seconds before a scientist with nothing to research looks again.
		/// </summary>
		public const float WaitCooldown = 5f;

		IResearchable research;

		public ScientistJob()
		{
		}

		public ScientistJob(Vector3Int position, Players.Player owner) : base(position, owner)
		{
		}

		public override NPCType NPCType { get { return NPCType.GetByKeyNameOrDefault("welremex.scientist"); } }

		public override void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			ResearchProgress active = ScienceManager.GetPlayerManager(owner).ActiveResearch;
			if (active.research == null || active.IsCompleted)
			{
				npc.SetIndicatorState(new IndicatorState(WaitCooldown, BlockTypes.Builtin.BuiltinBlocks.ErrorIdle));
				state.Cooldown = WaitCooldown;
				return;
			}
			Stockpile pile = Stockpile.GetStockPile(owner);
			System.Collections.Generic.IList<InventoryItem> requirements = active.research.GetScienceRequirements();
			for (int i = 0; i < requirements.Count; i++)
			{
				if (!pile.Contains(requirements[i]))
				{
					npc.SetIndicatorState(new IndicatorState(WaitCooldown, requirements[i].Type, true, false));
					state.Cooldown = WaitCooldown;
					return;
				}
			}
			for (int i = 0; i < requirements.Count; i++)
			{
				pile.TryRemove(requirements[i]);
				state.Inventory.Add(requirements[i]);
			}
			research = active.research;
			toStockpile = false;
		}

		public override void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			ScienceManagerPlayer manager = ScienceManager.GetPlayerManager(owner);
			if (research != null && manager.ActiveResearch.research == research && state.Inventory.TryRemove(research.GetScienceRequirements()))
			{
				manager.AddActiveResearchProgress(1);
				state.Cooldown = ResearchCooldown;
			}
			research = null;
			toStockpile = true;
			state.JobIsDone = true;
		}
	}
}
