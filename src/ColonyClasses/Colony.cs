using System;
using System.Collections.Generic;
using System.Linq;
using NPC;
using Server;
using Server.NPCs;
using Steamworks;
using Server.AI;
using Welremex.Collections.Threadsafe;
using Welremex;
using Welremex.Chatting;

/// <summary>
/// Per-player colony state: followers, siege mode, and food use. One instance per player ID is kept
/// in collection.
/// </summary>
public class Colony
{
    private readonly Players.Player owner;
    private int failedZombieSpawns;
    private bool inSiegeMode;
    private float foodUsePerHour;
    private readonly List<NPCBase> followers = new List<NPCBase>(1);
    private readonly Queue<long> bannerPunches = new Queue<long>();

    /// <summary>
    /// The offsets are ordered by distance from the banner: diagonal neighbours first, then
    /// straight two-away, then knight-move, then far corners. Lower laborer indices get closer
    /// spots.
    /// </summary>
    private static readonly List<Vector3Int> LaborerOffsets = new List<Vector3Int> {

        new Vector3Int(-1, 0, -1),
        new Vector3Int(-1, 0, 1),
        new Vector3Int(1, 0, 1),
        new Vector3Int(1, 0, -1),

        new Vector3Int(-2, 0, 0),
        new Vector3Int(0, 0, 2),
        new Vector3Int(2, 0, 0),
        new Vector3Int(0, 0, -2),

        new Vector3Int(-2, 0, -1),
        new Vector3Int(-2, 0, 1),
        new Vector3Int(-1, 0, 2),
        new Vector3Int(1, 0, 2),

        new Vector3Int(2, 0, 1),
        new Vector3Int(2, 0, -1),
        new Vector3Int(-1, 0, -2),
        new Vector3Int(1, 0, -2),

        new Vector3Int(-2, 0, -2),
        new Vector3Int(-2, 0, 2),
        new Vector3Int(2, 0, 2),
        new Vector3Int(2, 0, -2),

    };

    public static ThreadedDictionary<NetworkID, Colony> collection = new ThreadedDictionary<NetworkID, Colony>(1);

    #region API
    public Colony(Players.Player player)
    {
        owner = player;
        foodUsePerHour = ServerManager.ServerVariables.NPCFoodUsePerHour;
    }

    /// <summary>
    /// Last time we tried to spawn zombies under siege mode.
    /// </summary>
    public double LastSiegeModeSpawn { get; set; }

    /// <summary>
    /// The amount of food used per hour per follower. Increased under siege mode.
    /// </summary>
    public float FoodUsePerHour
    {
        get { return foodUsePerHour; }
        set { foodUsePerHour = value; }
    }

    /// <summary>
    /// Whether the colony is in siege mode.
    /// </summary>
    public bool InSiegeMode { get { return inSiegeMode; } }

    /// <summary>
    /// The list of followers within the colony.
    /// </summary>
    public List<NPCBase> Followers { get { return followers; } }

    /// <summary>
    /// The size of the followers within the colony.
    /// </summary>
    public int FollowerCount { get { return followers.Count; } }

    /// <summary>
    /// The owner player of the colony.
    /// </summary>
    public Players.Player Owner { get { return owner; } }

    /// <summary>
    /// The UsedStockpile of the colony.
    /// </summary>
    public Stockpile UsedStockpile { get { return Stockpile.GetStockPile(owner); } }

    /// <summary>
    /// The amount of laborer colonists in the Colony.
    /// </summary>
    public int LaborerCount
    {
        get
        {
            int i = 0;

            for (int n = 0; n < followers.Count; n++)
            {
                if (followers[n].NPCType.IsLaborer) i++;
            }

            return i;
        }
    }

