/*
 * Mirrors ActiveSettings.EyeAdaptation in a Toggle and writes changes back through Set. Without
 * compute shader support, Update forces the setting off and makes the toggle non-interactive on
 * every frame, overriding presets and loaded values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoEyeAdaptation : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (!SystemInfo.supportsComputeShaders)
            {
                SettingsVideo.ActiveSettings.EyeAdaptation = false;

                setting.interactable = false;
            }

            if (setting.isOn != SettingsVideo.ActiveSettings.EyeAdaptation)
                setting.isOn = SettingsVideo.ActiveSettings.EyeAdaptation;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.EyeAdaptation = value;
        }
    }
}
