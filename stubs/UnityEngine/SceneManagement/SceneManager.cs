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

		/// <summary>
		/// Script type -> the other components its object holds in a scene, as the program gives them; they come with each
		/// object a scene makes for that script (a root of the table, or an object for a script's field).
		/// </summary>
		public static readonly Dictionary<Type, Type[]> Components = new Dictionary<Type, Type[]>();

		/// <summary>Script type -> the scripts of its object's children in a scene, one child object each, as the program gives them.</summary>
		public static readonly Dictionary<Type, Type[]> Children = new Dictionary<Type, Type[]>();

		/// <summary>
		/// (Script type, name of its GameObject field) -> the script whose object the scene puts in that field (a panel
		/// holding a script), as the program gives them.
		/// </summary>
		public static readonly Dictionary<(Type, string), Type> FieldObjects = new Dictionary<(Type, string), Type>();

		/// <summary>
		/// (Script type, name of its GameObject field) -> the prefab the scene puts in that field, by its path in
		/// Resources.Prefabs, as the program gives them.
		/// </summary>
		public static readonly Dictionary<(Type, string), string> FieldPrefabs = new Dictionary<(Type, string), string>();

		/// <summary>
		/// (Script type, name of its GameObject field) -> the script of a new object of the scene that the program puts in
		/// that field (a prototype the script copies), made as for a blank field (its parts, its fields).
		/// </summary>
		public static readonly Dictionary<(Type, string), Type> Prototypes = new Dictionary<(Type, string), Type>();

		/// <summary>
		/// (Script type, name of its field in Prototypes, name of a serialized field of the prototype's script) -> the value
		/// the scene gives that field, as the program gives them.
		/// </summary>
		public static readonly Dictionary<(Type, string, string), object> FieldValues = new Dictionary<(Type, string, string), object>();

		/// <summary>
		/// (Script type, name of its list field) -> the scripts whose objects the scene lists in that field, one each (the
		/// object's component of the list's type: for a Transform, its transform), as the program gives them; a script
		/// listed several times gets a new object each time, named after the field and its place in the list.
		/// </summary>
		public static readonly Dictionary<(Type, string), Type[]> ListObjects = new Dictionary<(Type, string), Type[]>();

		/// <summary>The scripts whose objects the scene holds inactive (a window saved closed), as the program gives them.</summary>
		public static readonly HashSet<Type> Inactive = new HashSet<Type>();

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
				AddParts(go, type, scripts);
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

		/// <summary>
		/// Gives a scene's object made for the script the parts the program lists for it, not woken nor filled yet (each child
		/// gets its own parts before it is placed under the object), and leaves it inactive if the program says so.
		/// </summary>
		internal static void AddParts(GameObject go, Type script, List<MonoBehaviour> added)
		{
			Type[] parts;
			if (Components.TryGetValue(script, out parts))
			{
				foreach (Type part in parts)
				{
					added.Add(go.AddComponent(part, false, false) as MonoBehaviour);
				}
			}
			if (Children.TryGetValue(script, out parts))
			{
				foreach (Type part in parts)
				{
					GameObject child = new GameObject(part.Name);
					child.scene = go.scene;
					added.Add(child.AddComponent(part, false, false) as MonoBehaviour);
					AddParts(child, part, added);
					child.transform.SetParent(go.transform);
				}
			}
			if (Inactive.Contains(script))
			{
				go.SetActive(false);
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
