// The client's connection to the server (LAN, singleplayer or Steam) and its frame update on the main thread.
using System;
using System.Net;
using General.NetworkMessageHandlers;
using General.Networking;
using Scenes.ConnectionScreen;
using Steamworks;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using ColonySurvival.Client.Scenes;

/// <summary>
/// The client's connection to the server: LAN (NetworkLocal), singleplayer (NetworkSinglePlayer) or Steam (NetworkSteam).
/// The network's threads receive; Update, each frame on the main thread, hands the messages to ClientMessageHandler in
/// the order they came. A lost connection (the server's Disconnect, or the connection breaking) takes the client back to
/// the main menu. Release closes the connection (a singleplayer server is told to quit first).
/// </summary>
[ModLoader.ModManager]
public static class ClientWrapper
{
	const int DefaultGamePort = 27016;
	const double HeartbeatInterval = 1.0;

	static NetworkAbstracter manager;
	static Action onSinglePlayerConnected;
	static double lastHeartbeat;

	/// <summary>
	/// The port the client listens on for its singleplayer server (InitializeAsSinglePlayer); GameManager.StartServer gives
	/// it to the server as +server.clientspport.
	/// </summary>
	public static int SinglePlayerPort
	{
		get
		{
			NetworkSinglePlayer singlePlayer = manager as NetworkSinglePlayer;
			return singlePlayer == null ? 0 : singlePlayer.Port;
		}
	}

	public static bool IsAlive
	{
		get
		{
			NetworkAbstracter current = manager;
			if (current is NetworkLocal)
			{
				return ((NetworkLocal)current).IsConnected;
			}
			if (current is NetworkSteam)
			{
				return ((NetworkSteam)current).IsConnected;
			}
			return false;
		}
	}

	public static NetworkAbstracter GetManager()
	{
		return manager;
	}

	/// <summary>
	/// Connects over LAN to the server running on this machine, at the ServerGamePort (and ServerIP, when it names one
	/// address) of gamedata/savegames/server.json. False if none answers.
	/// </summary>
	public static bool InitializeAsLocal()
	{
		Release();
		IPAddress address = IPAddress.Loopback;
		int port = DefaultGamePort;
		JSONNode serverSettings;
		if (JSON.Deserialize("gamedata/savegames/server.json", out serverSettings, false, true))
		{
			string ip;
			IPAddress parsed;
			if (serverSettings.TryGetAs<string>("ServerIP", out ip) && IPAddress.TryParse(ip, out parsed) && !parsed.Equals(IPAddress.Any))
			{
				address = parsed;
			}
			if (!serverSettings.TryGetAs<int>("ServerGamePort", out port))
			{
				port = DefaultGamePort;
			}
		}
		NetworkLocal local = new NetworkLocal();
		if (!local.Connect(new IPEndPoint(address, port)))
		{
			return false;
		}
		manager = local;
		return true;
	}

	/// <summary>
	/// Listens on this machine (at SinglePlayerPort) for the singleplayer server that GameManager.StartServer launches;
	/// onConnected is called on the main thread when it has connected.
	/// </summary>
	public static void InitializeAsSinglePlayer(Action onConnected)
	{
		Release();
		NetworkSinglePlayer singlePlayer = new NetworkSinglePlayer();
		singlePlayer.Listen();
		onSinglePlayerConnected = onConnected;
		manager = singlePlayer;
	}

	public static void InitializeAsSteam(gameserveritem_t server)
	{
		if (server == null)
		{
			Log.WriteError("No Steam server to connect to");
			Disconnect();
			return;
		}
		InitializeAsSteam(server.m_steamID);
	}

	public static void InitializeAsSteam(ulong serverID)
	{
		InitializeAsSteam(new CSteamID(serverID));
	}

	static void InitializeAsSteam(CSteamID server)
	{
		Release();
		if (!SteamManager.IsSteam)
		{
			Log.WriteError("Steam is not running: cannot connect to the Steam server {0}", server.m_SteamID);
			Disconnect();
			return;
		}
		manager = new NetworkSteam(server);
	}

	public static void Send(byte[] data, NetworkMessageReliability reliability)
	{
		NetworkAbstracter current = manager;
		if (current != null)
		{
			current.Send(data, reliability);
		}
	}

	/// <summary>
	/// Called each frame by GameManager, on the main thread: hands the messages that came to ClientMessageHandler, and
	/// sends a heartbeat each second (the server answers with ClientMessageType.HeartBeat).
	/// </summary>
	public static void Update()
	{
		NetworkAbstracter current = manager;
		if (current == null)
		{
			return;
		}
		if (current is NetworkSteam)
		{
			((NetworkSteam)current).Receive();
		}
		ClientMessageHandler.ProcessWaiting();
		Message message;
		// a message may release this connection (Disconnect, or back to the main menu): the rest is dropped then
		while (manager == current && current.messageQueueIn.TryDequeue(out message))
		{
			if (message.Packet.Length == 0)
			{
				OnConnectionMade();
			}
			else
			{
				ClientMessageHandler.Process(message.Packet);
			}
		}
		if (manager == current && IsAlive && Welremex.Time.SecondsSinceStartDoubleThisFrame - lastHeartbeat >= HeartbeatInterval)
		{
			lastHeartbeat = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.ReceiveHeartBeat);
				builder.Write(Welremex.Time.SecondsSinceStartDouble);
				Send(builder.ToArray(), NetworkMessageReliability.UnreliableNoDelay);
			}
		}
	}

	/// <summary>
	/// The connection ended (the server's Disconnect, or the connection broke, or it could not be made): closes it and
	/// goes back to the main menu, by way of the connection screen while connecting.
	/// </summary>
	public static void Disconnect()
	{
		bool wasConnected = manager != null;
		Release();
		switch (SceneManagerWrapper.GetStateGeneral())
		{
			case SceneManagerWrapper.SceneStateGeneral.ConnectingScreen:
				if (ConnectionScreenManager.connectionState != EConnectionState.WaitingOnReloadToMenu)
				{
					Log.Write(wasConnected ? "Lost the connection to the server" : "No connection to the server");
					ConnectionScreenManager.connectionState = EConnectionState.TriggerReload;
				}
				break;
			case SceneManagerWrapper.SceneStateGeneral.Ingame:
				Log.Write("Lost the connection to the server; back to the main menu");
				ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu);
				break;
		}
	}

	/// <summary>
	/// Closes the connection, after the messages sent so far; a singleplayer server is told to quit (it saves the world).
	/// </summary>
	public static void Release()
	{
		NetworkAbstracter current = manager;
		if (current == null)
		{
			return;
		}
		manager = null;
		onSinglePlayerConnected = null;
		ClientMessageHandler.Release();
		if (current is NetworkSinglePlayer)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.QuitServer);
				current.Send(builder.ToArray(), NetworkMessageReliability.Reliable);
			}
		}
		current.Close();
		Log.Write("Closed the connection to the server");
	}

	static void OnConnectionMade()
	{
		Action callback = onSinglePlayerConnected;
		onSinglePlayerConnected = null;
		if (callback != null)
		{
			callback();
		}
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.client.closeconnection")]
	static void OnQuit()
	{
		Release();
	}
}
