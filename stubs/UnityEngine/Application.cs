// Stand-in for UnityEngine.Application (the Unity engine is not available here): the player runs on Linux;
// Quit asks the frame loop (EngineLoop) to close the window once the current frame is done.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public static class Application
	{
		static volatile bool quitRequested;

		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.LinuxPlayer; }
		}

		/// <summary>Frames per second the frame loop keeps to; 0 or less: as fast as it can.</summary>
		public static int targetFrameRate { get; set; } = -1;

		/// <summary>Ends the frame loop after the current frame; safe to call from any thread (Ctrl-C).</summary>
		public static void Quit()
		{
			quitRequested = true;
		}

		internal static bool QuitRequested
		{
			get { return quitRequested; }
			set { quitRequested = value; }
		}
	}
}
