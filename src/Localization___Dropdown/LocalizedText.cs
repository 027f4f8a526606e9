using Welremex.JSON;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
	/// <summary>
	/// Generic <see cref="MonoBehaviour"/> that translates the <see cref="Text"/> ui element within its GameObject.
	/// Falls back to the regular font when the translation holds characters the norse font cannot show.
	/// </summary>
	[RequireComponent(typeof(Text))]
	public class LocalizedText : MonoBehaviour
	{
		[SerializeField]
		private string KeyPhrase;
		[SerializeField]
		private bool UseNorse;

		private int appliedLocaleVersion = -1;

		/// <summary>
		/// Sets the key phrase to translate and updates the text.
		/// </summary>
		public void SetPhrase (string phrase)
		{
			this.KeyPhrase = phrase;
			// Applies at once instead of waiting for a locale version change.
			this.UpdateTranslation();
		}

		void Update ()
		{
			if (this.appliedLocaleVersion != SavedVariables.Get.LocaleVersion)
			{
				this.appliedLocaleVersion = SavedVariables.Get.LocaleVersion;
				this.UpdateTranslation();
			}
		}

		private void UpdateTranslation ()
			{
			// An empty key leaves the text and font as they are.
			if (string.IsNullOrEmpty(KeyPhrase))
				{
				return;
				}

			Font usableFont;
			string outputText;

			Locale.GetTranslation(KeyPhrase, UseNorse, out usableFont, out outputText);
			if (UseNorse)
				{
				for (int i = 0; i < outputText.Length; i++)
					{
					// Any character above 255 makes the whole text use the regular font, with the
					// translation fetched again without norse.
					if (outputText[i] > 255)
						{
						Locale.GetTranslation(KeyPhrase, false, out usableFont, out outputText);
						break;
						}
					}
				}

			Text realText = this.GetComponent<Text>();
			realText.font = usableFont;
			realText.text = outputText;
		}
	}
}
