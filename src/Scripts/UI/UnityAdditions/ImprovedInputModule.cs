/*
 * Keeps the most recently awakened instance in Active so other code can read left-button pointer
 * data; GetEventDataLeftMouse needs an Awake to have run first.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ImprovedInputModule : StandaloneInputModule
{
	public static ImprovedInputModule Active;

	public static PointerInputModule.MouseButtonEventData GetEventDataLeftMouse()
	{
		return Active.GetMousePointerEventData().GetButtonState(PointerEventData.InputButton.Left).eventData;
	}

	protected override void Awake()
	{
		Active = this;
		base.Awake();
	}
}
