// Stand-in for Unity's physics (UnityEngine.Physics, Rigidbody, Collider, BoxCollider, Collision, LayerMask; the
// physics engine is not available here): bodies and colliders keep their settings. Physics.Raycast is computed for real
// against the box colliders of the live active objects on the layers of the mask. A physics step (Simulate, each frame)
// moves the rigidbodies by their velocity under gravity, without rotation or bounce; one whose way meets another
// object's box collider stops there, and both get OnCollisionEnter.
// The project's layer names are not part of this repo: Unity's built-in layers keep their numbers; of the game's own
// layers, StaticClose is 13 (the code puts close chunk meshes on 13), and the others the code names get free layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ForceMode
	{
		Force = 0,
		Acceleration = 5,
		Impulse = 1,
		VelocityChange = 2
	}

	public enum CollisionDetectionMode
	{
		Discrete = 0,
		Continuous = 1,
		ContinuousDynamic = 2
	}

	public enum RigidbodyInterpolation
	{
		None = 0,
		Interpolate = 1
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity;
		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public CollisionDetectionMode collisionDetectionMode;
		public RigidbodyInterpolation interpolation;
		public bool freezeRotation;
	}

	public class Collider : Component
	{
		public bool enabled = true;

		/// <summary>The distance along the ray to where it enters the collider, if it does within maxDistance.</summary>
		internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
		{
			distance = 0f;
			return false;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;

		/// <summary>The ray against the box, in the box's own space (slab test).</summary>
		internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
		{
			distance = 0f;
			Transform t = transform;
			Vector3 o = t.InverseTransformPoint(origin) - center;
			Vector3 d = t.InverseTransformPoint(origin + direction) - center - o;
			Vector3 half = size * 0.5f;
			double near = 0.0, far = double.MaxValue;
			float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z) };
			for (int axis = 0; axis < 3; axis++)
			{
				if (Math.Abs(ds[axis]) < 1e-12)
				{
					if (Math.Abs(os[axis]) > hs[axis])
					{
						return false;
					}
					continue;
				}
				double t1 = (-hs[axis] - os[axis]) / ds[axis], t2 = (hs[axis] - os[axis]) / ds[axis];
				near = Math.Max(near, Math.Min(t1, t2));
				far = Math.Min(far, Math.Max(t1, t2));
				if (near > far)
				{
					return false;
				}
			}
			// the local parameter is along the unit world direction, so it is the world distance
			distance = (float)near;
			return distance <= maxDistance;
		}
	}

	/// <summary>What OnCollisionEnter gets (Physics.Simulate).</summary>
	public class Collision
	{
		public GameObject gameObject { get; internal set; }
		public Vector3 relativeVelocity { get; internal set; }
	}

	public struct RaycastHit
	{
		public Collider collider { get; internal set; }
		public float distance { get; internal set; }
		public Vector3 point { get; internal set; }
	}

	public struct LayerMask
	{
		static readonly Dictionary<string, int> layers = new Dictionary<string, int>
		{
			{ "Default", 0 },
			{ "TransparentFX", 1 },
			{ "Ignore Raycast", 2 },
			{ "Water", 4 },
			{ "UI", 5 },
			{ "StaticClose", 13 },
			{ "SkyDome", 30 },
			{ "NPCRoughCollider", 31 }
		};

		/// <summary>The layer of that name, or -1.</summary>
		public static int NameToLayer(string layerName)
		{
			int layer;
			return layers.TryGetValue(layerName, out layer) ? layer : -1;
		}

		/// <summary>The bits of the named layers (unknown names add nothing).</summary>
		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = NameToLayer(name);
				if (layer >= 0)
				{
					mask |= 1 << layer;
				}
			}
			return mask;
		}
	}

	public static class Physics
	{
		/// <summary>The engine's default gravity.</summary>
		public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

		/// <summary>
		/// One physics step of deltaTime seconds (after FixedUpdate): each live rigidbody falls and moves by its velocity;
		/// if the way meets another object's collider, the body stops where it enters it and the scripts of both objects
		/// get OnCollisionEnter (no rotation, no bounce).
		/// </summary>
		internal static void Simulate(float deltaTime)
		{
			foreach (GameObject go in GameObject.LiveObjects())
			{
				Rigidbody body = go ? go.GetComponent<Rigidbody>() : null;
				if (body == null || !go.activeInHierarchy)
				{
					continue;
				}
				body.velocity += gravity * deltaTime;
				Vector3 from = go.transform.position, step = body.velocity * deltaTime;
				float length = step.magnitude, nearest = length, distance;
				Collider hit = null;
				foreach (GameObject other in GameObject.LiveObjects())
				{
					Collider collider = other && other != go && other.activeInHierarchy ? other.GetComponent<Collider>() : null;
					if (length > 0f && collider != null && collider.enabled && collider.Raycast(from, step * (1f / length), nearest, out distance))
					{
						nearest = distance;
						hit = collider;
					}
				}
				go.transform.position = from + (length > 0f ? step * (nearest / length) : Vector3.zero);
				if (hit != null)
				{
					Vector3 velocity = body.velocity;
					body.velocity = Vector3.zero;
					Collide(go, new Collision { gameObject = hit.gameObject, relativeVelocity = velocity });
					Collide(hit.gameObject, new Collision { gameObject = go, relativeVelocity = -velocity });
				}
			}
		}

		static void Collide(GameObject go, Collision collision)
		{
			foreach (MonoBehaviour script in GameObject.LiveScripts())
			{
				System.Reflection.MethodInfo info = script.gameObject == go && script.Runs ? script.GetType().GetMethod("OnCollisionEnter",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null) : null;
				if (info != null)
				{
					try
					{
						info.Invoke(script, new object[] { collision });
					}
					catch (System.Reflection.TargetInvocationException e)
					{
						Console.WriteLine(e.InnerException);
					}
				}
			}
		}

		/// <summary>The nearest collider the ray enters within maxDistance, among those on the layers of layerMask.</summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = default(RaycastHit);
			float length = direction.magnitude;
			if (length == 0f)
			{
				return false;
			}
			direction = direction * (1f / length);
			bool found = false;
			foreach (GameObject go in GameObject.LiveObjects())
			{
				if (!go || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
				{
					continue;
				}
				Collider collider = go.GetComponent<Collider>();
				float distance;
				if (collider != null && collider.enabled && collider.Raycast(origin, direction, found ? hitInfo.distance : maxDistance, out distance))
				{
					hitInfo = new RaycastHit { collider = collider, distance = distance, point = origin + direction * distance };
					found = true;
				}
			}
			return found;
		}
	}
}
