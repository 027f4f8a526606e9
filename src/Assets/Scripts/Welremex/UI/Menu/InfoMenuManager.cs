/*
 * Shows either the main buttons or one submenu: -1 is the main buttons, 0 quick start, 1 credits,
 * 2 changelog. QueuedOpen lets other code choose the page shown at Start and is then reset. Update
 * falls back to the main buttons whenever all four panels are hidden.
 */
using UnityEngine;

public class InfoMenuManager : MonoBehaviour
{
  [SerializeField]
  GameObject MainButtons;
  [SerializeField]
  GameObject QuickStartMenu, CreditsMenu, ChangelogMenu;

  public static int QueuedOpen = -1;

  void Start()
  {
    SetIndex(QueuedOpen);
    QueuedOpen = -1;
  }

  void Update()
  {
    if (!MainButtons.activeSelf && !QuickStartMenu.activeSelf && !CreditsMenu.activeSelf && !ChangelogMenu.activeSelf)
      SetIndex(-1);
  }

  /// <summary>
  /// Any index outside -1..2 hides all four panels, and Update then restores -1 on the next frame.
  /// </summary>
  public void SetIndex(int i)
  {
    MainButtons.SetActive(i == -1);
    QuickStartMenu.SetActive(i == 0);
    CreditsMenu.SetActive(i == 1);
    ChangelogMenu.SetActive(i == 2);
  }

  /// <summary>
  /// Returns true only when a submenu was open and has been replaced by the main buttons. With no
  /// instance, or with the main buttons showing, it returns false.
  /// </summary>
  public static bool TryConsumeEscape()
  {
    var inst = FindObjectOfType<InfoMenuManager>();
    if (inst == null)
      return false;

    if (inst.MainButtons.activeSelf)
      return false;

    if (inst.QuickStartMenu.activeSelf || inst.CreditsMenu.activeSelf || inst.ChangelogMenu.activeSelf)
    {
      inst.SetIndex(-1);
      return true;
    }

    return false;
  }
}
