using NPC;
using Shared;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// A builder fills the empty blocks of its area with the block its sub-argument names, from the bottom up, taking
	/// each from the colony's stockpile; without that block it waits and shows it struck through.
	/// </summary>
	public class BuilderAreaJobDefinition : AreaJobDefinition
	{
		const float MissingItemSeconds = 5f;

		public BuilderAreaJobDefinition(string identifier, JSONNode node) : base(identifier, node)
		{
		}

		public override void CalculateSubPosition(IAreaJob job, ref Vector3Int positionSub)
		{
			positionSub = Vector3Int.invalidPos;
			if (((AreaJob)job).BlockType == 0)
			{
				return;
			}
			Vector3Int min = job.Minimum, max = job.Maximum;
			for (int y = min.y; y <= max.y; y++)
			{
				for (int x = min.x; x <= max.x; x++)
				{
					for (int z = min.z; z <= max.z; z++)
					{
						Vector3Int position = new Vector3Int(x, y, z);
						ushort type;
						if (World.TryGetTypeAt(position, out type) && type == 0 && GetStandPosition(position, position).IsValid)
						{
							positionSub = position;
							return;
						}
					}
				}
			}
		}

		public override void OnNPCAtJob(IAreaJob job, ref Vector3Int positionSub, ref NPCBase.NPCState state, ref bool shouldDumpInventory)
		{
			ushort blockType = ((AreaJob)job).BlockType;
			ushort type;
			if (!World.TryGetTypeAt(positionSub, out type) || type != 0)
			{
				return;
			}
			Stockpile stockpile = Stockpile.GetStockPile(job.Owner);
			if (!stockpile.TryRemove(new InventoryItem(blockType, 1)))
			{
				job.NPC.SetIndicatorState(new IndicatorState(MissingItemSeconds, blockType, true, false));
				state.Cooldown = MissingItemSeconds;
				return;
			}
			if (ServerManager.TryChangeBlock(positionSub, blockType, job.Owner, ServerManager.SetBlockFlags.DefaultAudio))
			{
				state.Cooldown = SecondsPerBlock;
			}
			else
			{
				stockpile.Add(blockType, 1);
			}
		}
	}
}
