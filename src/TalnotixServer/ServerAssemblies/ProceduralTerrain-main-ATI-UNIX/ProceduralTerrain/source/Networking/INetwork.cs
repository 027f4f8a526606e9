using System.Collections.Generic;
using System.Linq;

namespace Server.Networking
{
    /// <summary>
    /// Interface for network protocols to be hooked in with.
    /// </summary>
    public interface INetwork
    {

        /// <summary>
        /// Called after construction so that this can be hooked to the core queues.
        /// </summary>
        /// <param name="queueIn">Queue to fill with in messages</param>
        /// <param name="queueOut">Queue to read from and send</param>
        void Initialize(Welremex.Collections.Threadsafe.ThreadedQueue<General.Networking.Message> queueIn, Welremex.Collections.Threadsafe.ThreadedQueue<General.Networking.Message> queueOut);

        /// <summary>
        /// Called when a specific ID should be dropped.
        /// Only used for active network connections.
        /// </summary>
        /// <param name="id">ID to disconnect.</param>
        void Disconnect(NetworkID id);

        /// <summary>
        /// Called each time a new message is pulled from the queue to be sent.
        /// </summary>
        /// <param name="message">Message to be sent.</param>
        void OnQueuedMessageOut(General.Networking.Message message);
    }
}
