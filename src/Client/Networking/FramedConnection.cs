// The client's framed TCP connection (LAN and singleplayer), with its receiving and sending threads.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using General.Networking;
using Welremex.Collections.Threadsafe;

namespace Welremex.Networking
{
	/// <summary>
	/// The client's TCP connection to the server, framed as the server's NetworkLocal frames it: each message its length
	/// (int), then its bytes. A thread of its own receives the messages into the queue the main thread reads; another sends
	/// the queued ones in order. When the connection ends (either side closes it or it breaks), it puts one
	/// ClientMessageType.Disconnect message in the queue, as the server does before it closes a connection.
	/// </summary>
	public sealed class FramedConnection
	{
		readonly TcpClient client;
		readonly ThreadedQueue<Message> queueIn;
		readonly ThreadedQueue<byte[]> queueOut = new ThreadedQueue<byte[]>(16);
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		volatile bool closing;
		int ended;

		public FramedConnection(TcpClient client, ThreadedQueue<Message> queueIn)
		{
			this.client = client;
			this.queueIn = queueIn;
			client.NoDelay = true;
			client.SendTimeout = 30000;
			new Thread(ReceiveLoop) { Name = "Network receiver", IsBackground = true }.Start();
			new Thread(SendLoop) { Name = "Network sender", IsBackground = true }.Start();
		}

		public bool IsOpen
		{
			get { return ended == 0 && !closing; }
		}

		public void Send(byte[] packet)
		{
			if (!closing)
			{
				queueOut.Enqueue(packet);
				wake.Set();
			}
		}

		/// <summary>
		/// Closes the connection once the messages sent so far have gone out.
		/// </summary>
		public void Close()
		{
			closing = true;
			wake.Set();
		}

		void SendLoop()
		{
			try
			{
				NetworkStream stream = client.GetStream();
				while (true)
				{
					byte[] packet;
					while (queueOut.TryDequeue(out packet))
					{
						MessageFrame.Write(stream, packet);
					}
					if (closing || ended != 0)
					{
						break;
					}
					wake.WaitOne();
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is SocketException)
			{
				// broken; the receiver tells it
			}
			client.Close();
		}

		void ReceiveLoop()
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
						Log.WriteWarning("Dropping the connection to the server: message of {0} bytes", length);
						break;
					}
					queueIn.Enqueue(new Message(packet, NetworkID.Server, NetworkMessageReliability.Reliable));
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is SocketException)
			{
				// closed by either side
			}
			client.Close();
			if (Interlocked.Exchange(ref ended, 1) == 0)
			{
				wake.Set();
				using (ByteBuilder builder = ByteBuilder.Get())
				{
					builder.Write(ClientMessageType.Disconnect);
					queueIn.Enqueue(new Message(builder.ToArray(), NetworkID.Server, NetworkMessageReliability.Reliable));
				}
			}
		}
	}
}
