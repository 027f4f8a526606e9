// The client's LAN transport (the server has its own NetworkLocal).
using System;
using System.Net;
using System.Net.Sockets;
using General.Networking;
using Welremex;
using Welremex.Networking;

/// <summary>
/// The client's LAN connection: a TCP connection to the server's game port (the server's NetworkLocal), each message
/// framed as its length (int), then its bytes. Its threads receive and send; ClientWrapper.Update takes the messages in.
/// </summary>
public class NetworkLocal : NetworkAbstracter
{
	const int ConnectTimeoutMilliseconds = 5000;

	protected FramedConnection connection;

	public bool IsConnected
	{
		get { return connection != null && connection.IsOpen; }
	}

	/// <summary>
	/// Connects to the server; false if it does not answer.
	/// </summary>
	public bool Connect(IPEndPoint server)
	{
		TcpClient client = new TcpClient(server.AddressFamily);
		try
		{
			if (!client.ConnectAsync(server.Address, server.Port).Wait(ConnectTimeoutMilliseconds))
			{
				Log.Write("No answer from a server at {0}", server);
				client.Close();
				return false;
			}
		}
		catch (AggregateException e) when (e.InnerException is SocketException)
		{
			Log.Write("No server at {0}: {1}", server, e.InnerException.Message);
			client.Close();
			return false;
		}
		Log.Write("Connected to the server at {0}", server);
		connection = new FramedConnection(client, messageQueueIn);
		return true;
	}

	public override void Send(byte[] data, NetworkMessageReliability reliability)
	{
		if (connection != null)
		{
			connection.Send(data);
		}
	}

	public override void Send(byte[] data, NetworkID goal, NetworkMessageReliability reliability)
	{
		Send(data, reliability);
	}

	public override void Close()
	{
		if (connection != null)
		{
			connection.Close();
		}
		base.Close();
	}
}
