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
	}
}
