/*
 * In-game UI controller. On Awake it finds every child Popup, keys it by identifier and registers
 * the hover tooltip. It switches between first-person mode (crosshair, inventory bar, locked
 * cursor) and popup mode (unlocked cursor). Opening popups first tries to close all of them.
 * Closing back to first person happens only if every popup accepts being closed. It also drives
 * the block destruction slider and forwards text to the inventory bar description and the
 * selection size overlay. Instance points to the last menu that ran Awake.
 */
using System.Collections.Generic;
using System.IO;
using ColonySurvival.Client.UI.Ingame;
using Welremex.UI.SettingsMenu;
using Shared;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class InGameMenu : MonoBehaviour
  {
    [SerializeField]
    GameObject crosshair, devMenu;
    [SerializeField]
    SelectionSizeOverlay sizeOverlay;
    [SerializeField]
    InventoryBarDescription inventoryBarDescription;
    [SerializeField]
    private ChatBox chatBox;
    [SerializeField]
    Slider destructionProgress;

    /// <summary>
    /// Keys come from GetPopupIdentifier. Two popups with the same identifier make Dictionary.Add
    /// throw during Awake.
    /// </summary>
    private readonly Dictionary<string, Popup> Popups = new Dictionary<string, Popup>();

    private State state = State.FirstPerson;

    static InGameMenu _instance;
    public static InGameMenu Instance { get { return _instance; } }
    public bool IsMenu { get { return state != State.FirstPerson; } }

    [SerializeField]
    void Awake()
    {
      _instance = this;

      var popups = GetComponentsInChildren<Popup>(true);
      for (int i = 0; i < popups.Length; i++)
        RegisterPopup(popups[i].GetPopupIdentifier(), popups[i]);

      // The static InventoryHover.Set calls only work after this registration.
      GetComponentInChildren<InventoryHover>(true).RegisterInstance();
    }

    void Start()
    {
      SettingsVideo.Reload();
      SettingsVideo.Apply();
      // The quick start popup appears unless the marker file exists; otherwise the game goes
      // straight to first person. InputProcessor.CurrentEventIsF1 is raised only while that close
      // runs.
      if (!File.Exists("gamedata/savegames/donotshowquickstart"))
        ActivatePopup("QuickStart");
      else
      {
        InputProcessor.CurrentEventIsF1 = true;
        TryClosePopups();
        InputProcessor.CurrentEventIsF1 = false;
      }
    }

    void Update()
    {
      // The value is written only while progress is positive, so a hidden slider keeps its last
      // value. SetActive is called only when visibility must change.
      float progress = global::ToolActionManager.Implementations.OnHit.DestructionProgress;
      if (progress > 0.0f)
        destructionProgress.value = progress;
      if (destructionProgress.gameObject.activeSelf != progress > 0.0f)
        destructionProgress.gameObject.SetActive(progress > 0.0f);
    }

    /// <summary>
    /// Stops at the first popup that refuses. Popups enumerated before it stay closed, and the
    /// crosshair and overlay stay hidden, but state is not changed.
    /// </summary>
    bool TryDeactivateAll()
    {
      sizeOverlay.SetActive(false);
      crosshair.SetActive(false);

      foreach (KeyValuePair<string, Popup> p in Popups)
      {
        if (!p.Value.TrySetPopupState(false))
        {
          Welremex.Log.Write("Tried to close popup {0} but was refused.", p.Value.GetPopupIdentifier());
          return false;
        }
      }
      state = State.Inactive;
      return true;
    }

    /// <summary>
    /// Returns the first popup of type T in dictionary enumeration order, or null if there is none.
    /// </summary>
    public T GetPopup<T>() where T : Popup
    {
      foreach (KeyValuePair<string, Popup> p in Popups)
      {
        if (p.Value is T)
        {
          return (T)p.Value;
        }
      }
      return default(T);
    }

    /// <summary>
    /// Unknown names throw KeyNotFoundException from the dictionary indexer, here and in
    /// IsActivePopup.
    /// </summary>
    public Popup GetPopup(string name)
    {
      return Popups[name];
    }

    public bool IsActivePopup(string name)
    {
      return Popups[name].IsActive;
    }

    public void RegisterPopup(string name, Popup popup)
    {
      Popups.Add(name, popup);
    }

    /// <summary>
    /// Neither the close result nor the popup's own answer is checked; state becomes Popup
    /// regardless.
    /// </summary>
    public void ActivatePopup(string popupNameA)
    {
      TryDeactivateAll();
      Popups[popupNameA].TrySetPopupState(true);
      state = State.Popup;
      GameManager.SetCursorLock(false);
    }

    public void ActivatePopup(string popupNameA, string popupNameB)
    {
      TryDeactivateAll();
      Popups[popupNameA].TrySetPopupState(true);
      Popups[popupNameB].TrySetPopupState(true);
      GameManager.SetCursorLock(false);
      state = State.Popup;
    }

    public bool TryClosePopups()
    {
      if (TryDeactivateAll())
      {
        // The inventory bar is reopened because TryDeactivateAll closed it along with everything
        // else.
        Popups["InventoryBar"].TrySetPopupState(true);
        crosshair.SetActive(true);
        GameManager.SetCursorLock(true);
        state = State.FirstPerson;
        return true;
      }
      return false;
    }

    public void ToggleDevMenu()
    {
      devMenu.SetActive(!devMenu.activeSelf);
    }

    /// <summary>
    /// From first person, opens the inventory together with its bar. From a popup, closes only if
    /// the inventory is among the open popups; other popups ignore the key.
    /// </summary>
    public void ToggleInventory()
    {
      if (state == State.FirstPerson)
        ActivatePopup("Inventory", "InventoryBar");
      else if (Popups["Inventory"].IsActive)
        TryClosePopups();
    }

    public void SetInventoryBarDescription(string text)
    {
      inventoryBarDescription.SetText(text);
    }

    public void ShowSelectionSize(bool state)
    {
      sizeOverlay.SetActive(state);
    }

    public void SetSelectionText(string text)
    {
      sizeOverlay.SetText(text);
    }

    /// <summary>
    /// Returns true when Escape was used: the chat box closed recently, or a close was attempted
    /// from popup mode, even if a popup refused.
    /// </summary>
    public bool OnEscape()
    {
      if (chatBox.ClosedRecently)
        return true;

      if (state == State.Popup)
      {
        TryClosePopups();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Invalid is never assigned here; Inactive is set only after every popup has closed.
    /// </summary>
    private enum State
    {
      Invalid,
      Inactive,
      FirstPerson,
      Popup,
    }
  }
}
