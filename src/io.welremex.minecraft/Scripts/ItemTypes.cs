/*
 * Keeps a process-wide registry of item types: a dictionary from a ushort index to an ItemType, a
 * name-to-index table in IndexLookup, a solidity bit per index and a lazily built list of types
 * that have categories. ReadTypesMapping fills IndexLookup from a compressed JSON object, and
 * ReadTypes then decodes each ItemType from a compressed stream and sends it through RegisterType.
 * GetType, ParentItemType and BuiltinBlocks.ResolveIndices all resolve names through IndexLookup,
 * so the mapping has to be loaded before those lookups. GetBytes and ItemType.GetBytes write the
 * same field order that the ItemType(ByteReader) constructor reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using UnityEngine;

public static class ItemTypes
{
    /// <summary>
    /// One possible drop when an item is removed: a stack of some type and amount, plus a relative
    /// weight that is compared only against the other entries in the same list.
    /// </summary>
    public struct ItemTypeDrops
    {
        public InventoryItem item;
        public double chance;

        public ItemTypeDrops(ushort type, int amount, double chance)
        {
            item = new InventoryItem(type, amount);
            this.chance = chance;
        }

        /// <summary>
        /// Select a random item, weighted by its chance to drop.
        /// </summary>
        public static InventoryItem GetWeightedRandom(List<ItemTypeDrops> drops)
        {
            // Zero entries return a default InventoryItem. One entry is returned whatever its
            // chance is, so the random roll is skipped.
            var count = drops.Count;
            // we want a list with more than 1 item in it, less is pointless
            if (count > 1)
            {
                // sum the total chance of all affordances
                var totalChance = 0.0;
                // The weights need not add up to 1. Chances 1 and 3 give a total of 4, so the
                // second entry is picked about three times as often as the first.
                for (int i = 0; i < count; i++)
                {
                    totalChance += drops[i].chance;
                }
                
                // roll between 0 and total chance
                totalChance = Welremex.Random.NextDouble(0, totalChance);
                
                // now go along the item list and subtract chance
                for (int i = 0; i < count; i++)
                {
                    // Walks the list subtracting each weight from the roll. With weights 1 and 3
                    // and a roll of 2.5: 2.5 - 1 = 1.5 is still above zero, then 1.5 - 3 = -1.5
                    // selects the second entry.
                    totalChance -= drops[i].chance;
                    // Checking for the last index means the final entry is returned even if
                    // rounding leaves the remaining roll slightly above zero.
                    if (totalChance <= 0 || i == count - 1)
                    {
                        // our subtracting hit zero or below, return that item
                        return drops[i].item;
                    }
                }
                // if we get here we somehow missed? return nothing
                return new InventoryItem();
            }
            else if (count == 1)
            {
                // if we only have one item here, we return that item
                return drops[0].item;
            }
            else
            {
                return new InventoryItem();
            }
        }
    }

    /// <summary>
    /// Describes one item or block kind. Serialization through the reader constructor and GetBytes
    /// must stay field-for-field in step, because the stream carries no field names.
    /// </summary>
    public class ItemType
    {
        public ushort ItemIndex;
        public string Name;
        public ushort MaxStackSize;

        public float NutritionalValue;
        public int DestructionTime;
        public JSONNode CustomDataNode;

        public Color32 Color;
        public string Mesh;
        public string Icon;   
        public string OnRemoveAudio;
        public string OnPlaceAudio;

        public string ParentType;
        public string RotatedXPlus;
        public string RotatedXMinus;
        public string RotatedZPlus;
        public string RotatedZMinus;

        public string SideAll;
        public string SideXPlus;
        public string SideXMinus;
        public string SideYPlus;
        public string SideYMinus;
        public string SideZPlus;
        public string SideZMinus;

        public List<string> Categories;
        public List<ItemTypeDrops> OnRemoveItems;

        public List<BoundsPip> BoxColliders;

        public ItemTypeFlags TypeFlags;

        public ItemType()
        {
        }

        /// <summary>
        /// Reads fields in exactly the order GetBytes writes them. Adding, removing or reordering a
        /// field on only one side misaligns every field after it.
        /// </summary>
        public ItemType(ByteReader reader)
        {
            ItemIndex = reader.ReadVariableUShort();
            Name = reader.ReadString();
            MaxStackSize = reader.ReadVariableUShort();
            NutritionalValue = reader.ReadF32();
            DestructionTime = reader.ReadVariableInt();
            TypeFlags = (ItemTypeFlags)reader.ReadVariableUShort();
            // Each bool read in this constructor is a presence flag written by GetBytes. When it
            // is false, the matching field stays null (Color is the exception).
            if (reader.ReadBool())
            {
                CustomDataNode = reader.ReadJSON();
            }
            // The optional strings are read in a fixed sequence: mesh, icon, two audio clips,
            // parent, the four rotation variants, then the seven side entries.
            Mesh = reader.ReadOptionalString();
            Icon = reader.ReadOptionalString();

            OnRemoveAudio = reader.ReadOptionalString();
            OnPlaceAudio = reader.ReadOptionalString();

            ParentType = reader.ReadOptionalString();
            RotatedXPlus = reader.ReadOptionalString();
            RotatedXMinus = reader.ReadOptionalString();
            RotatedZPlus = reader.ReadOptionalString();
            RotatedZMinus = reader.ReadOptionalString();

            SideAll = reader.ReadOptionalString();
            SideXPlus = reader.ReadOptionalString();
            SideXMinus = reader.ReadOptionalString();
            SideYPlus = reader.ReadOptionalString();
            SideYMinus = reader.ReadOptionalString();
            SideZPlus = reader.ReadOptionalString();
            SideZMinus = reader.ReadOptionalString();

            // A categories block that is present may hold zero entries. That produces an empty
            // list, which is different from the null list left when the flag is false.
            if (reader.ReadBool())
            {
                int count = reader.ReadVariableInt();
                Categories = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    Categories.Add(reader.ReadString());
                }
            }

            // Four bytes are read in r, g, b, a order. Without the flag the color defaults to
            // Color.white.
            if (reader.ReadBool())
            {
                Color = new Color32(reader.ReadU8(), reader.ReadU8(), reader.ReadU8(), reader.ReadU8());
            }
            else
            {
                Color = UnityEngine.Color.white;
            }

            // Each drop entry on the wire is a variable-length type, a variable-length amount and
            // a 64-bit chance, matching the three writes in GetBytes.
            if (reader.ReadBool())
            {
                int numitems = reader.ReadVariableInt();
                OnRemoveItems = new List<ItemTypeDrops>(numitems);
                for (int i = 0; i < numitems; i++)
                {
                    ushort typeID = reader.ReadVariableUShort();
                    int amt = reader.ReadVariableInt();
                    double chance = reader.ReadF64();
                    OnRemoveItems.Add(new ItemTypeDrops(typeID, amt, chance));
                }
            }

            // Each collider is read as a min vector followed by a max vector.
            if (reader.ReadBool())
            {
                int count = reader.ReadVariableInt();
                BoxColliders = new List<BoundsPip>(count);
                for (int i = 0; i < count; i++)
                {
                    BoxColliders.Add(new BoundsPip(reader.ReadVector3Single(), reader.ReadVector3Single()));
                }
            }
        }

        /// <summary>
        /// Writes this type in the order the ByteReader constructor expects. Null optional blocks
        /// are written as a single false flag.
        /// </summary>
        public void GetBytes(ByteBuilder b)
        {
            b.WriteVariable(ItemIndex);
            b.Write(Name);
            b.WriteVariable(MaxStackSize);
            b.Write(NutritionalValue);
            b.WriteVariable(DestructionTime);
            b.WriteVariable((ushort)TypeFlags);
            // The presence flag goes out before the JSON payload, so the reader knows whether to
            // call ReadJSON.
            b.Write(CustomDataNode != null);
            if (CustomDataNode != null)
            {
                b.Write(CustomDataNode);
            }
            b.WriteOptionalString(Mesh);
            b.WriteOptionalString(Icon);
            
            b.WriteOptionalString(OnRemoveAudio);
            b.WriteOptionalString(OnPlaceAudio);
            
            b.WriteOptionalString(ParentType);
            b.WriteOptionalString(RotatedXPlus);
            b.WriteOptionalString(RotatedXMinus);
            b.WriteOptionalString(RotatedZPlus);
            b.WriteOptionalString(RotatedZMinus);
            
            b.WriteOptionalString(SideAll);
            b.WriteOptionalString(SideXPlus);
            b.WriteOptionalString(SideXMinus);
            b.WriteOptionalString(SideYPlus);
            b.WriteOptionalString(SideYMinus);
            b.WriteOptionalString(SideZPlus);
            b.WriteOptionalString(SideZMinus);

            // A non-null but empty Categories list is written as true with count 0, so it reads
            // back as an empty list and not as null.
            if (Categories != null)
            {
                b.Write(true);
                b.WriteVariable(Categories.Count);
                for (int i = 0; i < Categories.Count; i++)
                {
                    b.Write(Categories[i]);
                }
            }
            else
            {
                b.Write(false);
            }
            // Only RGB decides whether the color is sent. Any color with r, g and b all at 255 is
            // written as false and reads back as Color.white with alpha 255, whatever its alpha
            // was.
            if (Color.r != 255 || Color.g != 255 || Color.b != 255)
            {
                b.Write(true);
                b.Write(Color.r);
                b.Write(Color.g);
                b.Write(Color.b);
                b.Write(Color.a);
            }
            else
            {
                b.Write(false);
            }

            // Writes the drop's item Type and Amount plus its chance, the same triple the reader
            // turns back into an ItemTypeDrops.
            if (OnRemoveItems != null)
            {
                b.Write(true);
                b.WriteVariable(OnRemoveItems.Count);
                for (int i = 0; i < OnRemoveItems.Count; i++)
                {
                    b.WriteVariable(OnRemoveItems[i].item.Type);
                    b.WriteVariable(OnRemoveItems[i].item.Amount);
                    b.Write(OnRemoveItems[i].chance);
                }
            }
            else
            {
                b.Write(false);
            }

            // An empty collider list is written as false, unlike Categories, so after a round trip
            // it comes back as null.
            if (BoxColliders != null && BoxColliders.Count > 0)
            {
                b.Write(true);
                b.WriteVariable(BoxColliders.Count);
                for (int i = 0; i < BoxColliders.Count; i++)
                {
                    b.Write(BoxColliders[i].Min);
                    b.Write(BoxColliders[i].Max);
                }
            }
            else
            {
                b.Write(false);
            }
        }

        public ItemType ParentItemType
        {
            get
            {
                // Resolves the parent by name. GetIndex throws if the name is not in IndexLookup,
                // and GetType falls back to the type registered as "missingerror" if the index has
                // no ItemType.
                return ParentType != null ? ItemTypes.GetType(IndexLookup.GetIndex(ParentType)) : null;
            }
        }

        /// <summary>
        /// Each flag property below tests its enum bit. Its setter either ORs in the bit's numeric
        /// value or ANDs with that value's complement within 16 bits.
        /// </summary>
        public bool IsDestructible
        {
            get
            {
                return (TypeFlags & ItemTypeFlags.isDestructible) != 0;
            }
            set
            {
                if (value)
                {
                    TypeFlags = (ItemTypeFlags)((ushort)TypeFlags | 1);
                }
                else
                {
                    // 65534 is 0xFFFE, so the AND clears only bit 0x0001 and leaves every other
                    // flag as it was.
                    TypeFlags = (ItemTypeFlags)((ushort)TypeFlags & 65534);
                }
            }
        }

        public bool IsRotatable
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isRotatable) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 2);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65533);
                }
            }
        }

        public bool IsSolid
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isSolid) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 4);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65531);
                }
            }
        }

        public bool IsFertile
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isFertile) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 8);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65527);
                }
            }
        }

        public bool IsPlaceable
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.isPlaceable) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 16);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65519);
                }
            }
        }

        public bool NeedsBase
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.needsBase) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 32);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65503);
                }
            }
        }

        /// <summary>
        /// The setter uses 128 (0x0080), the collidePlayer bit, even though this property comes
        /// after CollideSelection here.
        /// </summary>
        public bool CollidePlayer
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.collidePlayer) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 128);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65407);
                }
            }
        }

        /// <summary>
        /// The setter uses 64 (0x0040), the collideSelection bit. 65471 is 0xFFBF, which clears
        /// just that bit.
        /// </summary>
        public bool CollideSelection
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.collideSelection) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 64);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65471);
                }
            }
        }

        public bool BlocksPathing
        {
            get
            {
                return (this.TypeFlags & ItemTypeFlags.blocksPathing) != 0;
            }
            set
            {
                if (value)
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags | 256);
                }
                else
                {
                    this.TypeFlags = (ItemTypeFlags)((ushort)this.TypeFlags & 65279);
                }
            }
        }

        public float Weight
        {
            get
            {
                // The weight of a single item is the inverse of its stack size, so a stack of 50
                // gives 0.02. MaxStackSize 0 yields float infinity, not an exception.
                return 1f / (float)MaxStackSize;
            }
        }

        public bool HasCategory(string category)
        {
            if (Categories == null)
            {
                return false;
            }
            for (int i = 0; i < Categories.Count; i++)
            {
                // The match is ordinal and ignores case, so "Food" and "food" are the same
                // category. A null Categories list never matches.
                if (string.Equals(Categories[i], category, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Bit values stored in ItemType.TypeFlags and sent as a variable ushort. The literal masks in
    /// the ItemType setters must match these values.
    /// </summary>
    [Flags]
    public enum ItemTypeFlags : ushort
    {
        None                = 0x0000,
        isDestructible      = 0x0001,
        isRotatable         = 0x0002,
        isSolid             = 0x0004,
        isFertile           = 0x0008,
        isPlaceable         = 0x0010,
        needsBase           = 0x0020,
        collideSelection    = 0x0040,
        collidePlayer       = 0x0080,
        blocksPathing       = 0x0100
    }

    /// <summary>
    /// The drop as read from JSON config, with the type still a name, before it is turned into an
    /// index-based ItemTypeDrops.
    /// </summary>
    public struct ItemTypeRawDrops
    {
        public string type;
        public int amount;
        public double chance;

        public ItemTypeRawDrops(JSONNode node)
        {
            this.type = node["type"].GetAs<string>();
            this.amount = node["amount"].GetAs<int>();
            // The chance is read as a float and then widened, so it carries only float precision
            // even though the field is a double.
            this.chance = (double)node["chance"].GetAs<float>();
        }

        public ItemTypeRawDrops(string type, int amount, double chance)
        {
            this.type = type;
            this.amount = amount;
            this.chance = chance;
        }
    }

    /// <summary>
    /// 50 is the stack size whose inverse is DefaultWeight, since 1 / 50 = 0.02.
    /// </summary>
    private const int DefaultMaxStack = 50;

    private const float DefaultWeight = 0.02f;

    /// <summary>
    /// Keyed by ItemIndex. Registering the same index again replaces the earlier type.
    /// </summary>
    public static Dictionary<ushort, ItemType> _TypeByUShort = new Dictionary<ushort, ItemType>();

    /// <summary>
    /// One bit per index, all true by default, so an index with no registered type reads as solid
    /// until RegisterType sets its bit.
    /// </summary>
    public static BitArray Solids = new BitArray(65535, true);

    /// <summary>
    /// Cache for NotableTypes. Null means it must be rebuilt.
    /// </summary>
    private static List<ItemType> notableTypes = null;

    public static List<ItemType> NotableTypes
    {
        get
        {
            // An empty cache is also rebuilt, so while no type has categories every access scans
            // the whole dictionary again.
            if (notableTypes == null || notableTypes.Count == 0)
            {
                FindNotableItems();
            }
            return notableTypes;
        }
    }

    /// <summary>
    /// Stores the type, updates its solidity bit, drops the notable cache if the type has
    /// categories, and only then notifies mods, so callbacks see the registry already updated.
    /// </summary>
    public static void RegisterType(ItemType type)
    {
        _TypeByUShort[type.ItemIndex] = type;
        Solids[(int)type.ItemIndex] = type.IsSolid;
        if (type.Categories != null && type.Categories.Count > 0)
        {
            notableTypes = null;
        }
        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnItemTypeRegistered, type);
    }

    public static ItemType GetType(ushort type)
    {
        ItemType result;
        if (TryGetType(type, out result))
        {
            return result;
        }
        // Falls back to the "missingerror" type. If that name is not in IndexLookup, GetIndex
        // throws ArgumentException, and if its index has no ItemType, the dictionary indexer
        // throws KeyNotFoundException.
        return _TypeByUShort[IndexLookup.GetIndex("missingerror")];
    }

    public static bool TryGetType(ushort type, out ItemType itemType)
    {
        return _TypeByUShort.TryGetValue(type, out itemType);
    }

    /// <summary>
    /// Clears the solidity bits, the name table and the notable cache. The type dictionary is
    /// replaced later, when ReadTypes runs.
    /// </summary>
    public static void Reset()
    {
        Solids = new BitArray(65535, true);
        IndexLookup.Reset();
        notableTypes = null;
    }

    /// <summary>
    /// Expects a compressed JSON object whose keys are type names and whose values are indices, the
    /// same shape IndexLookup.ToJSON builds.
    /// </summary>
    public static void ReadTypesMapping(ByteReader reader)
    {
        using (ByteReader byteReader = reader.ReadCompressed())
        {
            foreach (KeyValuePair<string, JSONNode> current in byteReader.ReadJSON(true).LoopObject())
            {
                ushort index = current.Value.GetAs<ushort>();
                // Register skips index 0 and throws on a name or index that is already present, so
                // duplicates in the mapping abort the load.
                IndexLookup.Register(current.Key, index);
            }
        }
    }

    /// <summary>
    /// Replaces the whole type dictionary with the types decoded from the compressed block, then
    /// lets the built-in block table resolve its indices against the newly loaded data.
    /// </summary>
    public static void ReadTypes(ByteReader comp)
    {
        using (ByteReader byteReader = comp.ReadCompressed())
        {
            // The count is written as a uint by GetBytes and cast to int here. It also sizes the
            // new dictionary.
            int typeCount = (int)byteReader.ReadVariableUInt();
            _TypeByUShort = new Dictionary<ushort, ItemType>(typeCount);
            for (int i = 0; i < typeCount; i++)
            {
                RegisterType(new ItemType(byteReader));
            }
        }
        // Runs after the using block, so every type is already registered when the built-in
        // indices are resolved.
        BlockTypes.Builtin.BuiltinBlocks.ResolveIndices();
    }

    /// <summary>
    /// Writes the count and then each type in dictionary order. Order does not matter to the
    /// reader, because each type carries its own ItemIndex.
    /// </summary>
    public static void GetBytes(ByteBuilder b)
    {
        b.WriteVariable((uint)_TypeByUShort.Count);
        using (Dictionary<ushort, ItemType>.ValueCollection.Enumerator enumerator = _TypeByUShort.Values.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ItemType current = enumerator.Current;
                current.GetBytes(b);
            }
        }
    }

    private static void FindNotableItems()
    {
        // A non-null but empty list is kept and appended to, so the same list instance can be
        // refilled.
        if (notableTypes == null)
        {
            notableTypes = new List<ItemType>();
        }
        using (Dictionary<ushort, ItemType>.ValueCollection.Enumerator enumerator = _TypeByUShort.Values.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ItemType current = enumerator.Current;
                // A type counts as notable only when it has at least one category.
                if (current.Categories != null && current.Categories.Count > 0)
                {
                    notableTypes.Add(current);
                }
            }
        }
    }

    /// <summary>
    /// Two-way map between type names and ushort indices. RegisterUnchecked is the one place that
    /// writes both tables, which keeps them in step.
    /// </summary>
    public static class IndexLookup
    {
        public static Dictionary<string, ushort> StringLookupTable = new Dictionary<string, ushort>();

        public static Dictionary<ushort, string> IndexLookupTable = new Dictionary<ushort, string>();

        /// <summary>
        /// Lower bound for the search in GetOrGenerate. Indices below it are assumed to be taken
        /// already.
        /// </summary>
        private static ushort firstUnusedIndex = 0;

        /// <summary>
        /// Highest index passed to RegisterUnchecked so far.
        /// </summary>
        private static ushort maxRegistered = 0;

        public static ushort MaxRegistered
        {
            get
            {
                return maxRegistered;
            }
        }

        public static void Reset()
        {
            StringLookupTable = new Dictionary<string, ushort>();
            IndexLookupTable = new Dictionary<ushort, string>();
            firstUnusedIndex = 0;
            // Index 0 is held by "air" right after a reset. Register refuses index 0, so only this
            // call can claim it.
            RegisterUnchecked("air", 0);
        }

        /// <summary>
        /// Builds a JSON object mapping each name to its index, the shape that ReadTypesMapping
        /// reads back.
        /// </summary>
        public static JSONNode ToJSON()
        {
            JSONNode node = new JSONNode(NodeType.Object);
            using (Dictionary<string, ushort>.Enumerator enumerator = StringLookupTable.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, ushort> current = enumerator.Current;
                    node.SetAs<ushort>(current.Key, current.Value);
                }
            }
            return node;
        }

        public static ushort GetIndex(string name)
        {
            ushort index;
            if (StringLookupTable.TryGetValue(name, out index))
            {
                return index;
            }
            // Unknown names are logged and then raise ArgumentException, where TryGetIndex would
            // only return false.
            Log.WriteError("Could not find index of type {0}", name);
            throw new ArgumentException();
        }

        public static bool TryGetIndex(string name, out ushort index)
        {
            return StringLookupTable.TryGetValue(name, out index);
        }

        public static string GetName(ushort index)
        {
            string result;
            if (IndexLookupTable.TryGetValue(index, out result))
            {
                return result;
            }
            // Falls back to the decimal text of the index, so 42 with no name becomes "42".
            return index.ToString();
        }

        public static bool TryGetNamePrintable(ushort type, out string name)
        {
            if (IndexLookup.TryGetName(type, out name))
            {
                // Only the first character is uppercased, so "stone" becomes "Stone". The stored
                // name is left unchanged.
                char[] array = name.ToCharArray();
                array[0] = char.ToUpper(array[0]);
                name = new string(array);
                return true;
            }
            return false;
        }

        public static bool TryGetName(ushort index, out string name)
        {
            return IndexLookupTable.TryGetValue(index, out name);
        }

        /// <summary>
        /// Returns the existing index for a known name. Otherwise it takes the lowest free index at
        /// or above firstUnusedIndex.
        /// </summary>
        public static ushort GetOrGenerate(string name)
        {
            ushort index;
            if (!StringLookupTable.TryGetValue(name, out index))
            {
                // Example: with 0, 1, 2 and 5 taken and the search starting at 0, this loop stops
                // at 3. The next call returns 4, and the one after skips 5 and returns 6.
                while (IndexLookupTable.ContainsKey(firstUnusedIndex))
                {
                    firstUnusedIndex += 1;
                }
                // Post-increment hands out the free index and moves the search start just past it.
                index = firstUnusedIndex++;
                RegisterUnchecked(name, index);
            }
            return index;
        }

        public static void Register(string name, ushort index)
        {
            // Index 0 is silently ignored because Reset already gave it to "air".
            if (index == 0)
            {
                return;
            }
            // Both the name and the index must be new. A clash in either one is logged and raises
            // ArgumentException, and neither table is changed.
            if (!StringLookupTable.ContainsKey(name) && !IndexLookupTable.ContainsKey(index))
            {
                RegisterUnchecked(name, index);
                return;
            }
            Log.WriteError("Could not register index/name combo {0}:{1}, as one of them is already registered.", index, name);
            throw new ArgumentException("Already exists");
        }

        private static void RegisterUnchecked(string name, ushort index)
        {
            StringLookupTable[name] = index;
            IndexLookupTable[index] = name;
            // Keeps MaxRegistered as the running maximum. Registering 7 and then 3 leaves it at 7.
            maxRegistered = (ushort)global::Welremex.Math.Max((int)index, (int)maxRegistered);
        }
    }
}
