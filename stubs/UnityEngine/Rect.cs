// Stand-in for UnityEngine.Rect (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	public struct Rect
	{
		public float width, height;
	}
}
