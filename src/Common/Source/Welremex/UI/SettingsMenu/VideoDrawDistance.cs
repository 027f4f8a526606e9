/*
 * Binds a Dropdown to ActiveSettings.DrawDistance through a fixed index table: Start fills four
 * translated options, Update shows the stored distance and Set turns the picked index back into a
 * distance. Index 0 is 1024, 1 is 512, 2 is 256 and 3 is 128.
 */
using System.Collections.Generic;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class VideoDrawDistance : MonoBehaviour
    {
        private Dropdown setting;
        private List<Dropdown.OptionData> data = new List<Dropdown.OptionData>();

        private void Start()
        {
            setting = GetComponent<Dropdown>();

            // The option order here must match IndexToValue and ValueToIndex.
            data.Clear();
            data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityveryhigh")));
            data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualityhigh")));
            data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitymedium")));
            data.Add(new Dropdown.OptionData(Locale.GetTranslation("settingsmenu.qualitylow")));
            setting.options = data;
        }

        private void Update()
        {
            // Compares in distance units, so a distance not in the table, such as 2048, never
            // equals IndexToValue's result and the index is set to 0 again each frame.
            if (IndexToValue(setting.value) != SettingsVideo.ActiveSettings.DrawDistance)
                setting.value = ValueToIndex(SettingsVideo.ActiveSettings.DrawDistance);
        }

        public void Set(int value)
        {
            SettingsVideo.ActiveSettings.DrawDistance = IndexToValue(value);
        }

        /// <summary>
        /// Index 2 and any unknown index give 256.
        /// </summary>
        private static int IndexToValue(int index)
        {
            switch (index)
            {
                case 0:
                    return 1024;

                case 1:
                    return 512;

                default:
                    return 256;

                case 3:
                    return 128;
            }
        }

        /// <summary>
        /// 1024 and every unlisted distance, for example 32 or 2048, show as index 0.
        /// </summary>
        private static int ValueToIndex(int value)
        {
            switch (value)
            {
                case 1024:
                default:
                    return 0;

                case 512:
                    return 1;

                case 256:
                    return 2;

                case 128:
                    return 3;
            }
        }
    }
}
