/*
 * Derives a long seed from a non-empty string by XOR-ing each later character, shifted left by an
 * offset cycling through BitOffsets, into the first character's code.
 */
namespace Welremex
{
	public static class Hashing
	{
		private static readonly int[] BitOffsets = new int[]
		{
			0,
			5,
			11,
			17,
			23,
			31,
			37,
			41,
			47,
			53,
			59,
			3,
			7,
			13,
			15,
			21,
			25,
			28,
			34,
			36,
			39,
			43,
			45,
			49,
			55,
			57,
			63
		};

		public static long HashToSeed(string str)
		{
			long hash = str[0];
			for (int i = 1; i < str.Length; i++)
			{
				hash ^= (long)(str[i] << Hashing.BitOffsets[i % Hashing.BitOffsets.Length]);
			}
			return hash;
		}
	}
}
