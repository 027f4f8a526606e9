// The client's singleplayer transport: it listens for the server it starts (the server has its own NetworkSinglePlayer).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using General.Networking;
using Welremex;
using Welremex.Networking;

/// <summary>
/// The client's singleplayer connection: it listens on this machine (127.0.0.1, at Port) for the server it starts, which
/// connects to it (the server's NetworkSinglePlayer, told the port by +server.clientspport); then frames messages as on LAN.
/// The connection coming in is announced by an empty message in the queue.
/// </summary>
public class NetworkSinglePlayer : NetworkLocal
{
	readonly object listenLock = new object();
	TcpListener listener;
	bool closed;

	public int Port { get; private set; }

	public void Listen()
	{
		listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start(1);
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		Log.Write("Listening for the singleplayer server on {0}", listener.LocalEndpoint);
		TcpListener current = listener;
		new Thread(() => AcceptLoop(current)) { Name = "Singleplayer listener", IsBackground = true }.Start();
	}

	public override void Close()
	{
		lock (listenLock)
		{
			closed = true;
			StopListening();
			base.Close();
		}
	}

	void AcceptLoop(TcpListener current)
	{
		TcpClient client;
		try
		{
			client = current.AcceptTcpClient();
		}
		catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
		{
			return; // closed before the server came
		}
		lock (listenLock)
		{
			if (closed)
			{
				client.Close();
				return;
			}
			Log.Write("The singleplayer server connected from {0}", client.Client.RemoteEndPoint);
			connection = new FramedConnection(client, messageQueueIn);
			messageQueueIn.Enqueue(new Message(new byte[0], NetworkID.Server, NetworkMessageReliability.Reliable));
			StopListening();
		}
	}

	void StopListening()
	{
		if (listener != null)
		{
			listener.Stop();
			listener = null;
		}
	}
}
