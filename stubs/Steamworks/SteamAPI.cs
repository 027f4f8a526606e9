// Stand-in for Steamworks.NET's SteamAPI, SteamAppList and AppId_t (Steam is not running on these machines): Init
// answers false, so the client runs without Steam; there are no callbacks to run.
namespace Steamworks
{
	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value)
		{
			m_AppId = value;
		}
	}

	public static class SteamAPI
	{
		public static bool Init()
		{
			// Always false here. Steamworks.NET answers true when it connects to a running Steam
			// client.
			return false;
		}

		public static void RunCallbacks()
		{
		}

		public static void Shutdown()
		{
		}
	}

	public static class SteamAppList
	{
		/// <summary>No Steam client knows the app: 0.</summary>
		public static int GetAppBuildId(AppId_t nAppID)
		{
			return 0;
		}
	}
}
