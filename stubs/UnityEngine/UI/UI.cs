// Stand-in for UnityEngine.UI (the Unity UI plug-in is not available here): widgets hold their values; nothing is drawn.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;
	}

	public class Text : Graphic
	{
		public string text;
		public Font font;
		public bool supportRichText = true;
		public VerticalWrapMode verticalOverflow;
		public HorizontalWrapMode horizontalOverflow;
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}

	public class InputField : MonoBehaviour
	{
		public string text = "";
	}

	public class Button : MonoBehaviour
	{
		public class ButtonClickedEvent : UnityEvent
		{
		}

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		/// <summary>A clone starts without the listeners added at run time, as in the engine.</summary>
		internal override Component CloneComponent()
		{
			Button copy = (Button)base.CloneComponent();
			copy.onClick = new ButtonClickedEvent();
			return copy;
		}
	}
}

namespace UnityEngine
{
	public enum VerticalWrapMode
	{
		Truncate,
		Overflow
	}

	public enum HorizontalWrapMode
	{
		Wrap,
		Overflow
	}
}
