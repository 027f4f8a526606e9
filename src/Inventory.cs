/*
 * Holds the client-side eight-slot inventory and the current hotbar selection. Methods that change
 * storage clear the interface-synced flag and call SendUpdate, which sends the whole inventory to
 * the server and marks the crafting menu dirty. LoadFromBytes overwrites storage from a received
 * message without sending anything back. Selection indexes -2 and -1 stand for the command and
 * banner tools rather than storage slots.
 */
using General.Networking;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Welremex.AI.Areas;
using Welremex.Tools;
using BlockTypes.Builtin;
using System.Collections.Generic;
using Welremex.UI.Localization;
using ColonySurvival.Client.UI.Ingame;

#pragma warning disable 1591

public static class Inventory {

	/// <summary>
	/// Fixed at SIZE entries filled in the static constructor; slots are replaced, never added or
	/// removed.
	/// </summary>
	private static readonly List<InventoryItem> storage;

	private static int idxSelected;
	/// <summary>
	/// Cleared on every local or loaded change; it is set back to true only through
	/// IsInterfaceSynchronized.
	/// </summary>
	private static bool interfaceSynced;
	public const int SIZE = 8;

	static Inventory () {
		storage = new List<InventoryItem>(Inventory.SIZE);
		for (int i = 0; i < Inventory.SIZE; i++) {
			storage.Add(default(InventoryItem));
		}
	}

	public static bool IsInterfaceSynchronized {
		get {
			return interfaceSynced;
		}
		set {
			interfaceSynced = value;
		}
	}

	/// <summary>
	/// Resets the selection and the sync flag but leaves slot contents as they are.
	/// </summary>
	public static void Release () {
		idxSelected = 0;
		interfaceSynced = false;
	}

