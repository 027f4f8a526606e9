/*
 * Holds the item stacks an NPC carries and their total weight. usedCapacity is recomputed from
 * ItemTypes weights after every change, not adjusted by increments. Add merges by item type and
 * ignores type 0 and non-positive amounts. Remove subtracts without checking first, while
 * TryRemove checks Contains before it removes. Capacity is only reported through Full, and adding
 * items never checks it. GetJSON writes the stacks under a "content" array, which the JSON
 * constructor reads back.
 */
using System;
using System.Collections.Generic;

using Welremex;
using Welremex.JSON;

namespace NPC
{
    public class NPCInventory
    {
        /// <summary>
        /// Weight limit, in the same units as UsedCapacity, that Full compares against.
        /// </summary>
        private float capacity;
        private float usedCapacity; //the actual weight of the inventory
        /// <summary>
        /// Add merges amounts into an existing entry of the same type. The JSON constructor appends
        /// each stored entry as read.
        /// </summary>
        private readonly List<InventoryItem> inventory = new List<InventoryItem>(1);

        /// <summary>
        /// Deserializes a NPC inventory.
        /// </summary>
        /// <param name="node">The JSON to parse from</param>
        public NPCInventory(float capacity, JSONNode node)
        {
            // Items from the "content" array bypass Add, so the used capacity is computed once
            // afterwards; a missing "content" child gives an empty inventory.
            this.capacity = capacity;
            JSONNode invetoryNode;
            if (node.TryGetChild("content", out invetoryNode))
            {
                foreach (JSONNode n in invetoryNode.LoopArray())
                {
                    inventory.Add(new InventoryItem(n));
                }
            }
            RecalculateUsedCapacity();
        }

        /// <summary>
        /// With no items, usedCapacity starts at its default of 0.
        /// </summary>
        public NPCInventory(float capacity)
        {
            Capacity = capacity;
        }

        public bool Full
        {
            // Example: capacity 10 holding four items of weight 2.5 gives a used capacity of 10,
            // so the inventory counts as full.
            get { return UsedCapacity >= capacity; }
        }

        public float Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        /// <summary>
        /// Measured by the amount of items * their weight.
        /// </summary>
        public float UsedCapacity
        {
            get { return usedCapacity; }
        }

        /// <summary>
        /// True if no item in the inventory has a positive amount.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Entries with zero or negative amounts do not count, so an inventory holding only
                // such entries reports empty.
                for (int i = 0; i < inventory.Count; i++)
                {
                    if (inventory[i].Amount > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Removes all the item + amounts
        /// </summary>
        public void Remove(IList<InventoryItem> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Remove(list[i]);
            }
        }

        /// <summary>
        /// Removes a single item with the provided amount.
        /// </summary>
        public void Remove(InventoryItem item)
        {
            Remove(item.Type, item.Amount);
        }

        /// <summary>
        /// Removes the specified amount of the item type.
        /// </summary>
        public void Remove(ushort type, int amount = 1)
        {
            // Example: removing 5 from a stack of 3 leaves -2, below 1, so the entry is dropped;
            // callers that must not over-remove go through TryRemove.
            for (int iter = 0; iter < inventory.Count; iter++)
            {
                InventoryItem item = inventory[iter];
                if (item.Type == type)
                {
                    item -= amount;
                    if (item.Amount < 1)
                    {
                        inventory.RemoveAt(iter);
                    }
                    else
                    {
                        inventory[iter] = item;
                    }
                    RecalculateUsedCapacity();
                }
            }
        }

        public void Add(IList<ItemTypes.ItemTypeDrops> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Each drop is rolled on its own, so one call may add none, some or all of the
                // listed items.
                if (Welremex.Random.NextDouble() <= list[i].chance)
                {
                    this.Add(list[i].item);
                }
            }
        }

        public void Add(IList<InventoryItem> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                this.Add(list[i]);
            }
        }
        /// <summary>
        /// Adds a single item with the provided amount.
        /// </summary>
        public void Add(InventoryItem item)
        {
            Add(item.Type, item.Amount);
        }

        public void Add(ushort type, int amount = 1)
        {
            // Type 0 and amounts below 1 are ignored, so empty items never become entries.
            if (type == 0 || amount < 1)
            {
                return;
            }

            for (int iter = 0; iter < inventory.Count; iter++)
            {
                if (inventory[iter].Type == type)
                {
                    inventory[iter] += amount;
                    RecalculateUsedCapacity();
                    return;
                }
            }
            inventory.Add(new InventoryItem(type, amount));
            RecalculateUsedCapacity();
        }

