using System;
using System.Diagnostics;

namespace Welremex
{
	/// <summary>
	/// Time since the program started. The "ThisFrame" values hold still during a frame: they move on at the start of
	/// each frame (OnUpdateStart, which each program triggers once a frame).
	/// </summary>
	[ModLoader.ModManager]
	public static class Time
	{
		private static readonly Stopwatch watch = Stopwatch.StartNew();

		private static long ticksThisFrame;

		public static long TicksSinceStart
		{
			get
			{
				return watch.Elapsed.Ticks;
			}
		}

		public static double SecondsSinceStartDouble
		{
			get
			{
				return watch.Elapsed.TotalSeconds;
			}
		}

		public static double SecondsSinceStartDoubleThisFrame
		{
			get
			{
				return (double)ticksThisFrame / TimeSpan.TicksPerSecond;
			}
		}

		public static long MillisecondsSinceStartThisFrame
		{
			get
			{
				return ticksThisFrame / TimeSpan.TicksPerMillisecond;
			}
		}

		/// <summary>
		/// Local date and time, fit for a file name.
		/// </summary>
		public static string FullTimeStamp()
		{
			return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdateStart, "welremex.time.updateframe")]
		static void UpdateFrame()
		{
			ticksThisFrame = TicksSinceStart;
		}
	}
}
