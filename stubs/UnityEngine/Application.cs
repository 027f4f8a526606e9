// Stand-in for UnityEngine.Application (the Unity engine is not available here): the player runs on Linux;
// Quit asks the frame loop (EngineLoop) to close the window once the current frame is done. The window has the focus,
// as at start; there is no browser, so OpenURL writes the link to the log; a screenshot is a PNG of the blank screen.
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
			// Always LinuxPlayer, whatever the host; Unity gives the platform actually running.
			get { return RuntimePlatform.LinuxPlayer; }
		}

		/// <summary>Frames per second the frame loop keeps to; 0 or less: as fast as it can.</summary>
		public static int targetFrameRate { get; set; } = -1;

		public static bool isFocused
		{
			// Always true; Unity answers whether the window really has the focus.
			get { return true; }
		}

		public static void OpenURL(string url)
		{
			System.Console.WriteLine("Application.OpenURL: {0}", url);
		}

		/// <summary>Writes a PNG of the screen (nothing is drawn: blank), superSize times its size.</summary>
		public static void CaptureScreenshot(string filename, int superSize)
		{
			int scale = System.Math.Max(1, superSize);
			Texture2D screen = new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGB24, false);
			System.IO.File.WriteAllBytes(filename, screen.EncodeToPNG());
		}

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
