// Stand-in for UnityEngine.Random (the Unity engine is not available here): random numbers from one shared generator.
namespace UnityEngine
{
	public static class Random
	{
		static readonly System.Random random = new System.Random();

		/// <summary>An int from min (included) to max (excluded); min when max is not above it.</summary>
		public static int Range(int min, int max)
		{
			lock (random)
			{
				return max <= min ? min : random.Next(min, max);
			}
		}

		/// <summary>A float from min to max, both included.</summary>
		public static float Range(float min, float max)
		{
			lock (random)
			{
				return min + (float)random.NextDouble() * (max - min);
			}
		}
	}
}
