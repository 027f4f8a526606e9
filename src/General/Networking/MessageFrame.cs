using System.IO;
using General.Networking.Statistics;
using Welremex;

namespace General.Networking
{
    /// <summary>
    /// A message on a LAN or singleplayer TCP connection (the server's NetworkLocal, the client's FramedConnection): its
    /// length (int), then its bytes.
    /// </summary>
    public static class MessageFrame
    {
        const int MaxMessageLength = 64 << 20;

        public static void Write(Stream stream, byte[] packet)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(packet.Length);
                builder.Write(packet, 0, packet.Length);
                byte[] frame = builder.ToArray();
                stream.Write(frame, 0, frame.Length);
                NetworkStatistics.SendBytes(frame.Length);
            }
        }

        /// <summary>
        /// Reads the next message into packet (header: a buffer of 4 bytes); false, with the length read, if that length
        /// is no message's.
        /// </summary>
        public static bool TryRead(Stream stream, byte[] header, out byte[] packet, out int length)
        {
            stream.ReadExactly(header, 0, 4);
            using (ByteReader reader = ByteReader.Get(header, 0))
            {
                length = reader.ReadS32();
            }
            packet = null;
            if (length < 2 || length > MaxMessageLength)
            {
                return false;
            }
            packet = new byte[length];
            stream.ReadExactly(packet, 0, length);
            NetworkStatistics.ReceiveBytes(length + 4);
            return true;
        }
    }
}
