/*
 * Mirrors ActiveSettings.LightScattering in a Toggle each frame and saves toggle changes through
 * Set; Apply uses the flag to enable the camera's TOD_Scattering when it has one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoLightScattering : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.ActiveSettings.LightScattering)
                setting.isOn = SettingsVideo.ActiveSettings.LightScattering;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.LightScattering = value;
        }
    }
}
