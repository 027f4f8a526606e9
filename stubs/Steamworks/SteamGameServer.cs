// Stand-in for Steamworks.NET's SteamGameServer (Steam is not running on these machines): what the server tells the
// Steam server browser goes nowhere.
namespace Steamworks
{
	public static class SteamGameServer
	{
		public static void SetServerName(string pszServerName)
		{
		}

		public static void SetMaxPlayerCount(int cPlayersMax)
		{
		}

		public static void SetGameData(string pchGameData)
		{
		}

		public static void SetKeyValue(string pKey, string pValue)
		{
		}

		public static void LogOnAnonymous()
		{
		}

		public static void EnableHeartbeats(bool bActive)
		{
		}

		public static bool BUpdateUserData(CSteamID steamIDUser, string pchPlayerName, uint uScore)
		{
			return false;
		}
	}
}
