using System.Collections.Generic;
using General.Networking;
using General.Networking.Statistics;
using Server.Networking;
using Steamworks;
using Welremex;
using Welremex.Collections.Threadsafe;

/// <summary>
/// Steam: messages to and from Steam users over the P2P sessions of the Steam game server that SteamManager started.
/// Reliability maps one to one onto EP2PSend; buffered sends wait until QueueFlush sends an empty reliable packet.
/// </summary>
public class NetworkSteam : INetwork
{
	static NetworkSteam instance;

	ThreadedQueue<Message> queueIn;
	// kept so that Steam keeps calling them
	Callback<P2PSessionRequest_t> sessionRequest;
	Callback<P2PSessionConnectFail_t> sessionFail;
	readonly HashSet<NetworkID> buffered = new HashSet<NetworkID>();
	byte[] receiveBuffer = new byte[4096];

	public void Initialize(ThreadedQueue<Message> queueIn, ThreadedQueue<Message> queueOut)
	{
		this.queueIn = queueIn;
		sessionRequest = Callback<P2PSessionRequest_t>.CreateGameServer(OnSessionRequest);
		sessionFail = Callback<P2PSessionConnectFail_t>.CreateGameServer(OnSessionFail);
		instance = this;
	}

	public void Disconnect(NetworkID id)
	{
		SteamGameServerNetworking.CloseP2PSessionWithUser(id.steamID);
	}

	public void OnQueuedMessageOut(Message message)
	{
		if (SteamGameServerNetworking.SendP2PPacket(message.EndPoint.steamID, message.Packet, (uint)message.Packet.Length, (EP2PSend)message.Reliability))
		{
			NetworkStatistics.SendBytes(message.Packet.Length);
		}
		if (message.Reliability == NetworkMessageReliability.ReliableWithBuffering)
		{
			lock (buffered)
			{
				buffered.Add(message.EndPoint);
			}
		}
	}

	/// <summary>
	/// Called each frame: sends the buffered messages on, to every user that got some since the last flush.
	/// </summary>
	public static void QueueFlush()
	{
		NetworkSteam network = instance;
		if (network == null)
		{
			return;
		}
		lock (network.buffered)
		{
			foreach (NetworkID id in network.buffered)
			{
				SteamGameServerNetworking.SendP2PPacket(id.steamID, new byte[0], 0, EP2PSend.k_EP2PSendReliable);
			}
			network.buffered.Clear();
		}
	}

	/// <summary>
	/// Called each frame by SteamManager: queues the packets that arrived.
	/// </summary>
	public static void Receive()
	{
		NetworkSteam network = instance;
		uint size;
		while (network != null && SteamGameServerNetworking.IsP2PPacketAvailable(out size))
		{
			if (network.receiveBuffer.Length < size)
			{
				network.receiveBuffer = new byte[size];
			}
			uint read;
			CSteamID remote;
			if (!SteamGameServerNetworking.ReadP2PPacket(network.receiveBuffer, size, out read, out remote) || read == 0)
			{
				continue;
			}
			byte[] packet = new byte[read];
			System.Buffer.BlockCopy(network.receiveBuffer, 0, packet, 0, (int)read);
			NetworkStatistics.ReceiveBytes((int)read);
			network.queueIn.Enqueue(new Message(packet, new NetworkID(remote), NetworkMessageReliability.Reliable));
		}
	}

	void OnSessionRequest(P2PSessionRequest_t request)
	{
		if (SteamGameServerNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote))
		{
			queueIn.Enqueue(new Message(new byte[0], new NetworkID(request.m_steamIDRemote), NetworkMessageReliability.Reliable));
		}
	}

	void OnSessionFail(P2PSessionConnectFail_t failure)
	{
		Log.Write("Steam session with {0} failed (error {1})", failure.m_steamIDRemote.m_SteamID, failure.m_eP2PSessionError);
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ServerMessageType.ClientDisconnect);
			queueIn.Enqueue(new Message(builder.ToArray(), new NetworkID(failure.m_steamIDRemote), NetworkMessageReliability.Reliable));
		}
	}
}
