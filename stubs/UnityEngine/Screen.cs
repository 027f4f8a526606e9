// Stand-in for UnityEngine.Screen, Display and Resolution (the Unity engine is not available here): the program's
// window, which is not drawn; it has the size of the player's default window until SetResolution gives it another.
// The display it would be on is a 1920x1080 monitor at 60 Hz.
namespace UnityEngine
{
	public static class Screen
	{
		public static int width { get; private set; } = 1024;

		public static int height { get; private set; } = 768;

		public static bool fullScreen { get; set; }

		/// <summary>The sizes the display offers: its own.</summary>
		public static Resolution[] resolutions
		{
			get { return new[] { new Resolution { width = Display.main.systemWidth, height = Display.main.systemHeight } }; }
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public struct Resolution
	{
		public int width, height;
	}

	public class Display
	{
		public static Display main { get; } = new Display();

		public int systemWidth
		{
			get { return 1920; }
		}

		public int systemHeight
		{
			get { return 1080; }
		}
	}
}
