using System;
using System.Diagnostics;

namespace Welremex
{
	/// <summary>
	/// Time since the program started. The "ThisFrame" values hold still during a frame: ThreadManager.ExecuteMainThread
	/// moves them on, as each program calls it every frame.
	/// </summary>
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

		internal static void UpdateFrame()
		{
			ticksThisFrame = TicksSinceStart;
		}
	}
}
