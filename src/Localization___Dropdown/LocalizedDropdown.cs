using System.Collections.Generic;
using Welremex.UI.Localization;
using Welremex.UI.SettingsMenu;
using UnityEngine.UI;
using UnityEngine;

namespace Welremex.UI.Localization
{
	/// <summary>
	/// Translates the options of the <see cref="Dropdown"/> on this object through the <see cref="Locale"/> whenever the locale changes.
	/// </summary>
	[RequireComponent(typeof(Dropdown))]
	public class LocalizedDropdown : MonoBehaviour
	{
		[SerializeField]
		private List<string> Options;

		private int appliedLocaleVersion = -1;

		void Update ()
		{
			// Polled every frame. The options are rebuilt whenever LocaleVersion differs from the
			// version last applied.
			if (this.appliedLocaleVersion != SavedVariables.Get.LocaleVersion)
			{
				this.appliedLocaleVersion = SavedVariables.Get.LocaleVersion;
				// The serialized Options are translation keys; the whole option list is replaced
				// with their translations.
				var newOpts = new List<Dropdown.OptionData>(Options.Count);
				for (int i = 0; i < Options.Count; i++)
				{
					newOpts.Add(new Dropdown.OptionData(Locale.GetTranslation(Options[i])));
				}
				this.GetComponent<Dropdown>().options = newOpts;
			}
		}
	}
}