        /// <summary>
        /// An empty list returns true; each item is checked on its own against the stored amount.
        /// </summary>
        public bool Contains(IList<InventoryItem> items)
        {
            for (int iter = 0; iter < items.Count; iter++)
            {
                if (!Contains(items[iter]))
                {
                    return false;
                }
            }
            return true;
        }

        public bool Contains(InventoryItem item)
        {
            return Contains(item.Type, item.Amount);
        }

        /// <summary>
        /// Only the first entry of the type is compared; its amount must be at least the requested
        /// amount.
        /// </summary>
        public bool Contains(ushort type, int amount = 1)
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                if (inventory[i].Type == type)
                {
                    return inventory[i].Amount >= amount;
                }
            }
            return false;
        }

        /// <summary>
        /// Either all items are removed or none are, since Contains runs over the whole list before
        /// Remove.
        /// </summary>
        public bool TryRemove(IList<InventoryItem> items)
        {
            if (Contains(items))
            {
                Remove(items);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool TryRemove(InventoryItem item)
        {
            if (item.Amount <= 0) //a <= 0 check is needed, this method would otherwise give false-positives
            {
                return true;
            }
            return TryRemove(item.Type, item.Amount);
        }

        public bool TryRemove(ushort type, int amount = 1)
        {
            if (Contains(type, amount))
            {
                Remove(type, amount);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempts to remove one item of the unique type provided.
        /// </summary>
        /// <param name="type">Type of item to remove.</param>
        public bool TryGetOneItem(ushort type)
        {
            // Takes exactly one unit. An entry of 1 or less is removed entirely, and false means
            // the type is absent.
            for (int iter = 0; iter < inventory.Count; iter++)
            {
                InventoryItem item = inventory[iter];
                if (item.Type == type)
                {
                    if (item.Amount > 1)
                    {
                        inventory[iter] = item - 1;
                    }
                    else
                    {
                        inventory.RemoveAt(iter);
                    }
                    RecalculateUsedCapacity();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The "content" array is written only when entries exist, and entries of type 0 or with
        /// non-positive amounts are left out of it.
        /// </summary>
        public JSONNode GetJSON()
        {
            JSONNode result = new JSONNode(NodeType.Object);
            if (inventory.Count > 0)
            {
                JSONNode invetoryNode = new JSONNode(NodeType.Array);
                result.SetAs<JSONNode>("content", invetoryNode);
                for (int iter = 0; iter < inventory.Count; iter++)
                {
                    InventoryItem item = inventory[iter];
                    if (item.Type == 0 || item.Amount <= 0)
                    {
                        continue;
                    }
                    invetoryNode.AddToArray(item.GetJSON());
                }
            }
            return result;
        }

        /// <summary>
        /// Sums every entry of the type, unlike Contains, which looks only at the first.
        /// </summary>
        public int GetAmount(ushort type)
        {
            int amount = 0;
            for (int iter = 0; iter < inventory.Count; iter++)
            {
                if (inventory[iter].Type == type)
                {
                    amount += inventory[iter].Amount;
                }
            }
            return amount;
        }

        /// <summary>
        /// Transfers this object's items to another inventory.
        /// </summary>
        public void Dump(NPCInventory other)
        {
            // The items are added to the other inventory, merging by type and raising its used
            // capacity, then this inventory is cleared and its weight reset to 0.
            if (inventory.Count == 0) //dumping nothing anyway
            {
                return;
            }
            other.Add(inventory);
            inventory.Clear();
            RecalculateUsedCapacity();
        }

        /// <summary>
        /// Transfers this object's items to a stockpile.
        /// </summary>
        public void Dump(Stockpile pile)
        {
            if (inventory.Count == 0)
            {
                return;
            }
            // The whole list is handed to the stockpile before the inventory is cleared and its
            // weight reset.
            pile.Add(inventory);
            inventory.Clear();
            RecalculateUsedCapacity();
        }

        private void RecalculateUsedCapacity()
        {
            usedCapacity = 0;
            for (int iter = 0; iter < inventory.Count; iter++)
            {
                // Each entry adds its type's weight times its amount; for example, 4 items of
                // weight 2.5 add 10.
                usedCapacity += ItemTypes.GetType(inventory[iter].Type).Weight * inventory[iter].Amount;
            }
        }

    }
}
