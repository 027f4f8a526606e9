namespace Shared
{
	/// <summary>
	/// What an indicator above an npc shows; it goes on the wire as a byte.
	/// </summary>
	public enum NPCIndicatorType : byte
	{
		Icon
	}
}
