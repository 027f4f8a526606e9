// Stand-in for UnityEngine.SceneManagement (the Unity engine is not available here): scenes are not written, so
// loading a scene makes its root scripts from SceneManager.SceneTable, which the program fills: scene name -> the
// MonoBehaviour types at its root. Each becomes a GameObject named after its type, in that scene; all of them are made
// before any wakes (Awake, OnEnable), as when the engine loads a scene. Loading and unloading happen at once. An
// object made while a scene is active belongs to it; unloading a scene destroys its objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	/// <summary>A loaded (or once loaded) scene; the default one is not valid (objects made before any scene is loaded).</summary>
	public struct Scene
	{
		internal int handle;

		public string name
		{
			get { return SceneManager.NameOf(handle); }
		}

		public bool isLoaded
		{
			get { return SceneManager.IsLoaded(handle); }
		}
	}

	public static class SceneManager
	{
		/// <summary>Scene name -> the MonoBehaviour types at its root, as the program gives them.</summary>
		public static readonly Dictionary<string, Type[]> SceneTable = new Dictionary<string, Type[]>();

		static readonly Dictionary<int, string> names = new Dictionary<int, string>();
		static readonly List<int> loaded = new List<int>();
		static int lastHandle;
		static int active;

		public static void LoadScene(string sceneName)
		{
			LoadScene(sceneName, LoadSceneMode.Single);
		}

		/// <summary>
		/// Loads the scene: Single first unloads every loaded scene and makes the new one active; Additive keeps them (the
		/// new scene becomes active only when no other is loaded). An unknown name loads an empty scene, with a warning.
		/// </summary>
		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			if (mode == LoadSceneMode.Single)
			{
				foreach (int handle in loaded.ToArray())
				{
					Unload(handle);
				}
			}
			Type[] types;
			if (!SceneTable.TryGetValue(sceneName, out types))
			{
				Debug.LogWarning(string.Format("Scene '{0}' is not in the scene table: it is loaded empty.", sceneName));
				types = Type.EmptyTypes;
			}
			Scene scene = new Scene { handle = ++lastHandle };
			names[scene.handle] = sceneName;
			loaded.Add(scene.handle);
			if (mode == LoadSceneMode.Single || active == 0)
			{
				active = scene.handle;
			}
			List<GameObject> roots = new List<GameObject>();
			List<MonoBehaviour> scripts = new List<MonoBehaviour>();
			foreach (Type type in types)
			{
				GameObject go = new GameObject(type.Name);
				go.scene = scene;
				scripts.Add(go.AddComponent(type, false, false) as MonoBehaviour);
				roots.Add(go);
			}
			foreach (MonoBehaviour script in scripts)
			{
				if (script != null)
				{
					script.FillBlankFields();
				}
			}
			foreach (GameObject go in roots)
			{
				if (go)
				{
					go.WakeTree();
				}
			}
		}

		/// <summary>Unloads the first loaded scene of that name: its objects are destroyed.</summary>
		public static AsyncOperation UnloadSceneAsync(string sceneName)
		{
			Scene scene = GetSceneByName(sceneName);
			if (!scene.isLoaded)
			{
				Debug.LogWarning(string.Format("Scene to unload is not loaded: '{0}'.", sceneName));
				return null;
			}
			Unload(scene.handle);
			return new AsyncOperation();
		}

		/// <summary>The first loaded scene of that name, or an invalid scene.</summary>
		public static Scene GetSceneByName(string name)
		{
			foreach (int handle in loaded)
			{
				if (names[handle] == name)
				{
					return new Scene { handle = handle };
				}
			}
			return new Scene();
		}

		public static Scene GetActiveScene()
		{
			return new Scene { handle = active };
		}

		/// <summary>Makes a loaded scene the active one, where new objects go.</summary>
		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded)
			{
				return false;
			}
			active = scene.handle;
			return true;
		}

		static void Unload(int handle)
		{
			loaded.Remove(handle);
			if (active == handle)
			{
				active = loaded.Count > 0 ? loaded[0] : 0;
			}
			foreach (GameObject go in GameObject.LiveObjects())
			{
				if (go && go.scene.handle == handle && go.transform.parent == null)
				{
					Object.Destroy(go);
				}
			}
		}

		internal static string NameOf(int handle)
		{
			string name;
			return names.TryGetValue(handle, out name) ? name : null;
		}

		internal static bool IsLoaded(int handle)
		{
			return loaded.Contains(handle);
		}
	}
}
