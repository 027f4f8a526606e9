/*
 * Paged quick-start guide that shows one page from pages at a time and hides the previous or next
 * button at either end. What it shows depends on whether the scene is in-game first person. In
 * game, the last-page extras and the do-not-show toggle apply, and disabling the popup also closes
 * the management popup; outside the game, mainMenuItems is shown. The do-not-show choice is stored
 * as the existence of a marker file under gamedata/savegames.
 */
using Welremex.Helpers;
using ColonySurvival.Client.Scenes;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupQuickStart : Popup
    {
        #region Private Datafields

        [SerializeField]
        private GameObject lastPage;
        [SerializeField]
        private GameObject previousButton;
        [SerializeField]
        private GameObject nextButton;
        [SerializeField]
        private GameObject mainMenuItems;

        [SerializeField]
        private List<GameObject> pages;
        private int index;

        #endregion

        #region Monobehavior callbacks

        void OnEnable()
        {
            UpdateToggleables();
            if (IsInGame)
            {
                // The toggle mirrors whether the marker file exists; the search includes inactive
                // children.
                GetComponentInChildren<Toggle>(true).isOn = File.Exists("gamedata/savegames/donotshowquickstart");
            }
            SetIndex(0);
        }

        void OnDisable()
        {
            index = 0;
            if (IsInGame)
            {
                Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
            }
        }

        #endregion

        #region Public APIs

        public override string GetPopupIdentifier()
        {
            return "QuickStart";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                // Other close requests are refused, so through this method only an F1 event can
                // hide the guide.
                if (!state && !InputProcessor.CurrentEventIsF1)
                {
                    return false;
                }
                gameObject.SetActive(state);
            }
            return true;
        }

        private bool IsInGame
        {
            get
            {
                return SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame &&
                       SceneManagerWrapper.GetStateFirstPerson() == Scenes.Ingame.FirstPerson.SceneStateIngame.FirstPerson;
            }
        }

        public void Previous()
        {
            if (index > 0)
            {
                SetIndex(index - 1);
            }
        }

        public void Next()
        {
            // No upper bound is checked here; the next button is hidden on the last page.
            SetIndex(index + 1);
        }

        public void ShowManual()
        {
            // Opens the manual as a file URL built from its absolute path and records a stat.
            Application.OpenURL("file://" + Path.GetFullPath("gamedata/help/manual.pdf"));
            SteamManager.StatsManager.SetStat("ManualOpened", 1);
        }

        public void DoNotShow(bool val)
        {
            // Makes sure the folder exists first. True writes an empty marker file, and false
            // deletes it.
            IOHelper.CreateDirectoryFromFile("gamedata/savegames/donotshowquickstart");
            if (val)
            {
                File.WriteAllText("gamedata/savegames/donotshowquickstart", string.Empty);
                SteamManager.StatsManager.SetStat("DisabledHelp", 1);
            }
            else
            {
                File.Delete("gamedata/savegames/donotshowquickstart");
            }
        }

        #endregion

        #region Private Methods

        private void SetIndex(int index)
        {
            this.index = index;
            UpdateToggleables();
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].SetActive(index == i);
            }
        }

        private void UpdateToggleables()
        {
            if (IsInGame)
            {
                // lastPage is only changed in game, so outside the game it keeps whatever state it
                // had.
                lastPage.SetActive(index == pages.Count - 1);
            }
            if (mainMenuItems != null)
            {
                mainMenuItems.SetActive(!IsInGame);
            }
            previousButton.SetActive(index > 0);
            // With 3 pages, index 0 shows only next, index 1 shows both and index 2 shows only
            // previous.
            nextButton.SetActive(index < pages.Count - 1);
        }

        #endregion
    }
}
