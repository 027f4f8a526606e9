// Stand-in for UnityEngine.GameObject (the Unity engine is not available here): a named object holding components,
// placed in the tree of transforms; active unless set otherwise. It belongs to the scene active when it was made (or
// to its parent's); an asset (a prefab from Resources) belongs to no scene and is not live until instantiated.
// As in the engine, a script wakes (Awake) once its object is active in the hierarchy, OnEnable and OnDisable follow
// SetActive down the tree and the script's enabled flag, and OnDestroy comes only to scripts that woke.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public class GameObject : Object
	{
		static readonly List<GameObject> all = new List<GameObject>();

		readonly List<Component> components = new List<Component>();
		bool active = true;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, false)
		{
		}

		/// <summary>A new object holding the given components.</summary>
		public GameObject(string name, params Type[] components) : this(name)
		{
			foreach (Type type in components)
			{
				AddComponent(type);
			}
		}

		/// <summary>A live object in the active scene, or an asset, which is in no scene and not live.</summary>
		internal GameObject(string name, bool asset)
		{
			this.name = name;
			transform = new Transform();
			Attach(transform);
			if (!asset)
			{
				scene = SceneManager.GetActiveScene();
				lock (all)
				{
					all.Add(this);
				}
			}
		}

		public Transform transform { get; private set; }

		public Scene scene { get; internal set; }

		public int layer;

		/// <summary>An object with the components of the primitive (its mesh is blank: the engine's models are not here).</summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			GameObject go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
			go.AddComponent<MeshRenderer>();
			go.AddComponent<BoxCollider>();
			return go;
		}

		public bool activeSelf
		{
			get { return active; }
		}

		public bool activeInHierarchy
		{
			get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		/// <summary>
		/// Activates or deactivates it; when that changes whether it is active in the hierarchy, its scripts and those of
		/// its active children wake (Awake, the first time) and get OnEnable, or get OnDisable.
		/// </summary>
		public void SetActive(bool value)
		{
			if (active == value)
			{
				return;
			}
			bool before = activeInHierarchy;
			active = value;
			if (before != activeInHierarchy)
			{
				Propagate(value);
			}
		}

		void Propagate(bool enable)
		{
			foreach (Component component in components.ToArray())
			{
				if (enable)
				{
					Wake(component);
				}
				else
				{
					Sleep(component);
				}
			}
			foreach (Transform child in ChildrenSnapshot())
			{
				if (child.gameObject.active)
				{
					child.gameObject.Propagate(enable);
				}
			}
		}

		Transform[] ChildrenSnapshot()
		{
			Transform[] children = new Transform[transform.childCount];
			for (int i = 0; i < children.Length; i++)
			{
				children[i] = transform.GetChild(i);
			}
			return children;
		}

		/// <summary>Awake the first time, then OnEnable when it is an enabled script (an object active in the hierarchy).</summary>
		static void Wake(Component component)
		{
			if (!component.awoken)
			{
				component.awoken = true;
				component.OnEngineEvent("Awake");
			}
			Behaviour behaviour = component as Behaviour;
			if (behaviour == null || behaviour.enabled)
			{
				component.OnEngineEvent("OnEnable");
			}
		}

		static void Sleep(Component component)
		{
			Behaviour behaviour = component as Behaviour;
			if (component.awoken && (behaviour == null || behaviour.enabled))
			{
				component.OnEngineEvent("OnDisable");
			}
		}

		public static GameObject Find(string name)
		{
			lock (all)
			{
				return all.Find(go => go.name == name && go.activeInHierarchy);
			}
		}

		public T AddComponent<T>() where T : Component, new()
		{
			return (T)AddComponent(typeof(T));
		}

		/// <summary>
		/// Adds a component; a script's null serialized fields of Unity object types first get blank objects (as the
		/// scene would have given them), then it wakes (Awake, and OnEnable) if the object is active in the hierarchy.
		/// </summary>
		internal Component AddComponent(Type type)
		{
			return AddComponent(type, true);
		}

		/// <summary>
		/// Adds a component; without wake it waits for WakeTree, and without fill its blank fields wait for FillBlankFields
		/// (a scene being loaded makes all its objects, then fills them, then wakes them). A component the type requires
		/// (RequireComponent) and the object lacks is added first; a RectTransform replaces a new object's Transform.
		/// </summary>
		internal Component AddComponent(Type type, bool wake, bool fill = true)
		{
			foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (required.m_Type0 != null && !components.Exists(c => required.m_Type0.IsInstanceOfType(c)))
				{
					AddComponent(required.m_Type0, wake, fill);
				}
			}
			if (type == typeof(RectTransform) && transform.GetType() == typeof(Transform) && transform.parent == null && transform.childCount == 0)
			{
				// as in the engine, a RectTransform takes the place of the object's Transform
				components.Remove(transform);
				transform = new RectTransform();
				transform.gameObject = this;
				components.Insert(0, transform);
				return transform;
			}
			Component component = (Component)Activator.CreateInstance(type);
			Attach(component);
			MonoBehaviour script = component as MonoBehaviour;
			if (script != null && fill)
			{
				script.FillBlankFields();
			}
			if (wake && activeInHierarchy)
			{
				Wake(component);
			}
			return component;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (Component component in components)
			{
				T found = component as T;
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public T GetComponentInChildren<T>() where T : class
		{
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive) where T : class
		{
			if (!includeInactive && !activeInHierarchy)
			{
				return null;
			}
			T found = GetComponent<T>();
			for (int i = 0; found == null && i < transform.childCount; i++)
			{
				found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
			}
			return found;
		}

		/// <summary>Its components of type T and those of its children, depth first.</summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
		{
			List<T> found = new List<T>();
			CollectInChildren(found, includeInactive);
			return found.ToArray();
		}

		void CollectInChildren<T>(List<T> found, bool includeInactive) where T : class
		{
			if (!includeInactive && !activeInHierarchy)
			{
				return;
			}
			foreach (Component component in components)
			{
				T one = component as T;
				if (one != null)
				{
					found.Add(one);
				}
			}
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.CollectInChildren(found, includeInactive);
			}
		}

		/// <summary>The live objects, in the order they were made.</summary>
		internal static GameObject[] LiveObjects()
		{
			lock (all)
			{
				return all.ToArray();
			}
		}

		/// <summary>The scripts of the live objects, in the order they were made.</summary>
		internal static List<MonoBehaviour> LiveScripts()
		{
			List<MonoBehaviour> scripts = new List<MonoBehaviour>();
			foreach (GameObject go in LiveObjects())
			{
				foreach (Component component in go.components.ToArray())
				{
					MonoBehaviour script = component as MonoBehaviour;
					if (script != null)
					{
						scripts.Add(script);
					}
				}
			}
			return scripts;
		}

		void Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
		}

		internal void RemoveComponent(Component component)
		{
			if (activeInHierarchy)
			{
				Sleep(component);
			}
			if (component.awoken)
			{
				component.OnEngineEvent("OnDestroy");
			}
			components.Remove(component);
		}

		/// <summary>
		/// A copy of it and its children, not woken yet: the same names (the copy's root gets " (Clone)"), places, layers
		/// and component values. map gets each original object and component with its copy.
		/// </summary>
		internal GameObject CloneTree(Dictionary<Object, Object> map)
		{
			GameObject clone = new GameObject(name);
			map[this] = clone;
			map[transform] = clone.transform;
			clone.active = active;
			clone.layer = layer;
			clone.transform.CopyPlace(transform);
			foreach (Component component in components)
			{
				if (!(component is Transform))
				{
					Component copy = component.CloneComponent();
					copy.awoken = false;
					clone.Attach(copy);
					map[component] = copy;
				}
			}
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.CloneTree(map).transform.SetParent(clone.transform, false);
			}
			return clone;
		}

		/// <summary>
		/// After CloneTree: the blank objects a scene made for the fields of a copied script (MonoBehaviour.FillBlankFields)
		/// are copied too, under the script's copy, as in the engine a scene's script holds its widgets in its own tree.
		/// </summary>
		internal static void CloneParts(Dictionary<Object, Object> map)
		{
			for (bool more = true; more; )
			{
				more = false;
				foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
				{
					MonoBehaviour script = pair.Key as MonoBehaviour;
					if (script == null || script.parts == null)
					{
						continue;
					}
					foreach (GameObject part in script.parts)
					{
						if (part && !map.ContainsKey(part))
						{
							part.CloneTree(map).transform.SetParent(((Component)pair.Value).transform, false);
							more = true;
						}
					}
				}
			}
		}

		/// <summary>After CloneTree: the copies' references into the original tree point at the copies, as in the engine.</summary>
		internal static void Remap(Dictionary<Object, Object> map)
		{
			foreach (Object copy in map.Values)
			{
				MonoBehaviour script = copy as MonoBehaviour;
				if (script != null)
				{
					script.RemapFields(map);
				}
			}
		}

		/// <summary>Wakes a new tree: each script not woken yet of an object active in the hierarchy gets Awake and OnEnable.</summary>
		internal void WakeTree()
		{
			if (!activeInHierarchy)
			{
				return;
			}
			foreach (Component component in components.ToArray())
			{
				if (!component.awoken)
				{
					Wake(component);
				}
			}
			foreach (Transform child in ChildrenSnapshot())
			{
				child.gameObject.WakeTree();
			}
		}

		internal void DestroyAll()
		{
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				Destroy(transform.GetChild(i).gameObject);
			}
			bool wasActive = activeInHierarchy;
			foreach (Component component in components.ToArray())
			{
				if (wasActive)
				{
					Sleep(component);
				}
				if (component.awoken)
				{
					component.OnEngineEvent("OnDestroy");
				}
				component.destroyed = true;
			}
			transform.SetParent(null);
			lock (all)
			{
				all.Remove(this);
			}
		}
	}

	public enum PrimitiveType
	{
		Cube = 3
	}
}
