using BlockTypes.Builtin;
using Welremex;
using Welremex.Collections.Threadsafe;

/// <summary>
/// Water flows into the air beside and below it, a few blocks each frame: a water block placed, or the air
/// opening next to one, queues it to spread; each block it fills spreads in turn.
/// </summary>
public static class Water
{
	const int SpreadsPerTick = 32;

	static readonly Vector3Int[] flowDirections =
	{
		new Vector3Int(0, -1, 0),
		new Vector3Int(1, 0, 0),
		new Vector3Int(-1, 0, 0),
		new Vector3Int(0, 0, 1),
		new Vector3Int(0, 0, -1)
	};

	static readonly ThreadedQueue<Vector3Int> toSpread = new ThreadedQueue<Vector3Int>(16);

	public static void OnAdd(Vector3Int position, ushort type, Players.Player player)
	{
		toSpread.Enqueue(position);
	}

	/// <summary>
	/// A block next to water changed: if it became air, and is not above the water, the water flows into it.
	/// </summary>
	public static void OnUpdateAdjacent(ItemTypesServer.OnUpdateData data)
	{
		if (data.changedNewType == BuiltinBlocks.Air && data.updateOffset.y >= 0)
		{
			toSpread.EnqueueUnique(data.updatePosition);
		}
	}

	public static void Tick()
	{
		Vector3Int position;
		for (int i = 0; i < SpreadsPerTick && toSpread.TryDequeue(out position); i++)
		{
			ushort type;
			if (!World.TryGetTypeAt(position, out type) || type != BuiltinBlocks.Water)
			{
				continue;
			}
			for (int j = 0; j < flowDirections.Length; j++)
			{
				Vector3Int next = position + flowDirections[j];
				if (World.TryGetTypeAt(next, out type) && type == BuiltinBlocks.Air)
				{
					ServerManager.TryChangeBlock(next, BuiltinBlocks.Water);
				}
			}
		}
	}
}
