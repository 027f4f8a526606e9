// Stand-in for UnityEngine.EventSystems (the Unity UI plug-in is not available here): the event system and its mouse
// input module keep the pointer's state; no mouse is attached, so no pointer event is sent by itself and nothing is
// hovered or pressed. A handler (OnPointerClick ...) that a test calls gets a PointerEventData it makes.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public interface IPointerEnterHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}

	public interface IPointerExitHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}

	public interface IPointerClickHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}

	/// <summary>What a raycast of the pointer into the UI found.</summary>
	public struct RaycastResult
	{
		public GameObject gameObject;
	}

	public class PointerEventData
	{
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		public PointerEventData(EventSystem eventSystem)
		{
		}

		public InputButton button;

		/// <summary>The objects the pointer is over.</summary>
		public List<GameObject> hovered = new List<GameObject>();

		public RaycastResult pointerCurrentRaycast;
	}

	/// <summary>A script of Unity's UI: its Awake can be overridden.</summary>
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake()
		{
		}
	}

	/// <summary>The current event system: the last one enabled.</summary>
	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; private set; }

		/// <summary>Nothing has the selection: nothing is drawn.</summary>
		public void SetSelectedGameObject(GameObject selected)
		{
		}

		void OnEnable()
		{
			current = this;
		}

		void OnDisable()
		{
			if (current == this)
			{
				current = null;
			}
		}
	}

	/// <summary>An input module: as in the engine, its object holds the event system it works for.</summary>
	[RequireComponent(typeof(EventSystem))]
	public abstract class BaseInputModule : UIBehaviour
	{
	}

	/// <summary>An input module of a pointer: the state of the mouse's buttons, each with its event data.</summary>
	public abstract class PointerInputModule : BaseInputModule
	{
		public class MouseButtonEventData
		{
			public PointerEventData buttonData;
		}

		public class ButtonState
		{
			public PointerEventData.InputButton button;
			public MouseButtonEventData eventData;
		}

		public class MouseState
		{
			readonly List<ButtonState> buttons = new List<ButtonState>();

			public ButtonState GetButtonState(PointerEventData.InputButton button)
			{
				foreach (ButtonState state in buttons)
				{
					if (state.button == button)
					{
						return state;
					}
				}
				ButtonState added = new ButtonState { button = button, eventData = new MouseButtonEventData { buttonData = new PointerEventData(EventSystem.current) { button = button } } };
				buttons.Add(added);
				return added;
			}
		}

		readonly MouseState mouseState = new MouseState();

		/// <summary>The mouse's state: nothing hovered, no button pressed (no mouse is attached).</summary>
		protected virtual MouseState GetMousePointerEventData()
		{
			return mouseState;
		}
	}

	public class StandaloneInputModule : PointerInputModule
	{
	}
}
