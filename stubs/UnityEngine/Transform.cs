// Stand-in for UnityEngine.Transform (the Unity engine is not available here): a GameObject's place in the tree.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		readonly List<Transform> children = new List<Transform>();

		public Transform parent { get; private set; }

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform newParent)
		{
			if (parent != null)
			{
				parent.children.Remove(this);
			}
			parent = newParent;
			if (newParent != null)
			{
				newParent.children.Add(this);
			}
		}
	}

	public class RectTransform : Transform
	{
		public Rect rect;
	}
}
