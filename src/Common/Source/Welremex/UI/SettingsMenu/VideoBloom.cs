/*
 * Mirrors ActiveSettings.Bloom in a Toggle every frame and writes user changes back through Set;
 * the bloom intensity comes from ClientAdvancedVariables instead.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoBloom : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.ActiveSettings.Bloom)
                setting.isOn = SettingsVideo.ActiveSettings.Bloom;
        }

        public void Set(bool value)
        {
            SettingsVideo.ActiveSettings.Bloom = value;
        }
    }
}
