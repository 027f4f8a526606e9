/*
 * Binds a Dropdown to ActiveSettings.AntiAliasing by integer, index 0 being None and 4 TAA, so
 * options must follow EAntiAliasingType order; Update mirrors the setting and Set stores the
 * choice.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoAntiAliasing : MonoBehaviour
    {
        private Dropdown setting;

        private void Start()
        {
            setting = GetComponent<Dropdown>();
        }

        private void Update()
        {
            if (setting.value != (int) SettingsVideo.ActiveSettings.AntiAliasing)
                setting.value = (int) SettingsVideo.ActiveSettings.AntiAliasing;
        }

        public void Set(int value)
        {
            SettingsVideo.ActiveSettings.AntiAliasing = (SettingsVideo.EAntiAliasingType) value;
        }
    }
}
