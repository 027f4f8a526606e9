// Stand-in for UnityEngine.Time (the Unity engine is not available here): the frame clock of the frame loop
// (EngineLoop), which moves it on at the start of each frame; realtimeSinceStartup is the real clock.
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double lastFrameStart = -1.0;

		/// <summary>Seconds the last frame took (at most a third of a second, as the engine caps it).</summary>
		public static float deltaTime { get; private set; } = 0.02f;

		/// <summary>The step of FixedUpdate in the engine's default settings.</summary>
		public static float fixedDeltaTime
		{
			get { return 0.02f; }
		}

		/// <summary>Game seconds at the start of this frame.</summary>
		public static float time { get; private set; }

		/// <summary>Frames started since the program started.</summary>
		public static int frameCount { get; private set; }

		public static int renderedFrameCount
		{
			get { return frameCount; }
		}

		public static float realtimeSinceStartup
		{
			get { return (float)clock.Elapsed.TotalSeconds; }
		}

		/// <summary>A new frame starts: the frame count and the game time move on.</summary>
		internal static void BeginFrame()
		{
			double now = clock.Elapsed.TotalSeconds;
			if (lastFrameStart >= 0.0)
			{
				deltaTime = (float)System.Math.Min(now - lastFrameStart, 1.0 / 3.0);
				time += deltaTime;
			}
			lastFrameStart = now;
			frameCount++;
		}
	}
}
