// Stand-in for Steamworks.NET's CSteamID (Steam is not running on these machines): a Steam user's id.
namespace Steamworks
{
	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID(ulong id)
		{
			m_SteamID = id;
		}
	}
}
