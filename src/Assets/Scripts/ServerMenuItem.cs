/*
 * A row in the multiplayer server list that shows one server's details and highlights its
 * background Image on hover and click. SetData fills the text and icons from a
 * MultiplayerMenu.GameServerItem. The pointer handlers change the background colour and report
 * clicks to the MultiplayerMenu singleton, which holds the single selected row. A click repaints
 * the previously selected row before this one takes the selection, and hover changes skip the
 * selected row so its colour stays.
 */
using Welremex;
using Welremex.UI.Localization;

using Text = UnityEngine.UI.Text;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using GameObject = UnityEngine.GameObject;
using PointerEventData = UnityEngine.EventSystems.PointerEventData;

using UnityEngine;

using IPointerClickHandler = UnityEngine.EventSystems.IPointerClickHandler;
using IPointerEnterHandler = UnityEngine.EventSystems.IPointerEnterHandler;
using IPointerExitHandler = UnityEngine.EventSystems.IPointerExitHandler;

public class ServerMenuItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Alpha 0, so a row that is neither hovered nor selected shows no background tint.
    /// </summary>
    private static Color ColorDefault = new Color(1, 1, 1, 0);
    private static Color ColorHover = new Color(77 / 255f, 57 / 255f, 48 / 255f, 1);
    private static Color ColorSelected = new Color(60 / 255f, 33 / 255f, 21 / 255f, 1);

    [SerializeField]
    private GameObject passwordIcon;
    [SerializeField]
    private GameObject moddedIcon;

    [SerializeField]
    private Text serverPing;
    [SerializeField]
    private Text serverPlayers;
    [SerializeField]
    private Text serverVersion;
    [SerializeField]
    private Text serverName;

    public MultiplayerMenu.GameServerItem ServerItem;
    private UnityEngine.UI.Image img;

    private void Start()
    {
        // Cached because every pointer handler, and other rows through GetSelected().img, change
        // this colour.
        img = GetComponent<UnityEngine.UI.Image>();
        img.color = ColorDefault;
    }

    public void SetData(MultiplayerMenu.GameServerItem item)
    {
        // Kept public so the menu can read which server the selected row stands for.
        ServerItem = item;

        serverName.text = item.ServerName;

        // Ping, players, version and the icons come from the query reply, so they are shown only
        // when one succeeded. Otherwise placeholders are shown and both icons are hidden, so a row
        // filled again does not keep earlier icons.
        if (item.Inner.m_bHadSuccessfulResponse)
        {
            passwordIcon.SetActive(item.Inner.m_bPassword);
            moddedIcon.SetActive(item.IsModded);

            serverPing.text = item.Inner.m_nPing.ToString();
            // Shown as current over maximum, e.g. 3 and 10 give "3 / 10".
            serverPlayers.text = string.Format("{0} / {1}", item.Inner.m_nPlayers, item.Inner.m_nMaxPlayers);
            serverVersion.text = item.ServerVersion.ToString();
        }
        else
        {
            passwordIcon.SetActive(false);
            moddedIcon.SetActive(false);

            serverPing.text = "???";
            serverPlayers.text = "???";
            serverVersion.text = "???";
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        // The selected row keeps its selected colour while the pointer moves over it.
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            img.color = ColorHover;
        }
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            img.color = ColorDefault;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clicking the row that is already selected changes nothing.
        if (MultiplayerMenu.Instance.GetSelected() == this)
        {
            return;
        }

        if (MultiplayerMenu.Instance.GetSelected() != null)
        {
            // Only one row is tinted as selected, so the old row returns to the default colour
            // before the selection moves.
            MultiplayerMenu.Instance.GetSelected().img.color = ColorDefault;
        }

        img.color = ColorSelected;
        MultiplayerMenu.Instance.SetSelected(this);
    }
}
