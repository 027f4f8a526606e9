// Stand-in for Steamworks.NET's CSteamID and EAccountType (Steam is not running on these machines): a Steam id keeps
// the value given it; its account type and validity are read from its bits as Steam lays them out.
namespace Steamworks
{
	public enum EAccountType
	{
		k_EAccountTypeInvalid = 0,
		k_EAccountTypeIndividual = 1,
	}

	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID(ulong id)
		{
			m_SteamID = id;
		}

		public EAccountType GetEAccountType()
		{
			return (EAccountType)((m_SteamID >> 52) & 0xF);
		}

		/// <summary>
		/// An account id, a known account type (below k_EAccountTypeMax, 11) and a known universe (1 to 4).
		/// </summary>
		public bool IsValid()
		{
			ulong universe = m_SteamID >> 56;
			int type = (int)GetEAccountType();
			return (uint)m_SteamID != 0 && type > 0 && type < 11 && universe > 0 && universe < 5;
		}
	}
}
