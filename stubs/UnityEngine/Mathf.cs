// Stand-in for UnityEngine.Mathf (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	public static class Mathf
	{
		public static int FloorToInt(float f)
		{
			return (int)System.Math.Floor(f);
		}

		public static float Clamp01(float value)
		{
			return value < 0f ? 0f : (value > 1f ? 1f : value);
		}

		/// <summary>Where value lies between a and b, as a fraction clamped to 0..1 (0 when a == b).</summary>
		public static float InverseLerp(float a, float b, float value)
		{
			return a == b ? 0f : Clamp01((value - a) / (b - a));
		}
	
		/// <summary>Rounded to the nearest whole number; halves to the even one, as the engine does.</summary>
		public static int RoundToInt(float f)
		{
			return (int)System.Math.Round(f, System.MidpointRounding.ToEven);
		}

		public static int CeilToInt(float f)
		{
			return (int)System.Math.Ceiling(f);
		}

		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static float Abs(float f)
		{
			return System.Math.Abs(f);
		}

		public static float Sqrt(float f)
		{
			return (float)System.Math.Sqrt(f);
		}

		public static float Pow(float f, float p)
		{
			return (float)System.Math.Pow(f, p);
		}

		/// <summary>The value the fraction t (clamped to 0..1) of the way from a to b.</summary>
		public static float Lerp(float a, float b, float t)
		{
			return a + (b - a) * Clamp01(t);
		}

		/// <summary>current moved at most maxDelta towards target, without passing it.</summary>
		public static float MoveTowards(float current, float target, float maxDelta)
		{
			if (System.Math.Abs(target - current) <= maxDelta)
			{
				return target;
			}
			return current + System.Math.Sign(target - current) * maxDelta;
		}
	}
}
