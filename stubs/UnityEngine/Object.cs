// Stand-in for UnityEngine.Object (the Unity engine is not available here): named engine objects that can be
// destroyed; a destroyed object compares equal to null, as in the engine.
using System;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public virtual string name { get; set; }

		public static implicit operator bool(Object obj)
		{
			return !ReferenceEquals(obj, null) && !obj.destroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = !a, bNull = !b;
			if (aNull || bNull)
			{
				return aNull && bNull;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Object && this == (Object)other;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			GameObject clone = original.Clone();
			clone.transform.SetParent(parent);
			return clone;
		}

		public static void Destroy(Object obj)
		{
			if (!obj)
			{
				return;
			}
			GameObject go = obj as GameObject;
			if (go != null)
			{
				go.DestroyAll();
			}
			else if (obj is Component)
			{
				((Component)obj).gameObject.RemoveComponent((Component)obj);
			}
			obj.destroyed = true;
		}
	}
}
