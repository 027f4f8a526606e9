// Stand-in for UnityEngine.Component (the Unity engine is not available here): a part of a GameObject.
namespace UnityEngine
{
	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>() where T : class
		{
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive) where T : class
		{
			return gameObject.GetComponentInChildren<T>(includeInactive);
		}

		internal object MemberwiseCloneComponent()
		{
			return MemberwiseClone();
		}

		internal virtual void OnEngineEvent(string method)
		{
		}
	}
}
