using System.Collections.Generic;
using BlockTypes.Builtin;
using Welremex;

namespace BlockTypes
{
	/// <summary>
	/// Taking a log out of a tree fells it: the logs and leaves joined to it, from its height up and within a few
	/// blocks around, are removed too. Logs without leaves (a wall of logs) stay.
	/// </summary>
	public static class Log
	{
		const int MaxBlocks = 512;
		const int MaxHorizontalDistance = 6;

		static readonly Vector3Int[] directions =
		{
			new Vector3Int(0, 1, 0), new Vector3Int(0, -1, 0),
			new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0),
			new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
		};

		[System.ThreadStatic]
		static bool felling;

		public static void OnRemove(Vector3Int position, ushort type, Players.Player player)
		{
			if (felling)
			{
				return;
			}
			List<Vector3Int> tree = new List<Vector3Int>();
			HashSet<Vector3Int> seen = new HashSet<Vector3Int> { position };
			Queue<Vector3Int> open = new Queue<Vector3Int>();
			open.Enqueue(position);
			bool hasLeaves = false;
			while (open.Count > 0 && tree.Count < MaxBlocks)
			{
				Vector3Int current = open.Dequeue();
				for (int i = 0; i < directions.Length; i++)
				{
					Vector3Int next = current + directions[i];
					Vector3Int offset = next - position;
					if (offset.y < 0 || System.Math.Max(System.Math.Abs(offset.x), System.Math.Abs(offset.z)) > MaxHorizontalDistance || !seen.Add(next))
					{
						continue;
					}
					ushort nextType;
					if (!World.TryGetTypeAt(next, out nextType))
					{
						continue;
					}
					bool isLeaves = ItemTypesServer.TypeHasParentOfType(nextType, BuiltinBlocks.Leaves);
					if (isLeaves || ItemTypesServer.TypeHasParentOfType(nextType, BuiltinBlocks.Log))
					{
						hasLeaves |= isLeaves;
						tree.Add(next);
						open.Enqueue(next);
					}
				}
			}
			if (!hasLeaves)
			{
				return;
			}
			felling = true;
			try
			{
				for (int i = 0; i < tree.Count; i++)
				{
					ServerManager.TryChangeBlock(tree[i], BuiltinBlocks.Air, player);
				}
			}
			finally
			{
				felling = false;
			}
		}
	}
}
