/*
 * Keeps the client's copy of the stockpile as item type to amount pairs, stored in a list ordered
 * by SpotSorter's category rules, and tracks a stack the player drags between the stockpile and
 * the UI. LoadFromBytes applies a full snapshot from a server message, then pushes totals to stats
 * and marks stockpile menus dirty. Dragging is a two-state handshake: Add, AddWithCallback and
 * SendGrabDragging send a request and set WaitingServer, SetGrabbingItems takes the server's reply
 * and returns to Dragging, and RequestServer resets both the state and the dragged stack before
 * asking for the whole stockpile.
 */
using System;

public static class Stockpile
{
    /// <summary>
    /// Includes types whose amount was zeroed by a later snapshot, because entries are never
    /// removed.
    /// </summary>
    public static int Count
    {
        get
        {
            return spots.Count;
        }
    }

    public static bool IsWaitingForServer
    {
        get
        {
            return DraggingState == Stockpile.EDraggingState.WaitingServer;
        }
    }

    public static InventoryItem DraggedItems
    {
        get
        {
            return Stockpile.Dragging;
        }
    }

    /// <summary>
    /// With an empty toAdd (amount or type not positive) nothing is sent and newDraggedOnSuccess
    /// becomes the dragged stack at once; otherwise both items go to the server and the dragged
    /// stack is left untouched here.
    /// </summary>
    public static void AddWithCallback(InventoryItem toAdd, InventoryItem newDraggedOnSuccess)
    {
        // A request already pending only logs a warning; the new request is still sent.
        if (Stockpile.DraggingState == Stockpile.EDraggingState.WaitingServer)
        {
            Welremex.Log.WriteWarning("Stockpile dragged items already waiting for server");
        }
        if (toAdd.Amount > 0 && toAdd.Type > 0)
        {
            Stockpile.DraggingState = Stockpile.EDraggingState.WaitingServer;
            using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
            {
                byteBuilder.Write(General.Networking.ServerMessageType.AddStockpileWithCallback);
                byteBuilder.Write(toAdd.Type);
                byteBuilder.Write(toAdd.Amount);
                byteBuilder.Write(newDraggedOnSuccess.Type);
                byteBuilder.Write(newDraggedOnSuccess.Amount);
                ClientWrapper.Send(byteBuilder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
                return;
            }
        }
        Stockpile.Dragging = newDraggedOnSuccess;
    }

    /// <summary>
    /// Same handshake as AddWithCallback but with no replacement stack; an empty item changes
    /// nothing locally.
    /// </summary>
    public static void Add(InventoryItem a)
    {
        if (Stockpile.DraggingState == Stockpile.EDraggingState.WaitingServer)
        {
            Welremex.Log.WriteWarning("Stockpile dragged items already waiting for server");
        }
        if (a.Amount > 0 && a.Type > 0)
        {
            Stockpile.DraggingState = Stockpile.EDraggingState.WaitingServer;
            using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
            {
                byteBuilder.Write(General.Networking.ServerMessageType.AddStockpile);
                byteBuilder.Write(a.Type);
                byteBuilder.Write(a.Amount);
                ClientWrapper.Send(byteBuilder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }

    /// <summary>
    /// Returns 0 both for unknown types and for types zeroed by a snapshot.
    /// </summary>
    public static int GetAmount(ushort type)
    {
        int result;
        if (Stockpile.spots.TryGetValue(type, out result))
        {
            return result;
        }
        return 0;
    }

    public static bool TryGetAmount(ushort type, out int amount)
    {
        // True for zeroed types too, with amount 0.
        return Stockpile.spots.TryGetValue(type, out amount);
    }

    /// <summary>
    /// Sums nutritional value times amount over the stockpile, skipping non-positive amounts and
    /// values; 10 items worth 2.5 each plus 4 worth 0 give 25.
    /// </summary>
    private static float TotalFoodValue
    {
        get
        {
            float totalFood = 0f;
            for (int i = 0; i < Stockpile.spots.Count; i++)
            {
                int amount = Stockpile.spots.GetValueAtIndex(i);
                if (amount > 0)
                {
                    float nutritionalValue = ItemTypes.GetType(Stockpile.spots.GetKeyAtIndex(i)).NutritionalValue;
                    if (nutritionalValue > 0f)
                    {
                        totalFood += nutritionalValue * amount;
                    }
                }
            }
            return totalFood;
        }
    }

    /// <summary>
    /// The index is a position in the list's own order and may land on a zero-amount entry.
    /// </summary>
    public static InventoryItem GetAt(int index)
    {
        return new InventoryItem(Stockpile.spots.GetKeyAtIndex(index), Stockpile.spots.GetValueAtIndex(index));
    }

    public static void ClearDragging()
    {
        if (Stockpile.DraggingState == Stockpile.EDraggingState.Dragging)
        {
            Stockpile.Dragging = default(InventoryItem);
            return;
        }
        Welremex.Log.WriteWarning("Attempted to clear dragging while state wasn't dragging; it was: " + Stockpile.DraggingState.ToString());
    }

    public static void SetDragging(InventoryItem spot)
    {
        if (Stockpile.DraggingState == Stockpile.EDraggingState.Dragging)
        {
            Stockpile.Dragging = spot;
            return;
        }
        Welremex.Log.WriteWarning("Attempted set dragging to spot while state was wrong: " + Stockpile.DraggingState.ToString());
    }

    /// <summary>
    /// Message layout is a count, then that many pairs of variable-length type and amount; amounts
    /// above int.MaxValue turn negative after the cast.
    /// </summary>
    public static void LoadFromBytes(Welremex.ByteReader data)
    {
        // newSpots is a reused scratch list, so it must be emptied before each snapshot is read.
        Stockpile.newSpots.Clear();
        int count = (int)data.ReadVariableUInt();
        for (int i = 0; i < count; i++)
        {
            Stockpile.newSpots.Add(data.ReadVariableUShort(), (int)data.ReadVariableUInt());
        }
        // Overwrites or inserts every type in the snapshot.
        for (int j = 0; j < Stockpile.newSpots.Count; j++)
        {
            Stockpile.spots[Stockpile.newSpots.GetKeyAtIndex(j)] = Stockpile.newSpots.GetValueAtIndex(j);
        }
        // Types missing from the snapshot are set to 0 instead of removed, so indexes stay valid
        // while this loop runs and the list only grows.
        for (int k = 0; k < Stockpile.spots.Count; k++)
        {
            ushort type = Stockpile.spots.GetKeyAtIndex(k);
            if (!Stockpile.newSpots.TryGetValue(type, out _))
            {
                Stockpile.spots.SetValueAtIndex(k, 0);
            }
        }
        // Runs after spots is fully updated so stats and UI read the new amounts.
        Stockpile.CheckStats();
        global::ColonySurvival.Client.UI.Ingame.InventoryStockpileMenu.SetDirty();
        global::ColonySurvival.Client.UI.Ingame.PopupToolJob.SetStockpileDirty();
        global::ColonySurvival.Client.UI.Ingame.FirstPersonData.SetFoodCount(Stockpile.TotalFoodValue);
        global::ColonySurvival.Client.UI.Ingame.FirstPersonData.RefreshAmmoCount();
    }

    /// <summary>
    /// Reports selected stockpile amounts as stats; zero-amount entries are skipped so they neither
    /// set a stat nor add to a total.
    /// </summary>
    private static void CheckStats()
    {
        int carpetCount = 0;
        int lanternCount = 0;
        int scienceBagCount = 0;
        for (int i = 0; i < Stockpile.spots.Count; i++)
        {
            InventoryItem at = Stockpile.GetAt(i);
            if (at.Amount == 0)
            {
                continue;
            }
            ushort type = at.Type;
            if (type == BlockTypes.Builtin.BuiltinBlocks.Flax)
            {
                SteamManager.StatsManager.SetStat("StockpileFlax", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.GoldCoin)
            {
                SteamManager.StatsManager.SetStat("StockpileCoinsGold", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.Snow)
            {
                SteamManager.StatsManager.SetStat("StockpileSnow", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.CoatedPlanks)
            {
                SteamManager.StatsManager.SetStat("StockpileCoatedPlanks", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.CherrySapling)
            {
                SteamManager.StatsManager.SetStat("StockpileCherrySapling", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.ScienceLab)
            {
                SteamManager.StatsManager.SetStat("StockpileScienceLab", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.CarpetBlue || type == BlockTypes.Builtin.BuiltinBlocks.CarpetRed || type == BlockTypes.Builtin.BuiltinBlocks.CarpetYellow || type == BlockTypes.Builtin.BuiltinBlocks.CarpetWhite)
            {
                // Carpet colours are summed into one total.
                carpetCount += at.Amount;
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.ScienceBagBasic || type == BlockTypes.Builtin.BuiltinBlocks.ScienceBagLife)
            {
                scienceBagCount += at.Amount;
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.BronzeArrow)
            {
                SteamManager.StatsManager.SetStat("StockpileBronzeArrows", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.CrossbowBolt)
            {
                SteamManager.StatsManager.SetStat("StockpileCrossbowBolts", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.GunpowderPouch)
            {
                SteamManager.StatsManager.SetStat("StockpileGunpowderPouch", at.Amount);
            }
            else if (type == BlockTypes.Builtin.BuiltinBlocks.LanternRed || type == BlockTypes.Builtin.BuiltinBlocks.LanternGreen || type == BlockTypes.Builtin.BuiltinBlocks.LanternBlue)
            {
                // Counts lantern colours present, not items, so the stat below fires only when all
                // three colours are stocked and always reports 3.
                lanternCount++;
            }
        }
        if (lanternCount == 3)
        {
            SteamManager.StatsManager.SetStat("StockpileLanterns", lanternCount);
        }
        // These two totals are sent on every call, even when 0.
        SteamManager.StatsManager.SetStat("StockpileScienceBagTotal", scienceBagCount);
        SteamManager.StatsManager.SetStat("StockpileCarpetTotal", carpetCount);
    }

    public static void RequestServer()
    {
        // Clears any pending wait so a reply that was outstanding is rejected by SetGrabbingItems
        // afterwards.
        Stockpile.Dragging = default(InventoryItem);
        Stockpile.DraggingState = Stockpile.EDraggingState.Dragging;
        using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
        {
            byteBuilder.Write(General.Networking.ServerMessageType.RequestSettlersStockpile);
            ClientWrapper.Send(byteBuilder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
        }
    }

    public static void SendGrabDragging(ushort type, int amount)
    {
        // Unlike Add, this sends regardless of the type, the amount or a request already pending.
        Stockpile.DraggingState = Stockpile.EDraggingState.WaitingServer;
        using (Welremex.ByteBuilder byteBuilder = Welremex.ByteBuilder.Get())
        {
            byteBuilder.Write(General.Networking.ServerMessageType.RemoveStockpileForMe);
            byteBuilder.Write(type);
            byteBuilder.Write(amount);
            ClientWrapper.Send(byteBuilder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
        }
    }

    /// <summary>
    /// Reads the stack from data only when a reply is expected; otherwise the reader is left unread
    /// and a warning logged.
    /// </summary>
    public static void SetGrabbingItems(Welremex.ByteReader data)
    {
        if (Stockpile.DraggingState == Stockpile.EDraggingState.WaitingServer)
        {
            Stockpile.Dragging = new InventoryItem(data);
            Stockpile.DraggingState = Stockpile.EDraggingState.Dragging;
            global::ColonySurvival.Client.UI.Ingame.InventoryStockpileMenu.UpdateDragged();
            return;
        }
        Welremex.Log.WriteWarning("Received 'grabbing items' from server, but wasn't expecting it!");
    }

    public static int SpotSorter(InventoryItem a, InventoryItem b)
    {
        return Stockpile.SpotSorter(a.Type, b.Type);
    }

    /// <summary>
    /// Compares category lists level by level: first by position in PreferredCategories, then by
    /// the category strings, then the next level; two types with equal lists fall back to type id.
    /// Example: ["food"] against ["essential"] gives indices 2 and 0, so the essential item comes
    /// first; ["food","x"] against ["food","y"] ties at level 0, both unlisted at level 1, then "x"
    /// sorts before "y".
    /// </summary>
    public static int SpotSorter(ushort a, ushort b)
    {
        if (a == b)
        {
            return 0;
        }
        ItemTypes.ItemType typeA = ItemTypes.GetType(a);
        ItemTypes.ItemType typeB = ItemTypes.GetType(b);
        int depth = 0;
        while (true)
        {
            string categoryA = Stockpile.GetCategory(typeA, depth);
            string categoryB = Stockpile.GetCategory(typeB, depth);
            // Unlisted categories and null both map to int.MaxValue, so they tie here and are
            // split by the checks below.
            int order = Stockpile.GetPreferredIndex(categoryA).CompareTo(Stockpile.GetPreferredIndex(categoryB));
            if (order != 0)
            {
                return order;
            }
            if (categoryA == null)
            {
                if (categoryB == null)
                {
                    return a.CompareTo(b);
                }
                // A type whose categories ran out sorts before one still holding an unlisted
                // category.
                return -1;
            }
            // A non-null string compared with null yields a positive result, so the longer list
            // sorts after.
            order = categoryA.CompareTo(categoryB);
            if (order != 0)
            {
                return order;
            }
            depth++;
        }
    }

    /// <summary>
    /// Matching ignores case; a null or unknown category returns int.MaxValue so it sorts after
    /// every listed one.
    /// </summary>
    private static int GetPreferredIndex(string cat)
    {
        for (int i = 0; i < Stockpile.PreferredCategories.Length; i++)
        {
            if (string.Equals(cat, Stockpile.PreferredCategories[i], StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Returns null when the type has no categories or the list is shorter than index, which ends
    /// the level-by-level loop in SpotSorter.
    /// </summary>
    private static string GetCategory(ItemTypes.ItemType type, int index)
    {
        if (type.Categories == null)
        {
            return null;
        }
        if (type.Categories.Count <= index)
        {
            return null;
        }
        return type.Categories[index];
    }

    /// <summary>
    /// Ordered by SpotSorter so iteration follows category order.
    /// </summary>
    private static readonly Welremex.Collections.SortedList<ushort, int> spots = new Welremex.Collections.SortedList<ushort, int>(100, new Func<ushort, ushort, int>(Stockpile.SpotSorter));

    /// <summary>
    /// Scratch buffer for LoadFromBytes.
    /// </summary>
    private static readonly Welremex.Collections.SortedList<ushort, int> newSpots = new Welremex.Collections.SortedList<ushort, int>(100, null);

    /// <summary>
    /// Starts as Dragging so ClearDragging and SetDragging work before any request.
    /// </summary>
    private static Stockpile.EDraggingState DraggingState = Stockpile.EDraggingState.Dragging;

    private static InventoryItem Dragging;

    /// <summary>
    /// Earlier entries sort first in SpotSorter at every category level.
    /// </summary>
    private static string[] PreferredCategories = new string[]
    {
        "essential",
        "sciencebag",
        "food",
        "job",
        "ingredient",
        "decorative"
    };

    private enum EDraggingState
    {
        Invalid,
        Dragging,
        WaitingServer
    }
}
