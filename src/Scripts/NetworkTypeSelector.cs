/*
 * Makes a group of clickable images act as exclusive tab buttons. A static field holds the one
 * selected button across all instances, and a click recolors the old and new buttons and fires
 * OnClick. Hover tinting is undone by polling in Update, because no pointer-exit interface is
 * implemented.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;

public class NetworkTypeSelector : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
    /// <summary>
    /// Shared by every instance, so selecting one button deselects whichever button was selected
    /// before.
    /// </summary>
    private static NetworkTypeSelector ClickedButton;
    private static Color ColorNone = new Color(83f / 255f, 71f / 255f, 65f / 255f);
    private static Color ColorSelected = new Color(58f / 255f, 36f / 255f, 18f / 255f);

    [SerializeField]
    private bool StartSelected;

    [SerializeField]
    private UnityEngine.Events.UnityEvent OnClick;

    private SelectedMode mode;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (ClickedButton != null && ClickedButton != this)
        {
            ClickedButton.GetComponent<RawImage>().color = ColorNone;
            ClickedButton.mode &= ~SelectedMode.Selected;
        }
        ClickedButton = this;

        mode |= SelectedMode.Selected;
        this.GetComponent<RawImage>().color = ColorSelected;

        if (OnClick != null)
        {
            OnClick.Invoke();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        mode |= SelectedMode.Hover;
        this.GetComponent<RawImage>().color = ColorSelected;
    }

    private void OnPointerExit()
    {
        mode &= ~SelectedMode.Hover;
        if ((mode & SelectedMode.Selected) != SelectedMode.None)
        {
            this.GetComponent<RawImage>().color = ColorSelected;
        }
        else
        {
            this.GetComponent<RawImage>().color = ColorNone;
        }
    }

    #region Unity

    private void Start()
    {
        if (StartSelected)
        {
            // Passes a null event, which OnPointerClick never reads.
            this.OnPointerClick(null);
        }
    }

    private void Update()
    {
        if ((mode & SelectedMode.Hover) != SelectedMode.None)
        {
            // Hover ends once the left-mouse event data no longer lists this object as hovered.
            if (!ImprovedInputModule.GetEventDataLeftMouse().buttonData.hovered.Contains(this.gameObject))
            {
                this.OnPointerExit();
            }
        }
    }
    #endregion

    /// <summary>
    /// Flags, so hover and selection are tracked separately, and leaving a selected button keeps
    /// its selected color.
    /// </summary>
    [System.Flags]
    private enum SelectedMode
    {
        None = 0,
        Hover = 1 << 0,
        Selected = 1 << 1
    }
}
