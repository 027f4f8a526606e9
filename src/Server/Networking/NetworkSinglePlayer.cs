using System;
using System.Net;
using System.Net.Sockets;
using General.Networking;
using Welremex;
using Welremex.Collections.Threadsafe;

/// <summary>
/// Singleplayer: the client that launched this server listens on this machine at the port it gave as
/// +server.clientspport; the server connects to it as NetworkID.LocalHost and frames messages as on LAN.
/// </summary>
public class NetworkSinglePlayer : NetworkLocal
{
	public override void Initialize(ThreadedQueue<Message> queueIn, ThreadedQueue<Message> queueOut)
	{
		this.queueIn = queueIn;
		string port;
		if (!UnityWrapper.CommandLineArgs.TryGetValue("+server.clientspport", out port))
		{
			Log.WriteError("Missing +server.clientspport: no client to connect to");
			return;
		}
		TcpClient client = new TcpClient();
		try
		{
			client.Connect(IPAddress.Loopback, int.Parse(port));
		}
		catch (Exception e)
		{
			Log.WriteException("Failed to connect to the client on port {0}:", e, port);
			client.Close();
			return;
		}
		AddConnection(client, NetworkID.LocalHost);
		// connected at once, not with the first frame's messages: UnityWrapper quits a singleplayer server nobody is connected to
		Players.Connect(NetworkID.LocalHost);
	}
}
