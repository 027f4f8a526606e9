// Stand-in for UnityEngine.Camera and GeometryUtility (the Unity renderer is not available here): a camera keeps its
// settings and renders nothing; its view frustum is computed for real from its transform, field of view, clip planes
// and the screen's aspect. Camera.main is the first enabled camera of an active object (scenes carry no tags here).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public RenderTexture targetTexture;

		public static Camera main
		{
			get
			{
				foreach (GameObject go in GameObject.LiveObjects())
				{
					Camera camera = go.activeInHierarchy ? go.GetComponent<Camera>() : null;
					if (camera != null && camera.enabled)
					{
						return camera;
					}
				}
				return null;
			}
		}

		public float aspect
		{
			get { return (float)Screen.width / Screen.height; }
		}

		/// <summary>Nothing is rendered.</summary>
		public void Render()
		{
		}

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
		}

		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
		}
	}

	public static class GeometryUtility
	{
		/// <summary>The six planes of the camera's view frustum, normals inwards: left, right, bottom, top, near, far.</summary>
		public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
		{
			Transform t = camera.transform;
			Vector3 p = t.position;
			Quaternion rotation = t.rotation;
			Vector3 f = rotation * Vector3.forward, u = rotation * Vector3.up, r = rotation * Vector3.right;
			double halfV = camera.fieldOfView * Math.PI / 360.0;
			double halfH = Math.Atan(Math.Tan(halfV) * camera.aspect);
			float cv = (float)Math.Cos(halfV), sv = (float)Math.Sin(halfV);
			float ch = (float)Math.Cos(halfH), sh = (float)Math.Sin(halfH);
			planes[0] = Through(r * ch + f * sh, p);
			planes[1] = Through(r * -ch + f * sh, p);
			planes[2] = Through(u * cv + f * sv, p);
			planes[3] = Through(u * -cv + f * sv, p);
			planes[4] = Through(f, p + f * camera.nearClipPlane);
			planes[5] = Through(f * -1f, p + f * camera.farClipPlane);
		}

		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Plane[] planes = new Plane[6];
			CalculateFrustumPlanes(camera, planes);
			return planes;
		}

		/// <summary>Whether the box is (at least partly) inside all the planes.</summary>
		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			Vector3 c = bounds.center, e = bounds.extents;
			foreach (Plane plane in planes)
			{
				Vector3 n = plane.normal;
				float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
				if (Vector3.Dot(n, c) + plane.distance + reach < 0f)
				{
					return false;
				}
			}
			return true;
		}

		static Plane Through(Vector3 normal, Vector3 point)
		{
			Vector3 n = normal.normalized;
			return new Plane { normal = n, distance = -Vector3.Dot(n, point) };
		}
	}
}
