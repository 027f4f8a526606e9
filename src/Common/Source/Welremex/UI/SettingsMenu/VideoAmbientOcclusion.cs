/*
 * Binds a Toggle to ActiveSettings.AmbientOcclusion both ways: Update copies the shared value into
 * the toggle whenever they differ, so presets and Reload show up, and Set stores a user change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoAmbientOcclusion : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.ActiveSettings.AmbientOcclusion)
                setting.isOn = SettingsVideo.ActiveSettings.AmbientOcclusion;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.AmbientOcclusion = value;
        }
    }
}
