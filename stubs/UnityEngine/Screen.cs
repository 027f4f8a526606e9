// Stand-in for UnityEngine.Screen (the Unity engine is not available here): the program's window, which is not
// drawn; it keeps the size of the player's default window.
namespace UnityEngine
{
	public static class Screen
	{
		public static int height { get { return 768; } }
	}
}
