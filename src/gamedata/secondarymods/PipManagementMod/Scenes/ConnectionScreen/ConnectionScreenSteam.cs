/*
 * Drives a Steam connection attempt as a small state machine. The first DoUpdate call in state
 * None picks a target: the queued IP from GameManager, else its queued server ID, else
 * ConnectionScreenManager.SteamServerID. It then starts ClientWrapper as Steam and moves past
 * None, so later calls do nothing. A queued IP is first pinged through Steam matchmaking and is
 * only connected once the ping callback supplies server data. The static Instance lets the static
 * network callbacks OnAuthorized and OnConnectionMade restart the timeout and post progress text.
 */
using Welremex;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
	public class ConnectionScreenSteam : MonoBehaviour
	{
		[SerializeField] private ConnectionScreenManager	manager;
		private Steamworks.HServerQuery						MatchmakingPingQuery;
		private Steamworks.ISteamMatchmakingPingResponse	IMatchmakingResponse;
		private EState										state;
		private static ConnectionScreenSteam				Instance;
		
		private void Start()
		{
			Instance = this;
			ConnectionScreenManager.RestartTimeout();
		}
		
		public void DoUpdate()
		{
			switch (state)
			{
				case EState.None:
					if (GameManager.QueuedServerIP != null)
					{
						byte[]	addr = GameManager.QueuedServerIP.Address.GetAddressBytes();
						uint	ip = ((uint) addr[0] << 24) | ((uint) addr[1] << 16) | ((uint) addr[2] << 8) | addr[3];
						ushort	port = (ushort) GameManager.QueuedServerIP.Port;
						SetProgress("Pinging " + GameManager.QueuedServerIP + " for data...");
						IMatchmakingResponse = new Steamworks.ISteamMatchmakingPingResponse(
								(Steamworks.gameserveritem_t a) =>
								{
									SetProgress("Ping returned, connecting via steam...");
									ClientWrapper.InitializeAsSteam(a);
									// On success the state moves past AwaitingPing; on failure it
									// stays in AwaitingPing, so DoUpdate makes no further attempt.
									state = EState.SentInitialPacket;
								},
								() =>
								{
									SetProgress("Ping to server failed");
								});
						MatchmakingPingQuery = Steamworks.SteamMatchmakingServers.PingServer(ip, port, IMatchmakingResponse);
						// Both queued values are cleared so the target is used only once.
						GameManager.QueuedServerIP = null;
						GameManager.QueuedServerID = 0;
						state = EState.AwaitingPing;
					}
					else if (GameManager.QueuedServerID != 0)
					{
						SetProgress("Trying to connect to steam server...");
						ClientWrapper.InitializeAsSteam(GameManager.QueuedServerID);
						GameManager.QueuedServerID = 0;
						state = EState.SentInitialPacket;
					}
					else
					{
						SetProgress("Trying to connect to steam server...");
						ClientWrapper.InitializeAsSteam(ConnectionScreenManager.SteamServerID);
						state = EState.SentInitialPacket;
					}
					break;
				case EState.AwaitingPing:
					break;
				case EState.SentInitialPacket:
					break;
			}
		}

		private void OnDisable()
		{
			// Cancels a ping that is still pending when this object is disabled, then marks the
			// handle invalid.
			if (MatchmakingPingQuery != Steamworks.HServerQuery.Invalid)
			{
				Steamworks.SteamMatchmakingServers.CancelServerQuery(MatchmakingPingQuery);
				MatchmakingPingQuery = Steamworks.HServerQuery.Invalid;
			}
		}

		private void SetProgress(string s)
		{
			manager.SetText(s, 0);
		}

		public static void OnAuthorized()
		{
			ConnectionScreenManager.RestartTimeout();
			ConnectionScreenManager.OnConnectionAccepted();
		}

		public static void OnConnectionMade(ByteReader r)
		{
			ConnectionScreenManager.RestartTimeout();
			(ClientWrapper.GetManager() as NetworkSteam).OnConnectionMade(r);
			if (Instance != null)
				Instance.SetProgress("Connection made with server...");
		}

		private enum EState
		{
			None,
			AwaitingPing,
			SentInitialPacket,
		}
	}
}
