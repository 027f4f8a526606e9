/*
 * One row of the key mapping list, showing an action's description and current key and letting the
 * player rebind it. SetKey fills the row. OnSetButton starts listening, and Update then stores the
 * first held key into SavedVariables.KeyBindings and refreshes the row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayKey : MonoBehaviour
    {

		[SerializeField] Text uiKeyDescription;
		[SerializeField] Text uiKeySetText;

        /// <summary>
        /// Every KeyCode value, filled once on first use and shared by all rows.
        /// </summary>
        static KeyCode[] PossibleKeycodes;
        InputManager.KeyEntries usedAction;
        bool awaitingAction;

        public void SetKey(InputManager.KeyEntries entry)
        {
            awaitingAction = false;
            usedAction = entry;
			uiKeyDescription.text = GetActionDescription(usedAction);
			uiKeySetText.text = InputManager.GetKeyMapped(usedAction).ToString();
        }
		
        public void OnResetButton()
        {
            // Changes only the in-memory binding; saving happens when the key mapping page is
            // hidden or disabled.
            SavedVariables.Get.KeyBindings[usedAction] = SavedVariables.Get.DefaultKeyBindings[usedAction];

			SetKey(usedAction);
        }

        public void OnSetButton()
        {
			awaitingAction = true;
			uiKeySetText.text = "Push a button";
        }

        private void Update()
        {
            if (awaitingAction)
            {
                if (PossibleKeycodes == null)
                {
                    PossibleKeycodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                }

                if (Input.anyKey)
                {
                    // Keys are checked in KeyCode enum order, so if several are held, the earliest
                    // one in that order is bound.
                    for (var i = 0; i < PossibleKeycodes.Length; i++)
                    {
                        if (Input.GetKey(PossibleKeycodes[i]))
                        {
							Log.Write("Rebound action {0} from {1} to {2}", usedAction, SavedVariables.Get.KeyBindings[usedAction], PossibleKeycodes[i]);
							SavedVariables.Get.KeyBindings[usedAction] = PossibleKeycodes[i];
							// SetKey also clears awaitingAction, which ends the capture.
							SetKey(usedAction);
							return;
                        }
                    }
                }
            }
        }
		
		static string GetActionDescription (InputManager.KeyEntries key)
		{
			string s = key.ToString();
			// Inserts a space before each uppercase letter, including the first, so MoveForward
			// becomes " Move Forward". i is moved past the inserted space so the same letter is
			// not matched again.
			for (int i = 0; i < s.Length; i++)
			{
				if (char.IsUpper(s, i))
				{
					s = s.Insert(i, " ");
					i++;
				}
			}
			return s;
		}
    }
}
