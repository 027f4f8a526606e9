/*
 * Scalar helpers for int, long, float and double, written as plain comparisons. Also unclamped
 * interpolation for numbers, vectors and rotations, an easing curve, and rounding and frustum
 * calls handed to System.Math and Unity.
 */
using UnityEngine;

namespace Welremex
{
	public static class Math
	{
		public static int Min(int a, int b)
		{
			return a < b ? a : b;
		}

		public static long Min(long a, long b)
		{
			return a < b ? a : b;
		}

		/// <summary>
		/// If either argument is NaN the comparison is false and b comes back: Min(NaN, 1) gives 1,
		/// Min(1, NaN) gives NaN.
		/// </summary>
		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static double Min(double a, double b)
		{
			return a < b ? a : b;
		}

		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static long Max(long a, long b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static double Max(double a, double b)
		{
			return a > b ? a : b;
		}

		public static int Abs(int a)
		{
			return a < 0 ? -a : a;
		}

		public static long Abs(long a)
		{
			return a < 0 ? -a : a;
		}

		public static float Abs(float a)
		{
			return a < 0f ? -a : a;
		}

		public static double Abs(double a)
		{
			return a < 0.0 ? -a : a;
		}

		/// <summary>
		/// The lower bound is tested first, so when min exceeds max the result is min: Clamp(5, 10,
		/// 0) gives 10.
		/// </summary>
		public static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static double Clamp(double value, double min, double max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		/// <summary>
		/// Unclamped: t outside [0, 1] extrapolates, as the body interpolation needs.
		/// </summary>
		public static float Lerp(float a, float b, float t)
		{
			return a + (b - a) * t;
		}

		public static double Lerp(double a, double b, double t)
		{
			return a + (b - a) * t;
		}

		public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
		{
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		/// <summary>
		/// Normalized lerp along the shorter arc.
		/// </summary>
		public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
		{
			// A negative dot product means b's sign points away from a; since q and -q give the
			// same rotation, negating b makes the blend take the shorter arc.
			if (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f)
			{
				b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
			}
			float x = a.x + (b.x - a.x) * t;
			float y = a.y + (b.y - a.y) * t;
			float z = a.z + (b.z - a.z) * t;
			float w = a.w + (b.w - a.w) * t;
			float length = Sqrt(x * x + y * y + z * z + w * w);
			// A zero length (the blend passed through the origin) cannot be normalized, so b is
			// returned instead.
			return length > 0f ? new Quaternion(x / length, y / length, z / length, w / length) : b;
		}

		public static int RoundToInt(float value)
		{
			// System.Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
			return (int)System.Math.Round(value);
		}

		public static int CeilToInt(float value)
		{
			return (int)System.Math.Ceiling(value);
		}

		public static float Sqrt(float value)
		{
			return (float)System.Math.Sqrt(value);
		}

		/// <summary>
		/// S-curve from 0 to 1 over [0, 1]: cubic ease in, then cubic ease out.
		/// </summary>
		public static float SCurvePow3(float x)
		{
			// Both halves meet at 0.5: 4 × 0.5³ = 0.5. The input is not clamped, so x = -1 gives
			// -4.
			if (x < 0.5f)
			{
				return 4f * x * x * x;
			}
			x = 1f - x;
			return 1f - 4f * x * x * x;
		}

		/// <summary>
		/// Fills the six planes of the camera's view frustum into the given array.
		/// </summary>
		public static void CalculateFrustumPlanes(Plane[] planes, Camera camera)
		{
			GeometryUtility.CalculateFrustumPlanes(camera, planes);
		}
	}
}
