// Stand-in for UnityEngine.Camera and GeometryUtility (the Unity renderer is not available here): nothing is
// rendered, so a camera's frustum planes are left as the caller gave them.
namespace UnityEngine
{
	public class Camera : Behaviour
	{
	}

	public static class GeometryUtility
	{
		public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
		{
		}
	}
}
