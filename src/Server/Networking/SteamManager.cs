/*
 * Starts the Steam game server from the server settings and, once it runs, makes NetworkSteam the
 * network type. Update then runs its callbacks and reads incoming packets, doing nothing if the
 * start failed.
 */
using System.Net;
using General.Networking;
using Steamworks;
using Welremex;

/// <summary>
/// The Steam game server of the Steam network types: once it runs, the network is NetworkSteam.
/// </summary>
public static class SteamManager
{
	static bool initialized;

	public static void Initialize(NetworkType type)
	{
		ServerManager.Variables settings = ServerManager.ServerVariables;
		byte[] ip = IPAddress.Parse(settings.ServerIP).GetAddressBytes();
		uint hostOrderIP = (uint)(ip[0] << 24 | ip[1] << 16 | ip[2] << 8 | ip[3]);
		EServerMode mode = settings.UseVAC ? EServerMode.eServerModeAuthenticationAndSecure : EServerMode.eServerModeAuthentication;
		if (!GameServer.Init(hostOrderIP, settings.ServerSteamPort, settings.ServerGamePort, settings.ServerGamePort, mode, VersionTrackerServer.SteamMatchmakingVersion))
		{
			Log.WriteError("The Steam game server did not start (is Steam running?); no {0} network is set up", type);
			return;
		}
		// Set only after Init succeeds, so Update never calls Steam when it did not start.
		initialized = true;
		General.Application.OnQuit(10, GameServer.Shutdown, "Shutting down the Steam game server");
		SteamGameServer.SetServerName(settings.ServerName);
		SteamGameServer.SetMaxPlayerCount(settings.MaxPlayerCount);
		SteamGameServer.SetGameData(VersionTrackerServer.SteamGameDataVersion);
		SteamGameServer.LogOnAnonymous();
		// Heartbeats are on only for SteamOnline.
		SteamGameServer.EnableHeartbeats(type == NetworkType.SteamOnline);
		NetworkWrapper.SetType(type);
	}

	public static void Update()
	{
		if (initialized)
		{
			// Callbacks run first, so a new session's connect message is queued before the packets
			// read next.
			GameServer.RunCallbacks();
			NetworkSteam.Receive();
		}
	}
}
