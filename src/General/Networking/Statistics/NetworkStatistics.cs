/*
 * Process-wide byte counters for received and sent traffic. Interlocked.Add lets several threads
 * report counts at the same time without losing any increment.
 */
using System.Threading;

namespace General.Networking.Statistics
{
    public static class NetworkStatistics
    {
        static long Received = 0;
        static long Sent;


        public static long BytesReceived { get { return Received; } }
        public static long BytesSent { get { return Sent; } }
        public static void ReceiveBytes(int count) { Interlocked.Add(ref Received, count); }
        public static void SendBytes(int count) { Interlocked.Add(ref Sent, count); }
    }
}
