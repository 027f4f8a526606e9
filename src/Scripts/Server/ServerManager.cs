/*
 * Runs the server side of a world. It lazily loads server settings from
 * gamedata/savegames/server.json and world settings named by WorldName. Initialize runs startup in
 * a fixed order: take the lock file, load item types, inventory and stockpile, then create the
 * FileSaver, with mod callbacks fired between the stages. Every block change, from a client or
 * from server code, goes through one pooled OnTryChangeBlockData object and
 * TryChangeBlockInternal. That method runs the drop rolls and the OnTryChangeBlock mod callbacks,
 * writes the world, and broadcasts audio and block updates. Helpers send audio, force and block
 * messages, and SaveWorld flushes the world through the FileSaver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BlockTypes.Builtin;
using General.Networking;
using General.Settings;
using Welremex;
using Welremex.Helpers;
using Welremex.JSON;
using Shared;
using Steamworks;
using UnityEngine;

[ModLoader.ModManager]
public static class ServerManager
{
	/// <summary>
	/// Server settings bound to JSON fields through AutoVariable attributes; the attribute strings
	/// are the defaults used when a field is absent.
	/// </summary>
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		public string ServerName;

		[AutoVariable("")]
		public string ServerPassword;

		[AutoVariable("0.0.0.0")]
		public string ServerIP;

		[AutoVariable("27016")]
		public ushort ServerGamePort;

		[AutoVariable("27017")]
		public ushort ServerSteamPort;

		[AutoVariable("false")]
		public bool UseVAC;

		[AutoVariable("50")]
		public float LaborerCost;

		[AutoVariable("0.208333")]
		public float NPCFoodUsePerHour;

		[AutoVariable("6.0")]
		public float NPCfoodUseMultiplierSiegeMode;

		[AutoVariable("50")]
		public int SiegeModeThreshold;

		[AutoVariable("10")]
		public int MaxPlayerCount;

		[AutoVariable("1024")]
		public int MaxDrawDistance;

		/// <summary>
		/// Marked NonAutoVariable so the load result is not itself read from or written to the
		/// settings file.
		/// </summary>
		[NonAutoVariable]
		public bool LoadedSuccesfully;

		public bool HasPassword => !string.IsNullOrEmpty(ServerPassword);

		public Variables(string path)
		{
			file = path;
			ReloadSettings();
		}

		public override void ReloadSettings()
		{
			// A failed deserialize is recorded rather than thrown; the auto variables are still
			// loaded, then fall back to their defaults.
			LoadedSuccesfully = JSON.Deserialize(file, out rootSettingsNode, false, true);
			bool needsSave = LoadAutoVariables(this, false);
			// ServerName has no default string, so a missing name is built from the machine name
			// and forces a save.
			if (ServerName == null)
			{
				ServerName = $"Server from {Environment.MachineName}";
				needsSave = true;
			}
			if (needsSave)
			{
				AutoSerialize();
			}
		}
	}

	[Flags]
	public enum SetBlockFlags
	{
		None = 0,
		SendAudio = 1,
		Default = 0,
		DefaultAudio = 1
	}

	public static FileSaver fileSaver;

	public static string WorldName;

	private static Variables serverVariables;

	private static WorldSettings worldSettings;

	private static Stream serverLock;

	private static Action gs;

	public static Variables ServerVariables
	{
		get
		{
			// Created on first access. If the file could not be read, it is serialized back so the
			// values in use are written to disk.
			if (serverVariables == null)
			{
				serverVariables = new Variables("gamedata/savegames/server.json");
				if (!serverVariables.LoadedSuccesfully)
				{
					serverVariables.AutoSerialize();
				}
			}
			return serverVariables;
		}
	}

	public static WorldSettings WorldSettings
	{
		get
		{
			// Returns null until Initialize sets WorldName. The instance is then cached, so later
			// changes to WorldName do not replace it.
			if (WorldName == null)
			{
				return null;
			}
			if (worldSettings == null)
			{
				worldSettings = new WorldSettings(WorldName);
			}
			return worldSettings;
		}
	}

	public static void SendAudio(Vector3 position, string type)
	{
		using ByteBuilder byteBuilder = ByteBuilder.Get();
		byteBuilder.Write(ClientMessageType.PlayAudioOneShot);
		byteBuilder.Write(position);
		byteBuilder.Write(type);
		// Reaches players near the position with a range argument of 30.
		Players.SendToNearby(new Vector3Int(position), byteBuilder.ToArray(), 30, NetworkMessageReliability.ReliableWithBuffering);
	}

	/// <summary>
	/// The position is Vector3.zero, and nothing is sent when the player should not receive data.
	/// </summary>
	public static void SendAudio(string type, Players.Player player)
	{
		if (player.ShouldSendData)
		{
			using ByteBuilder byteBuilder = ByteBuilder.Get();
			byteBuilder.Write(ClientMessageType.PlayAudioOneShot);
			byteBuilder.Write(Vector3.zero);
			byteBuilder.Write(type);
			NetworkWrapper.Send(byteBuilder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	public static void SendAudioToAllBut(Vector3 position, string type, Players.Player player)
	{
		using ByteBuilder byteBuilder = ByteBuilder.Get();
		byteBuilder.Write(ClientMessageType.PlayAudioOneShot);
		byteBuilder.Write(position);
		byteBuilder.Write(type);
		Players.SendToNearbyBut(new Vector3Int(position), byteBuilder.ToArray(), player, 30, NetworkMessageReliability.ReliableWithBuffering);
	}

	public static void SendForce(NetworkID id, Vector3 force)
	{
		using ByteBuilder byteBuilder = ByteBuilder.Get();
		byteBuilder.Write(ClientMessageType.AddRigidbodyForce);
		byteBuilder.Write(force);
		NetworkWrapper.Send(byteBuilder.ToArray(), id, NetworkMessageReliability.ReliableWithBuffering);
	}

	/// <summary>
	/// Broadcasts the new type to players whose draw distance covers the position. The overload
	/// below skips one player whose client already shows the change.
	/// </summary>
	public static void SendBlockChange(Vector3Int position, ushort type)
	{
		using ByteBuilder byteBuilder = ByteBuilder.Get();
		byteBuilder.Write(ClientMessageType.SetBlock);
		byteBuilder.WriteVariable(position);
		byteBuilder.WriteVariable(type);
		Players.SendToNearbyDrawDistance(position, byteBuilder.ToArray(), int.MaxValue, NetworkMessageReliability.ReliableWithBuffering);
	}

	public static void SendBlockChange(Vector3Int position, ushort type, Players.Player exception)
	{
		using ByteBuilder byteBuilder = ByteBuilder.Get();
		byteBuilder.Write(ClientMessageType.SetBlock);
		byteBuilder.WriteVariable(position);
		byteBuilder.WriteVariable(type);
		Players.SendToNearbyDrawDistanceBut(position, byteBuilder.ToArray(), exception, int.MaxValue, NetworkMessageReliability.ReliableWithBuffering);
	}

	public static void Disconnect(Players.Player player)
	{
		// A null player is ignored. The disconnect event fires only when Players.Disconnect
		// reports that it disconnected the player.
		if (player != null && Players.Disconnect(player))
		{
			NetworkWrapper.InvokePlayerDisconnect(player.ID);
		}
	}

	public static void DisconnectAll()
	{
		// Takes index 0 each time, because each successful disconnect shrinks the connected list.
		while (Players.CountConnected > 0)
		{
			Disconnect(Players.GetConnectedByIndex(0));
		}
	}

	/// <summary>
	/// Handles a client block-change request: origin byte (1 means client script, anything else
	/// manual), position, new type, then click data. For manual requests it replies with the result
	/// and the item drops. It also corrects the client's block when the change was cancelled or
	/// rewritten.
	/// </summary>
	public static bool TryChangeBlockFromClient(ByteReader reader, Players.Player causedBy)
	{
		ModLoader.OnTryChangeBlockData onTryChangeBlockData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
		try
		{
			// The data object comes from a pool and is reused, so the drop list must be cleared
			// before this request adds to it.
			onTryChangeBlockData.InventoryItemResults.Clear();
			onTryChangeBlockData.CallbackOrigin = ((reader.ReadU8() != 1) ? ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientPlayerManual : ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientScript);
			onTryChangeBlockData.RequestedByPlayer = causedBy;
			onTryChangeBlockData.Position = reader.ReadVector3Int();
			onTryChangeBlockData.TypeNew = reader.ReadU16();
			onTryChangeBlockData.PlayerClickedData = PlayerClickedData.FromByte(reader);
			onTryChangeBlockData.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Default;
			onTryChangeBlockData.CallbackConsumedResult = false;
			// Keeps the requested type so that a callback rewriting TypeNew can be detected
			// afterwards.
			ushort typeNew = onTryChangeBlockData.TypeNew;
			// If the old type cannot be read, for example at an unloaded position, the change
			// fails without running callbacks.
			bool changed = World.TryGetTypeAt(onTryChangeBlockData.Position, out onTryChangeBlockData.TypeOld) && TryChangeBlockInternal(onTryChangeBlockData, SetBlockFlags.SendAudio);
			if (onTryChangeBlockData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientPlayerManual)
			{
				using (ByteBuilder byteBuilder = ByteBuilder.Get())
				{
					byteBuilder.Write(ClientMessageType.TryBlockChangeResult);
					byteBuilder.Write(changed);
					byteBuilder.Write(onTryChangeBlockData.InventoryItemResults.Count);
					for (int i = 0; i < onTryChangeBlockData.InventoryItemResults.Count; i++)
					{
						onTryChangeBlockData.InventoryItemResults[i].ToBytes(byteBuilder);
					}
					NetworkWrapper.Send(byteBuilder.ToArray(), causedBy, NetworkMessageReliability.ReliableWithBuffering);
				}
				// The requester already shows its own change, so a cancel resends the old type to
				// undo it.
				if (onTryChangeBlockData.CallbackState == ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled)
				{
					using (ByteBuilder byteBuilder = ByteBuilder.Get())
					{
						byteBuilder.Write(ClientMessageType.SetBlock);
						byteBuilder.WriteVariable(onTryChangeBlockData.Position);
						byteBuilder.WriteVariable(onTryChangeBlockData.TypeOld);
						NetworkWrapper.Send(byteBuilder.ToArray(), onTryChangeBlockData.RequestedByPlayer, NetworkMessageReliability.ReliableWithBuffering);
					}
				}
				else if (changed && typeNew != onTryChangeBlockData.TypeNew)
				{
					using ByteBuilder byteBuilder = ByteBuilder.Get();
					byteBuilder.Write(ClientMessageType.SetBlock);
					byteBuilder.WriteVariable(onTryChangeBlockData.Position);
					byteBuilder.WriteVariable(onTryChangeBlockData.TypeNew);
					NetworkWrapper.Send(byteBuilder.ToArray(), causedBy, NetworkMessageReliability.ReliableWithBuffering);
				}
			}
			return changed;
		}
		finally
		{
			// Returned in finally so that the pool gets the object back even when reading or a
			// callback throws.
			ModLoader.OnTryChangeBlockData.ObjectPool.Return(onTryChangeBlockData);
		}
	}

	/// <summary>
	/// Server-originated change. With the default flags no audio is played, and the new block is
	/// broadcast to all nearby players.
	/// </summary>
	public static bool TryChangeBlock(Vector3Int position, ushort typeNew, Players.Player causingPlayer = null, SetBlockFlags flags = SetBlockFlags.None)
	{
		ModLoader.OnTryChangeBlockData onTryChangeBlockData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
		try
		{
			onTryChangeBlockData.InventoryItemResults.Clear();
			onTryChangeBlockData.RequestedByPlayer = causingPlayer;
			onTryChangeBlockData.Position = position;
			onTryChangeBlockData.TypeNew = typeNew;
			onTryChangeBlockData.CallbackOrigin = ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server;
			onTryChangeBlockData.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Default;
			onTryChangeBlockData.CallbackConsumedResult = false;
			if (World.TryGetTypeAt(onTryChangeBlockData.Position, out onTryChangeBlockData.TypeOld))
			{
				return TryChangeBlockInternal(onTryChangeBlockData, flags);
			}
			return false;
		}
		finally
		{
			ModLoader.OnTryChangeBlockData.ObjectPool.Return(onTryChangeBlockData);
		}
	}

	/// <summary>
	/// Runs late on quit so that world settings changed during play are written out.
	/// </summary>
	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuitLate, "welremex.server.saveworldsettings")]
	private static void SaveWorldSettings()
	{
		if (WorldSettings != null)
		{
			WorldSettings.AutoSerialize();
		}
	}

	/// <summary>
	/// Changes a block on behalf of any origin and returns whether the change counts as done.
	/// Callers must fill TypeOld and reset the callback state first.
	/// </summary>
	public static bool TryChangeBlockInternal(ModLoader.OnTryChangeBlockData requestData, SetBlockFlags flags)
	{
		// Drops are rolled only when a player manually breaks a non-air block into air.
		if (requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientPlayerManual && requestData.TypeOld != BuiltinBlocks.Air && requestData.TypeNew == BuiltinBlocks.Air)
		{
			ItemTypes.ItemType type = ItemTypes.GetType(requestData.TypeOld);
			List<ItemTypes.ItemTypeDrops> onRemoveItems = type.OnRemoveItems;
			if (onRemoveItems != null)
			{
				for (int i = 0; i < onRemoveItems.Count; i++)
				{
					// Each drop is rolled on its own; with chance 0.25, NextDouble falls at or
					// below it about one time in four.
					if (Welremex.Random.NextDouble() <= (double)onRemoveItems[i].chance)
					{
						requestData.InventoryItemResults.Add(onRemoveItems[i].item);
					}
				}
			}
		}
		// Mods may consume the request with their own result, cancel it, or leave it Default for
		// normal handling.
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnTryChangeBlock, requestData);
		switch (requestData.CallbackState)
		{
		case ModLoader.OnTryChangeBlockData.ECallbackState.CallbackConsumed:
			return requestData.CallbackConsumedResult;
		case ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled:
			return false;
		case ModLoader.OnTryChangeBlockData.ECallbackState.Default:
			// Placing the same type succeeds without writing the world, notifying anything or
			// broadcasting.
			if (requestData.TypeNew == requestData.TypeOld)
			{
				return true;
			}
			if (!World.TrySetTypeAt(requestData.Position, requestData.TypeNew))
			{
				return false;
			}
			ItemTypesServer.OnChange(requestData.Position, requestData.TypeOld, requestData.TypeNew, requestData.RequestedByPlayer);
			if ((flags & SetBlockFlags.SendAudio) != 0)
			{
				string audioName;
				// New type 0 is treated as removal and uses the old block's remove sound;
				// otherwise the new block's place sound is used.
				if (requestData.TypeNew == 0)
				{
					audioName = ItemTypes.GetType(requestData.TypeOld).OnRemoveAudio;
				}
				else
				{
					audioName = ItemTypes.GetType(requestData.TypeNew).OnPlaceAudio;
				}
				if (audioName != null)
				{
					// Client-caused sounds skip the requester.
					if (requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server)
					{
						SendAudio(requestData.Position.Vector, audioName);
					}
					else
					{
						SendAudioToAllBut(requestData.Position.Vector, audioName, requestData.RequestedByPlayer);
					}
				}
			}
			// Manual client changes exclude the requester from the block broadcast, while server
			// and client-script changes reach everyone nearby.
			if (requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server || requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.ClientScript)
			{
				SendBlockChange(requestData.Position, requestData.TypeNew);
			}
			else
			{
				SendBlockChange(requestData.Position, requestData.TypeNew, requestData.RequestedByPlayer);
			}
			return true;
		// Any other callback state counts as a failure.
		default:
			return false;
		}
	}

	public static bool Initialize(ServerOptions options)
	{
		// A non-null lock means this process already initialized, so a second call is refused.
		if (serverLock != null)
		{
			Log.WriteError("Already Initialized? Not initializing again. Serverlock was not null.");
			return false;
		}
		try
		{
			IOHelper.CreateDirectoryFromFile("gamedata/savegames/serverlock");
			// FileShare.None makes a second server on the same savegames folder fail with
			// IOException here, and this server then reports failure.
			serverLock = File.Open("gamedata/savegames/serverlock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
		}
		catch (IOException)
		{
			return false;
		}
		WorldName = options.worldName;
		// Checked before anything writes to the world folder, because later stages use this flag
		// to pick new-world defaults.
		bool isNewWorld = !Directory.Exists($"gamedata/savegames/{options.worldName}");
		try
		{
			if (isNewWorld)
			{
				// Reading the WorldSettings property here creates the cached instance, which is
				// why the next lines can use the worldSettings field directly.
				WorldSettings.ZombiesEnabled = options.monstersOn;
				WorldSettings.SeedA = options.seedA;
				WorldSettings.Time = TimeCycle.variables.StartDate;
				worldSettings.MonstersDayTime = options.monstersDayTime;
				worldSettings.MonstersDoubled = options.monstersDoubled;
			}
		}
		catch (Exception exception)
		{
			Log.WriteException(exception);
		}
		// Keeps the lock held until the application quits, then releases it.
		General.Application.OnQuit(100000, delegate
		{
			if (serverLock != null)
			{
				serverLock.Close();
			}
		}, "Exiting server lock");
		Log.Write("[Initializing] Making/Loading world named [{0}]", options.worldName);
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterSelectedWorld);
		Log.Write("Mod: AfterSelectedWorld");
		try
		{
			// Failures in item types, inventory, stockpile and settings saving are logged and
			// startup continues; only a FileSaver failure aborts initialization.
			ItemTypesServer.ReadTypesServer(WorldName, isNewWorld);
		}
		catch (Exception exception)
		{
			Log.WriteException(exception);
		}
		// Mods see the item types only after ReadTypesServer, and the world load callback fires
		// only after World.Initialized is set.
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterItemTypesDefined);
		Log.Write("Mod: AfterItemTypesDefined");
		try
		{
			Inventory.LoadInitial(isNewWorld, options.initialSettingsType);
		}
		catch (Exception exception)
		{
			Log.WriteException(exception);
		}
		try
		{
			Stockpile.LoadInitial(isNewWorld, options.initialSettingsType);
		}
		catch (Exception exception)
		{
			Log.WriteException(exception);
		}
		try
		{
			if (isNewWorld)
			{
				WorldSettings.AutoSerialize();
			}
		}
		catch (Exception exception)
		{
			Log.WriteException(exception);
		}
		try
		{
			fileSaver = new FileSaver(ref options);
		}
		catch (Exception exception)
		{
			Log.WriteException("Failed loading world;", exception);
			return false;
		}
		World.Initialized = true;
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterWorldLoad);
		Log.Write("Mod: AfterWorldLoad");
		Log.Write("Initialized ServerManager");
		return true;
	}

	public static void InitializeNetwork(NetworkType type)
	{
		Log.Write("Initializing networking of type: {0}", type);
		// Invalid is only logged, Steam types are handed to SteamManager, and any unlisted type
		// does nothing.
		switch (type)
		{
		case NetworkType.Invalid:
			Log.WriteError("NetworkType selected is invalid.");
			break;
		case NetworkType.Singleplayer:
		case NetworkType.LAN:
			NetworkWrapper.SetType(type);
			break;
		case NetworkType.SteamOnline:
		case NetworkType.SteamLAN:
			SteamManager.Initialize(type);
			break;
		}
	}

	/// <summary>
	/// Does nothing before Initialize has created the FileSaver.
	/// </summary>
	public static void SaveWorld()
	{
		if (fileSaver != null)
		{
			Log.Write("Saving world...");
			World.SaveAll();
			// Queues the save-all-regions job and blocks until the saver finishes, so the world is
			// on disk when this returns.
			fileSaver.QueueJob(FileSaver.JobType.SaveAllRegions, Vector3Int.zero);
			fileSaver.WaitTillDone();
			Log.Write("Saved world");
		}
	}
}
