using NPC;
using Server.AI;
using Server.GrowableBlocks;
using Shared;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// A farm: a flat area on top of the ground where its farmer plants the first stage of its growable on the empty
	/// blocks above fertile ground, and harvests the blocks that grew to the last stage (GrowableBlockManager grows them
	/// by in-game hours), keeping what they drop for the stockpile. A farm is never done.
	/// </summary>
	public class FarmAreaJobDefinition : AreaJobDefinition
	{
		readonly GrowableBlockDefinition growable;

		public FarmAreaJobDefinition(string identifier, JSONNode node, GrowableBlockDefinition growable) : base(identifier, node)
		{
			this.growable = growable;
		}

		public override EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.TwoD; } }

		public override bool IsDoneWhenWorkedOut { get { return false; } }

		ushort FirstStage { get { return growable.GrowableStages[0].BlockTypeIndex; } }

		ushort LastStage { get { return growable.GrowableStages[growable.GrowableStages.Count - 1].BlockTypeIndex; } }

		bool IsToWork(Vector3Int position)
		{
			ushort type, below;
			if (!World.TryGetTypeAt(position, out type))
			{
				return false;
			}
			if (type == LastStage)
			{
				return true;
			}
			return type == 0 && World.TryGetTypeAt(position.Add(0, -1, 0), out below) && ItemTypes.GetType(below).IsFertile;
		}

		public override void CalculateSubPosition(IAreaJob job, ref Vector3Int positionSub)
		{
			positionSub = Vector3Int.invalidPos;
			Vector3Int min = job.Minimum, max = job.Maximum;
			for (int x = min.x; x <= max.x; x++)
			{
				for (int z = min.z; z <= max.z; z++)
				{
					Vector3Int position = new Vector3Int(x, min.y, z);
					if (IsToWork(position) && GetStandPosition(position, position).IsValid)
					{
						positionSub = position;
						return;
					}
				}
			}
		}

		/// <summary>
		/// The farmer stands on the block it works.
		/// </summary>
		public override Vector3Int GetStandPosition(Vector3Int work, Vector3Int from)
		{
			return AIManager.CanStandAt(work) ? work : base.GetStandPosition(work, from);
		}

		public override void OnNPCAtJob(IAreaJob job, ref Vector3Int positionSub, ref NPCBase.NPCState state, ref bool shouldDumpInventory)
		{
			if (!IsToWork(positionSub))
			{
				return;
			}
			ushort type;
			World.TryGetTypeAt(positionSub, out type);
			if (type == LastStage)
			{
				if (ServerManager.TryChangeBlock(positionSub, 0, job.Owner, ServerManager.SetBlockFlags.DefaultAudio))
				{
					state.Inventory.Add(ItemTypes.GetType(type).OnRemoveItems);
				}
			}
			else
			{
				ServerManager.TryChangeBlock(positionSub, FirstStage, job.Owner, ServerManager.SetBlockFlags.DefaultAudio);
			}
			state.Cooldown = SecondsPerBlock;
		}
	}
}
