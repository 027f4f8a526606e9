/*
 * Keeps a Toggle and ActiveSettings.AnisotropicFiltering in step: Update pushes the shared value
 * into the toggle each frame and Set records user changes; Apply turns it into Enable or Disable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoAnisotropicFiltering : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.ActiveSettings.AnisotropicFiltering)
                setting.isOn = SettingsVideo.ActiveSettings.AnisotropicFiltering;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.AnisotropicFiltering = value;
        }
    }
}
