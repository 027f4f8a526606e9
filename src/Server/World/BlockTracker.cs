using System;
using Welremex;
using Welremex.JSON;
using Welremex.Collections;

/// <summary>
/// The tracked blocks of one kind (banners, beds, crates), by position and by owner, saved in the world's
/// folder as NAME.json: an object of owner ids, each an array of the blocks' JSON. Not thread-safe.
/// </summary>
public class BlockTracker<T> where T : TrackedBlock, new()
{
	readonly string name;
	readonly SortedList<Vector3Int, T> byPosition = new SortedList<Vector3Int, T>(16);
	readonly System.Collections.Generic.Dictionary<NetworkID, SortedList<Vector3Int, T>> byOwner = new System.Collections.Generic.Dictionary<NetworkID, SortedList<Vector3Int, T>>();

	/// <summary>
	/// Loads the blocks saved in the world of ServerManager.WorldName.
	/// </summary>
	public BlockTracker(string name)
	{
		this.name = name;
		JSONNode root;
		if (!JSON.Deserialize(FilePath, out root, false))
		{
			return;
		}
		foreach (System.Collections.Generic.KeyValuePair<string, JSONNode> ownerNode in root.LoopObject())
		{
			NetworkID id;
			if (!NetworkID.TryParse(ownerNode.Key, out id))
			{
				Log.WriteError("Failed to parse {0} as ID, skipping its {1} blocks", ownerNode.Key, name);
				continue;
			}
			Players.Player player = Players.GetPlayer(id);
			foreach (JSONNode blockNode in ownerNode.Value.LoopArray())
			{
				try
				{
					Add((T)new T().InitializeFromJSON(player, blockNode));
				}
				catch (Exception e)
				{
					Log.WriteException("Exception loading a {0} block:", e, name);
				}
			}
		}
		Log.Write("[Initializing] Loaded {0} {1} blocks", byPosition.Count, name);
	}

	string FilePath { get { return string.Format("gamedata/savegames/{0}/{1}.json", ServerManager.WorldName, name); } }

	/// <summary>
	/// Every block by position; the tracker's own list, not a copy.
	/// </summary>
	public SortedList<Vector3Int, T> BorrowedListByPosition { get { return byPosition; } }

	/// <summary>
	/// Adds the block, replacing one at its position. Blocks without an owner are not tracked.
	/// </summary>
	public void Add(T block)
	{
		if (block.Owner == null)
		{
			return;
		}
		Remove(block.KeyLocation);
		byPosition.Add(block.KeyLocation, block);
		SortedList<Vector3Int, T> list;
		if (!byOwner.TryGetValue(block.Owner.ID, out list))
		{
			list = new SortedList<Vector3Int, T>(4);
			byOwner[block.Owner.ID] = list;
		}
		list.Add(block.KeyLocation, block);
	}

	public bool Remove(Vector3Int position)
	{
		T block;
		if (!byPosition.TryGetValue(position, out block))
		{
			return false;
		}
		byPosition.Remove(position);
		SortedList<Vector3Int, T> list;
		if (byOwner.TryGetValue(block.Owner.ID, out list))
		{
			list.Remove(position);
			if (list.Count == 0)
			{
				byOwner.Remove(block.Owner.ID);
			}
		}
		block.OnRemove();
		return true;
	}

	public bool TryGetAt(Vector3Int position, out T block)
	{
		return byPosition.TryGetValue(position, out block);
	}

	public bool Contains(Vector3Int position)
	{
		return byPosition.Contains(position);
	}

	public bool Contains(Players.Player player, Vector3Int position)
	{
		SortedList<Vector3Int, T> list = GetList(player);
		return list != null && list.Contains(position);
	}

	public int GetCount(Players.Player player)
	{
		SortedList<Vector3Int, T> list = GetList(player);
		return list == null ? 0 : list.Count;
	}

	/// <summary>
	/// The player's blocks by position, or null if they have none; the tracker's own list.
	/// </summary>
	public SortedList<Vector3Int, T> GetList(Players.Player player)
	{
		SortedList<Vector3Int, T> list;
		byOwner.TryGetValue(player.ID, out list);
		return list;
	}

	/// <summary>
	/// A block of the owner (the lowest position), or null.
	/// </summary>
	public T GetByOwner(NetworkID owner)
	{
		SortedList<Vector3Int, T> list;
		return byOwner.TryGetValue(owner, out list) ? list.GetValueAtIndex(0) : null;
	}

	/// <summary>
	/// The owner's block that the evaluation gives the least value; float.MaxValue rules a block out.
	/// Null if none is left.
	/// </summary>
	public T GetByOwnerWhereMinimum(NetworkID owner, Func<T, float> evaluate)
	{
		SortedList<Vector3Int, T> list;
		if (!byOwner.TryGetValue(owner, out list))
		{
			return null;
		}
		T best = null;
		float bestValue = float.MaxValue;
		for (int i = 0; i < list.Count; i++)
		{
			float value = evaluate(list.GetValueAtIndex(i));
			if (value < bestValue)
			{
				best = list.GetValueAtIndex(i);
				bestValue = value;
			}
		}
		return best;
	}

	/// <summary>
	/// The block nearest to the position (by its largest axis distance) within the distance on every axis.
	/// </summary>
	public bool ContainsBlockWithinDistanceByAxis(Vector3Int position, int axisDistance, out T found)
	{
		found = null;
		int bestDistance = int.MaxValue;
		for (int i = 0; i < byPosition.Count; i++)
		{
			int distance = (byPosition.GetKeyAtIndex(i) - position).MaxPartAbs;
			if (distance <= axisDistance && distance < bestDistance)
			{
				found = byPosition.GetValueAtIndex(i);
				bestDistance = distance;
			}
		}
		return found != null;
	}

	public void Save()
	{
		JSONNode root = new JSONNode(NodeType.Object);
		foreach (System.Collections.Generic.KeyValuePair<NetworkID, SortedList<Vector3Int, T>> ownerBlocks in byOwner)
		{
			JSONNode array = new JSONNode(NodeType.Array);
			for (int i = 0; i < ownerBlocks.Value.Count; i++)
			{
				JSONNode node = ownerBlocks.Value.GetValueAtIndex(i).GetJSON();
				if (node != null)
				{
					array.AddToArray(node);
				}
			}
			root[ownerBlocks.Key.ToString()] = array;
		}
		JSON.Serialize(FilePath, root, 2);
	}
}
