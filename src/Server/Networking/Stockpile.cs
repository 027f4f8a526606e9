using System.Collections.Generic;
using General.Networking;
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using Math = System.Math;

/// <summary>
/// A player's stockpile on the server: how many of each item type the colony holds. A new one starts with the world's
/// initial stockpile. A change marks it dirty, and SendDirtyStockpiles sends it to its owner (ClientMessageType.SetStockpile:
/// the count, then each type and amount). The client drags items out (ClientGrab) and in (ClientAdd, ClientAddWithCallback);
/// the server answers with what it drags next (ClientMessageType.SetStockpileGrabbing, an InventoryItem).
/// </summary>
public class Stockpile
{
	/// <summary>
	/// Initial settings by name (+server.initialsettings, "normal" by default), each with the "stockpile" and "inventory"
	/// a new world gives its players: arrays of { "type": name, "amount": n }.
	/// </summary>
	public const string InitialSettingsFile = "gamedata/settings/initialsettings.json";

	static readonly ThreadedDictionary<NetworkID, Stockpile> stockpiles = new ThreadedDictionary<NetworkID, Stockpile>();

	readonly Players.Player owner;
	readonly Dictionary<ushort, int> items = new Dictionary<ushort, int>();
	bool isDirty;

	Stockpile(Players.Player owner)
	{
		this.owner = owner;
	}

	public Players.Player Owner { get { return owner; } }

	public float TotalFood
	{
		get
		{
			float total = 0f;
			foreach (KeyValuePair<ushort, int> item in items)
			{
				total += item.Value * Math.Max(0f, ItemTypes.GetType(item.Key).NutritionalValue);
			}
			return total;
		}
	}

	public int AmountContained(ushort type)
	{
		int amount;
		return items.TryGetValue(type, out amount) ? amount : 0;
	}

	public bool Contains(InventoryItem item)
	{
		return AmountContained(item.Type) >= item.Amount;
	}

	public void Add(ushort type, int amount = 1)
	{
		if (type != 0 && amount > 0)
		{
			items[type] = AmountContained(type) + amount;
			SetDirty();
		}
	}

	public void Add(InventoryItem item)
	{
		Add(item.Type, item.Amount);
	}

	public void Add(List<InventoryItem> list)
	{
		for (int i = 0; i < list.Count; i++)
		{
			Add(list[i]);
		}
	}

	public bool TryRemove(InventoryItem item)
	{
		if (!Contains(item))
		{
			return false;
		}
		Remove(item.Type, item.Amount);
		return true;
	}

	/// <summary>
	/// Takes food until currentFood, raised by the nutritional value of what is taken, reaches desiredFood; false, taking
	/// nothing, if the stockpile has too little.
	/// </summary>
	public bool TryRemoveFood(ref float currentFood, float desiredFood)
	{
		if (currentFood + TotalFood < desiredFood)
		{
			return false;
		}
		foreach (ushort type in new List<ushort>(items.Keys))
		{
			if (currentFood >= desiredFood)
			{
				break;
			}
			float value = ItemTypes.GetType(type).NutritionalValue;
			if (value > 0f)
			{
				int taken = Math.Min(items[type], (int)Math.Ceiling((desiredFood - currentFood) / value));
				Remove(type, taken);
				currentFood += taken * value;
			}
		}
		return true;
	}

	/// <summary>
	/// The closest crate of the owner; Vector3Int.invalidPos if they have none.
	/// </summary>
	public Vector3Int ClosestCrate(Vector3Int position)
	{
		TrackedBlock crate = StockpileBlockTracker.GetClosest(owner.ID, position);
		return crate == null ? Vector3Int.invalidPos : crate.KeyLocation;
	}

	public void SerializeToJSON(JSONNode array)
	{
		foreach (KeyValuePair<ushort, int> item in items)
		{
			array.AddToArray(new InventoryItem(item.Key, item.Value).GetJSON());
		}
	}

