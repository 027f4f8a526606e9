// Stand-in for UnityEngine.Component (the Unity engine is not available here): a part of a GameObject.
namespace UnityEngine
{
	public class Component : Object
	{
		/// <summary>Whether it got Awake (its object was active in the hierarchy once since it was added).</summary>
		internal bool awoken;

		public GameObject gameObject { get; internal set; }

		/// <summary>A component goes by its object's name.</summary>
		public override string name
		{
			get { return gameObject != null ? gameObject.name : base.name; }
			set { if (gameObject != null) gameObject.name = value; else base.name = value; }
		}

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>() where T : class
		{
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInChildren<T>() where T : class
		{
			return gameObject.GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive) where T : class
		{
			return gameObject.GetComponentInChildren<T>(includeInactive);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
		{
			return gameObject.GetComponentsInChildren<T>(includeInactive);
		}

		/// <summary>The copy Instantiate gives a clone: the same field values.</summary>
		internal virtual Component CloneComponent()
		{
			return (Component)MemberwiseClone();
		}

		internal virtual void OnEngineEvent(string method)
		{
		}
	}
}
