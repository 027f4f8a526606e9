/*
 * Binds a Dropdown to ActiveSettings.AmbientReflections: Update keeps the shown index equal to the
 * enum's integer value and Set casts a chosen index back, so options must follow
 * EAmbientReflectionType order.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoAmbientReflections : MonoBehaviour
    {
        private Dropdown setting;

        private void Start()
        {
            setting = GetComponent<Dropdown>();
        }

        private void Update()
        {
            if (setting.value != (int) SettingsVideo.ActiveSettings.AmbientReflections)
                setting.value = (int) SettingsVideo.ActiveSettings.AmbientReflections;
        }

        public void Set(int value)
        {
            SettingsVideo.ActiveSettings.AmbientReflections = (SettingsVideo.EAmbientReflectionType) value;
        }
    }
}