	public void SendUpdate()
	{
		isDirty = false;
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.SetStockpile);
			builder.WriteVariable((uint)items.Count);
			foreach (KeyValuePair<ushort, int> item in items)
			{
				new InventoryItem(item.Key, item.Value).ToBytes(builder);
			}
			NetworkWrapper.Send(builder.ToArray(), owner);
		}
	}

	/// <summary>
	/// The client drops what it drags (a ushort type, an int amount) into the stockpile.
	/// </summary>
	public void ClientAdd(ByteReader data)
	{
		Add(data.ReadU16(), data.ReadS32());
		SendGrabbing(InventoryItem.Empty);
	}

	/// <summary>
	/// As ClientAdd, followed by what the client drags afterwards (a ushort type, an int amount).
	/// </summary>
	public void ClientAddWithCallback(ByteReader data)
	{
		Add(data.ReadU16(), data.ReadS32());
		SendGrabbing(new InventoryItem(data.ReadU16(), data.ReadS32()));
	}

	/// <summary>
	/// The client takes up to an amount of a type (a ushort type, an int amount) out to drag.
	/// </summary>
	public void ClientGrab(ByteReader data)
	{
		ushort type = data.ReadU16();
		int amount = Math.Min(data.ReadS32(), AmountContained(type));
		if (amount > 0)
		{
			Remove(type, amount);
			SendGrabbing(new InventoryItem(type, amount));
		}
		else
		{
			SendGrabbing(InventoryItem.Empty);
		}
	}

	public static Stockpile GetStockPile(Players.Player player)
	{
		Stockpile pile;
		if (!stockpiles.TryGetValue(player.ID, out pile))
		{
			pile = new Stockpile(player);
			pile.Add(ServerManager.WorldSettings.InitialStockpile);
			if (!stockpiles.Add(player.ID, pile))
			{
				return GetStockPile(player);
			}
		}
		return pile;
	}

	/// <summary>
	/// The player's stockpile is a new one again (a colony reset).
	/// </summary>
	public static void Reset(Players.Player player)
	{
		stockpiles.Remove(player.ID);
		GetStockPile(player).SetDirty();
	}

	public static bool TryGetStockpile(Players.Player player, out Stockpile pile)
	{
		return stockpiles.TryGetValue(player.ID, out pile);
	}

	/// <summary>
	/// Loads the stockpile saved with the player (an array of items).
	/// </summary>
	public static void Load(Players.Player player, JSONNode array)
	{
		Stockpile pile = new Stockpile(player);
		foreach (JSONNode child in array.LoopArray())
		{
			InventoryItem item = new InventoryItem(child);
			if (item.Type != 0 && item.Amount > 0)
			{
				pile.items[item.Type] = pile.AmountContained(item.Type) + item.Amount;
			}
		}
		stockpiles.Remove(player.ID);
		stockpiles.Add(player.ID, pile);
	}

	/// <summary>
	/// A new world takes its initial stockpile from the initial settings of the given name; a loaded world has it in its
	/// settings, read again here as the item types are known now.
	/// </summary>
	public static void LoadInitial(bool isNewWorld, string initialSettingsType)
	{
		if (isNewWorld)
		{
			ServerManager.WorldSettings.InitialStockpile = ReadInitialSettings(initialSettingsType, "stockpile");
		}
		else
		{
			ServerManager.WorldSettings.ReloadSettingsExtension();
		}
	}

	public static void SendDirtyStockpiles()
	{
		stockpiles.ForeachValue(pile =>
		{
			if (pile.isDirty)
			{
				pile.SendUpdate();
			}
		});
	}

	internal static List<InventoryItem> ReadInitialSettings(string initialSettingsType, string key)
	{
		List<InventoryItem> list = new List<InventoryItem>();
		JSONNode root, settings, array;
		if (JSON.Deserialize(InitialSettingsFile, out root, false) && root.TryGetChild(initialSettingsType, out settings) && settings.TryGetChild(key, out array))
		{
			foreach (JSONNode child in array.LoopArray())
			{
				list.Add(new InventoryItem(child));
			}
		}
		else
		{
			Log.WriteWarning("No initial {0} [{1}] in {2}", key, initialSettingsType, InitialSettingsFile);
		}
		return list;
	}

	void Remove(ushort type, int amount)
	{
		int left = AmountContained(type) - amount;
		if (left > 0)
		{
			items[type] = left;
		}
		else
		{
			items.Remove(type);
		}
		SetDirty();
	}

	void SetDirty()
	{
		isDirty = true;
		owner.ShouldSave = true;
	}

	void SendGrabbing(InventoryItem item)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.SetStockpileGrabbing);
			item.ToBytes(builder);
			NetworkWrapper.Send(builder.ToArray(), owner);
		}
	}
}
