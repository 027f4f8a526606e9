using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using General.Networking;
using Server.Networking;
using Steamworks;
using Welremex;
using Welremex.Collections.Threadsafe;

/// <summary>
/// LAN: listens over TCP on ServerIP:ServerGamePort of the server settings. A connection from this machine is the player
/// NetworkID.LocalHost (saved as players/Player.json), unless LocalHost is connected already. Every other connection is a
/// player of its own: its NetworkID is a Steam-type id holding the connection's number, 1 and up in the order they come
/// (NetworkID carries no other number; it is never a valid Steam account id, and saves as players/NUMBER.json). Each
/// message goes as a frame: its length (int), then its bytes.
/// </summary>
public class NetworkLocal : INetwork, IDisposable
{
	protected ThreadedQueue<Message> queueIn;
	readonly Dictionary<NetworkID, TcpClient> connections = new Dictionary<NetworkID, TcpClient>();
	TcpListener listener;
	long connectionCount;

	public virtual void Initialize(ThreadedQueue<Message> queueIn, ThreadedQueue<Message> queueOut)
	{
		this.queueIn = queueIn;
		ServerManager.Variables settings = ServerManager.ServerVariables;
		listener = new TcpListener(IPAddress.Parse(settings.ServerIP), settings.ServerGamePort);
		listener.Start();
		Log.Write("Listening for LAN players on {0}", listener.LocalEndpoint);
		new Thread(AcceptLoop) { Name = "LAN listener", IsBackground = true }.Start();
	}

	public void Disconnect(NetworkID id)
	{
		TcpClient client;
		if (TryRemove(id, out client))
		{
			client.Close();
		}
	}

	public void OnQueuedMessageOut(Message message)
	{
		TcpClient client;
		lock (connections)
		{
			if (!connections.TryGetValue(message.EndPoint, out client))
			{
				return;
			}
		}
		try
		{
			MessageFrame.Write(client.GetStream(), message.Packet);
		}
		catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
		{
			client.Close(); // its receiver tells the lost connection
		}
	}

	public void Dispose()
	{
		if (listener != null)
		{
			listener.Stop();
		}
		List<TcpClient> clients;
		lock (connections)
		{
			clients = new List<TcpClient>(connections.Values);
			connections.Clear();
		}
		foreach (TcpClient client in clients)
		{
			client.Close();
		}
	}

	/// <summary>
	/// Takes the connection in as the given player and starts receiving its messages.
	/// </summary>
	protected void AddConnection(TcpClient client, NetworkID id)
	{
		client.NoDelay = true;
		client.SendTimeout = 30000;
		lock (connections)
		{
			connections[id] = client;
		}
		new Thread(() => ReceiveLoop(client, id)) { Name = "LAN receiver " + id, IsBackground = true }.Start();
	}

	void AcceptLoop()
	{
		try
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
				bool fromThisMachine = IPAddress.IsLoopback(remote) || remote.Equals(((IPEndPoint)client.Client.LocalEndPoint).Address);
				NetworkID id;
				lock (connections)
				{
					id = fromThisMachine && !connections.ContainsKey(NetworkID.LocalHost) ? NetworkID.LocalHost : new NetworkID(new CSteamID((ulong)Interlocked.Increment(ref connectionCount)));
					connections[id] = client; // before the server hears of it, so that its first answer (RequestPassword) is sent
				}
				Log.Write("LAN connection {0} from {1}", id, client.Client.RemoteEndPoint);
				queueIn.Enqueue(new Message(new byte[0], id, NetworkMessageReliability.Reliable));
				AddConnection(client, id);
			}
		}
		catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
		{
			// the listener stopped
		}
	}

	void ReceiveLoop(TcpClient client, NetworkID id)
	{
		try
		{
			NetworkStream stream = client.GetStream();
			byte[] header = new byte[4];
			while (true)
			{
				byte[] packet;
				int length;
				if (!MessageFrame.TryRead(stream, header, out packet, out length))
				{
					Log.WriteWarning("Dropping LAN connection {0}: message of {1} bytes", id, length);
					break;
				}
				queueIn.Enqueue(new Message(packet, id, NetworkMessageReliability.Reliable));
			}
		}
		catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
		{
			// closed by either side
		}
		TcpClient current;
		lock (connections)
		{
			// it keeps its id until the server takes the player off (Disconnect), so that no new connection takes it before
			if (connections.TryGetValue(id, out current) && current == client)
			{
				client.Close();
				using (ByteBuilder builder = ByteBuilder.Get())
				{
					builder.Write(ServerMessageType.ClientDisconnect);
					queueIn.Enqueue(new Message(builder.ToArray(), id, NetworkMessageReliability.Reliable));
				}
			}
		}
	}

	bool TryRemove(NetworkID id, out TcpClient client)
	{
		lock (connections)
		{
			return connections.TryGetValue(id, out client) && connections.Remove(id);
		}
	}
}
