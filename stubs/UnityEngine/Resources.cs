// Stand-in for UnityEngine.Resources (the Unity engine is not available here): the game's Unity assets are not part
// of this repo, so Load gives a blank asset of the asked type named after its path. A prefab is a GameObject in no
// scene, that Instantiate copies into the scene: it holds what the program lists for its path in Prefabs (the objects
// and components that the code looks up in it), else nothing. UnloadUnusedAssets has nothing to free.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class Resources
	{
		/// <summary>
		/// Prefab path -> its objects, as the program gives them: each the path of child names to it inside the prefab
		/// ("" for the prefab's root, "a/b" for the child b of its child a; objects on the way are made, in order) and the
		/// components it holds.
		/// </summary>
		public static readonly Dictionary<string, (string path, Type[] components)[]> Prefabs = new Dictionary<string, (string, Type[])[]>();

		public static T Load<T>(string path) where T : Object
		{
			if (typeof(T) == typeof(GameObject))
			{
				return (T)(Object)Prefab(path);
			}
			T blank = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, null);
			blank.name = path;
			return blank;
		}

		static GameObject Prefab(string path)
		{
			GameObject prefab = new GameObject(path, true);
			(string path, Type[] components)[] parts;
			if (!Prefabs.TryGetValue(path, out parts))
			{
				return prefab;
			}
			foreach ((string path, Type[] components) part in parts)
			{
				Transform at = prefab.transform;
				foreach (string name in part.path.Split('/', StringSplitOptions.RemoveEmptyEntries))
				{
					Transform child = at.Find(name);
					if (child == null)
					{
						child = new GameObject(name, true).transform;
						child.SetParent(at, false);
					}
					at = child;
				}
				foreach (Type component in part.components)
				{
					at.gameObject.AddComponent(component, false, false);
				}
			}
			return prefab;
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}
	}
}
