/*
 * Contract for a job at a fixed location owned by a player. The job computes an NPC's next goal
 * and reacts when the NPC reaches the job or the stockpile.
 */
using Welremex;

namespace NPC
{
	public interface IJob
	{
		bool IsValid { get; }
		Players.Player Owner { get; }
		Vector3Int KeyLocation { get; }
		bool NeedsNPC { get; }
		Server.NPCs.NPCType NPCType { get; }
		InventoryItem RecruitementItem { get; }
		NPCBase NPC { get; set; }

		NPCBase.NPCGoal CalculateGoal(ref NPCBase.NPCState state);
		Vector3Int GetJobLocation();
		void OnNPCAtJob(ref NPCBase.NPCState state);
		void OnNPCAtStockpile(ref NPCBase.NPCState state);
	}
}
