/*
 * Tracks every known player on the server and the subset currently connected, and routes outgoing
 * messages to them by distance or to everyone. Player records live in a thread-safe dictionary
 * keyed by network ID. InitializePlayerData fills it at startup from the world's save files, and
 * GetPlayer adds records on demand. Connect and Disconnect move records in and out of the plain
 * connected list that the send, search and chunk-keep-alive loops walk. Health changes flow
 * through TakeHit, SetHealth, the death and respawn callbacks and the periodic regeneration in
 * Update, and each pushes a health packet to the client.
 */
using Server.TerrainGeneration;
using UnityEngine;
using General.Networking;
using General.Settings;
using Steamworks;
using Welremex;
using Welremex.Chatting;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public static class Players
{
    /// <summary>
    /// Frame time in milliseconds of the last regeneration pass; Update compares against it so
    /// regeneration runs at most once per HealthUpdateTimerMS.
    /// </summary>
    private static long lastUpdate;

    /// <summary>
    /// Every player known to the server, connected or not, including those loaded from save files;
    /// lookups by ID and saving go through this dictionary.
    /// </summary>
    private static ThreadedDictionary<NetworkID, Player> playerDatabaseDict = new ThreadedDictionary<NetworkID, Player>(16);
    /// <summary>
    /// Only players currently connected, in connection order; every send, nearest-player and
    /// chunk-keep-alive loop iterates this list.
    /// </summary>
    private static List<Player> playersConnected = new List<Player>();

    public static float PlayerPunchDamage = 35f;
    public static long PlayerPunchCooldownMS = 500L;
    /// <summary>
    /// 35 damage times this multiplier gives about 60 damage per punch with an iron sword.
    /// </summary>
    public static float PlayerPunchIronSwordMultiplier = 1.7142857f;
    /// <summary>
    /// Frame time of each player's last punch on an NPC, read by OnPlayerClicked to enforce
    /// PlayerPunchCooldownMS.
    /// </summary>
    public static Dictionary<Player, long> LastPunches = new Dictionary<Player, long>();

    private static Variables variables = new Variables();

    public static int CountConnected
    {
        get { return playersConnected.Count; }
    }

    public static ThreadedDictionary<NetworkID, Player> PlayerDatabase
    {
        get { return playerDatabaseDict; }
    }

    /// <summary>
    /// Out-of-range indexes, negative ones included, return null instead of throwing, which lets
    /// callers notice the list shrinking under them.
    /// </summary>
    public static Player GetConnectedByIndex(int index)
    {
        try
        {
            return playersConnected[index];
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is case-insensitive and returns the first hit. In single player any record can
    /// match; otherwise only records with Steam IDs are considered, so server and local-host
    /// records are never found by name.
    /// </summary>
    public static bool TryMatchName(string name, out Player player)
    {
        if (NetworkWrapper.IsSinglePlayer)
        {
            return playerDatabaseDict.TryFindFirstWhere(p => string.Equals(name, p.Name, StringComparison.InvariantCultureIgnoreCase), out player);
        }
        return playerDatabaseDict.TryFindFirstWhere(p => p.ID.type == NetworkID.IDType.Steam && string.Equals(name, p.Name, StringComparison.InvariantCultureIgnoreCase), out player);
    }

    /// <summary>
    /// Sends the recipient one message listing the ID and name of every other connected player; if
    /// they are alone it carries only the message type.
    /// </summary>
    public static void SendNames(Player sendToPlayer)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.PlayerNames);
            for (int i = 0; i < playersConnected.Count; i++)
            {
                Player other = playersConnected[i];
                if (other != sendToPlayer)
                {
                    other.ID.GetBytes(builder);
                    builder.Write(other.Name);
                }
            }
            NetworkWrapper.Send(builder.ToArray(), sendToPlayer, NetworkMessageReliability.ReliableWithBuffering);
        }
    }

    public static void SendToNearby(Vector3Int position, byte[] data, int range, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        SendToNearbyBut(position, data, null, range, reliability);
    }

    /// <summary>
    /// Sends data to each connected player other than exception whose voxel position is within
    /// range of position by the MaxPartAbs of the offset; a null exception excludes nobody.
    /// </summary>
    public static void SendToNearbyBut(Vector3Int position, byte[] data, Player exception, int range, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if (player != exception)
            {
                if ((player.VoxelPosition - position).MaxPartAbs <= range)
                {
                    NetworkWrapper.Send(data, player, reliability);
                }
            }
        }
    }

    public static void SendToNearbyDrawDistance(Vector3Int position, byte[] data, int range, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        SendToNearbyDrawDistanceBut(position, data, null, range, reliability);
    }

    /// <summary>
    /// Like SendToNearbyBut, but the distance must also be below the player's draw distance plus
    /// 24. With range 200 and DrawDistance 100, a player 130 away is skipped because 130 is not
    /// below 124.
    /// </summary>
    public static void SendToNearbyDrawDistanceBut(Vector3Int position, byte[] data, Player exception, int range, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if (player != exception)
            {
                int distance = (player.VoxelPosition - position).MaxPartAbs;
                if (distance <= range && distance < player.DrawDistance + 24)
                {
                    NetworkWrapper.Send(data, player, reliability);
                }
            }
        }
    }

    public static void SendToAll(byte[] data, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        SendToAllBut(data, null, reliability);
    }

    /// <summary>
    /// Sends data to every connected player other than exception; passing null reaches everyone.
    /// </summary>
    public static void SendToAllBut(byte[] data, Player exception, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player player = playersConnected[i];
            if (player != exception)
            {
                NetworkWrapper.Send(data, player, reliability);
            }
        }
    }

    /// <summary>
    /// Scans connected players with health above zero for the smallest squared distance to pos; the
    /// strict comparison keeps the earliest player in the list on ties. When none qualify, player
    /// is null, distanceSqr stays double.MaxValue and false is returned.
    /// </summary>
    public static bool FindClosestAlive(Vector3 pos, out Player player, out double distanceSqr)
    {
        distanceSqr = double.MaxValue;
        player = null;
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player candidate = playersConnected[i];
            if (candidate.Health > 0f)
            {
                double candidateDistanceSqr = (candidate.Position - pos).sqrMagnitude;
                if (candidateDistanceSqr < distanceSqr)
                {
                    player = candidate;
                    distanceSqr = candidateDistanceSqr;
                }
            }
        }
        return player != null;
    }

    /// <summary>
    /// Same scan as FindClosestAlive but dead players count too, so it returns false only when
    /// nobody is connected.
    /// </summary>
    public static bool TryFindClosest(Vector3 pos, out Player player)
    {
        player = null;
        double closestDistanceSqr = double.MaxValue;
        for (int i = 0; i < playersConnected.Count; i++)
        {
            Player candidate = playersConnected[i];
            double candidateDistanceSqr = (candidate.Position - pos).sqrMagnitude;
            if (candidateDistanceSqr < closestDistanceSqr)
            {
                player = candidate;
                closestDistanceSqr = candidateDistanceSqr;
            }
        }
        return player != null;
    }

    /// <summary>
    /// True if any connected player is within ChunkUpdating.PlayerLoadedMaxRange of chunk by
    /// MaxPartAbs. The count is read once, so if the list shrinks during the loop
    /// GetConnectedByIndex returns null and the answer is false.
    /// </summary>
    public static bool ShouldKeepChunkAlive(Vector3Int chunk)
    {
        for (int count = playersConnected.Count, i = 0; i < count; i++)
        {
            Player player = GetConnectedByIndex(i);
            if (player == null)
            {
                return false;
            }
            if ((player.VoxelPosition - chunk).MaxPartAbs <= ChunkUpdating.PlayerLoadedMaxRange)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only ever sets Result to true, so a chunk already kept loaded by another check stays loaded,
    /// and the player scan is skipped when Result is already true.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "welremex.server.playercheck")]
    private static void ShouldKeepChunkAlive(ChunkUpdating.KeepChunkLoadedData data)
    {
        if (!data.Result && ShouldKeepChunkAlive(data.CheckedChunk.Position))
        {
            data.Result = true;
        }
    }

    /// <summary>
    /// Builds a player from saved JSON and registers it under id; a player loaded this way starts
    /// with ShouldSave false.
    /// </summary>
    public static Player LoadPlayer(NetworkID id, JSONNode savedNode)
    {
        Player player = new Player(id, savedNode);
        playerDatabaseDict.Add(id, player);
        return player;
    }

    /// <summary>
    /// Runs on quit and on each world autosave. Only players with ShouldSave set are written, and
    /// an exception for one player is logged so the remaining players still save.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.server.saveplayers")]
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.autosaveplayers")]
    public static void SavePlayers()
    {
        playerDatabaseDict.ForeachValue(p =>
        {
            try
            {
                if (p != null && p.ShouldSave)
                {
                    ServerManager.fileSaver.SaveDataOnQuit(p);
                }
            }
            catch (Exception e)
            {
                Welremex.Log.WriteException("Exception saving player:", e);
            }
        });
    }

    /// <summary>
    /// Reads the new name from data; for Steam IDs it reports the name and the colony follower
    /// count to the Steam game server before storing it. The chat line to everyone else announces
    /// the player as connected under that name.
    /// </summary>
    public static void SetName(Player player, ByteReader data)
    {
        string newName = data.ReadString(false);
        if (player.ID.type == NetworkID.IDType.Steam)
        {
            SteamGameServer.BUpdateUserData(player.ID.steamID, newName, (uint)Colony.Get(player).FollowerCount);
        }
        player.Name = newName;
        Welremex.Log.Write("Set name of {0} to [{1}]", player, newName);
        Chat.SendToAllBut(player, string.Format("Connected {0}", newName), ChatSenderType.Server);
    }

    /// <summary>
    /// Zeroes health, plays the grunt sound for everyone except the dying player and clears their
    /// inventory.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerDeath, "welremex.server.onplayerdeath")]
    public static void OnDeath(Player player)
    {
        player.Health = 0f;
        ServerManager.SendAudioToAllBut(player.Position, "grunt", player);
        Inventory.GetInventory(player).Clear(true);
        Welremex.Log.Write("Player {0} died.", player);
    }

    /// <summary>
    /// Moves the player to their base first, then restores HealthMax and sends the health packet so
    /// the client shows it.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerRespawn, "welremex.server.onplayerrespawn")]
    public static void OnDeathReset(Player player)
    {
        ChatCommands.Implementations.Teleport.TeleportToBase(player);
        SetHealth(player, player.HealthMax, true);
        Welremex.Log.Write("Player {0} respawned.", player);
    }

    /// <summary>
    /// Returns the existing record or creates and registers a new one; a new player is marked for
    /// saving and placed at the terrain generator's spawn location.
    /// </summary>
    public static Player GetPlayer(NetworkID sender)
    {
        Player player;
        if (playerDatabaseDict.TryGetValue(sender, out player))
        {
            return player;
        }
        player = new Player(sender);
        playerDatabaseDict.Add(sender, player);
        return player;
    }

    public static bool TryGetPlayer(NetworkID goal, out Player result)
    {
        return playerDatabaseDict.TryGetValue(goal, out result);
    }

    /// <summary>
    /// Damage passes through the OnPlayerHit callbacks in a pooled OnHitData whose ResultDamage
    /// starts equal to damage, so callbacks can raise, lower or cancel it; the final ResultDamage
    /// is what comes off health.
    /// </summary>
    public static void TakeHit(Player player, float damage, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None)
    {
        ModLoader.OnHitData hitData = ModLoader.OnHitData.ObjectPool.Get();
        try
        {
            hitData.HitDamage = damage;
            hitData.HitSourceType = hitSourceType;
            hitData.HitSourceObject = hitSource;
            hitData.ResultDamage = damage;
            ModLoader.TriggerCallbacks<Player, ModLoader.OnHitData>(ModLoader.EModCallbackType.OnPlayerHit, player, hitData);
            player.Health -= hitData.ResultDamage;
        }
        finally
        {
            // The pooled object goes back in finally, so it is returned even when a callback
            // throws.
            ModLoader.OnHitData.ObjectPool.Return(hitData);
        }
        if (hitData.ResultDamage != 0f)
        {
            // Only hits larger than HealthAudioThreshold play the grunt sound, but any nonzero
            // result sends a health update.
            if (hitData.ResultDamage > variables.HealthAudioThreshold)
            {
                ServerManager.SendAudio(player.Position, "grunt");
            }
            player.SendHealthPacket();
        }
    }

    /// <summary>
    /// Health is not clamped; the client hears about it only when sendToPlayer is true.
    /// </summary>
    public static void SetHealth(Player player, float health, bool sendToPlayer = false)
    {
        player.Health = health;
        if (sendToPlayer)
        {
            player.SendHealthPacket();
        }
    }

    /// <summary>
    /// Reuses a known record or creates one and clears IsDisconnecting left from a previous
    /// session. The player joins the connected list before OnPlayerConnectedEarly fires, so
    /// callbacks already see them as connected.
    /// </summary>
    public static void Connect(NetworkID id)
    {
        Player player = GetPlayer(id);
        player.IsConnected = true;
        player.IsDisconnecting = false;
        playersConnected.Add(player);
        DebugStats.SetStat(DebugStats.NumberType.PlayerCount, playersConnected.Count);
        Welremex.Log.Write("Connected player: {0} (previously named {1})", id.ToStringReadable(), player.Name);
        ModLoader.TriggerCallbacks<Player>(ModLoader.EModCallbackType.OnPlayerConnectedEarly, player);
    }

    /// <summary>
    /// The disconnect message and the save happen before the connected-list check. When the player
    /// was not in the list, false is returned and flags, chat and callbacks are left untouched.
    /// </summary>
    public static bool Disconnect(Player player)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.Disconnect);
            byte[] data = builder.ToArray();
            // Unreliable sends can be lost, so the same message goes out three times to raise the
            // odds that one reaches the client.
            NetworkWrapper.SendDisconnect(data, player, NetworkMessageReliability.UnreliableNoDelay);
            NetworkWrapper.SendDisconnect(data, player, NetworkMessageReliability.UnreliableNoDelay);
            NetworkWrapper.SendDisconnect(data, player, NetworkMessageReliability.UnreliableNoDelay);
        }
        if (player.ShouldSave)
        {
            ServerManager.fileSaver.SaveData(player);
        }
        if (!playersConnected.Remove(player))
        {
            return false;
        }
        player.IsConnected = false;
        player.IsDisconnecting = false;
        Welremex.Log.Write("Disconnected player: {0} (named {1})", player.ID.ToStringReadable(), player.Name);
        Chat.SendToAll(string.Format("Disconnected {0}", player.Name), ChatSenderType.Server);
        DebugStats.SetStat(DebugStats.NumberType.PlayerCount, playersConnected.Count);
        ModLoader.TriggerCallbacks<Player>(ModLoader.EModCallbackType.OnPlayerDisconnected, player);
        return true;
    }

    /// <summary>
    /// Called regularly; runs a regeneration pass once at least HealthUpdateTimerMS has passed.
    /// lastUpdate takes the current frame time, so passes follow frame timing rather than a fixed
    /// schedule.
    /// </summary>
    public static void Update()
    {
        long now = Welremex.Time.MillisecondsSinceStartThisFrame;
        if (now - lastUpdate >= variables.HealthUpdateTimerMS)
        {
            lastUpdate = now;
            for (int i = 0; i < playersConnected.Count; i++)
            {
                Player player = playersConnected[i];
                // Per-player temp values can override the regeneration cap and speed; reading with
                // false allocates nothing, so players without temp values use the settings.
                float regenMax = player.GetTempValues(false).GetOrDefault<float>("welremex.healthregenmax", variables.HealthRegenerateMax);
                // Players at zero health or below never regenerate, and players already at or
                // above the cap are left alone.
                if (player.Health > 0f && player.Health < regenMax)
                {
                    float regenSpeed = player.GetTempValues(false).GetOrDefault<float>("welremex.healthregenspeed", variables.HealthRegenerationSpeed);
                    // The step is capped at the gap to the cap: with cap 100, health 95 and speed
                    // 10, health rises by 5 to exactly 100.
                    player.Health += Welremex.Math.Min(regenMax - player.Health, regenSpeed);
                    player.SendHealthPacket();
                }
            }
        }
    }

    /// <summary>
    /// Treats an unconsumed left click that hit an NPC as a punch.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerClicked, "welremex.server.players.hitnpc")]
    private static void OnPlayerClicked(Player player, Box<Shared.PlayerClickedData> boxedData)
    {
        Shared.PlayerClickedData clickedData = boxedData.item1;
        Shared.VoxelRayCastHit hit = clickedData.rayCastHit;
        if (!clickedData.IsConsumed && hit.rayHitType == Shared.RayHitType.NPC && clickedData.clickType == Shared.PlayerClickedData.ClickType.Left)
        {
            long now = Welremex.Time.MillisecondsSinceStartThisFrame;
            long lastPunch;
            // With a punch at 1000 ms and another click at 1400 ms, 400 is below 500, so the click
            // is ignored and left unconsumed.
            if (LastPunches.TryGetValue(player, out lastPunch) && now - lastPunch < PlayerPunchCooldownMS)
            {
                return;
            }
            // The cooldown restarts and the click is consumed even if neither tracker finds the
            // target.
            LastPunches[player] = now;
            boxedData.item1.consumedType = Shared.PlayerClickedData.ConsumedType.UsedByMod;
            float damage = PlayerPunchDamage;
            if (clickedData.typeSelected == BlockTypes.Builtin.BuiltinBlocks.IronSword)
            {
                damage *= PlayerPunchIronSwordMultiplier;
            }
            // Zombie IDs are looked up in the monster tracker and all other NPC IDs in the NPC
            // tracker; the punch sound plays at the target found.
            if (NPC.ZombieID.IsZombieID(hit.hitNPCID))
            {
                Server.Monsters.IMonster monster;
                if (Server.Monsters.MonsterTracker.TryGetMonsterByID(hit.hitNPCID, out monster))
                {
                    monster.OnHit(damage, player, ModLoader.OnHitData.EHitSourceType.PlayerClick);
                    ServerManager.SendAudio(monster.PositionToAimFor, "punch");
                }
            }
            else
            {
                NPC.NPCBase npc;
                if (NPC.NPCTracker.TryGetNPC(hit.hitNPCID, out npc))
                {
                    npc.OnHit(damage, player, ModLoader.OnHitData.EHitSourceType.PlayerClick);
                    ServerManager.SendAudio(npc.Position.Vector, "punch");
                }
            }
        }
    }

    /// <summary>
    /// Loads every player file of the current world: files are parsed on worker threads, and the
    /// parsed results are applied afterwards on the calling thread.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadplayers")]
    private static void InitializePlayerData()
    {
        // Each player has one JSON file in the players folder under the world's savegame folder.
        string folder = string.Format("gamedata/savegames/{0}/players/", ServerManager.WorldName);
        Welremex.Helpers.IOHelper.CreateDirectoryFromFile(folder);
        string[] files = Directory.GetFiles(folder, "*.json");
        List<Action> completeAsyncs = new List<Action>();
        int queued = 0;
        int completed = 0;
        for (int i = 0; i < files.Length; i++)
        {
            try
            {
                string file = files[i];
                // Applying a parsed file registers the player, loads inventory and stockpile when
                // present and fires OnLoadingPlayer; these steps touch shared state and run only
                // on the calling thread after all workers finish.
                Action<NetworkID, JSONNode> syncComplete = (id, node) =>
                {
                    Player player = LoadPlayer(id, node);
                    JSONNode child;
                    if (node.TryGetChild("inventory", out child))
                    {
                        Inventory.Load(player, child);
                    }
                    if (node.TryGetChild("stockpile", out child))
                    {
                        Stockpile.Load(player, child);
                    }
                    ModLoader.TriggerCallbacks<JSONNode, Player>(ModLoader.EModCallbackType.OnLoadingPlayer, node, player);
                };
                Welremex.Threading.ThreadManager.QueueUserWorkItem(() =>
                {
                    try
                    {
                        JSONNode root;
                        NetworkID networkID = NetworkID.LocalHost;
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        // The file name picks the ID: Server or 0 give the server ID, Player gives
                        // the local host, and a number gives that Steam ID; any other name is
                        // skipped.
                        if (fileName == "Server" || fileName == "0")
                        {
                            networkID = NetworkID.Server;
                        }
                        else if (fileName == "Player")
                        {
                            networkID = NetworkID.LocalHost;
                        }
                        else
                        {
                            ulong steamID;
                            if (ulong.TryParse(fileName, out steamID))
                            {
                                networkID = new NetworkID(new CSteamID(steamID));
                            }
                            else
                            {
                                return;
                            }
                        }
                        if (!JSON.Deserialize(file, out root, true, true))
                        {
                            Welremex.Log.Write("Couldn't parse {0} as json.", file);
                            return;
                        }
                        // Workers append to the shared list concurrently, so appends are locked;
                        // the resulting order follows worker completion, not file order.
                        lock (completeAsyncs)
                        {
                            completeAsyncs.Add(() => syncComplete(networkID, root));
                        }
                    }
                    finally
                    {
                        // Counted in finally so skipped, unparsable or throwing files still
                        // finish; otherwise the wait below would never end.
                        Interlocked.Increment(ref completed);
                    }
                });
                // queued counts only work items actually handed off, matching the increments the
                // workers will make.
                queued++;
            }
            catch (Exception e)
            {
                Welremex.Log.WriteException("Error loading a player file:", e);
            }
        }
        // Polls every 50 ms until all queued items have finished; CompareExchange with equal
        // values serves as an atomic read.
        while (Interlocked.CompareExchange(ref completed, 0, 0) < queued)
        {
            Welremex.Log.Write("Waiting to load {0} players...", queued - completed);
            Thread.Sleep(50);
        }
        // Each load is applied in turn, and a failure is logged without stopping the others.
        foreach (Action complete in completeAsyncs)
        {
            try
            {
                complete();
            }
            catch (Exception e)
            {
                Welremex.Log.WriteException("Error completing player load:", e);
            }
        }
    }

    /// <summary>
    /// The servers representation of a player
    /// </summary>
    public class Player
    {
        private NetworkID id;

        public NetworkID ID => id;

        private UnityEngine.Vector3 position;

        private Vector3Int voxelPosition;
        private JSONNode savegameNode;
        private string name;
        private string idString;
        private float health;

        /// <summary>
        /// Neither constructor sets this, so it is 0 until assigned, and the draw-distance sends
        /// then reach the player only within a distance below 24.
        /// </summary>
        public int DrawDistance { get; set; }

        public bool IsConnected { get; set; }
        public bool IsDisconnecting { get; set; }
        /// <summary>
        /// True while connected and not in the middle of disconnecting.
        /// </summary>
        public bool ShouldSendData => IsConnected && !IsDisconnecting;

        private bool shouldSave;
        private BoxedDictionary tempValues;

        /// <summary>
        /// Loaded players keep the JSON node they were read from; others get an empty object node
        /// created on first access.
        /// </summary>
        public JSONNode SavegameNode
        {
            get
            {
                return (savegameNode != null) ? savegameNode : (savegameNode = new JSONNode(NodeType.Object));
            }
        }

        public bool IsValid
        {
            get
            {
                return !id.IsInvalid;
            }
        }

        public string IDString => idString;
        public bool ShouldSave
        {
            get { return shouldSave; }
            set { shouldSave = value; }
        }

        /// <summary>
        /// The position of the player in world space. Set Position if you want to teleport them.
        /// </summary>
        public Vector3 Position
        {
            get { return position; }
            // Also marks the player for saving and updates VoxelPosition: x and z are rounded and
            // y is truncated toward zero. For example (10.6, 5.9, -3.4) becomes (11, 5, -3).
            set
            {
                position = value;
                ShouldSave = true;
                voxelPosition = new Vector3Int(
                    Welremex.Math.RoundToInt(position.x),
                    (int)position.y,
                    Welremex.Math.RoundToInt(position.z)
                );
            }
        }

        /// <summary>
        /// The direction and "up" of the player, derived from YAngle
        /// </summary>
        public Quaternion Rotation
        {
            get
            {
                return Quaternion.Euler(0f, this.YAngle, 0f);
            }
        }

        /// <summary>
        /// Short hand for Rotation * Vector3.forward
        /// </summary>
        public Vector3 Forward
        {
            get
            {
                return Rotation * Vector3.forward;
            }
        }

        public float YAngle { get; set; }

        /// <summary>
        /// The name of the player (never null)
        /// </summary>
        public string Name
        {
            get
            {
                return (name == null) ? string.Empty : name;
            }
            set
            {
                name = value;
                ShouldSave = true;
            }
        }

        #region player stats
        /// <summary>
        /// Amount of health the player currently has.
        /// </summary>
        public float Health
        {
            get { return health; }
            set
            {
                health = value;
                ShouldSave = true;
            }
        }

        /// <summary>
        /// A per-player temp value under welremex.healthmax overrides the StartingHealth setting.
        /// </summary>
        public float HealthMax
        {
            get
            {
                return this.tempValues.GetOrDefault<float>("welremex.healthmax", Players.variables.StartingHealth);
            }
        }
        #endregion
        public Vector3Int VoxelPosition => voxelPosition;

        /// <summary>
        /// New players start at StartingHealth and are marked for saving; assigning Position
        /// through the property also fills VoxelPosition.
        /// </summary>
        public Player(NetworkID owner)
        {
            this.health = variables.StartingHealth;
            this.id = owner;
            this.idString = id.ToString();
            this.ShouldSave = true;
            this.Position = TerrainGenerator.UsedGenerator.GetSpawnLocation(this);
        }

        /// <summary>
        /// Fields are set directly rather than through the property setters, so shouldSave ends
        /// false and SavePlayers skips an unchanged loaded player. A missing health falls back to
        /// StartingHealth, and a missing name leaves name null.
        /// </summary>
        public Player(NetworkID owner, JSONNode node)
        {
            this.savegameNode = node;

            if (!node.TryGetAs("health", out this.health))
            {
                this.health = variables.StartingHealth;
            }

            this.id = owner;
            this.idString = id.ToString();

            node.TryGetAs("name", out this.name);
            // The saved position becomes whole voxel coordinates and Position is taken from those,
            // so any fractional part of the saved value is lost.
            this.voxelPosition = new Vector3Int(node["position"].ToVector3());
            this.position = voxelPosition.Vector;
            this.shouldSave = false;
        }

        /// <summary>
        /// Gets the temporary values of this player.
        /// </summary>
        /// <param name="allocateIfNull">Whether or not to initialize the temporary values dictionary</param>
        /// <returns>The temporary values; their base dictionary is null if none were allocated</returns>
        public BoxedDictionary GetTempValues(bool allocateIfNull = false)
        {
            // With allocateIfNull false nothing is created, so readers fall back to the defaults
            // passed to GetOrDefault.
            if (allocateIfNull && this.tempValues.BaseDictionary == null)
            {
                this.tempValues.BaseDictionary = new Dictionary<string, object>(3);
            }

            return this.tempValues;
        }

        public void SetTempValues(BoxedDictionary dict)
        {
            this.tempValues = dict;
        }

        /// <summary>
        /// Sends Health and HealthMax to this player. This is shown on their screen.
        /// </summary>
        public void SendHealthPacket()
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                // Message layout: type, current health, then HealthMax.
                b.Write(ClientMessageType.SetHealth);
                b.Write(health);
                b.Write(this.HealthMax);
                NetworkWrapper.Send(b.ToArray(), this, NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        public override string ToString()
        {
            // Falls back to the readable ID when no name was ever set.
            return (name == null) ? id.ToStringReadable() : name;
        }
    }

    [AutoVariable]
    public class Variables : VariablesHelper
    {
        public float StartingHealth;
        public float HealthAudioThreshold;
        public long HealthUpdateTimerMS;
        public float HealthRegenerateMax;
        public float HealthRegenerationSpeed;

        /// <summary>
        /// Built from the server settings file path and the Player key; its fields supply the
        /// starting health, regeneration and hit-audio settings used above.
        /// </summary>
        public Variables() : base("gamedata/settings/server.json", "Player")
        {
        }
    }
}
