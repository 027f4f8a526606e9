// Stand-in for UnityEngine.GameObject (the Unity engine is not available here): a named object holding components,
// placed in the tree of transforms; active unless set otherwise.
using System;
using System.Collections.Generic;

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

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			Attach(transform);
			lock (all)
			{
				all.Add(this);
			}
		}

		public Transform transform { get; private set; }

		public bool activeSelf
		{
			get { return active; }
		}

		public bool activeInHierarchy
		{
			get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value)
		{
			if (active != value)
			{
				active = value;
				Broadcast(value ? "OnEnable" : "OnDisable");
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
		/// scene would have given them), then it wakes (Awake, and OnEnable when active).
		/// </summary>
		internal Component AddComponent(Type type)
		{
			Component component = (Component)Activator.CreateInstance(type);
			Attach(component);
			MonoBehaviour script = component as MonoBehaviour;
			if (script != null)
			{
				script.FillBlankFields();
			}
			component.OnEngineEvent("Awake");
			if (activeInHierarchy)
			{
				component.OnEngineEvent("OnEnable");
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
				component.OnEngineEvent("OnDisable");
			}
			component.OnEngineEvent("OnDestroy");
			components.Remove(component);
		}

		void Broadcast(string method)
		{
			foreach (Component component in components.ToArray())
			{
				component.OnEngineEvent(method);
			}
		}

		internal GameObject Clone()
		{
			GameObject clone = new GameObject(name);
			clone.active = active;
			foreach (Component component in components)
			{
				if (!(component is Transform))
				{
					Component copy = component.CloneComponent();
					clone.Attach(copy);
					copy.OnEngineEvent("Awake");
					if (clone.active)
					{
						copy.OnEngineEvent("OnEnable");
					}
				}
			}
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.Clone().transform.SetParent(clone.transform);
			}
			return clone;
		}

		internal void DestroyAll()
		{
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				Destroy(transform.GetChild(i).gameObject);
			}
			if (activeInHierarchy)
			{
				Broadcast("OnDisable");
			}
			Broadcast("OnDestroy");
			transform.SetParent(null);
			lock (all)
			{
				all.Remove(this);
			}
		}
	}
}
