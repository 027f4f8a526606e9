/*
 * Gameplay settings page that switches between its mouse and key mapping sub pages, showing only
 * one at a time. Enabling the page always opens the mouse sub page.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplay : MonoBehaviour
    {
		[SerializeField] SettingsGameplayMouse GameplayMouse;
		[SerializeField] SettingsGameplayKeyMapping GameplayKeyMapping;

        private void OnEnable()
        {
            SetMouseSettings();
        }

        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }
        }

        public void SetMouseSettings()
        {
			// The other sub page is hidden first, and hiding the key mapping page also serializes
			// its bindings.
			GameplayKeyMapping.SetActive(false);
			GameplayMouse.SetActive(true);

            Log.Write("Set mouse to true");
        }
        
        public void SetKeyMappingSettings()
        {
			GameplayMouse.SetActive(false);
			GameplayKeyMapping.SetActive(true);
            
            Log.Write("Set mouse to false");
        }
    }
}
