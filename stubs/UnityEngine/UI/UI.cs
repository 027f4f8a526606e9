// Stand-in for UnityEngine.UI (the Unity UI plug-in is not available here): widgets hold their values; nothing is drawn.
// Setting a value changes it as Unity's widgets do (a slider clamps it, a dropdown keeps it within its options); a
// button's onClick fires on a left click (OnPointerClick, as the event system sends it). A widget's events start without
// listeners: scenes are not written, so what a scene wires to them is called by the tests.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;
		public Material material;
	}

	public class MaskableGraphic : Graphic
	{
	}

	public class Text : MaskableGraphic
	{
		public string text;
		public Font font;
		public bool supportRichText = true;
		public VerticalWrapMode verticalOverflow;
		public HorizontalWrapMode horizontalOverflow;
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture;
	}

	public class Image : MaskableGraphic
	{
		public Sprite sprite;
	}

	/// <summary>A widget the user can work (unless not interactable).</summary>
	public class Selectable : UIBehaviour
	{
		public bool interactable = true;
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent
		{
		}

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		/// <summary>A left click fires onClick when the button is active, enabled and interactable.</summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable)
			{
				onClick.Invoke();
			}
		}
	}

	public class Toggle : Selectable
	{
		public bool isOn { get; set; } = true;
	}

	public class Slider : Selectable
	{
		float current;
		float max = 1f;

		public float maxValue
		{
			get { return max; }
			set
			{
				max = value;
				this.value = current;
			}
		}

		/// <summary>The value, clamped to 0..maxValue.</summary>
		public float value
		{
			get { return current; }
			set { current = Mathf.Clamp(value, 0f, max); }
		}
	}

	public class Scrollbar : Selectable
	{
		float current;

		/// <summary>The scroll position, clamped to 0..1.</summary>
		public float value
		{
			get { return current; }
			set { current = Mathf.Clamp01(value); }
		}
	}

	public class Dropdown : Selectable
	{
		public class OptionData
		{
			public OptionData(string text)
			{
				this.text = text;
			}

			public string text;
		}

		List<OptionData> optionList = new List<OptionData>();
		int current;

		public List<OptionData> options
		{
			get { return optionList; }
			set { optionList = value; }
		}

		public void ClearOptions()
		{
			optionList.Clear();
			current = 0;
		}

		/// <summary>Adds an option for each text.</summary>
		public void AddOptions(List<string> texts)
		{
			foreach (string text in texts)
			{
				optionList.Add(new OptionData(text));
			}
		}

		/// <summary>The chosen option's index, kept within the options; with no options it does not change.</summary>
		public int value
		{
			get { return current; }
			set
			{
				if (optionList.Count > 0)
				{
					current = Mathf.Clamp(value, 0, optionList.Count - 1);
				}
			}
		}
	}

	public class InputField : Selectable
	{
		public class SubmitEvent : UnityEvent<string>
		{
		}

		public SubmitEvent onEndEdit = new SubmitEvent();

		string current = "";

		/// <summary>Whether it has the keyboard focus (the user is typing in it).</summary>
		public bool isFocused { get; private set; }

		public void ActivateInputField()
		{
			isFocused = true;
		}

		/// <summary>Ends the editing: onEndEdit fires with the text, as when the user leaves the field.</summary>
		public void DeactivateInputField()
		{
			if (isFocused)
			{
				isFocused = false;
				onEndEdit.Invoke(current);
			}
		}

		public string text
		{
			get { return current; }
			set { current = value ?? ""; }
		}
	}
}

namespace UnityEngine
{
	/// <summary>The canvas a UI is drawn on; nothing is drawn.</summary>
	public class Canvas : Behaviour
	{
	}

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
