// Stand-in for UnityEngine.Resources (the Unity engine is not available here): the game's Unity assets are not part
// of this repo, so Load gives a blank asset of the asked type named after its path (a prefab is a GameObject with no
// components, in no scene, that Instantiate copies into the scene); UnloadUnusedAssets has nothing to free.
using System;
using System.Reflection;

namespace UnityEngine
{
	public static class Resources
	{
		public static T Load<T>(string path) where T : Object
		{
			if (typeof(T) == typeof(GameObject))
			{
				return (T)(Object)new GameObject(path, true);
			}
			T blank = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, null);
			blank.name = path;
			return blank;
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}
	}
}
