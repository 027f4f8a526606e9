// Stand-in for UnityEngine.Transform (the Unity engine is not available here): a GameObject's place in the tree, with
// its position, rotation and scale relative to its parent; the world values are computed from the parents' for real.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		readonly List<Transform> children = new List<Transform>();

		Transform parentTransform;

		/// <summary>Its parent; setting it keeps its place in the world (SetParent).</summary>
		public Transform parent
		{
			get { return parentTransform; }
			set { SetParent(value, true); }
		}

		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild(int index)
		{
			return children[index];
		}

		/// <summary>The descendant at the path of child names ("a/b/c"), or null.</summary>
		public Transform Find(string path)
		{
			Transform current = this;
			foreach (string part in path.Split('/'))
			{
				Transform next = null;
				foreach (Transform child in current.children)
				{
					if (child.name == part)
					{
						next = child;
						break;
					}
				}
				if (next == null)
				{
					return null;
				}
				current = next;
			}
			return current;
		}

		/// <summary>Moves it to index among its parent's children.</summary>
		public void SetSiblingIndex(int index)
		{
			if (parent == null)
			{
				return;
			}
			parent.children.Remove(this);
			parent.children.Insert(System.Math.Clamp(index, 0, parent.children.Count), this);
		}

		/// <summary>A new parent, keeping its place in the world.</summary>
		public void SetParent(Transform newParent)
		{
			SetParent(newParent, true);
		}

		/// <summary>
		/// A new parent; with worldPositionStays its place in the world stays, otherwise its local values do. The object
		/// moves to its parent's scene, as in the engine.
		/// </summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 worldPosition = position;
			Quaternion worldRotation = rotation;
			if (parentTransform != null)
			{
				parentTransform.children.Remove(this);
			}
			parentTransform = newParent;
			if (newParent != null)
			{
				newParent.children.Add(this);
				gameObject.scene = newParent.gameObject.scene;
			}
			if (worldPositionStays)
			{
				rotation = worldRotation;
				position = worldPosition;
			}
		}

		public Vector3 position
		{
			get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
			set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		}

		public Vector3 localEulerAngles
		{
			get { return localRotation.eulerAngles; }
			set { localRotation = Quaternion.Euler(value); }
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
		}

		public Vector3 right
		{
			get { return rotation * Vector3.right; }
		}

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		/// <summary>Turns it so that its forward points at worldPosition and its up as near worldUp as it can.</summary>
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 direction = worldPosition - position;
			if (direction.sqrMagnitude > 0f)
			{
				rotation = Quaternion.LookRotation(direction, worldUp);
			}
		}

		public void LookAt(Vector3 worldPosition)
		{
			LookAt(worldPosition, Vector3.up);
		}

		/// <summary>A point in its local space, in world space (scale, rotation, position, then its parents').</summary>
		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
			return parent == null ? local : parent.TransformPoint(local);
		}

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
			return Vector3.Scale(Inverse(localScale), Quaternion.Inverse(localRotation) * (inParent - localPosition));
		}

		/// <summary>A world direction in its local space: rotated only, not scaled.</summary>
		public Vector3 InverseTransformDirection(Vector3 direction)
		{
			return Quaternion.Inverse(rotation) * direction;
		}

		static Vector3 Inverse(Vector3 scale)
		{
			return new Vector3(scale.x == 0f ? 0f : 1f / scale.x, scale.y == 0f ? 0f : 1f / scale.y, scale.z == 0f ? 0f : 1f / scale.z);
		}

		/// <summary>A clone keeps the place of the original.</summary>
		internal void CopyPlace(Transform original)
		{
			localPosition = original.localPosition;
			localRotation = original.localRotation;
			localScale = original.localScale;
		}
	}

	public class RectTransform : Transform
	{
		public Rect rect;

		/// <summary>The offset of its upper right corner from its anchors.</summary>
		public Vector2 offsetMax;
	}
}
