/*
 * Audio settings page that edits five volume levels, held in static fields as decibels and
 * converted to and from 0–1 slider positions. Reload copies the saved values from SavedVariables
 * into the statics and refreshes the sliders. The slider callbacks write the statics, and Apply
 * copies them back and serializes them. Because the values and Instance are static, Reload and
 * Apply work without a page object, and only the UI refresh needs Instance.
 */
using Welremex.UI.Localization;

using Slider = UnityEngine.UI.Slider;

using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsAudio : MonoBehaviour
    {
        [SerializeField]
        private Slider masterVolume;

        [SerializeField]
        private Slider effectsVolume;

        [SerializeField]
        private Slider ambientVolume;

        [SerializeField]
        private Slider torchVolume;
		
		[SerializeField]
        private Slider menuVolume;

        private static float MasterVolume;
        private static float EffectsVolume;
        private static float AmbientVolume;
        private static float TorchVolume;
        private static float MenuVolume;

        private static SettingsAudio Instance;

		private void Awake()
		{
            // Registers the page so the static Reload can refresh its sliders.
            Instance = this;
		}
		
		public void SetActive (bool state)
		{
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }

            // Reloading on both show and hide drops any slider changes that were not applied.
            Reload();
            if (state)
            {
                UpdateUI();
            }
		}
        
		public void Reset()
        {
            // 0 dB is the top of the range, so resetting puts every slider at its maximum position
            // 1.
            MasterVolume = 0;
            EffectsVolume = 0;
            AmbientVolume = 0;
            TorchVolume = 0;
			MenuVolume = 0;
            Apply();

            UpdateUI();
        }
		
		public void Clear()
		{
			Destroy(gameObject);
		}
		
        public void InstanceApply()
        {
            Apply();
        }

        private void UpdateUI()
        {
            masterVolume.value = TranslateDecibelToSlider(MasterVolume);
            effectsVolume.value = TranslateDecibelToSlider(EffectsVolume);
            ambientVolume.value = TranslateDecibelToSlider(AmbientVolume);
            torchVolume.value = TranslateDecibelToSlider(TorchVolume);
			menuVolume.value = TranslateDecibelToSlider(MenuVolume);
        }

        private static float TranslateSliderToDecibel(float s)
        {
            // Square root curve: slider 0.25 gives sqrt 0.5, and 0.5*80-80 = -40 dB. Slider 0
            // gives -80 dB and slider 1 gives 0 dB.
            s = Mathf.Sqrt(Math.Clamp(s, 0f, 1f));
            return (s * 80f) - 80f;
        }

        private static float TranslateDecibelToSlider(float d)
        {
            // Inverse of TranslateSliderToDecibel: -40 dB maps to (-40+80)/80 = 0.5, which squares
            // to 0.25. Values outside -80..0 are clamped first.
            d = (Math.Clamp(d, -80f, 0f) + 80f) / 80f;
            return d * d;
        }

        public void SetMenuVolume(float f)
        {
            MenuVolume = TranslateSliderToDecibel(f);
        }

        public void SetMasterVolume(float f)
        {
            MasterVolume = TranslateSliderToDecibel(f);
        }

        public void SetEffectsVolume(float f)
        {
            EffectsVolume = TranslateSliderToDecibel(f);
        }

        public void SetAmbientVolume(float f)
        {
            AmbientVolume = TranslateSliderToDecibel(f);
        }

        public void SetTorchVolume(float f)
        {
            TorchVolume = TranslateSliderToDecibel(f);
        }

        public static void Reload()
        {
            var variables = SavedVariables.Get;
            // Settings are read again from storage before copying, so the page shows saved values
            // rather than values held in memory.
            variables.ReloadSettings();

            MasterVolume = variables.MasterVolume;
            EffectsVolume = variables.EffectsVolume;
            AmbientVolume = variables.AmbientVolume;
            TorchVolume = variables.TorchVolume;
            MenuVolume = variables.MenuVolume;

            if (Instance != null)
            {
                Instance.UpdateUI();
            }
        }

        public static void Apply()
        {
            var variables = SavedVariables.Get;

            variables.MasterVolume = MasterVolume;
            variables.EffectsVolume = EffectsVolume;
            variables.AmbientVolume = AmbientVolume;
            variables.TorchVolume = TorchVolume;
            variables.MenuVolume = MenuVolume;

			// Incremented on every Apply, even when no level changed.
			variables.VolumeVersion++;
			
            variables.Serialize();
        }
    }
}
