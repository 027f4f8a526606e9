/*
 * Keeps a Toggle and SettingsVideo.FullScreen in step; the flag takes effect only when Apply calls
 * ApplyResolution.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoFullscreen : MonoBehaviour
    {
        private Toggle setting;

        private void Start()
        {
            setting = GetComponent<Toggle>();
        }

        private void Update()
        {
            if (setting.isOn != SettingsVideo.FullScreen)
                setting.isOn = SettingsVideo.FullScreen;
        }

        public void Set(bool value)
        {
            SettingsVideo.FullScreen = value;
        }
    }
}
