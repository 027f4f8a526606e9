/*
 * Switches an inventory popup between tab panels, so that only the panel whose position in
 * tabParents matches activeTabIndex is shown. Opening the popup re-applies the stored tab, and
 * closing it resets the index to the first tab. Choosing a tab also shows the InventoryBar popup
 * only when tab 0 is chosen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryMenu : Popup
    {

        #region Private Datafields

        [SerializeField]
        private List<RectTransform> tabParents;

        private int activeTabIndex;

        #endregion

        #region Public APIs

        public void SetTabIndex(int i)
        {
            activeTabIndex = i;
            UpdateTabs();
            InGameMenu.Instance.GetPopup("InventoryBar").TrySetPopupState(i == 0);
        }

        public override string GetPopupIdentifier()
        {
            return "Inventory";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
                if (state)
                {
                    UpdateTabs();
                }
                else
                {
                    // Closing resets the tab to 0, so the next open starts on the first panel
                    // unless SetTabIndex is called.
                    activeTabIndex = 0;
                }
            }
            return true;
        }

        #endregion

        #region Private Methods

        private void UpdateTabs()
        {
            for (int i = 0; i < tabParents.Count; i++)
            {
                // An index outside 0..Count-1 leaves every panel hidden.
                tabParents[i].gameObject.SetActive(activeTabIndex == i);
            }
        }

        #endregion
    }
}
