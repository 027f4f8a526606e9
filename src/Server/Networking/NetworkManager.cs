using System;
using System.Threading;
using General.Networking;
using Welremex;
using Welremex.Collections.Threadsafe;

namespace Server.Networking
{
	/// <summary>
	/// Runs one INetwork: its own thread hands the queued messages out to the network in order, and the main thread
	/// takes the received ones. A network announces a new connection with an empty message (every real message starts
	/// with its type) and a lost one with a ClientDisconnect message from it, keeping its id until Disconnect. ConnectionChecks takes a new connection in
	/// or refuses it; until it is taken, its messages do not go on.
	/// </summary>
	public class NetworkManager<T> : INetworkManager where T : INetwork, new()
	{
		readonly ThreadedQueue<Message> queueIn = new ThreadedQueue<Message>();
		readonly ThreadedQueue<Message> queueOut = new ThreadedQueue<Message>();
		/// <summary>
		/// One Set wakes the loop once. The loop empties the whole queue before waiting, so Sends
		/// made while it runs are not missed.
		/// </summary>
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		readonly Thread sender;
		readonly T network;
		volatile bool closed;

		public NetworkManager()
		{
			network = new T();
			network.Initialize(queueIn, queueOut);
			// A background thread does not keep the process alive if Close is never called.
			sender = new Thread(SendLoop) { Name = "Network sender", IsBackground = true };
			sender.Start();
		}

		public void Send(byte[] data, NetworkID goal, NetworkMessageReliability reliability)
		{
			queueOut.Enqueue(new Message(data, goal, reliability));
			wake.Set();
		}

		/// <summary>
		/// Queued after the messages sent to it so far (a null packet), so that they go out before the connection closes.
		/// </summary>
		public void Disconnect(NetworkID id)
		{
			// A null packet marks the disconnect. SendLoop calls network.Disconnect for it instead
			// of sending.
			Send(null, id, NetworkMessageReliability.Reliable);
		}

		public bool TryGetMessage(out Message message)
		{
			while (queueIn.TryDequeue(out message))
			{
				// The new connection is only reported; no message is returned for it.
				if (message.Packet.Length == 0)
				{
					ConnectionChecks.OnNewConnection(message.EndPoint);
				}
				else if (message.Packet.Length >= sizeof(ushort) && ((Players.TryGetPlayer(message.EndPoint, out Players.Player sender) && sender.IsConnected) || ConnectionChecks.TakesMessage(message.EndPoint, (ServerMessageType)BitConverter.ToUInt16(message.Packet, 0))))
				{
					return true;
				}
			}
			return false;
		}

		public void Close()
		{
			closed = true;
			wake.Set();
			// Waits at most 2000 ms for the queue to empty. The network is disposed even if the
			// thread is still running.
			sender.Join(2000);
			IDisposable disposable = network as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		void SendLoop()
		{
			while (true)
			{
				Message message;
				// The queue is emptied before checking closed, so messages queued before Close
				// still go out.
				while (queueOut.TryDequeue(out message))
				{
					try
					{
						if (message.Packet == null)
						{
							network.Disconnect(message.EndPoint);
						}
						else
						{
							network.OnQueuedMessageOut(message);
						}
					}
					catch (Exception e)
					{
						Log.WriteException("Exception sending to {0}:", e, message.EndPoint.ToStringReadable());
					}
				}
				if (closed)
				{
					return;
				}
				wake.WaitOne();
			}
		}
	}
}
