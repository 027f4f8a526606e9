// Stand-in for Steamworks.NET's GameServer and EServerMode (Steam is not running on these machines): Init answers
// false, so no Steam game server runs.
namespace Steamworks
{
	public enum EServerMode
	{
		eServerModeInvalid,
		eServerModeNoAuthentication,
		eServerModeAuthentication,
		eServerModeAuthenticationAndSecure,
	}

	public static class GameServer
	{
		public static bool Init(uint unIP, ushort usSteamPort, ushort usGamePort, ushort usQueryPort, EServerMode eServerMode, string pchVersionString)
		{
			// Always false here. Steamworks.NET answers true once the Steam game server has
			// started.
			return false;
		}

		public static void RunCallbacks()
		{
		}

		public static void Shutdown()
		{
		}
	}
}
