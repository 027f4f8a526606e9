namespace Shared
{
	/// <summary>
	/// The kind of job area a player makes; it goes on the wire as a byte.
	/// </summary>
	public enum EAreaType : byte
	{
		BuilderArea,
		DiggerSpecial
	}
}
