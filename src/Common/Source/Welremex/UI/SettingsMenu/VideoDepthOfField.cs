/*
 * Mirrors ActiveSettings.DepthOfField in a Toggle each frame and stores toggle changes through
 * Set; among presets only VeryHigh and Maximum turn it on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoDepthOfField : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.ActiveSettings.DepthOfField)
                setting.isOn = SettingsVideo.ActiveSettings.DepthOfField;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.DepthOfField = value;
        }
    }
}
