/*
 * Key mapping sub page that builds one SettingsGameplayKey row per entry of
 * SavedVariables.KeyBindings by cloning a prototype row. The list is rebuilt when the page is
 * shown or reset, and bindings are serialized when it is hidden or disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayKeyMapping : MonoBehaviour
    {
		[SerializeField] RectTransform uiListParent;
		[SerializeField] SettingsGameplayKey uiPrototypeKey;

        List<SettingsGameplayKey> MadeKeys;

		private void OnDisable ()
		{
			SavedVariables.Get.Serialize();
		}
		
		public void SetActive (bool state)
		{
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }

			if (state)
			{
				Reload();
			}
			else
			{
				SavedVariables.Get.Serialize();
			}

		}
		
        public void OnResetButton()
        {
			// A new dictionary is built from the defaults so that later rebinds do not change
			// DefaultKeyBindings.
			SavedVariables.Get.KeyBindings = new Dictionary<InputManager.KeyEntries, KeyCode>(SavedVariables.Get.DefaultKeyBindings);
			Reload();
        }

		private void Clear()
		{			
			if (MadeKeys != null)
			{
				foreach (var currKeys in MadeKeys)
				{
					Destroy(currKeys.gameObject);
				}
				MadeKeys.Clear();
			}
		}
		
		private void Reload()
		{
			Clear();

			if (MadeKeys == null)
			{
				MadeKeys = new List<SettingsGameplayKey>();
			}
			
			// The prototype is active only while cloning, so the clones start active. It is then
			// hidden again so it never shows as a row.
			uiPrototypeKey.gameObject.SetActive(true);

			foreach (var currEntries in SavedVariables.Get.KeyBindings)
			{
				var newComponent = Instantiate(uiPrototypeKey.gameObject, uiListParent).GetComponent<SettingsGameplayKey>();
				
				newComponent.SetKey(currEntries.Key);
				
				MadeKeys.Add(newComponent);
			}
			
			uiPrototypeKey.gameObject.SetActive(false);
		}
    }
}
