/*
 * Binds a Slider to the static SettingsVideo.FieldOfView: Update moves the slider when the rounded
 * value differs, and Set rounds the slider value, for example 74.6 to 75, and prints it in
 * numberText.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoFieldOfView : MonoBehaviour
    {
        private Slider setting;
        [SerializeField] private Text numberText;

        private void Start()
        {
            setting = GetComponent<Slider>();
        }

        private void Update()
        {
            if (SettingsVideo.FieldOfView != Mathf.RoundToInt(setting.value))
                setting.value = SettingsVideo.FieldOfView;
        }

        public void Set(float value)
        {
            SettingsVideo.FieldOfView = Mathf.RoundToInt(value);

            numberText.text = SettingsVideo.FieldOfView.ToString();
        }
    }
}
