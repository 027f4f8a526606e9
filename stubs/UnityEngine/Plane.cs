// Stand-in for UnityEngine.Plane (the Unity engine is not available here): the members the game calls.
namespace UnityEngine
{
	/// <summary>The points p with Dot(normal, p) + distance == 0.</summary>
	public struct Plane
	{
		public Vector3 normal;
		public float distance;
	}
}
