using System;

namespace Welremex
{
	/// <summary>
	/// A position inside a 16-block chunk (or just outside it, -1 or 16, for a neighbour), or a small offset.
	/// </summary>
	public struct Vector3Byte : IEquatable<Vector3Byte>
	{
		public sbyte x, y, z;

		public static readonly Vector3Byte minimum = new Vector3Byte(sbyte.MinValue, sbyte.MinValue, sbyte.MinValue);

		public Vector3Byte(int x, int y, int z)
		{
			this.x = (sbyte)x;
			this.y = (sbyte)y;
			this.z = (sbyte)z;
		}

		/// <summary>From an index into a chunk's 4096 blocks (x * 256 + y * 16 + z).</summary>
		public Vector3Byte(int index) : this(index >> 8, (index >> 4) & 15, index & 15)
		{
		}

		public int Index { get { return x * 256 + y * 16 + z; } }

		public Vector3Byte Add(int dx, int dy, int dz)
		{
			return new Vector3Byte(x + dx, y + dy, z + dz);
		}

		public Vector3Int ToWorld(Vector3Int chunkPosition)
		{
			return chunkPosition.Add(x, y, z);
		}

		public static Vector3Byte operator +(Vector3Byte a, Vector3Byte b)
		{
			return new Vector3Byte(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static bool operator ==(Vector3Byte a, Vector3Byte b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Byte a, Vector3Byte b)
		{
			return !(a == b);
		}

		public bool Equals(Vector3Byte other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Byte && this == (Vector3Byte)obj;
		}

		public override int GetHashCode()
		{
			return (byte)x << 16 | (byte)y << 8 | (byte)z;
		}
	}
}
