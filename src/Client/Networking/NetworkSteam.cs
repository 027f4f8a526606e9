// The client's Steam transport (the server has its own NetworkSteam).
using General.Networking;
using General.Networking.Statistics;
using Steamworks;
using Welremex;

/// <summary>
/// The client's Steam connection: messages to and from the server's Steam game server over a Steam P2P session (the
/// server's NetworkSteam). Reliability maps one to one onto EP2PSend; buffered messages wait for FlushBuffers, which
/// GameManager calls after each frame's updates. Only made while Steam runs (SteamManager.IsSteam).
/// </summary>
public class NetworkSteam : NetworkAbstracter
{
	readonly CSteamID server;
	// kept so that Steam keeps calling it
	readonly Callback<P2PSessionConnectFail_t> sessionFail;
	byte[] receiveBuffer = new byte[4096];
	bool hasBuffered;
	bool isConnectionMade;
	bool closed;

	public NetworkSteam(CSteamID server)
	{
		this.server = server;
		sessionFail = Callback<P2PSessionConnectFail_t>.Create(OnSessionFail);
		// the first packet asks the server for a session
		SteamNetworking.SendP2PPacket(server, new byte[0], 0, EP2PSend.k_EP2PSendReliable);
	}

	public bool IsConnected
	{
		get { return !closed; }
	}

	public bool IsConnectionMade
	{
		get { return isConnectionMade; }
	}

	public void OnConnectionMade(ByteReader r)
	{
		isConnectionMade = true;
		Log.Write("Steam connection made with server {0}", server.m_SteamID);
	}

	public override void Send(byte[] data, NetworkMessageReliability reliability)
	{
		if (closed)
		{
			return;
		}
		if (SteamNetworking.SendP2PPacket(server, data, (uint)data.Length, (EP2PSend)reliability))
		{
			NetworkStatistics.SendBytes(data.Length);
		}
		if (reliability == NetworkMessageReliability.ReliableWithBuffering)
		{
			hasBuffered = true;
		}
	}

	public override void Send(byte[] data, NetworkID goal, NetworkMessageReliability reliability)
	{
		Send(data, reliability);
	}

	/// <summary>
	/// Sends the buffered messages on: an empty reliable packet, as the server's NetworkSteam.QueueFlush does.
	/// </summary>
	public void FlushBuffers()
	{
		if (hasBuffered && !closed)
		{
			hasBuffered = false;
			SteamNetworking.SendP2PPacket(server, new byte[0], 0, EP2PSend.k_EP2PSendReliable);
		}
	}

	/// <summary>
	/// Called each frame by ClientWrapper.Update: queues the packets from the server that arrived.
	/// </summary>
	public void Receive()
	{
		uint size;
		while (!closed && SteamNetworking.IsP2PPacketAvailable(out size))
		{
			if (receiveBuffer.Length < size)
			{
				receiveBuffer = new byte[size];
			}
			uint read;
			CSteamID remote;
			if (!SteamNetworking.ReadP2PPacket(receiveBuffer, size, out read, out remote) || read == 0 || remote.m_SteamID != server.m_SteamID)
			{
				continue;
			}
			byte[] packet = new byte[read];
			System.Buffer.BlockCopy(receiveBuffer, 0, packet, 0, (int)read);
			NetworkStatistics.ReceiveBytes((int)read);
			messageQueueIn.Enqueue(new Message(packet, NetworkID.Server, NetworkMessageReliability.Reliable));
		}
	}

	public override void Close()
	{
		if (!closed)
		{
			closed = true;
			SteamNetworking.CloseP2PSessionWithUser(server);
		}
		base.Close();
	}

	void OnSessionFail(P2PSessionConnectFail_t failure)
	{
		if (failure.m_steamIDRemote.m_SteamID != server.m_SteamID || closed)
		{
			return;
		}
		Log.Write("Steam session with server {0} failed (error {1})", server.m_SteamID, failure.m_eP2PSessionError);
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.Disconnect);
			messageQueueIn.Enqueue(new Message(builder.ToArray(), NetworkID.Server, NetworkMessageReliability.Reliable));
		}
	}
}
