/*
 * Drives a sortable column header in a UI list: clicking selects it, flips its up/down arrow and
 * reports the new direction through OnSort. The static ClickedButton ensures only one header is
 * selected at a time. Hover tinting is set by the enter event, and the exit is detected by polling
 * in Update.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HeaderButton : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
	[SerializeField]
	private GameObject ImageUp;
	[SerializeField]
	private GameObject ImageDown;
	[SerializeField]
	private SetSortEvent OnSort;

	private SelectedMode mode;
	/// <summary>
	/// Shared by all headers, so a click on one header can clear the selection and arrows of the
	/// header clicked before it.
	/// </summary>
	private static HeaderButton ClickedButton;
	/// <summary>
	/// These are flags so that Hover and Selected can be set together; leaving a selected header
	/// keeps it tinted.
	/// </summary>
	[System.Flags]
	private enum SelectedMode
	{
		None = 0,
		Hover = 1,
		Selected = 2
	}

	private static Color ColorNone = new Color(0.3254902f, 0.2784314f, 0.25490198f);
	private static Color ColorSelected = new Color(0.22745098f, 0.14117648f, 0.07058824f);

	public void OnPointerClick (PointerEventData eventData)
	{
		if (ClickedButton != null && ClickedButton != this)
		{
			ClickedButton.GetComponent<RawImage>().color = ColorNone;
			ClickedButton.mode &= ~SelectedMode.Selected;
			ClickedButton.ImageUp.SetActive(false);
			ClickedButton.ImageDown.SetActive(false);
		}
		ClickedButton = this;
		this.mode |= SelectedMode.Selected;
		this.GetComponent<RawImage>().color = ColorSelected;
		// Toggles the direction: on a first click neither arrow is active, so OnSort gets true and
		// the up arrow shows. On the next click OnSort gets false and the down arrow shows.
		bool ascending = this.ImageUp.activeSelf;
		this.OnSort.Invoke(!ascending);
		this.ImageUp.SetActive(!ascending);
		this.ImageDown.SetActive(ascending);
	}

	public void OnPointerEnter (PointerEventData eventData)
	{
		this.mode |= SelectedMode.Hover;
		this.GetComponent<RawImage>().color = ColorSelected;
	}

	private void OnPointerExit ()
	{
		this.mode &= ~SelectedMode.Hover;
		if ((this.mode & SelectedMode.Selected) != 0)
		{
			this.GetComponent<RawImage>().color = ColorSelected;
		}
		else
		{
			this.GetComponent<RawImage>().color = ColorNone;
		}
	}

	void Update ()
	{
		// Clears the hover once the input module no longer lists this object as hovered.
		if ((this.mode & SelectedMode.Hover) != 0 && !ImprovedInputModule.GetEventDataLeftMouse().buttonData.hovered.Contains(this.gameObject))
		{
			this.OnPointerExit();
		}
	}

	[System.Serializable]
	public class SetSortEvent : UnityEvent<bool> {}
}
