using NPC;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// A digger digs out the blocks of its area from the top down (only those of the block its sub-argument names, if
	/// any), keeps what they drop and brings it to the stockpile.
	/// </summary>
	public class DiggerAreaJobDefinition : AreaJobDefinition
	{
		public DiggerAreaJobDefinition(string identifier, JSONNode node) : base(identifier, node)
		{
		}

		bool IsToDig(AreaJob job, ushort type)
		{
			return type != 0 && (job.BlockType == 0 || job.BlockType == type) && ItemTypes.GetType(type).IsDestructible;
		}

		public override void CalculateSubPosition(IAreaJob job, ref Vector3Int positionSub)
		{
			positionSub = Vector3Int.invalidPos;
			Vector3Int min = job.Minimum, max = job.Maximum;
			for (int y = max.y; y >= min.y; y--)
			{
				for (int x = min.x; x <= max.x; x++)
				{
					for (int z = min.z; z <= max.z; z++)
					{
						Vector3Int position = new Vector3Int(x, y, z);
						ushort type;
						if (World.TryGetTypeAt(position, out type) && IsToDig((AreaJob)job, type) && GetStandPosition(position, position).IsValid)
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
			ushort type;
			if (!World.TryGetTypeAt(positionSub, out type) || !IsToDig((AreaJob)job, type))
			{
				return;
			}
			if (ServerManager.TryChangeBlock(positionSub, 0, job.Owner, ServerManager.SetBlockFlags.DefaultAudio))
			{
				state.Inventory.Add(ItemTypes.GetType(type).OnRemoveItems);
				state.Cooldown = SecondsPerBlock;
			}
		}
	}
}
