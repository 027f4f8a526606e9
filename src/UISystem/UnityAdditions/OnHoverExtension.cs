/*
 * Forwards the EventSystem's pointer enter and exit calls to two UnityEvents set up on the
 * component; a null check skips an event that is left unassigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace Welremex.UI.UnityAdditions
{
	public class OnHoverExtension : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public UnityEvent onPointerEnter;

		public UnityEvent onPointerExit;

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (onPointerEnter != null)
				onPointerEnter.Invoke();
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (onPointerExit != null)
				onPointerExit.Invoke();
		}


	}
}