    /// <summary>
    /// Registers a monster hit on the banner, killing a random colonist 
    /// after 8 hits within the allowed time range.
    /// </summary>
    /// <param name="timeHit">The time of the hit</param>
    /// <param name="totalRangeAllowed">The time range in which hits are counted.</param>
    /// <returns>If an NPC was killed due to banner damage.</returns>
    public bool TakeMonsterHit(long timeHit, int totalRangeAllowed)
    {
        bannerPunches.Enqueue(timeHit);
        // The hit just enqueued is never dropped when totalRangeAllowed is zero or more, so Peek
        // never sees an empty queue. Older hits are trimmed from the front because times are
        // enqueued in call order.
        while (bannerPunches.Peek() < timeHit - totalRangeAllowed)
        {
            bannerPunches.Dequeue();
        }
        // Eight hits within the window kill one colonist. Clearing the queue means the next death
        // needs eight fresh hits. With a range of 1000 and hits at 0, 100, …, 700, the eighth hit
        // at 700 triggers a death.
        if (bannerPunches.Count >= 8)
        {
            bannerPunches.Clear();
            followers[Welremex.Random.Next(0, followers.Count)].OnDeath();
            Chat.Send(owner, "<color=red>One of your colonists died because a monster is at your banner</color>", ChatSenderType.Server);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gets the closest and valid offset position from a banner for a laborer.
    /// </summary>
    /// <param name="npc">The <see cref="NPCBase">colonist</see>. This is to get an index so npc's don't collide into each other.</param>
    /// <returns>The position that a laborer should stand relative to the banner.</returns>
    public Vector3Int GetLaborerPosition(NPCBase npc)
    {
        Banner banner = BannerTracker.GetClosest(owner, npc.Position);
        if (banner == null) return Vector3Int.invalidPos;

        int laborerIndex = GetLaborerIndex(npc);
        Vector3Int bannerKeyLocation = banner.KeyLocation;
        // An index past the offset table sends the laborer straight to the banner block.
        if (laborerIndex >= LaborerOffsets.Count) return bannerKeyLocation;

        // The laborer takes the Nth standable offset, where N is its laborer index. Blocked
        // offsets are skipped without using up an index. With index 2 and only offsets 0, 3 and 5
        // standable, it gets offset 5.
        for (int i = 0; i < LaborerOffsets.Count; i++)
        {
            Vector3Int pos = bannerKeyLocation + LaborerOffsets[i];
            if (AIManager.CanStandAt(pos))
            {
                if (laborerIndex == 0) return pos;
                laborerIndex--;
            }
        }

        // This is reached when fewer offsets are standable than the index needs.
        return bannerKeyLocation;
    }

    /// <summary>
    /// Checks and updates the <see cref="InSiegeMode">siege mode</see>.
    /// </summary>
    public void CheckBannerForSiegeMode()
    {
        // Siege mode ends when the colony has no colonists. It starts when colonists exist but the
        // owner has no banner.
        if (followers.Count == 0 && inSiegeMode)
        {
            SetSiegeMode(false);
        }
        else if (followers.Count > 0 && !inSiegeMode && BannerTracker.GetCount(owner) == 0)
        {
            SetSiegeMode(true);
        }            
    }

    /// <summary>
    /// Get the index for the laborer in the colony just to make 
    /// sure NPCs do not collide into each other in GetLaborerPosition() under normal conditions.
    /// </summary>
    /// <returns>The index of the laborer.</returns>
    public int GetLaborerIndex(NPCBase npc)
    {
        // The index counts only laborers listed before the NPC, whether or not the NPC itself is a
        // laborer.
        int i = 0;
        for (int n = 0; n < followers.Count; n++)
        {
            if (followers[n] == npc) return i;
            if (followers[n].NPCType.IsLaborer) i++;
        }

        // An NPC not in the list gets 0, the same slot as the first laborer.
        return 0;
    }

    /// <summary>
    /// Used to update a <see cref="failedZombieSpawns"/> count to increase or decrease.
    /// </summary>
    public void OnZombieSpawn(bool success)
    {
        if (success)
        {
            failedZombieSpawns = 0;
            if (inSiegeMode) SetSiegeMode(false);
        }
        else
        {
            // In siege mode failures are not counted, so the counter stays where it was when siege
            // began.
            if (inSiegeMode)
            {
                return;
            }

            failedZombieSpawns++;
            // Only consecutive failed spawns count, because a success resets the counter. The
            // threshold must be exceeded: with a threshold of 3, the fourth failure in a row
            // starts siege mode.
            if (failedZombieSpawns > ServerManager.ServerVariables.SiegeModeThreshold)
            {
                SetSiegeMode(true);
            }
        }
    }


    private void SetSiegeMode(bool val)
    {
        // Leaving siege mode is refused while colonists exist and no banner is tracked.
        // inSiegeMode then stays true, so the food multiplier is not undone.
        if (!val && followers.Count > 0 && BannerTracker.GetCount(owner) == 0) return;

        inSiegeMode = val;
        if (val)
        {
            // The shown callers only switch the mode from its opposite state, so each multiply is
            // matched by one later divide. With 1.0 food per hour and a multiplier of 2, siege
            // gives 2.0 and leaving it gives 1.0 again.
            foodUsePerHour *= ServerManager.ServerVariables.NPCfoodUseMultiplierSiegeMode;
            Chat.Send(owner, "<color=red>Siege mode activated, food requirements increased because the banner is disconnected from the world</color>", ChatSenderType.Server);
        }
        else
        {
            foodUsePerHour /= ServerManager.ServerVariables.NPCfoodUseMultiplierSiegeMode;
            Chat.Send(owner, "<color=green>Siege mode deactivated.</color>", ChatSenderType.Server);
        }
        SendUpdate();
    }
    /// <summary>
    /// Gets the closest stockpile crate, or the closest <see cref="BannerTracker">banner</see> if there is no crate.
    /// </summary>
    public Vector3Int GetClosestStockpileCrate(Vector3Int org)
    {
        Vector3Int keyLocation = Stockpile.GetStockPile(owner).ClosestCrate(org);
        // If there is no valid crate, the closest banner is used. If there is no banner either,
        // invalidPos is returned.
        if (keyLocation.IsValid) return keyLocation;

        Banner banner = BannerTracker.GetClosest(owner, org);
        if (banner != null) keyLocation = banner.KeyLocation;
        if (banner != null) return keyLocation;

        return Vector3Int.invalidPos;
    }

    /// <summary>
    /// Registers the npc to the <see cref="Colony.Followers"/> list.
    /// </summary>
    public void RegisterNPC(NPCBase npc)
    {
        // Banners around the owner are loaded when the first colonist joins.
        if (followers.Count == 0) BannerTracker.LoadAround(owner);
        followers.Add(npc);
        UpdateScore();
    }

    /// <summary>
    /// Removes the colonist from the Colony's followers list.
    /// </summary>
    public void RemoveNPC(NPCBase npc)
    {
        // The score and client counts are only updated when the NPC was actually in the list.
        if (followers.Remove(npc))
        {
            UpdateScore();
            SendUpdate();
        }
    }

    /// <summary>
    /// Spawns a laborer in the Colony for a cost so long as 
    /// there is enough food to spend and a free bed.
    /// </summary>
    public void TryAddLaborer()
    {
        // Beds must outnumber current followers. With 5 beds and 5 followers, recruiting is
        // refused.
        if (BedBlockTracker.GetCount(owner) <= followers.Count)
        {
            Chat.Send(owner, "<color=red>Could not recruit a new colonist; not enough free beds.</color>", ChatSenderType.Server);
            return;
        }

        if (UsedStockpile.TotalFood < ServerManager.ServerVariables.LaborerCost)
        {
            Chat.Send(owner, "<color=red>Could not recruit a new colonist; not enough food in stockpile.</color>", ChatSenderType.Server);
            return;
        }

        float f = 0;

        // The removal can still fail after the total check above, so its result is checked
        // separately.
        if (!UsedStockpile.TryRemoveFood(ref f, ServerManager.ServerVariables.LaborerCost))
        {
            Chat.Send(owner, "<color=red>Could not recruit a new colonist; not enough food in stockpile.</color>", ChatSenderType.Server);
            return;
        }

        Banner banner = BannerTracker.GetClosest(owner, owner.VoxelPosition);
        if (banner != null)
        {
            NPCBase newNPC = new NPCBase(NPCType.GetByKeyNameOrDefault("welremex.laborer"), banner.KeyLocation.Vector, this);
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnNPCRecruited, newNPC);
            SendUpdate();
        }
    }
    
    /// <summary>
    /// Starts the colony over (the banner window's reset): its colonists die, its banner is taken from the world, the
    /// stockpile and inventory are a new player's again, and the player respawns.
    /// </summary>
    public void Reset()
    {
        // The loop walks from the end. If OnDeath removes the colonist from this list, the
        // remaining indices stay valid.
        for (int i = followers.Count - 1; i >= 0; i--)
        {
            followers[i].OnDeath();
        }
        Banner banner = BannerTracker.Get(owner);
        if (banner != null)
        {
            ServerManager.TryChangeBlock(banner.KeyLocation, BlockTypes.Builtin.BuiltinBlocks.Air, owner);
        }
        Stockpile.Reset(owner);
        Inventory.Reset(owner);
        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerRespawn, owner);
    }

