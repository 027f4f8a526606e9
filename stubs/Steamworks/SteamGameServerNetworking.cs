// Stand-in for Steamworks.NET's SteamGameServerNetworking, EP2PSend and its P2P session callbacks (Steam is not running
// on these machines): no packet is sent or arrives.
namespace Steamworks
{
	public enum EP2PSend
	{
		k_EP2PSendUnreliable = 0,
		k_EP2PSendUnreliableNoDelay = 1,
		k_EP2PSendReliable = 2,
		k_EP2PSendReliableWithBuffering = 3,
	}

	public struct P2PSessionRequest_t
	{
		public CSteamID m_steamIDRemote;
	}

	public struct P2PSessionConnectFail_t
	{
		public CSteamID m_steamIDRemote;
		public byte m_eP2PSessionError;
	}

	public static class SteamGameServerNetworking
	{
		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
		{
			return false;
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
		{
			pcubMsgSize = 0;
			return false;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
		{
			pcubMsgSize = 0;
			psteamIDRemote = new CSteamID(0);
			return false;
		}

		/// <summary>
		/// Accepting or closing a session always returns false here, while Steam returns true when
		/// the session is accepted or closed.
		/// </summary>
		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
		{
			return false;
		}

		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
		{
			return false;
		}
	}
}
