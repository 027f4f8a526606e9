using UnityEngine;

namespace Welremex
{
	/// <summary>A box collider of a block type, from Min to Max relative to the block's center.</summary>
	public struct BoundsPip
	{
		public Vector3 Min, Max;

		public BoundsPip(Vector3 min, Vector3 max)
		{
			Min = min;
			Max = max;
		}

		public Vector3 Center { get { return (Min + Max) * 0.5f; } }

		public Vector3 Size { get { return Max - Min; } }

		public void Shift(Vector3 offset)
		{
			Min += offset;
			Max += offset;
		}
	}
}
