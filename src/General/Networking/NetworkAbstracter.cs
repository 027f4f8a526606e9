/*
 * Base class for network transports. Incoming messages sit in a thread-safe queue: MessagesInCount
 * reports its length, GetMessage dequeues from it and Close empties it. Both Send overloads throw
 * until a subclass overrides them, and OnDisconnect does nothing here.
 */
using System;

using Welremex.Collections.Threadsafe;

namespace General.Networking
{
    public class NetworkAbstracter
    {
        public ThreadedQueue<Message> messageQueueIn = new ThreadedQueue<Message>(4);

        public NetworkAbstracter() { }

        public virtual int MessagesInCount { get { return messageQueueIn.Count; } }

        public virtual void OnDisconnect(NetworkID id) { }

        public virtual void Close()
        {
            messageQueueIn.Clear();
        }

        public virtual Message GetMessage()
        {
            return messageQueueIn.Dequeue();
        }

        public virtual void Send(byte[] data, NetworkMessageReliability reliability)
        {
            throw new NotImplementedException("NetworkAbstracter.Send (data) should be overridden");
        }

        public virtual void Send(byte[] data, NetworkID goal, NetworkMessageReliability reliability)
        {
            throw new NotImplementedException("NetworkAbstracter.Send (data, goal) should be overridden");
        }
    }
}
