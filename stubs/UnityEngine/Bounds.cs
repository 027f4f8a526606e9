// Stand-in for UnityEngine.Bounds, Ray and BoundingSphere (the Unity engine is not available here): an axis-aligned
// box, a ray and a sphere, the members the game calls, computed for real.
namespace UnityEngine
{
	public struct Bounds
	{
		public Vector3 center, size;

		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			this.size = size;
		}

		public Vector3 extents
		{
			get { return size * 0.5f; }
		}

		public Vector3 min
		{
			get { return center - extents; }
		}

		public Vector3 max
		{
			get { return center + extents; }
		}

		public void SetMinMax(Vector3 min, Vector3 max)
		{
			size = max - min;
			center = min + size * 0.5f;
		}

		/// <summary>Grows the size by amount along each axis.</summary>
		public void Expand(float amount)
		{
			size = size + new Vector3(amount, amount, amount);
		}

		/// <summary>Grows the size by amount's components.</summary>
		public void Expand(Vector3 amount)
		{
			size = size + amount;
		}

		/// <summary>Grows to hold the point.</summary>
		public void Encapsulate(Vector3 point)
		{
			SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
		}

		/// <summary>The point of the box nearest to point (point itself when inside).</summary>
		public Vector3 ClosestPoint(Vector3 point)
		{
			return Vector3.Max(min, Vector3.Min(max, point));
		}

		/// <summary>Whether the two boxes overlap (touching counts).</summary>
		public bool Intersects(Bounds other)
		{
			Vector3 lo = min, hi = max, otherLo = other.min, otherHi = other.max;
			return lo.x <= otherHi.x && hi.x >= otherLo.x && lo.y <= otherHi.y && hi.y >= otherLo.y && lo.z <= otherHi.z && hi.z >= otherLo.z;
		}

		/// <summary>
		/// Whether the ray meets the box, and how far along it (0 when it starts inside); the distance is in units of the
		/// ray's direction, which Ray keeps normalized.
		/// </summary>
		public bool IntersectRay(Ray ray, out float distance)
		{
			distance = 0f;
			double near = double.MinValue, far = double.MaxValue;
			Vector3 lo = min, hi = max;
			for (int axis = 0; axis < 3; axis++)
			{
				float o = ray.origin[axis], d = ray.direction[axis];
				if (System.Math.Abs(d) < 1e-12f)
				{
					if (o < lo[axis] || o > hi[axis])
					{
						return false;
					}
					continue;
				}
				double t1 = (lo[axis] - o) / d, t2 = (hi[axis] - o) / d;
				near = System.Math.Max(near, System.Math.Min(t1, t2));
				far = System.Math.Min(far, System.Math.Max(t1, t2));
			}
			if (near > far || far < 0.0)
			{
				return false;
			}
			distance = (float)System.Math.Max(near, 0.0);
			return true;
		}

		public static bool operator ==(Bounds a, Bounds b)
		{
			return a.center == b.center && a.size == b.size;
		}

		public static bool operator !=(Bounds a, Bounds b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Bounds && this == (Bounds)other;
		}

		public override int GetHashCode()
		{
			return System.HashCode.Combine(center, size);
		}

		/// <summary>Whether the point lies in the box (its faces included).</summary>
		public bool Contains(Vector3 point)
		{
			Vector3 lo = min, hi = max;
			return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
		}
	}

	/// <summary>A half-line from origin along direction (kept normalized).</summary>
	public struct Ray
	{
		Vector3 dir;

		public Ray(Vector3 origin, Vector3 direction)
		{
			this.origin = origin;
			dir = direction.normalized;
		}

		public Vector3 origin;

		public Vector3 direction
		{
			get { return dir; }
			set { dir = value.normalized; }
		}
	}

	public struct BoundingSphere
	{
		public Vector3 position;
		public float radius;

		public BoundingSphere(Vector3 pos, float rad)
		{
			position = pos;
			radius = rad;
		}
	}
}
