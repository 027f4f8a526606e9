using UnityEngine;

namespace Welremex.Helpers
{
	public static class MathHelper
	{
		/// <summary>
		/// The vector with each part made positive.
		/// </summary>
		public static Vector3 Abs(Vector3 vector)
		{
			return new Vector3(Math.Abs(vector.x), Math.Abs(vector.y), Math.Abs(vector.z));
		}

		/// <summary>
		/// The largest of the parts, made positive.
		/// </summary>
		public static float MaxMagnitudeAbs(Vector3 vector)
		{
			return Math.Max(Math.Abs(vector.x), Math.Max(Math.Abs(vector.y), Math.Abs(vector.z)));
		}
	}
}
