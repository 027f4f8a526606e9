/*
 * Every call draws from System.Random.Shared, one generator for the whole process.
 */
namespace Welremex
{
	/// <summary>
	/// Thread-safe random numbers; maximums are exclusive.
	/// </summary>
	public static class Random
	{
		public static int Next(int min, int max)
		{
			return System.Random.Shared.Next(min, max);
		}

		public static double NextDouble()
		{
			return System.Random.Shared.NextDouble();
		}

		public static double NextDouble(double min, double max)
		{
			// Scales NextDouble's [0, 1) draw: min 2, max 6, draw 0.5 gives 4.
			return min + (max - min) * System.Random.Shared.NextDouble();
		}

		public static float NextFloat(float min, float max)
		{
			return (float)NextDouble(min, max);
		}
	}
}
