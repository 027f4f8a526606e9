/*
 * Hover tooltip and lock state for a tool job button. Update polls the science manager and
 * recomputes only when its DataVersion changes. The button is interactable unless LockedResearch
 * names a known researchable that is not complete. Pointer enter shows HoverA and HoverB, adding a
 * missing-research line when locked, and pointer exit or disabling clears the tooltip.
 */
using global::Client.Science;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupToolJobHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {

        #region Private Datafields

        [SerializeField]
        private string HoverA;
        [SerializeField]
        private string HoverB;
        [SerializeField]
        private string LockedResearch;

        /// <summary>
        /// -1 makes the first Update that finds a science manager compute the lock state.
        /// </summary>
        private int updatedVersion = -1;

        private bool isPointerHovering;
        private bool isUnlocked;

        #endregion

        #region Monobehavior callbacks

        void Start()
        {
            // Evaluates the lock state right away instead of waiting for the first Update.
            Update();
        }

        void Update()
        {
            ScienceManager scienceManager = GameManager.Instance.ScienceManager;
            if (scienceManager != null && scienceManager.DataVersion != updatedVersion)
            {
                updatedVersion = scienceManager.DataVersion;
                isUnlocked = true;
                Researchable researchable;
                // An empty LockedResearch or an unknown research name leaves the button unlocked.
                if (!string.IsNullOrEmpty(LockedResearch) && scienceManager.TryGetResearchable(LockedResearch, out researchable))
                {
                    isUnlocked = researchable.IsComplete;
                }
                if (isUnlocked)
                {
                    SetButtonUnlocked();
                }
                else
                {
                    SetButtonLocked();
                }
            }
        }

        void OnDisable()
        {
            // The tooltip is cleared only if this button set it, so disabling does not wipe one
            // shown by another element.
            if (isPointerHovering)
            {
                InventoryHover.ResetHover();
                isPointerHovering = false;
            }
        }

        #endregion

        #region Public APIs

        public void OnPointerEnter(PointerEventData eventData)
        {
            isPointerHovering = true;
            UpdateHover();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isPointerHovering = false;
            InventoryHover.ResetHover();
        }

        #endregion

        #region Private Methods

        private void UpdateHover()
        {
            if (isPointerHovering)
            {
                // Uses the result of the last version check; a change during a hover is not shown
                // until the pointer enters again.
                if (isUnlocked)
                {
                    InventoryHover.Set(Locale.GetTranslation(HoverA), Locale.GetTranslation(HoverB));
                }
                else
                {
                    // The locked branch looks up LockedResearch again for its translation key,
                    // which is formatted into the missing-science message.
                    string longDescription = GameManager.Instance.ScienceManager.GetResearchable(LockedResearch).TranslationKey;
                    string text = string.Format(Locale.GetTranslation("popup.tooljob.missingscience"), Locale.GetTranslation(longDescription));
                    InventoryHover.Set(Locale.GetTranslation(HoverA), Locale.GetTranslation(HoverB), text);
                }
            }
        }

        private void SetButtonUnlocked()
        {
            GetComponent<Button>().interactable = true;
        }

        private void SetButtonLocked()
        {
            GetComponent<Button>().interactable = false;
        }

        #endregion
    }
}
