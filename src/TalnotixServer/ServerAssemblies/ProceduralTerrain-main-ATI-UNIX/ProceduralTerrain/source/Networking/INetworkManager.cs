namespace Server.Networking
{
    /// <summary>
    /// Main entry point for server networking. Received messages are pulled by calling
    /// TryGetMessage until it returns false. Outgoing data goes through Send with a target and a
    /// reliability level.
    /// </summary>
    public interface INetworkManager
    {
        /// <summary>
        /// Called when a specific ID should be dropped.
        /// Only used for active network connections.
        /// </summary>
        /// <param name="id">ID to disconnect.</param>
        void Disconnect(NetworkID id);

        /// <summary>
        /// Called when the application closes.
        /// Used to clean up connections.
        /// </summary>
        void Close();

        /// <summary>
        /// Call to add a new message to send.
        /// </summary>
        /// <param name="data">Data to send.</param>
        /// <param name="goal">Destination to send to.</param>
        /// <param name="reliability">Transmission reliability.</param>
        void Send(byte[] data, NetworkID goal, NetworkMessageReliability reliability);

        /// <summary>
        /// Gets the next received message.
        /// </summary>
        /// <param name="message">Next message to process.</param>
        /// <returns>True if a message was returned, false if no more to process.</returns>
        bool TryGetMessage(out General.Networking.Message message);
    }
}
