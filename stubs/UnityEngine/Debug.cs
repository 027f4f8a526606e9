// Stand-in for UnityEngine.Debug (the Unity engine is not available here): writes to the console, the player log.
namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			System.Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			System.Console.WriteLine(message);
		}

		public static void LogFormat(string format, params object[] args)
		{
			System.Console.WriteLine(format, args);
		}
	}
}
