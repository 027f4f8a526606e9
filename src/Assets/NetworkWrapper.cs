/*
 * Turns raw network traffic into game actions and sends outgoing bytes. SetType builds the network
 * manager, Update drains its incoming messages, and ProcessMessage reads each message type and
 * hands the rest of the payload to the matching subsystem. The Send methods push bytes back
 * through the same manager. The static manager, managerType and the cached playerNPCType are
 * shared by all of these. SetType must run before Update or Send do anything, and Close puts the
 * class back into that idle state.
 */
using System;
using General.Networking;
using Welremex;
using Server.FileTable;
using Server.Localization;
using Server.Networking;
using Permissions;
using Server.Monsters;
using NPC;
using Server.NPCs;
using Server.Science;
using UnityEngine;
using Chatting = Welremex.Chatting;

/// <summary>
/// Wraps our NetworkManager with additional mod compatibiltiy
/// </summary>
[ModLoader.ModManager]
public static class NetworkWrapper
{
    /// <summary>
    /// Null until SetType creates a manager and again after Close; Update, Send and SendDisconnect
    /// check for null and then do nothing.
    /// </summary>
    static INetworkManager manager = null;
    /// <summary>
    /// Stored by SetType even for an unrecognised type, and read by IsSinglePlayer and by the
    /// QuitServer handling.
    /// </summary>
    static NetworkType managerType;
    /// <summary>
    /// Filled lazily by UpdatePlayer; zero counts as not yet resolved, so the lookup repeats on
    /// every position update until it yields a nonzero type.
    /// </summary>
    static ushort playerNPCType;
    public static NetworkType NetworkType
    {
        get
        {
            return managerType;
        }
    }
    public static bool IsSinglePlayer {
        get {
            return managerType == NetworkType.Singleplayer;
        }
    }
    /// <summary>
    /// Calls the current manager directly with no null check, so SetType must already have run.
    /// </summary>
    public static void InvokePlayerDisconnect(NetworkID id)
    {
        manager.Disconnect(id);
    }
    /// <summary>
    /// SteamOnline and SteamLAN share the Steam-backed manager. For an undefined type, only an
    /// error is logged: the previous manager stays in place, managerType still takes the new value,
    /// and the mod callbacks below still fire.
    /// </summary>
    public static void SetType(NetworkType type) {
        Log.Write("Starting networking type {0}", type);
        managerType = type;
        switch (type)
        {
            case NetworkType.SteamOnline:
            case NetworkType.SteamLAN:
                manager = new NetworkManager<NetworkSteam>();
                break;
            case NetworkType.LAN:
                manager = new NetworkManager<NetworkLocal>();
                break;
            case NetworkType.Singleplayer:
                manager = new NetworkManager<NetworkSinglePlayer>();
                break;
            default:
                Log.WriteError("Trying to initialize network to some undefined state.");
                break;
        }
        // Fires after the manager and managerType are assigned, so AfterNetworkSetup handlers see
        // the new network state.
        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterNetworkSetup);
        Log.Write("Mod: AfterNetworkSetup");
    }

    /// <summary>
    /// Nulling the field after closing means a second Close is harmless. Later Update and Send
    /// calls then do nothing until SetType runs again.
    /// </summary>
    public static void Close() {
        if (manager != null) {
            manager.Close();
            manager = null;
        }
    }

    public static void ProcessMessage(Message message)
    {
        // The packet is read from offset 0, and its first value is the message type. The reader is
        // disposed when this block ends, so handlers must finish reading before ProcessMessage
        // returns.
        using (ByteReader r = ByteReader.Get(message.Packet, 0))
        {
            General.Networking.ServerMessageType type = r.ReadServerMessageType();
            // The sender is resolved from the message's endpoint before dispatch, so every handler
            // works with a player object rather than a raw address.
            Players.Player sender = Players.GetPlayer(message.EndPoint);

            ProcessMessage(type, sender, r);
        }
    }

    /// <summary>
    /// Each case reads its remaining fields from data in a fixed order, and that order must match
    /// the order the client wrote them. Types that carry no payload simply leave the reader unread.
    /// </summary>
    public static void ProcessMessage(General.Networking.ServerMessageType type, Players.Player sender, ByteReader data)
    {
        switch(type) {
            // Accepted and deliberately ignored, so it does not reach the unknown-type log below.
            case General.Networking.ServerMessageType.BufferFlush:
                break;
            case General.Networking.ServerMessageType.ReceiveHeartBeat:
                TimeCycle.SendHeartBeat(sender, data.ReadF64());
                break;
            case General.Networking.ServerMessageType.RequestChunks:
                ChunkQueue.QueuePlayerNetworkRequest(sender, data);
                break;
            case General.Networking.ServerMessageType.QuitServer:
                if (managerType == NetworkType.Singleplayer) { //this hack allows us to return to the main menu in singleplayer this isn't "tecnhically" supporte!
                    General.Application.QueueKill();
                }
                break;
            case General.Networking.ServerMessageType.RequestWorld:
                //via a single message we send most all data required for validation and other such things. Everything must be sent before this message (aka on connection establishes), as it includes the chunks of the server and the textures
                ItemTypesServer.WriteTo(sender);//items and monsters, but not recipes
                RecipePlayer.SendRecipes(sender);
                RecipeStorage.SendLimitsMapping(sender);
                ScienceManager.SendResearchables(sender);
                // World.SendData is the only step in this case that receives the reader, so any
                // payload in the request is for it.
                World.SendData(sender, data);
                BannerTracker.SendPacket(sender);
                Players.SendNames(sender);
                // Runs after all the base world data above has been queued, so
                // OnPlayerConnectedLate handlers send their data after it.
                ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerConnectedLate, sender);
                break;
            case General.Networking.ServerMessageType.ChangeBlock:
                ServerManager.TryChangeBlockFromClient(data, sender);
                break;
            case General.Networking.ServerMessageType.UpdatePlayerPosition:
                UpdatePlayer(data, sender);
                break;
            case General.Networking.ServerMessageType.AddLaborer:
                Colony.Get(sender).TryAddLaborer();
                break;
            case General.Networking.ServerMessageType.Respawn:
                Colony.Get(sender).Reset();
                break;
            case General.Networking.ServerMessageType.RequestStockpile:
                Stockpile.GetStockPile(sender).SendUpdate();
                break;
            case General.Networking.ServerMessageType.RequestInventory:
                Inventory.GetInventory(sender).SendUpdate();
                break;
            case General.Networking.ServerMessageType.SelectionMade:
                ProcessSelection(data, sender);
                break;
            case General.Networking.ServerMessageType.PasswordClient:
                ConnectionChecks.ReceivePassword(sender, data);
                break;
            case General.Networking.ServerMessageType.ClientDisconnect:
                ServerManager.Disconnect(sender);
                break;
            case General.Networking.ServerMessageType.SetInventory:
                Inventory.GetInventory(sender).ReceiveUpdate(data);
                break;
            case General.Networking.ServerMessageType.Chat:
                Chatting.Chat.Receive(sender, data);
                break;
            case General.Networking.ServerMessageType.RequestAreaData:
                AreaJobTracker.SendData(sender);
                break;
            case General.Networking.ServerMessageType.SetName:
                Players.SetName(sender, data);
                // After storing the new name, it is rebroadcast as a client SetName message laid
                // out as player ID then name. It goes to every other player, not back to the
                // sender.
                using (ByteBuilder builder = ByteBuilder.Get()) {
                    builder.Write(General.Networking.ClientMessageType.SetName);
                    sender.ID.GetBytes(builder);
                    builder.Write(sender.Name);
                    Players.SendToAllBut(builder.ToArray(), sender, NetworkMessageReliability.ReliableWithBuffering);
                }
                break;
            case General.Networking.ServerMessageType.RequestBedCount:
                BedBlockTracker.SendCount(sender);
                break;
            case General.Networking.ServerMessageType.RequestLaborerCount:
                Colony.SendLaborerCount(sender);
                break;
            case General.Networking.ServerMessageType.RequestColonistCount:
                Colony.SendColonistCount(sender);
                break;
            case General.Networking.ServerMessageType.RequestFoodUsage:
                Colony.SendFoodUsage(sender);
                break;
            case General.Networking.ServerMessageType.StockpileAddItems:
                Stockpile.GetStockPile(sender).ClientAdd(data);
                break;
            case General.Networking.ServerMessageType.StockpileAddItemsWithCallback:
                Stockpile.GetStockPile(sender).ClientAddWithCallback(data);
                break;
            case General.Networking.ServerMessageType.StockpileGrabIndex:
                Stockpile.GetStockPile(sender).ClientGrab(data);
                break;
            case General.Networking.ServerMessageType.RequestLimits:
                RecipeStorage.SendLimits(sender, data.ReadString());
                break;
            case General.Networking.ServerMessageType.TakePlayerDamage:
                // The sender is passed as both victim and source, with the fall-damage source type
                // and the amount read from the payload.
                Players.TakeHit(sender, data.ReadF32(), sender, ModLoader.OnHitData.EHitSourceType.FallDamage);
                break;
            case General.Networking.ServerMessageType.OnPlayerDeath:
                ModLoader.TriggerCallbacks<Players.Player>(ModLoader.EModCallbackType.OnPlayerDeath, sender);
                break;
            case General.Networking.ServerMessageType.OnPlayerDeathReset:
                ModLoader.TriggerCallbacks<Players.Player>(ModLoader.EModCallbackType.OnPlayerRespawn, sender);
                break;
            case General.Networking.ServerMessageType.SetCraftingLimit:
                // C# evaluates arguments left to right, so the recipe name is read first and then
                // the two integers, matching the wire order.
                RecipeStorage.GetPlayerStorage(sender).SetRecipeSetting(data.ReadString(), new RecipeStorage.RecipeSetting(data.ReadS32(), data.ReadS32()));
                break;
            case General.Networking.ServerMessageType.RequestPersonalScience:
                ScienceManager.GetPlayerManager(sender).SendInitialUpdate();
                break;
            case General.Networking.ServerMessageType.RequestNPCTypes:
                // Goes through Send, so a player whose ShouldSendData is false receives nothing.
                Send(NPCType.GetServerPacket(), sender, NetworkMessageReliability.ReliableWithBuffering);
                break;
            case General.Networking.ServerMessageType.SetSelectedResearch:
                ScienceManager.GetPlayerManager(sender).Select(data);
                break;
            case ServerMessageType.RequestFileTable:
                FileTable.SendTable(sender);
                break;
            case ServerMessageType.ClientFileTableDifference:
                FileTable.SendDifference(sender, data);
                break;
            case ServerMessageType.RequestLocale:
                Localization.LocaleRequest(sender, data);
                break;
            case General.Networking.ServerMessageType.PlayerClicked:
                Shared.PlayerClickedData pcd = Shared.PlayerClickedData.FromByte(data);
                // Click data is wrapped in a pooled box for the callbacks and returned right
                // after. Handlers must not keep the box beyond their call.
                Box<Shared.PlayerClickedData> boxedPcd = Box<Shared.PlayerClickedData>.CreatePooled(pcd);
                ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerClicked, sender, boxedPcd); //for mods
                Box<Shared.PlayerClickedData>.ReturnPooled(boxedPcd);
                break;
            case General.Networking.ServerMessageType.ProjectileHit:
                HandleProjectileHit(sender, data);
                break;
            // Unknown types are logged and otherwise ignored, leaving the rest of the payload
            // unread.
            default:
                Log.Write("Received unknown message of type (?) {0}; did nothing", type);
                break;
        }
    }

    /// <summary>
    /// Reads a 16-bit selection kind followed by its arguments. Unrecognised kinds read nothing
    /// further but still trigger the area data refresh at the end.
    /// </summary>
    private static void ProcessSelection(ByteReader data, Players.Player player)
    {
        switch((SelectionType)data.ReadU16())
        {
            case SelectionType.MakeArea:
                // Arguments are read left to right: the job name, then two corner positions.
                AreaJobTracker.CreateNewAreaJob(data.ReadString(),  player, data.ReadVector3Int(), data.ReadVector3Int());
                break;
            case SelectionType.MakeAreaWithSubArgument:
                // Same as MakeArea, but a JSON argument sits between the name and the corners.
                AreaJobTracker.CreateNewAreaJob(data.ReadString(),  data.ReadJSON(), player, data.ReadVector3Int(), data.ReadVector3Int());
                break;
            case SelectionType.AreaDeletion:
                Vector3Int position = data.ReadVector3Int();
                IAreaJob job;
                // Removal is allowed when no job exists at the position or when the requesting
                // player owns it. A job owned by someone else is left untouched.
                if (!AreaJobTracker.ExistingAreaAt(position, out job) || job.Owner == player)
                {
                    AreaJobTracker.RemoveJobAt(position);
                }
                break;
        }
        // Runs after every selection, so the client always gets fresh area data, even when nothing
        // changed.
        AreaJobTracker.SendData(player);
    }

    /// <summary>
    /// Unlike Send, this does not check ShouldSendData; it only requires a manager to exist.
    /// </summary>
    public static void SendDisconnect(byte[] data, Players.Player player, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering)
    {
        if (manager != null)
        {
            manager.Send(data, player.ID, reliability);
        }
    }

    /// <summary>
    /// Sends a message to the specified player, if the player ShouldSendData.
    /// </summary>
    public static void Send(byte[] data, Players.Player player, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        if (manager != null && player.ShouldSendData)
        {
            manager.Send(data, player.ID, reliability);
        }
    }

    /// <summary>
    /// Resolves the player from the network ID and then applies the same rules as the player
    /// overload.
    /// </summary>
    public static void Send(byte[] data, NetworkID owner, NetworkMessageReliability reliability = NetworkMessageReliability.ReliableWithBuffering) {
        Send(data, Players.GetPlayer(owner), reliability);
    }

    public static void Update() {
        if (manager == null) {
            return;
        }
        Message m;
        // Drains every queued message in one call. Each message is guarded on its own, so a
        // failing handler is logged and the remaining messages are still processed.
        while (manager.TryGetMessage(out m)) {
            try {
                ProcessMessage(m);
            } catch (Exception e) {
                Log.WriteException(e);
            }
        }
    }
    /// <summary>
    /// The payload is a position of three single-precision floats followed by a float yaw. The
    /// player is updated and OnPlayerMoved fires before the move is relayed to others.
    /// </summary>
    private static void UpdatePlayer(ByteReader data, Players.Player player) {
        Vector3 pos = data.ReadVector3Single();
        float yAngle = data.ReadF32();
        player.Position = pos;
        player.YAngle = yAngle;
        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerMoved, player);
        // The network player NPC type is looked up once by key and reused for every later position
        // update.
        if(playerNPCType == 0) {
            playerNPCType = NPCType.GetByKeyNameOrDefault("welremex.networkplayer").Type;
        }
        using(ByteBuilder msg = ByteBuilder.Get()) {
            // Relay layout: message type, NPC type, position, yaw angle, then the moving player's
            // ID.
            msg.Write(ClientMessageType.NPCPositionUpdate);
            msg.Write(playerNPCType);
            msg.Write(pos);
            msg.Write(yAngle);
            player.ID.GetBytes(msg);
            // Sent unreliably to nearby players except the mover, with a range argument of 150 (15
            // * 10) around the rounded position.
            Players.SendToNearbyBut(new Vector3Int(pos), msg.ToArray(), player, 15 * 10, NetworkMessageReliability.Unreliable);
        }
    }

    /// <summary>
    /// Reads a one-byte projectile type and a 32-bit target ID. Damage is Sling 50, Arrow 100,
    /// Crossbow 300 and Matchlock 500; any other type keeps the default of 50.
    /// </summary>
    private static void HandleProjectileHit(Players.Player player, ByteReader data) {
        ProjectileType type = (ProjectileType)data.ReadU8();
        int ID = data.ReadS32();
        float damage = 50.0f;
        switch (type) {
            case ProjectileType.Sling:
                damage = 50.0f;
                break;
            case ProjectileType.Arrow:
                damage = 100.0f;
                break;
            case ProjectileType.Crossbow:
                damage = 300.0f;
                break;
            case ProjectileType.Matchlock:
                damage = 500.0f;
                break;
        }
        // The ID alone decides the lookup: zombie IDs are searched in the monster tracker and all
        // others in the NPC tracker. An ID found in neither is silently ignored.
        if (ZombieID.IsZombieID(ID)) {
            IMonster monster;
            if (MonsterTracker.TryGetMonsterByID(ID, out monster)) {
                monster.OnHit(damage, player, ModLoader.OnHitData.EHitSourceType.PlayerProjectile);


                // The hit sound plays at the monster's aim position, while the NPC branch below
                // uses the NPC's position.
                ServerManager.SendAudio(monster.PositionToAimFor, "fleshHit");
            }
            else {
            }
        }
        else {
            NPCBase npc;
            if (NPCTracker.TryGetNPC(ID, out npc)) {
                npc.OnHit(damage, player, ModLoader.OnHitData.EHitSourceType.PlayerProjectile);
                ServerManager.SendAudio(npc.Position.Vector, "fleshHit");
            }
            else {
            }
        }
    }
}
