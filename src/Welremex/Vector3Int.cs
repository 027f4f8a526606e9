/*
 * Holds an integer voxel position and converts it to and from world points, chunk corners,
 * chunk-local bytes, region and quarter-region indices, and JSON objects. Chunk conversions mask
 * off the low four bits, and region conversions shift right, so both round negative positions down
 * to the lower cell. Equality, hashing and an x, then y, then z ordering let it serve as a
 * dictionary or sorted key. The all-int.MinValue value marks a position as invalid.
 */
using System;
using Welremex.JSON;
using UnityEngine;

namespace Welremex
{
	/// <summary>
	/// A voxel position. A block is centered on its integer position; chunks are 16 blocks a side and
	/// are named by their lowest corner, regions (save files, area job lookups) are 256 blocks a side
	/// and quarter regions (light lookups) 64, both named by their index.
	/// </summary>
	public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>
	{
		public int x, y, z;

		public static readonly Vector3Int zero = new Vector3Int(0, 0, 0);
		public static readonly Vector3Int one = new Vector3Int(1, 1, 1);
		public static readonly Vector3Int minimum = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);
		public static readonly Vector3Int maximum = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
		public static readonly Vector3Int invalidPos = minimum;

		public Vector3Int(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>The voxel that holds the point.</summary>
		public Vector3Int(Vector3 position)
		{
			// Adding 0.5 before flooring rounds to the nearest voxel, with ties going up: 1.49
			// gives 1, 1.5 gives 2, -0.5 gives 0 and -0.6 gives -1.
			x = Mathf.FloorToInt(position.x + 0.5f);
			y = Mathf.FloorToInt(position.y + 0.5f);
			z = Mathf.FloorToInt(position.z + 0.5f);
		}

		public Vector3 Vector { get { return new Vector3(x, y, z); } }

		public Vector2Int xz { get { return new Vector2Int(x, z); } }

		/// <summary>
		/// Only the exact all-int.MinValue position counts as invalid; a position with just one
		/// component at int.MinValue is still valid.
		/// </summary>
		public bool IsValid { get { return this != invalidPos; } }

		public int MaxPartAbs { get { return System.Math.Max(System.Math.Abs(x), System.Math.Max(System.Math.Abs(y), System.Math.Abs(z))); } }

		public int SumAbs { get { return System.Math.Abs(x) + System.Math.Abs(y) + System.Math.Abs(z); } }

		/// <summary>
		/// The int products can overflow once every component passes about 26,754;
		/// SqrMagnitudeFloat multiplies in float instead.
		/// </summary>
		public int SqrMagnitude { get { return x * x + y * y + z * z; } }

		public float SqrMagnitudeFloat { get { return (float)x * x + (float)y * y + (float)z * z; } }

		public Vector3Int Add(int dx, int dy, int dz)
		{
			return new Vector3Int(x + dx, y + dy, z + dz);
		}

		public Vector3Int Scale(int sx, int sy, int sz)
		{
			return new Vector3Int(x * sx, y * sy, z * sz);
		}

		public Vector3Int ToChunk()
		{
			// Clearing the low four bits rounds down to a multiple of 16: 17 gives 16, and -1
			// gives -16.
			return new Vector3Int(x & ~15, y & ~15, z & ~15);
		}

		public Vector3Byte ToChunkLocal()
		{
			// The low four bits are the offset within the chunk that ToChunk gives, so -1 maps to
			// 15 inside chunk -16.
			return new Vector3Byte(x & 15, y & 15, z & 15);
		}

		/// <summary>Relative to the given chunk; can lie just outside it (-1 or 16) for a neighbouring block.</summary>
		public Vector3Byte ToChunkLocal(Vector3Int chunkPosition)
		{
			// The Vector3Byte constructor casts each difference to sbyte, so a difference outside
			// -128 to 127 wraps, for example 200 becomes -56.
			return new Vector3Byte(x - chunkPosition.x, y - chunkPosition.y, z - chunkPosition.z);
		}

		public Vector3Int ToRegion()
		{
			// This is a region index, not a corner: 255 gives 0, 256 gives 1, and -1 gives -1.
			return new Vector3Int(x >> 8, y >> 8, z >> 8);
		}

		public Vector3Int ToQuarterRegion()
		{
			return new Vector3Int(x >> 6, y >> 6, z >> 6);
		}

		public static Vector3Int Min(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(System.Math.Min(a.x, b.x), System.Math.Min(a.y, b.y), System.Math.Min(a.z, b.z));
		}

		public static Vector3Int Max(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(System.Math.Max(a.x, b.x), System.Math.Max(a.y, b.y), System.Math.Max(a.z, b.z));
		}

		public static Vector3Int operator +(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Int operator -(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3Int operator *(Vector3Int a, int f)
		{
			return new Vector3Int(a.x * f, a.y * f, a.z * f);
		}

		public static bool operator ==(Vector3Int a, Vector3Int b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Int a, Vector3Int b)
		{
			return !(a == b);
		}

		/// <summary>{"x":..,"y":..,"z":..}, as structures, banners and beds store positions.</summary>
		public static explicit operator Vector3Int(JSONNode node)
		{
			return new Vector3Int(node.GetAs<int>("x"), node.GetAs<int>("y"), node.GetAs<int>("z"));
		}

		public static explicit operator JSONNode(Vector3Int v)
		{
			return new JSONNode(NodeType.Object).SetAs("x", v.x).SetAs("y", v.y).SetAs("z", v.z);
		}

		public bool Equals(Vector3Int other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Int && this == (Vector3Int)obj;
		}

		public override int GetHashCode()
		{
			// Each component is multiplied by a large odd constant and the results are XORed
			// together; unchecked keeps an overflow from throwing.
			return unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791);
		}

		public int CompareTo(Vector3Int other)
		{
			// Compares x first, then y, then z, so (0, 5, 0) sorts before (1, 0, 0).
			if (x != other.x) return x.CompareTo(other.x);
			if (y != other.y) return y.CompareTo(other.y);
			return z.CompareTo(other.z);
		}

		public override string ToString()
		{
			return string.Format("({0}, {1}, {2})", x, y, z);
		}
	}
}
