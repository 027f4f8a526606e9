/*
 * Beds span two blocks: a head (BedXP, BedXN, BedZP or BedZN), which is tracked, and an end block
 * one step along the named axis. OnAdd places the matching end. If that spot is occupied, it
 * reverts the head on the main thread and refunds one Bed to the owner's stockpile. OnRemove
 * clears the partner of either half, then untracks the head and sends the owner packet 20 with
 * their bed count.
 */
using BlockTypes;
using BlockTypes.Builtin;
using static ModLoader;
using Welremex;
using Welremex.Threading;
using static Players;

[ModManager]
public static class BedBlockTracker
{
	private static BlockTracker<BedBlock> tracker;

	[ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.loadbedblocks")]
	[ModCallbackDependsOn("welremex.server.loadbanners")]
	private static void Load()
	{
		tracker = new BlockTracker<BedBlock>("bedblock");
	}

	[ModCallback(EModCallbackType.OnQuit, "welremex.server.savebedblocks")]
	[ModCallback(EModCallbackType.OnAutoSaveWorld, "welremex.server.autosavebedblocks")]
	private static void Save()
	{
		if (tracker != null)
		{
			tracker.Save();
		}
	}

	private static bool SetBlockHelper(Vector3Int position, ushort newType)
	{
		// Refuses to place a non-zero type on a position that already holds a non-zero type.
		// Clearing to 0 always goes ahead.
		if (newType != 0 && World.TryGetTypeAt(position, out ushort type) && type != 0)
		{
			return false;
		}
		World.TrySetTypeAt(position, newType);
		ServerManager.SendBlockChange(position, newType);
		return true;
	}

	public static void OnAdd(Vector3Int position, ushort type, Player player)
	{
		bool placed;
		if (type == BuiltinBlocks.BedXP)
		{
			// A BedXP head at (5,y,z) gets a BedEndXN at (6,y,z), and each direction pairs with
			// the opposite end type.
			placed = SetBlockHelper(position.Add(1, 0, 0), BuiltinBlocks.BedEndXN);
		}
		else if (type == BuiltinBlocks.BedXN)
		{
			placed = SetBlockHelper(position.Add(-1, 0, 0), BuiltinBlocks.BedEndXP);
		}
		else if (type == BuiltinBlocks.BedZP)
		{
			placed = SetBlockHelper(position.Add(0, 0, 1), BuiltinBlocks.BedEndZN);
		}
		else if (type == BuiltinBlocks.BedZN)
		{
			placed = SetBlockHelper(position.Add(0, 0, -1), BuiltinBlocks.BedEndZP);
		}
		else
		{
			// Types other than the four heads are neither tracked nor paired.
			return;
		}
		if (!placed)
		{
			// Runs on the main thread. It sets the head position to 0 and adds one Bed to the
			// player's stockpile.
			ThreadManager.InvokeOnMainThread(delegate
			{
				ServerManager.TryChangeBlock(position, 0, player, ServerManager.SetBlockFlags.None);
				Stockpile stockPile = Stockpile.GetStockPile(player);
				stockPile.Add(BuiltinBlocks.Bed, 1);
			});
			return;
		}
		// A bed is tracked only when its end block was placed.
		tracker.Add(new BedBlock(position, player, type));
		SendCount(player);
	}

	public static bool TryGet(Vector3Int position, out BedBlock block)
	{
		if (tracker.TryGetAt(position, out block))
		{
			return true;
		}
		block = null;
		return false;
	}

	public static void OnRemove(Vector3Int position, ushort type, Player player)
	{
		ushort otherType;
		if (type == BuiltinBlocks.BedXP)
		{
			// The partner is cleared only if it is the matching end type, so other blocks at that
			// spot stay.
			if (World.TryGetTypeAt(position.Add(1, 0, 0), out otherType) && otherType == BuiltinBlocks.BedEndXN)
			{
				SetBlockHelper(position.Add(1, 0, 0), 0);
			}
		}
		else if (type == BuiltinBlocks.BedXN)
		{
			if (World.TryGetTypeAt(position.Add(-1, 0, 0), out otherType) && otherType == BuiltinBlocks.BedEndXP)
			{
				SetBlockHelper(position.Add(-1, 0, 0), 0);
			}
		}
		else if (type == BuiltinBlocks.BedZP)
		{
			if (World.TryGetTypeAt(position.Add(0, 0, 1), out otherType) && otherType == BuiltinBlocks.BedEndZN)
			{
				SetBlockHelper(position.Add(0, 0, 1), 0);
			}
		}
		else if (type == BuiltinBlocks.BedZN)
		{
			if (World.TryGetTypeAt(position.Add(0, 0, -1), out otherType) && otherType == BuiltinBlocks.BedEndZP)
			{
				SetBlockHelper(position.Add(0, 0, -1), 0);
			}
		}
		else if (type == BuiltinBlocks.BedEndXP)
		{
			// For end blocks, position moves to the head so the tracker lookup below uses the
			// head's key.
			position = position.Add(1, 0, 0);
			if (World.TryGetTypeAt(position, out otherType) && otherType == BuiltinBlocks.BedXN)
			{
				SetBlockHelper(position, 0);
			}
		}
		else if (type == BuiltinBlocks.BedEndXN)
		{
			position = position.Add(-1, 0, 0);
			if (World.TryGetTypeAt(position, out otherType) && otherType == BuiltinBlocks.BedXP)
			{
				SetBlockHelper(position, 0);
			}
		}
		else if (type == BuiltinBlocks.BedEndZP)
		{
			position = position.Add(0, 0, 1);
			if (World.TryGetTypeAt(position, out otherType) && otherType == BuiltinBlocks.BedZN)
			{
				SetBlockHelper(position, 0);
			}
		}
		else
		{
			// Any type that is not a bed part returns without touching the tracker.
			if (type != BuiltinBlocks.BedEndZN)
			{
				return;
			}
			position = position.Add(0, 0, -1);
			if (World.TryGetTypeAt(position, out otherType) && otherType == BuiltinBlocks.BedZP)
			{
				SetBlockHelper(position, 0);
			}
		}
		if (tracker.TryGetAt(position, out BedBlock found))
		{
			tracker.Remove(position);
			// The count is sent to the stored owner, not to the player who removed the block.
			SendCount(found.Owner);
		}
	}

	public static BedBlock GetClosest(NetworkID networkID, Vector3Int positionStockpileBase)
	{
		// Used or invalid beds score float.MaxValue, so any free valid bed ranks ahead of them.
		// Squared distance keeps the same order without a square root.
		return tracker.GetByOwnerWhereMinimum(networkID, (BedBlock bed) => bed.IsUsed || !bed.IsValid ? float.MaxValue : (positionStockpileBase - bed.KeyLocation).SqrMagnitude);
	}

	public static void SendCount(Player player)
	{
		if (player.ShouldSendData)
		{
			using (ByteBuilder val = ByteBuilder.Get())
			{
				// Packet 20 carries the player's tracked bed count as a variable-length value.
				val.Write((ushort)20);
				val.WriteVariable(tracker.GetCount(player));
				NetworkWrapper.Send(val.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
	}

	public static int GetCount(Player player)
	{
		return tracker.GetCount(player);
	}
}
