// Stand-in for Steamworks.NET's SteamUserStats and SteamFriends (Steam is not running on these machines): there is no
// Steam user, so stats are not stored and the user has no name.
namespace Steamworks
{
	public static class SteamUserStats
	{
		public static bool SetStat(string pchName, int nData)
		{
			// Always false here. Steamworks.NET sets the stat for the current Steam user and
			// answers true on success.
			return false;
		}

		public static bool SetStat(string pchName, float fData)
		{
			return false;
		}

		public static bool StoreStats()
		{
			return false;
		}
	}

	public static class SteamFriends
	{
		/// <summary>No Steam user: an empty name.</summary>
		public static string GetPersonaName()
		{
			return "";
		}
	}
}
