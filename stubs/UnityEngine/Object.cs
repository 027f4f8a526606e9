// Stand-in for UnityEngine.Object (the Unity engine is not available here): named engine objects that can be
// destroyed; a destroyed object compares equal to null, as in the engine. Instantiate copies a GameObject with its
// children and components (references inside the copied tree point at the copies), or any other object's fields.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public virtual string name { get; set; }

		public HideFlags hideFlags;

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

		public static T Instantiate<T>(T original) where T : Object
		{
			return Copy(original, null, false, Vector3.zero, Quaternion.identity);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			return Copy(original, parent, false, Vector3.zero, Quaternion.identity);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			return Copy(original, parent, true, position, rotation);
		}

		/// <summary>
		/// The copy of a GameObject (or of a component's GameObject, giving the copied component) under parent, woken
		/// once placed; any other object is copied field by field. The copy is named "(Clone)" after the original.
		/// </summary>
		static T Copy<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
		{
			if (!original)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			Component component = original as Component;
			GameObject go = component != null ? component.gameObject : original as GameObject;
			if (go == null)
			{
				Object copy = original.CloneObject();
				copy.name = original.name + "(Clone)";
				return (T)copy;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = go.CloneTree(map);
			GameObject.CloneParts(map);
			clone.name = go.name + "(Clone)";
			if (parent != null)
			{
				clone.transform.SetParent(parent, false);
			}
			if (place)
			{
				clone.transform.SetPositionAndRotation(position, rotation);
			}
			GameObject.Remap(map);
			clone.WakeTree();
			return (T)map[original];
		}

		/// <summary>The copy Instantiate gives of an object that is not a GameObject: the same field values.</summary>
		internal virtual Object CloneObject()
		{
			return (Object)MemberwiseClone();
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
				go.destroyed = true; // a script's OnDestroy that destroys its object again does nothing
				go.DestroyAll();
			}
			else if (obj is Component)
			{
				((Component)obj).gameObject.RemoveComponent((Component)obj);
			}
			obj.destroyed = true;
		}

		public static void DestroyImmediate(Object obj)
		{
			Destroy(obj);
		}

		/// <summary>The first live active object's component of type T, or null.</summary>
		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (GameObject go in GameObject.LiveObjects())
			{
				if (go.activeInHierarchy)
				{
					T found = go.GetComponent<T>();
					if (found != null)
					{
						return found;
					}
				}
			}
			return null;
		}
	}

	[Flags]
	public enum HideFlags
	{
		DontSave = 52,
		HideAndDontSave = 61
	}
}
