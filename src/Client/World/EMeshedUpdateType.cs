namespace Client.ControlledMeshes
{
	/// <summary>
	/// What a server-controlled mesh does. The first four come as the byte of a ClientMessageType.MeshedObject message,
	/// in the order of the server's Shared.MeshedObjectMessageSubTypes; Done and Delete are the client's own states.
	/// </summary>
	public enum EMeshedUpdateType : byte
	{
		/// <summary>MeshedObjectMessageSubTypes.MoveObject</summary>
		MoveToInterpolatedPosition,
		/// <summary>MeshedObjectMessageSubTypes.MoveObjectAutoDirection</summary>
		MoveToInterpolatedPositionAutoRotation,
		/// <summary>MeshedObjectMessageSubTypes.MoveOnceObjectEase: removed once there</summary>
		MoveOnceInterpolatedPosition,
		/// <summary>MeshedObjectMessageSubTypes.MoveOnceObjectEaseAutoDirection: removed once there</summary>
		MoveOnceInterpolatedPositionAutoRotation,
		/// <summary>Arrived; stays until its time runs out.</summary>
		Done,
		/// <summary>Arrived after a move-once: removed.</summary>
		Delete,
	}
}
