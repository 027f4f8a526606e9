/*
 * Settings menu that shows one of four sub pages by index (0 video, 1 audio, 2 gameplay, 3
 * language) and hides the others. Any other index hides all four.
 */
using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsMenu : MonoBehaviour
    {
        [SerializeField] SettingsVideo videoMenu;
        [SerializeField] SettingsAudio audioMenu;
        [SerializeField] SettingsGameplay gameplayMenu;
		[SerializeField] SettingsLanguage languageMenu;

        public void SetSubMenuIndex(int index)
        {
            videoMenu.SetActive(index == 0);
            audioMenu.SetActive(index == 1);
            gameplayMenu.SetActive(index == 2);
			languageMenu.SetActive(index == 3);
        }
    }
}
