// Stand-in for Steamworks.NET's server browser (SteamMatchmakingServers, its handles, gameserveritem_t, servernetadr_t
// and the ISteamMatchmaking*Response callback objects; Steam is not running on these machines): a server list comes
// back empty (its refresh-complete callback runs with no servers), and a ping, player or rules query fails (its
// failure callback runs). The callbacks run before the call returns, which then gives the invalid query handle, as the
// query is over.
using System;

namespace Steamworks
{
	public enum EMatchMakingServerResponse
	{
		eServerResponded = 0,
		eServerFailedToRespond = 1,
		eNoServersListedOnMasterServer = 2
	}

	public struct HServerQuery : IEquatable<HServerQuery>
	{
		public static readonly HServerQuery Invalid = new HServerQuery(-1);

		public int m_HServerQuery;

		public HServerQuery(int value)
		{
			m_HServerQuery = value;
		}

		public static bool operator ==(HServerQuery a, HServerQuery b)
		{
			return a.m_HServerQuery == b.m_HServerQuery;
		}

		public static bool operator !=(HServerQuery a, HServerQuery b)
		{
			return !(a == b);
		}

		public bool Equals(HServerQuery other)
		{
			return this == other;
		}

		public override bool Equals(object other)
		{
			return other is HServerQuery && this == (HServerQuery)other;
		}

		public override int GetHashCode()
		{
			return m_HServerQuery.GetHashCode();
		}
	}

	public struct HServerListRequest : IEquatable<HServerListRequest>
	{
		public static readonly HServerListRequest Invalid = new HServerListRequest(IntPtr.Zero);

		public IntPtr m_HServerListRequest;

		public HServerListRequest(IntPtr value)
		{
			m_HServerListRequest = value;
		}

		public static bool operator ==(HServerListRequest a, HServerListRequest b)
		{
			return a.m_HServerListRequest == b.m_HServerListRequest;
		}

		public static bool operator !=(HServerListRequest a, HServerListRequest b)
		{
			return !(a == b);
		}

		public bool Equals(HServerListRequest other)
		{
			return this == other;
		}

		public override bool Equals(object other)
		{
			return other is HServerListRequest && this == (HServerListRequest)other;
		}

		public override int GetHashCode()
		{
			return m_HServerListRequest.GetHashCode();
		}
	}

	/// <summary>A server's address: its IP and its query and connection ports.</summary>
	public struct servernetadr_t : IEquatable<servernetadr_t>, IComparable<servernetadr_t>
	{
		ushort m_usConnectionPort;
		ushort m_usQueryPort;
		uint m_unIP;

		public void Init(uint ip, ushort usQueryPort, ushort usConnectionPort)
		{
			m_unIP = ip;
			m_usQueryPort = usQueryPort;
			m_usConnectionPort = usConnectionPort;
		}

		public ushort GetQueryPort()
		{
			return m_usQueryPort;
		}

		public uint GetIP()
		{
			return m_unIP;
		}

		/// <summary>"a.b.c.d:port" with the connection port.</summary>
		public string GetConnectionAddressString()
		{
			return ToString(m_unIP, m_usConnectionPort);
		}

		/// <summary>"a.b.c.d:port" with the query port.</summary>
		public string GetQueryAddressString()
		{
			return ToString(m_unIP, m_usQueryPort);
		}

		static string ToString(uint ip, ushort port)
		{
			return string.Format("{0}.{1}.{2}.{3}:{4}", (ip >> 24) & 0xFF, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF, port);
		}

		public bool Equals(servernetadr_t other)
		{
			return m_unIP == other.m_unIP && m_usQueryPort == other.m_usQueryPort && m_usConnectionPort == other.m_usConnectionPort;
		}

		public override bool Equals(object other)
		{
			return other is servernetadr_t && Equals((servernetadr_t)other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(m_unIP, m_usQueryPort, m_usConnectionPort);
		}

		/// <summary>By IP, then query port, then connection port.</summary>
		public int CompareTo(servernetadr_t other)
		{
			int result = m_unIP.CompareTo(other.m_unIP);
			if (result == 0)
			{
				result = m_usQueryPort.CompareTo(other.m_usQueryPort);
			}
			return result != 0 ? result : m_usConnectionPort.CompareTo(other.m_usConnectionPort);
		}
	}

	/// <summary>What the server browser knows of a server.</summary>
	public class gameserveritem_t
	{
		public servernetadr_t m_NetAdr;
		public int m_nPing;
		public bool m_bHadSuccessfulResponse;
		public int m_nPlayers;
		public int m_nMaxPlayers;
		public bool m_bPassword;
		public int m_nServerVersion;
		public CSteamID m_steamID;

		/// <summary>
		/// The name and tags stay empty strings here, since nothing sets them, while Steam fills
		/// them with what the server reported.
		/// </summary>
		string serverName = "";
		string gameTags = "";

		public string GetServerName()
		{
			return serverName;
		}

		public string GetGameTags()
		{
			return gameTags;
		}

	}

	public struct MatchMakingKeyValuePair_t
	{
		public string m_szKey;
		public string m_szValue;
	}

	public class ISteamMatchmakingPingResponse
	{
		public delegate void ServerResponded(gameserveritem_t server);
		public delegate void ServerFailedToRespond();

		internal readonly ServerFailedToRespond failed;

		/// <summary>
		/// Only the failure callback is kept here; the responded callback that Steam would call
		/// with the server's details is dropped.
		/// </summary>
		public ISteamMatchmakingPingResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond)
		{
			failed = onServerFailedToRespond;
		}
	}

