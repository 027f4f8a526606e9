using System.Collections.Generic;
using General.Networking;
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using Math = System.Math;

/// <summary>
/// A player's inventory on the server: the eight slots of the client's inventory bar. The client sends them all on each
/// change (SetInventory) and gets them on request (ClientMessageType.SetInventory), both as eight InventoryItems. A new one
/// starts with the world's initial inventory.
/// </summary>
public class Inventory
{
	public const int Size = 8;

	static readonly ThreadedDictionary<NetworkID, Inventory> inventories = new ThreadedDictionary<NetworkID, Inventory>();

	readonly Players.Player owner;
	readonly InventoryItem[] slots = new InventoryItem[Size];

	Inventory(Players.Player owner)
	{
		this.owner = owner;
	}

	public void SendUpdate()
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.SetInventory);
			for (int i = 0; i < Size; i++)
			{
				slots[i].ToBytes(builder);
			}
			NetworkWrapper.Send(builder.ToArray(), owner);
		}
	}

	public void ReceiveUpdate(ByteReader data)
	{
		for (int i = 0; i < Size; i++)
		{
			InventoryItem item = new InventoryItem(data);
			slots[i] = item.Type == 0 || item.Amount <= 0 ? InventoryItem.Empty : item;
		}
		owner.ShouldSave = true;
	}

	public void Clear(bool sendUpdate)
	{
		for (int i = 0; i < Size; i++)
		{
			slots[i] = InventoryItem.Empty;
		}
		owner.ShouldSave = true;
		if (sendUpdate)
		{
			SendUpdate();
		}
	}

	/// <summary>
	/// Adds the slots, in order, to the array.
	/// </summary>
	public void SaveJSON(JSONNode array)
	{
		for (int i = 0; i < Size; i++)
		{
			array.AddToArray(slots[i].GetJSON());
		}
	}

	public static Inventory GetInventory(Players.Player player)
	{
		Inventory inventory;
		if (!inventories.TryGetValue(player.ID, out inventory))
		{
			inventory = new Inventory(player);
			inventory.Fill(ServerManager.WorldSettings.InitialInventory);
			player.ShouldSave = true;
			if (!inventories.Add(player.ID, inventory))
			{
				return GetInventory(player);
			}
		}
		return inventory;
	}

	/// <summary>
	/// The player's inventory is a new one again (a colony reset).
	/// </summary>
	public static void Reset(Players.Player player)
	{
		inventories.Remove(player.ID);
		GetInventory(player).SendUpdate();
	}

	public static bool TryGetInventory(Players.Player player, out Inventory inventory)
	{
		return inventories.TryGetValue(player.ID, out inventory);
	}

	/// <summary>
	/// Loads the inventory saved with the player (an array of slots).
	/// </summary>
	public static void Load(Players.Player player, JSONNode array)
	{
		Inventory inventory = new Inventory(player);
		int i = 0;
		foreach (JSONNode child in array.LoopArray())
		{
			if (i == Size)
			{
				break;
			}
			InventoryItem item = new InventoryItem(child);
			inventory.slots[i++] = item.Type == 0 || item.Amount <= 0 ? InventoryItem.Empty : item;
		}
		inventories.Remove(player.ID);
		inventories.Add(player.ID, inventory);
	}

	/// <summary>
	/// A new world takes its initial inventory from the initial settings of the given name (see Stockpile.InitialSettingsFile);
	/// a loaded world has it in its settings, read again here as the item types are known now.
	/// </summary>
	public static void LoadInitial(bool isNewWorld, string initialSettingsType)
	{
		if (isNewWorld)
		{
			ServerManager.WorldSettings.InitialInventory = Stockpile.ReadInitialSettings(initialSettingsType, "inventory");
		}
		else
		{
			ServerManager.WorldSettings.ReloadSettingsExtension();
		}
	}

	/// <summary>
	/// Puts the items in the slots from the first, in stacks of at most their type's MaxStackSize, as far as they go.
	/// </summary>
	void Fill(List<InventoryItem> items)
	{
		int slot = 0;
		foreach (InventoryItem item in items)
		{
			int left = item.Type == 0 ? 0 : item.Amount;
			int stack = Math.Max(1, (int)ItemTypes.GetType(item.Type).MaxStackSize);
			while (left > 0 && slot < Size)
			{
				int amount = Math.Min(left, stack);
				slots[slot++] = new InventoryItem(item.Type, amount);
				left -= amount;
			}
		}
	}
}