    /// <summary>
    /// Gets the first laborer found.
    /// </summary>
    /// <returns>The first NPC found that is a laborer.</returns>
    public NPCBase FindLaborer()
    {
        return FindLaborer(0);
    }


    public NPCBase FindLaborer(int index)
    {
        for (int i = 0; i < followers.Count; i++)
        {            
            if (followers[i].NPCType.IsLaborer)
            {
                // The index is zero-based among laborers only. Null is returned when there are no
                // more laborers than the index.
                if (index > 0) index--;
                else return followers[i];
            }
        }

        return null;
    }


    /// <summary>
    /// Updates the LaborerCount, FollowerCount, and ColonyFoodUsage to the client.
    /// </summary>
    public void SendUpdate()
    {        
        if (owner.ShouldSendData)
        {
            Colony.SendColonistCount(owner);
            Colony.SendLaborerCount(owner);
            Colony.SendFoodUsage(owner);
        }
    }

    /// <summary>
    /// Updates the colonist count as the player's score on the Steam game server.
    /// </summary>
    void UpdateScore()
    {
        // The score is only reported for connected players with Steam IDs.
        if (owner.IsConnected && owner.ID.type == NetworkID.IDType.Steam)
        {
            SteamGameServer.BUpdateUserData(owner.ID.steamID, owner.Name, (uint)FollowerCount);
        }
    }
    #endregion

