// Stand-in for UnityEngine.Mathf (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	public static class Mathf
	{
		public static int FloorToInt(float f)
		{
			return (int)System.Math.Floor(f);
		}
	}
}
