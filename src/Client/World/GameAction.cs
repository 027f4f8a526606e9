using System.Collections.Generic;
using General.Networking;
using Shared;
using Welremex;

/// <summary>
/// The player's block changes: sent to the server (ServerMessageType.ChangeBlock) and made at once in the client's world,
/// ahead of the server's answer (TryBlockChangeResult, one per change, in order): a refused change is undone and the
/// item used for it comes back; the items of a removed block go to the inventory (or the stockpile when it is full).
/// </summary>
public static class GameAction
{
	struct QueuedAction
	{
		public Vector3Int position;
		public ushort typeOld;
		public InventoryItem usedItem;
	}

	static readonly Queue<QueuedAction> queuedActions = new Queue<QueuedAction>();

	/// <summary>
	/// Whether a change waits for the server's answer.
	/// </summary>
	public static bool HasActionQueued { get { return queuedActions.Count > 0; } }

	/// <summary>
	/// Removes the block hit (isRemoving) or builds data.typeToBuild against it (using up the selected item).
	/// </summary>
	public static void MakeBlock(ref PlayerClickedData data, bool isRemoving)
	{
		if (Data.World == null)
		{
			return;
		}
		Vector3Int position = isRemoving ? data.VoxelHit : data.VoxelBuild;
		ushort typeNew = isRemoving ? (ushort)0 : data.typeToBuild; // 0: air
		ushort typeOld;
		if (!Data.World.TryGetTypeAt(position, out typeOld))
		{
			return;
		}

		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ServerMessageType.ChangeBlock);
			builder.Write((byte)0); // 0: the player's own change (1 would be a script's)
			builder.Write(position);
			builder.Write(typeNew);
			data.ClickToBytes(builder, isRemoving ? PlayerClickedData.ClickType.Left : PlayerClickedData.ClickType.Right);
			ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
		}

		InventoryItem usedItem = InventoryItem.Empty;
		if (!isRemoving)
		{
			if (Inventory.GetSelectionIndex() >= 0)
			{
				usedItem = new InventoryItem(Inventory.GetSelectedType(), 1);
				Inventory.SubtractSelected();
			}
			string placeAudio = ItemTypes.GetType(typeNew).OnPlaceAudio;
			if (placeAudio != null)
			{
				AudioManager.Play(position.Vector, placeAudio, 1f);
			}
		}

		queuedActions.Enqueue(new QueuedAction
		{
			position = position,
			typeOld = typeOld,
			usedItem = usedItem
		});
		Data.World.SetTypeAt(position, typeNew);
	}

	/// <summary>
	/// ClientMessageType.TryBlockChangeResult: bool done, s32 item count, the items (InventoryItem.ToBytes) the player
	/// gets from it.
	/// </summary>
	public static void ReceiveResult(ByteReader reader)
	{
		bool success = reader.ReadBool();
		int count = reader.ReadS32();

		if (queuedActions.Count > 0)
		{
			QueuedAction action = queuedActions.Dequeue();
			if (!success)
			{
				Log.Write("Block change at {0} refused by the server", action.position);
				if (Data.World != null)
				{
					Data.World.SetTypeAt(action.position, action.typeOld);
				}
				GiveItem(action.usedItem);
			}
		}

		for (int i = 0; i < count; i++)
		{
			GiveItem(new InventoryItem(reader));
		}
	}

	static void GiveItem(InventoryItem item)
	{
		if (item.Type == 0 || item.Amount <= 0)
		{
			return;
		}
		if (!Inventory.Add(ref item))
		{
			Stockpile.Add(item);
		}
	}

	public static void Reset()
	{
		queuedActions.Clear();
	}
}
