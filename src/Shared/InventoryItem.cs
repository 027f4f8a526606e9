using Welremex;
using Welremex.JSON;

/// <summary>
/// An amount of one item type, as stacks in inventories, stockpiles and recipes hold them.
/// </summary>
public struct InventoryItem
{
	public static readonly InventoryItem Empty = new InventoryItem(0, 0);

	public readonly ushort Type;
	public readonly int Amount;

	public InventoryItem(ushort type, int amount)
	{
		Type = type;
		Amount = amount;
	}

	/// <summary>
	/// Reads { "type": name, "amount": n } as recipes and saved inventories hold it; an unknown name gives type 0.
	/// </summary>
	public InventoryItem(JSONNode node)
	{
		string name;
		ushort type = 0;
		if (node.TryGetAs("type", out name))
		{
			ItemTypes.IndexLookup.TryGetIndex(name, out type);
		}
		Type = type;
		Amount = node.GetAsOrDefault("amount", 1);
	}

	public InventoryItem(ByteReader reader) : this(reader.ReadVariableUShort(), (int)reader.ReadVariableUInt())
	{
	}

	public void ToBytes(ByteBuilder builder)
	{
		builder.WriteVariable(Type);
		builder.WriteVariable((uint)Amount);
	}

	public JSONNode GetJSON()
	{
		return new JSONNode(NodeType.Object).SetAs("type", ItemTypes.IndexLookup.GetName(Type)).SetAs("amount", Amount);
	}

	public static InventoryItem operator +(InventoryItem item, int amount)
	{
		return new InventoryItem(item.Type, item.Amount + amount);
	}

	public static InventoryItem operator -(InventoryItem item, int amount)
	{
		return new InventoryItem(item.Type, item.Amount - amount);
	}

	public static bool operator ==(InventoryItem a, InventoryItem b)
	{
		return a.Type == b.Type && a.Amount == b.Amount;
	}

	public static bool operator !=(InventoryItem a, InventoryItem b)
	{
		return !(a == b);
	}

	public override bool Equals(object obj)
	{
		return obj is InventoryItem && this == (InventoryItem)obj;
	}

	public override int GetHashCode()
	{
		return Type ^ (Amount << 16);
	}
}
