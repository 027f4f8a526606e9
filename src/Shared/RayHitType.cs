namespace Shared
{
	/// <summary>
	/// What a ray cast from the player's eye hit; it goes on the wire as a byte.
	/// </summary>
	public enum RayHitType : byte
	{
		None,
		Block,
		NPC
	}
}