    #region STATIC API
    /// <summary>
    /// Checks the siege mode of every colony.
    /// </summary>
    public static void CheckBanners()
    {        
        collection.ForeachValue(colony => { colony.CheckBannerForSiegeMode(); });
    }

    /// <summary>
    /// Gets the <see cref="Colony"/> associated with the player, creating it if needed.
    /// </summary>
    /// <returns>The <see cref="Colony"/> associated with the player specified in the parameter.</returns>
    public static Colony Get(Players.Player player)
    {
        Colony managedData;
        // When Add fails, the lookup runs again. Callers then get the colony stored in the
        // collection, not an extra unstored one.
        if (!collection.TryGetValue(player.ID, out managedData))
        {
            managedData = new Colony(player);
            if (collection.Add(player.ID, managedData))
            {
                return managedData;
            }
            else
            {
                return Get(player);
            }
        }
        return managedData;
    }    

    /// <summary>
    /// Sends the count of laborers not taken by open jobs.
    /// </summary>
    public static void SendLaborerCount(Players.Player player)
    {
        if (player.ShouldSendData)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(General.Networking.ClientMessageType.LaborerCount);
                // This is the number of laborers without an open job. For example, 5 laborers and
                // 2 open jobs send 3.
                builder.WriteVariable(Colony.Get(player).LaborerCount - NPC.JobTracker.GetOpenJobCount(player));
                NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }

    /// <summary>
    /// Sends the <see cref="Colony.FollowerCount">follower count</see> of the colony.
    /// </summary>
    public static void SendColonistCount(Players.Player player)
    {
        if (player.ShouldSendData)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(General.Networking.ClientMessageType.FollowerCount);
                builder.WriteVariable(Colony.Get(player).followers.Count);
                NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }

    /// <summary>
    /// Called in <see cref="Colony.SendUpdate">SendUpdate()</see>. This is called to update the client of total 
    /// colonist food usage.
    /// </summary>
    public static void SendFoodUsage(Players.Player player)
    {
        if (player.ShouldSendData)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                Colony colony = Colony.Get(player);
                builder.Write(General.Networking.ClientMessageType.FoodUse);
                // This is the daily use: colonists × 24 hours × hourly rate. 10 colonists at 1.5
                // per hour send 360.
                builder.Write(colony.followers.Count * 24f * colony.foodUsePerHour);
                builder.Write(colony.inSiegeMode);
                NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }
    #endregion
}
