/*
 * Holds one file's bytes together with a hex digest string, and sends those bytes to a player as
 * numbered packets of at most 32 KiB. The first packet also carries the total byte length.
 */
using System;
using Welremex;

namespace Server.FileTable
{
    /// <summary>
    /// A simple cached file name + hash for it.
    /// </summary>
    public struct HashedFile : IEquatable<HashedFile>
    {
        public string path;
        public string hashString;
        public byte[] data;
        public Shared.ECachedFileType fileType;
        const int MaxPacketSize = 1024 * 32;
        
        /// <summary>
        /// This is the ceiling of data.Length over MaxPacketSize. For example, 70000 bytes gives 2
        /// full packets plus 4464 bytes left over, so 3. Empty data gives 0, and SendTo then sends
        /// nothing.
        /// </summary>
        public int PacketCount
        {
            get
            {
                int count = data.Length / MaxPacketSize;
                if (data.Length % MaxPacketSize != 0)
                {
                    count++;
                }

                return count;
            }
        }

        public HashedFile(string path, byte[] data, byte[] hash, Shared.ECachedFileType fileType)
        {
            this.fileType = fileType;
            this.path = path;
            this.data = data;
            // BitConverter.ToString gives uppercase hex pairs joined by dashes, so removing the
            // dashes leaves two characters per hash byte as the lookup key.
            this.hashString = BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        public bool Equals(HashedFile other)
        {
            // Two files count as equal when their digest strings match, regardless of path, data
            // or file type.
            return this.hashString.Equals(other.hashString);
        }

        public void SendTo(Players.Player player, int totalPackets = 0)
        {
            using (var builder = ByteBuilder.Get())
            {
                for (int i = 0, iLength = PacketCount; i < iLength; i++)
                {
                    int offset = i * MaxPacketSize;
                    int length = Welremex.Math.Min(MaxPacketSize, this.data.Length - offset);

                    builder.Write((ushort)General.Networking.ClientMessageType.CachedFile);
                    builder.WriteVariable((uint)totalPackets);

                    builder.Write(hashString);
                    builder.WriteVariable((uint)i);
                    // Only packet 0 carries the full data length. Every packet repeats the total
                    // packet count, the hash and its own index before its slice of data.
                    if (i == 0)
                    {
                        builder.WriteVariable((uint)this.data.Length);
                    }
                    builder.Write(this.data, offset, length);
                    NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
                    // The single builder is cleared after each send and refilled for the next
                    // packet.
                    builder.Reset();
                }
            }
        }
    }
}
