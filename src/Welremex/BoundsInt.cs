/*
 * An integer voxel box whose corners are inclusive, so Contains and Intersects test with <= at
 * both ends. Union and Intersection build new boxes from the per-axis Min and Max of the corners.
 */
namespace Welremex
{
	/// <summary>A box of voxels; min and max are both inside it.</summary>
	public struct BoundsInt
	{
		public readonly Vector3Int min, max;

		public BoundsInt(Vector3Int min, Vector3Int max)
		{
			this.min = min;
			this.max = max;
		}

		/// <summary>The number of voxels along each axis.</summary>
		public Vector3Int Size { get { return max - min + Vector3Int.one; } }

		public bool Contains(Vector3Int position)
		{
			return position.x >= min.x && position.y >= min.y && position.z >= min.z
				&& position.x <= max.x && position.y <= max.y && position.z <= max.z;
		}

		public BoundsInt Translate(Vector3Int offset)
		{
			return new BoundsInt(min + offset, max + offset);
		}

		public static BoundsInt Union(BoundsInt a, BoundsInt b)
		{
			return new BoundsInt(Vector3Int.Min(a.min, b.min), Vector3Int.Max(a.max, b.max));
		}

		public static bool Intersects(BoundsInt a, BoundsInt b)
		{
			return a.min.x <= b.max.x && a.min.y <= b.max.y && a.min.z <= b.max.z
				&& b.min.x <= a.max.x && b.min.y <= a.max.y && b.min.z <= a.max.z;
		}

		public static bool Intersection(BoundsInt a, BoundsInt b, out BoundsInt overlap)
		{
			// The overlap is built even when the boxes are apart, and then its min passes its max
			// on some axis. For example, x ranges 0..2 and 5..7 give x 5..2, so rely on it only
			// when this returns true.
			overlap = new BoundsInt(Vector3Int.Max(a.min, b.min), Vector3Int.Min(a.max, b.max));
			return Intersects(a, b);
		}
	}
}
