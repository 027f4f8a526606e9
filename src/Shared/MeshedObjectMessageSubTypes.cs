namespace Shared
{
	/// <summary>
	/// What a ClientMessageType.MeshedObject message asks of the object it names; it goes on the wire as a byte.
	/// </summary>
	public enum MeshedObjectMessageSubTypes : byte
	{
		/// <summary>
		/// The client's EMeshedUpdateType reads this byte by position, so the order must stay as it
		/// is.
		/// </summary>
		MoveObject,
		MoveObjectAutoDirection,
		MoveOnceObjectEase,
		MoveOnceObjectEaseAutoDirection
	}
}
