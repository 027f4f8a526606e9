// Helpers of the client's chunk code (Chunk.cs): whether a possibly-local block position lies inside its chunk.
using Welremex;

namespace General.Utilities
{
	public static class ChunkUtilities
	{
		extension(Vector3Byte position)
		{
			/// <summary>Inside the chunk (0..15 on each axis), not a neighbouring chunk's block (-1 or 16).</summary>
			public bool IsInBounds
			{
				get
				{
					return (uint)position.x < Chunk.CHUNKSIZE && (uint)position.y < Chunk.CHUNKSIZE && (uint)position.z < Chunk.CHUNKSIZE;
				}
			}
		}
	}
}
