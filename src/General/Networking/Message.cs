/*
 * Value type holding one packet's bytes with its peer endpoint and requested reliability; the
 * constructor only stores the given references.
 */
namespace General.Networking
{
    public struct Message
    {
        public readonly NetworkID EndPoint;
        public readonly byte[] Packet;
        public readonly NetworkMessageReliability Reliability;

        public Message(byte[] data, NetworkID endpoint, NetworkMessageReliability reliability)
        {
            EndPoint = endpoint;
            Packet = data;
            Reliability = reliability;
        }
    }
}