	public static void RequestServer () {
		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write(ServerMessageType.RequestInventoryData);
			ClientWrapper.Send(builder.ToArray(),NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	public static bool Subtract (InventoryItem item) {
		return Subtract(item.Type,item.Amount);
	}

	/// <summary>
	/// Fails without changing anything when the total across slots is short. Otherwise it takes
	/// from matching slots in index order and clears emptied ones; e.g. 5 needed with stacks of 3
	/// then 4: the first drops to 0 and is cleared, the second drops to 2.
	/// </summary>
	public static bool Subtract (ushort type, int amount) {
		if (Inventory.Contains(type) < amount) {
			return false;
		}
		int original = amount;
		for (int i = 0; i < Inventory.SIZE; i++) {
			InventoryItem storeStack = Inventory.storage[i];
			if (storeStack.Type == type) {
				int sub = Welremex.Math.Min(amount,storeStack.Amount);
				amount -= sub;
				storeStack -= sub;
				Inventory.storage[i] = (storeStack.Amount > 0) ? storeStack : default(InventoryItem);
				if (amount <= 0) {
					interfaceSynced = false;
					Inventory.SendUpdate();
					return true;
				}
			}
		}
		// Syncs whenever some stacks were already reduced before the loop ended.
		if (original != amount) {
			interfaceSynced = false;
			Inventory.SendUpdate();
		}
		return false;
	}

	/// <summary>
	/// Removes exactly one item, and only if the slot holds the given type with a positive amount;
	/// an index outside 0 to SIZE-1 throws from the list indexer.
	/// </summary>
	public static bool TrySubtractIndex (int index, ushort type) {
		if (Inventory.storage[index].Type != type) {
			return false;
		}
		if (Inventory.storage[index].Amount <= 0) {
			return false;
		}
		Inventory.storage[index] = Inventory.storage[index] -1;
		if (Inventory.storage[index].Amount <= 0) {
			Inventory.storage[index] = InventoryItem.Empty;
		}
		IsInterfaceSynchronized = false;
		SendUpdate();
		return true;
	}

	/// <summary>
	/// item is updated in place, so after a false return it holds what did not fit. Partial stacks
	/// of the same type are topped up first, then empty slots take up to maxStack each. An item
	/// with type 0 or a non-positive amount counts as added.
	/// </summary>
	public static bool Add (ref InventoryItem item) {
		if (item.Type == 0 || item.Amount <= 0) {
			return true;
		}
		int maxStack = ItemTypes.GetType(item.Type).MaxStackSize;
		int original = item.Amount;
		bool placed = false;
		for (int i = 0; i < Inventory.SIZE; i++) {
			InventoryItem storeStack = Inventory.storage[i];
			if (storeStack.Type == item.Type && storeStack.Amount < maxStack) {
				// On overflow this stack is filled to maxStack and the rest carries on; e.g.
				// maxStack 50, stack 45, adding 10: the slot becomes 50, item becomes 10 + 45 - 50
				// = 5, and the search continues.
				if (storeStack.Amount + item.Amount > maxStack) {
					// split item
					Inventory.storage[i] = new InventoryItem(storeStack.Type,maxStack);
					item = item + storeStack.Amount - maxStack;
					continue;
				}
				Inventory.storage[i] = storeStack + item.Amount;
				item = default(InventoryItem);
				placed = true;
				break;
			}
		}
		if (!placed) {
			for (int j = 0; j < Inventory.SIZE; j++) {
				if (Inventory.storage[j].Type == 0) {
					// place all possible
					int addAmount = Welremex.Math.Min(maxStack,item.Amount);
					Inventory.storage[j] = new InventoryItem(item.Type,addAmount);
					item = item - addAmount;
					if (item.Amount <= 0) {
						placed = true;
						break;
					}
				}
			}
		}
		// Sends only if part of the item was placed; a fully rejected item leaves storage and the
		// server untouched.
		if (!placed) {
			if (item.Amount != original) {
				SendUpdate();
				interfaceSynced = false;
			}
			return false;
		}

		SendUpdate();
		interfaceSynced = false;
		return true;
	}
	
	public static InventoryItem GetAt (int i) {
		return Inventory.storage[i];
	}

	public static ushort GetTypeAt (int i) {
		return Inventory.storage[i].Type;
	}

	public static int GetAmountAt (int i) {
		return Inventory.storage[i].Amount;
	}

	public static void SetAt (int index, ushort type, int amount) {
		SetAt(index,new InventoryItem(type,amount));
	}

	public static void SetAt (int index, InventoryItem spot) {
		Inventory.storage[index] = spot;
		interfaceSynced = false;
		SendUpdate();
	}

	/// <summary>
	/// Sums the amounts of all slots holding the type; returns 0 when none do.
	/// </summary>
	public static int Contains (ushort type) {
		int amount = 0;
		for (int i = 0; i < storage.Count; i++) {
			if (Inventory.storage[i].Type == type) {
				amount += Inventory.storage[i].Amount;
			}
		}
		return amount;
	}

	public static int GetSelectionIndex () {
		return idxSelected;
	}

	public static int GetSelectedAmount () {
		// Tool pseudo-slots report an amount of 1.
		return (idxSelected < 0) ? 1 : Inventory.storage[idxSelected].Amount;
	}

	public static ushort GetSelectedType () {
		// -2 and -1 map to tools instead of storage slots.
		if (idxSelected == -2) {
			return BuiltinBlocks.CommandTool;
		}
		if (idxSelected == -1) {
			return BuiltinBlocks.BannerTool;
		}
		InventoryItem invitem = Inventory.storage[idxSelected];
		return invitem.Type;
	}

	/// <summary>
	/// Reads SIZE type and amount pairs in slot order. It does not call SendUpdate, so loading does
	/// not echo back to the server.
	/// </summary>
	public static void LoadFromBytes (ByteReader d) {
		for (int i = 0; i < Inventory.SIZE; i++) {
			Inventory.storage[i] = new InventoryItem(d.ReadVariableUShort(),(int)d.ReadVariableUInt());
		}
		interfaceSynced = false;
	}

	/// <summary>
	/// Wraps from the last slot to the command tool; with SIZE 8: 7 goes to -2, -2 to -1 and -1 to
	/// 0. ScrollUp reverses this, sending -2 to 7.
	/// </summary>
	public static void ScrollDown () {
		Select((idxSelected == Inventory.SIZE -1) ? -2 : idxSelected + 1);
	}

	public static void ScrollUp () {
		Select((idxSelected == -2) ? Inventory.SIZE -1 : idxSelected -1);
	}

	/// <summary>
	/// idxSelected must be set before GetSelectedType, which reads it. Area tracking is on only for
	/// the command tool or a crate, and the job selection is cleared whenever the command tool is
	/// not selected; a selected type of 0 clears the bar description.
	/// </summary>
	public static void Select (int i) {
		idxSelected = i;

		ushort selectedType = Inventory.GetSelectedType();
		AreaTracker.SetActive(selectedType == BuiltinBlocks.CommandTool || selectedType == BuiltinBlocks.Crate);
		if (selectedType != BuiltinBlocks.CommandTool) {
			ToolJobs.ClearSelection();
		}
		ManagementObject.GetInventoryBar().SetIndex(i);
		ManagementObject.SetInventoryBarDescription((selectedType == 0) ? null : Locale.GetTypeTranslation(selectedType));
	}

	/// <summary>
	/// Does nothing for the tool pseudo-slots.
	/// </summary>
	public static void SubtractSelected () {
		if (idxSelected < 0) {
			return;
		}
		InventoryItem invitem = Inventory.storage[idxSelected];
		invitem = invitem -1;
		Inventory.storage[idxSelected] = ((invitem.Amount > 0) ? invitem : default(InventoryItem));
		interfaceSynced = false;
		SendUpdate();
	}

	/// <summary>
	/// Sends the full inventory, not just the changed slot, with reliable buffered delivery.
	/// </summary>
	private static void SendUpdate () {
		ClientWrapper.Send(GetBytes(),NetworkMessageReliability.ReliableWithBuffering);
		InventoryCraftingMenu.SetDirty();
	}

	private static byte[] GetBytes () {
		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write(ServerMessageType.SetInventoryData);
			for (int i = 0; i < Inventory.SIZE; i++) {
				Inventory.storage[i].ToBytes(builder);
			}
			return builder.ToArray();
		}
	}
}