	public class ISteamMatchmakingPlayersResponse
	{
		public delegate void AddPlayerToList(string pchName, int nScore, float flTimePlayed);
		public delegate void PlayersFailedToRespond();
		public delegate void PlayersRefreshComplete();

		internal readonly PlayersFailedToRespond failed;

		/// <summary>
		/// Only the failure callback is kept here; the player-list and refresh-complete callbacks
		/// passed in are dropped.
		/// </summary>
		public ISteamMatchmakingPlayersResponse(AddPlayerToList onAddPlayerToList, PlayersFailedToRespond onPlayersFailedToRespond, PlayersRefreshComplete onPlayersRefreshComplete)
		{
			failed = onPlayersFailedToRespond;
		}
	}

	public class ISteamMatchmakingRulesResponse
	{
		public delegate void RulesResponded(string pchRule, string pchValue);
		public delegate void RulesFailedToRespond();
		public delegate void RulesRefreshComplete();

		internal readonly RulesFailedToRespond failed;

		/// <summary>
		/// Only the failure callback is kept here; the rule and refresh-complete callbacks passed
		/// in are dropped.
		/// </summary>
		public ISteamMatchmakingRulesResponse(RulesResponded onRulesResponded, RulesFailedToRespond onRulesFailedToRespond, RulesRefreshComplete onRulesRefreshComplete)
		{
			failed = onRulesFailedToRespond;
		}
	}

	public class ISteamMatchmakingServerListResponse
	{
		public delegate void ServerResponded(HServerListRequest hRequest, int iServer);
		public delegate void ServerFailedToRespond(HServerListRequest hRequest, int iServer);
		public delegate void RefreshComplete(HServerListRequest hRequest, EMatchMakingServerResponse response);

		internal readonly RefreshComplete complete;

		/// <summary>
		/// Only the refresh-complete callback is kept here; the per-server responded and failed
		/// callbacks are dropped, since no server is ever listed.
		/// </summary>
		public ISteamMatchmakingServerListResponse(ServerResponded onServerResponded, ServerFailedToRespond onServerFailedToRespond, RefreshComplete onRefreshComplete)
		{
			complete = onRefreshComplete;
		}
	}

	public static class SteamMatchmakingServers
	{
		static readonly System.Collections.Generic.Dictionary<HServerListRequest, ISteamMatchmakingServerListResponse> requests = new System.Collections.Generic.Dictionary<HServerListRequest, ISteamMatchmakingServerListResponse>();
		static long lastRequest;

		public static HServerListRequest RequestInternetServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
		{
			return NewRequest(pRequestServersResponse);
		}

		public static HServerListRequest RequestLANServerList(AppId_t iApp, ISteamMatchmakingServerListResponse pRequestServersResponse)
		{
			return NewRequest(pRequestServersResponse);
		}

		public static HServerListRequest RequestFriendsServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
		{
			return NewRequest(pRequestServersResponse);
		}

		public static HServerListRequest RequestHistoryServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse)
		{
			return NewRequest(pRequestServersResponse);
		}

		/// <summary>A new list request: it completes at once, with no servers.</summary>
		static HServerListRequest NewRequest(ISteamMatchmakingServerListResponse response)
		{
			// Handles here are a counter counting up from 1, not the request objects Steam
			// allocates. Storing the response before calling it lets a RefreshQuery made inside
			// the callback find the request.
			HServerListRequest request = new HServerListRequest(new IntPtr(++lastRequest));
			requests[request] = response;
			response.complete(request, EMatchMakingServerResponse.eNoServersListedOnMasterServer);
			return request;
		}

		/// <summary>The list has no servers: null for any index.</summary>
		public static gameserveritem_t GetServerDetails(HServerListRequest hRequest, int iServer)
		{
			return null;
		}

		/// <summary>Refreshes the list: it completes again at once, with no servers.</summary>
		public static void RefreshQuery(HServerListRequest hRequest)
		{
			ISteamMatchmakingServerListResponse response;
			if (requests.TryGetValue(hRequest, out response))
			{
				response.complete(hRequest, EMatchMakingServerResponse.eNoServersListedOnMasterServer);
			}
		}

		/// <summary>
		/// After release, a RefreshQuery on the same handle finds nothing and does nothing.
		/// </summary>
		public static void ReleaseRequest(HServerListRequest hServerListRequest)
		{
			requests.Remove(hServerListRequest);
		}

		/// <summary>The server does not answer: the failure callback runs.</summary>
		public static HServerQuery PingServer(uint unIP, ushort usPort, ISteamMatchmakingPingResponse pRequestServersResponse)
		{
			pRequestServersResponse.failed();
			return HServerQuery.Invalid;
		}

		/// <summary>The server does not answer: the failure callback runs.</summary>
		public static HServerQuery PlayerDetails(uint unIP, ushort usPort, ISteamMatchmakingPlayersResponse pRequestServersResponse)
		{
			pRequestServersResponse.failed();
			return HServerQuery.Invalid;
		}

		/// <summary>The server does not answer: the failure callback runs.</summary>
		public static HServerQuery ServerRules(uint unIP, ushort usPort, ISteamMatchmakingRulesResponse pRequestServersResponse)
		{
			pRequestServersResponse.failed();
			return HServerQuery.Invalid;
		}

		/// <summary>
		/// The body is empty here, unlike Steam, which cancels the query; each query here has
		/// already ended before its handle is returned.
		/// </summary>
		public static void CancelServerQuery(HServerQuery hServerQuery)
		{
		}
	}
}
