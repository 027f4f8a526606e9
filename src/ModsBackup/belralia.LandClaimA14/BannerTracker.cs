/*
 * Keeps every banner in one BlockTracker, and a static reader/writer spin lock guards it. Counts,
 * lookups, saving, chunk checks and packets take the reader side, while Add and Remove take the
 * writer side. Load must run first because it creates the tracker, and only Save checks for null.
 * Add and Remove release the lock before sending the owner a packet with their banner positions.
 * CheckKeepChunkLoaded and LoadAround use LoadedRadius to keep chunks around banners loaded and to
 * queue them for loading.
 */
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using static Players;
using System;

[ModManager]
public static class BannerTracker
{
    /// <summary>
    /// Created by Load. It is read both by position (BorrowedListByPosition, Contains, TryGetAt)
    /// and by owner (GetList, GetByOwner, GetCount).
    /// </summary>
    private static BlockTracker<Banner> tracker;

    /// <summary>
    /// Every use of tracker in this class goes through this lock except Load.
    /// </summary>
    private static ReadWriteSpinLock trackerLock = default(ReadWriteSpinLock);

    /// <summary>
    /// A banner that keeps a chunk loaded multiplies the next check delay by this value, so 1000 ms
    /// becomes 5000 ms.
    /// </summary>
    public static int BannerChunksCheckDelayMultiplier = 5;

    /// <summary>
    /// Declared to run after the callback named "welremex.server.loadplayers".
    /// </summary>
    [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.loadbanners")]
    [ModCallbackDependsOn("welremex.server.loadplayers")]
    private static void Load()
    {
        BannerTracker.tracker = new BlockTracker<Banner>("banner");
    }

    [ModCallback(EModCallbackType.OnQuit, "welremex.server.savebanners")]
    [ModCallback(EModCallbackType.OnAutoSaveWorld, "welremex.server.autosavebanners")]
    private static void Save()
    {
        // The tracker is null until Load has run, and then nothing is saved.
        if (BannerTracker.tracker != null)
        {
            // Saving holds the reader side, so it can overlap other reads but not Add or Remove.
            BannerTracker.trackerLock.EnterReader();
            try
            {
                BannerTracker.tracker.Save();
            }
            finally
            {
                BannerTracker.trackerLock.ExitReader();
            }
        }
    }

    [ModCallback(EModCallbackType.OnShouldKeepChunkLoaded, "welremex.server.bannercheck")]
    private static void CheckKeepChunkLoaded(ChunkUpdating.KeepChunkLoadedData data)
    {
        // Result is only ever set to true here, so a false from this check leaves the existing
        // result unchanged.
        if (BannerTracker.ShouldKeepChunk(data.CheckedChunk.Position))
        {
            data.Result = true;
            data.MillisecondsTillNextCheck *= BannerTracker.BannerChunksCheckDelayMultiplier;
        }
    }

    public static int GetCount(Player player)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            // Counts only the banners owned by this player.
            return BannerTracker.tracker.GetCount(player);
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static int GetCount()
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            // Counts the banners of all players.
            return BannerTracker.tracker.BorrowedListByPosition.Count;
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static bool TryGetAtIndex(int index, out Banner banner)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            SortedList<Vector3Int, Banner> borrowedListByPosition = BannerTracker.tracker.BorrowedListByPosition;
            // An index at or past Count yields a null banner and a false result.
            if (index < borrowedListByPosition.Count)
            {
                banner = borrowedListByPosition.GetValueAtIndex(index);
            }
            else
            {
                banner = null;
            }
            return banner != null;
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    //Send the banners data to a player
    public static void SendPacket(Player player)
    {
        // Players that are not flagged to receive data get no packet at all.
        if (!player.ShouldSendData)
        {
            return;
        }
        using (ByteBuilder val = ByteBuilder.Get())
        {
            // Layout: ushort id 31, an int safe radius, an int count, then each banner position in
            // the list's sorted order.
            val.Write((ushort)31); //id of packet
            val.Write(Banner.GetSafeRadius(player)); //safe radius
            BannerTracker.trackerLock.EnterReader();
            try
            {
                //get all the banners and send them
                SortedList<Vector3Int, Banner> list = BannerTracker.tracker.GetList(player);
                // A null list means the player owns no banners, so the packet carries a count of 0
                // and no positions.
                if (list == null)
                {
                    val.Write(0);
                }
                else
                {
                    int count = list.Count;
                    val.Write(count);
                    for (int i = 0; i < count; i++)
                    {
                        val.Write(list.GetKeyAtIndex(i));
                    }
                }
            }
            finally
            {
                BannerTracker.trackerLock.ExitReader();
            }
            // Sent after the reader lock is released, so the network send happens outside the
            // lock.
            NetworkWrapper.Send(val.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
        }
    }

    //When adding a new banner
    public static void Add(Vector3Int position, ushort type, Player player)
    {
        // The banner is built outside the lock so the writer section only covers the insert.
        Banner banner = new Banner(position, player);
        BannerTracker.trackerLock.EnterWriter();
        try
        {
            BannerTracker.tracker.Add(banner);
        }
        finally
        {
            BannerTracker.trackerLock.ExitWriter();
        }
        // Called after ExitWriter because SendPacket takes the reader lock itself.
        BannerTracker.SendPacket(player);
    }

    public static bool ShouldKeepChunk(Vector3Int position)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            SortedList<Vector3Int, Banner> borrowedListByPosition = BannerTracker.tracker.BorrowedListByPosition;
            for (int i = 0; i < borrowedListByPosition.Count; i++)
            {
                // MaxPartAbs is the largest absolute axis difference. For example, chunk (100,0,0)
                // and banner (300,50,0) differ by (-200,-50,0), and 200 ≤ 256 counts as in range.
                if ((position - borrowedListByPosition.GetKeyAtIndex(i)).MaxPartAbs <= Banner.LoadedRadius)
                {
                    Banner banner = borrowedListByPosition.GetValueAtIndex(i);
                    Colony colony = Colony.Get(banner.Owner);
                    // A banner in range keeps the chunk only if its owner's colony has at least
                    // one follower.
                    if (colony.FollowerCount > 0)
                    {
                        // Returns on the first qualifying banner, and the finally block still
                        // releases the lock.
                        return true;
                    }
                }
            }
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
        return false;
    }

    public static void Remove(Vector3Int position, ushort type, Player player)
    {
        // The owner is taken from the stored banner, not from the player argument, so the packet
        // goes to whoever owned it.
        Player owner = null;
        BannerTracker.trackerLock.EnterWriter();
        try
        {
            if (BannerTracker.tracker.TryGetAt(position, out Banner banner))
            {
                owner = banner.Owner;
            }
            // Remove is called whether or not TryGetAt found a banner.
            BannerTracker.tracker.Remove(position);
        }
        finally
        {
            BannerTracker.trackerLock.ExitWriter();
        }
        // A packet is sent only when a banner was found at the position.
        if (owner != null)
        {
            BannerTracker.SendPacket(owner);
        }
    }

    public static Banner Get(Player player)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            // Looks the banner up by the player's ID.
            return BannerTracker.tracker.GetByOwner(player.ID);
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static bool Contains(Vector3Int position)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            return BannerTracker.tracker.Contains(position);
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static bool Contains(Player player, Vector3Int position)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            return BannerTracker.tracker.Contains(player, position);
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static Banner GetClosest(Player player, Vector3Int position)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            SortedList<Vector3Int, Banner> list = BannerTracker.tracker.GetList(player);
            if (list == null || list.Count == 0)
            {
                return null;
            }
            Banner closest = list.GetValueAtIndex(0);
            // SumAbs is the Manhattan distance. For example, banner (10,0,5) against position
            // (0,0,0) gives 15.
            int closestDistance = (list.GetKeyAtIndex(0) - position).SumAbs;
            for (int i = 1; i < list.Count; i++)
            {
                int distance = (list.GetKeyAtIndex(i) - position).SumAbs;
                // The strict less-than keeps the earlier entry in sorted order on ties.
                if (distance < closestDistance)
                {
                    closest = list.GetValueAtIndex(i);
                    closestDistance = distance;
                }
            }
            return closest;
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static Banner GetClosest(Vector3Int position, int axisRadius)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            // Hands the search to the tracker's per-axis radius check and returns the banner it
            // reports, or null.
            if (BannerTracker.tracker.ContainsBlockWithinDistanceByAxis(position, axisRadius, out Banner found))
            {
                return found;
            }
            return null;
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }

