using System;

namespace Welremex
{
	/// <summary>A pair of ints: a column (x, z) of the world, a screen resolution, a face's vertex indices.</summary>
	public struct Vector2Int : IEquatable<Vector2Int>
	{
		public int x, y;

		public Vector2Int(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>The lowest corner of the 16 by 16 chunk column holding this column.</summary>
		public Vector2Int ToChunk()
		{
			return new Vector2Int(x & ~15, y & ~15);
		}

		public static Vector2Int operator +(Vector2Int a, Vector2Int b)
		{
			return new Vector2Int(a.x + b.x, a.y + b.y);
		}

		public static Vector2Int operator -(Vector2Int a, Vector2Int b)
		{
			return new Vector2Int(a.x - b.x, a.y - b.y);
		}

		public bool Equals(Vector2Int other)
		{
			return x == other.x && y == other.y;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2Int && Equals((Vector2Int)obj);
		}

		public override int GetHashCode()
		{
			return unchecked(x * 73856093 ^ y * 19349663);
		}
	}
}
