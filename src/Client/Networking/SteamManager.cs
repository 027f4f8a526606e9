// The client's Steam: whether it runs, the player's Steam name and stats (the server has its own SteamManager).
using General.Networking;
using Steamworks;
using Welremex;

/// <summary>
/// The client's Steam: the Steam client must run for Steam connections, the Steam server list, the player's Steam name and
/// the Steam stats. When it does not, IsSteam is false and all of these are left out.
/// </summary>
public static class SteamManager
{
	static bool initialized;

	public static bool IsSteam
	{
		get { return initialized; }
	}

	public static void Initialize()
	{
		if (initialized)
		{
			return;
		}
		if (!SteamAPI.Init())
		{
			Log.Write("Steam is not running: no Steam servers, Steam name or Steam stats");
			return;
		}
		initialized = true;
		General.Application.OnQuit(10, delegate
		{
			SteamUserStats.StoreStats();
			SteamAPI.Shutdown();
		}, "Shutting down Steam");
	}

	public static void Update()
	{
		if (initialized)
		{
			SteamAPI.RunCallbacks();
		}
	}

	/// <summary>
	/// Tells the server the player's Steam name (ServerMessageType.SetName).
	/// </summary>
	public static void SendName()
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ServerMessageType.SetName);
			builder.Write(SteamFriends.GetPersonaName());
			ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	/// <summary>
	/// The player's Steam stats (achievements rest on them); stored with Steam when the game quits.
	/// </summary>
	public static class StatsManager
	{
		public static void SetStat(string name, int value)
		{
			if (initialized)
			{
				SteamUserStats.SetStat(name, value);
			}
		}

		public static void SetStat(string name, float value)
		{
			if (initialized)
			{
				SteamUserStats.SetStat(name, value);
			}
		}
	}
}
