/// <summary>
/// How a message is sent: reliable ones arrive once and in order; buffered ones may wait to be sent with others.
/// </summary>
public enum NetworkMessageReliability
{
	Unreliable,
	UnreliableNoDelay,
	Reliable,
	ReliableWithBuffering
}
