/*
 * Language settings page that lists the locale files found on disk in a dropdown and stores the
 * chosen locale. Reload copies the saved locale into a static field and, once a page object
 * exists, fills the dropdown and selects that locale. SetIndex records a dropdown choice. Apply
 * saves it and reloads translations only when it differs from the stored locale. Instance is set
 * in SetActive, so the static methods refresh the UI only after the page has been shown once.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Welremex.UI.Localization;

using Dropdown = UnityEngine.UI.Dropdown;
using Text = UnityEngine.UI.Text;

using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsLanguage : MonoBehaviour
    {
        [SerializeField] Dropdown languages;
        [SerializeField] Text coverageText;

        private List<string> locales;
        
        private void LoadLocales()
        {
            if (locales == null)
            {
                Helpers.IOHelper.CreateDirectoryFromFile("gamedata/localization/");
                // Locale names are the file names without extension that match *-*.json, e.g.
                // en-US.json gives en-US. The list is built once, and its order is the dropdown
                // order that SetIndex relies on.
                locales = Directory.GetFiles("gamedata/localization/", "*-*.json").Select(x => Path.GetFileNameWithoutExtension(x)).ToList();

                languages.ClearOptions();
                languages.AddOptions(locales);
            }            
        }

        private static string chosenLocale;
        private static SettingsLanguage Instance;

        public void SetActive(bool state)
        {
            Instance = this;

            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }

            Reload();
        }

        public void ResetButton()
        {
            chosenLocale = "en-US";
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

        public void SetIndex(int i)
        {
            chosenLocale = locales[i];
        }

        private void UpdateUI()
        {
            int i = 0;
            // If the chosen locale is not among the files, the dropdown falls back to the first
            // entry.
            for (int j = 0; j < locales.Count; j++)
            {
                if (locales[j] == chosenLocale)
                {
                    i = j;
                    break;
                }
            }

            languages.value = i;

            coverageText.text = string.Format(Locale.GetTranslation("settingsmenu.languagemenu.coverage"), Locale.Coverage);
        }

        public static void Reload()
        {
            var variables = SavedVariables.Get;

            variables.ReloadSettings();

            chosenLocale = SavedVariables.Get.Localization;

            if (Instance != null)
            {
                Instance.LoadLocales();
                Instance.UpdateUI();
            }
        }

        public static void Apply()
        {
            var variables = SavedVariables.Get;

            // Nothing is saved or refreshed when the locale is unchanged.
            if (variables.Localization != chosenLocale)
            {
                Log.Write("Set locale to {0}", chosenLocale);

                variables.Localization = chosenLocale;
                variables.LocaleVersion++;
                // Translations come from the server while ClientWrapper.IsAlive is true, and from
                // the files on disk otherwise.
                if (ClientWrapper.IsAlive)
                {
                    Locale.RefreshLocaleFromServer();
                }
                else
                {
                    Locale.RefreshLocaleFromDisk();
                }
                variables.Serialize();
                Instance.UpdateUI();
            }


        }
    }
}
