namespace Shared
{
	/// <summary>
	/// What a file of the server's file table holds, and so how the client loads it; it goes on the wire as a byte.
	/// </summary>
	public enum ECachedFileType : byte
	{
		Invalid,
		BlockTextureLinear,
		BlockTextureGamma,
		Icon,
		NPCTextureLinear,
		NPCTextureGamma,
		MonsterTextureLinear,
		MonsterTextureGamma,
		WaterTexture,
		Mesh,
		Audio
	}
}