    public static void LoadAround(Player player)
    {
        BannerTracker.trackerLock.EnterReader();
        try
        {
            //get all the banners it own
            SortedList<Vector3Int, Banner> list = BannerTracker.tracker.GetList(player);
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                // Works from the banner's chunk position, so the offsets below step in whole
                // chunks.
                Vector3Int bannerChunk = list.GetKeyAtIndex(i).ToChunk();
                //for each banner, queue loading of the chunks within the loaded radius
                for (int j = -Banner.LoadedRadius; j <= Banner.LoadedRadius; j += 16)
                {
                    // Skips every y layer below 0, which also leaves out the inner k and l loops
                    // for it.
                    if (bannerChunk.y + j >= 0) //continue if +y of the bannar is greater or equal 0
                    {
                        for (int k = -Banner.LoadedRadius; k <= Banner.LoadedRadius; k += 16)
                        {
                            for (int l = -Banner.LoadedRadius; l <= Banner.LoadedRadius; l += 16)
                            {
                                // The offsets are applied as x = k, y = j, z = l.
                                ChunkQueue.QueueLoadBanner(bannerChunk.Add(k, j, l)); //queue the loading
                            }
                        }
                    }
                }
                // The chunk queue thread is poked once per banner, after all its chunks are
                // queued.
                ChunkQueue.PokeThread();
            }
        }
        finally
        {
            BannerTracker.trackerLock.ExitReader();
        }
    }
}
