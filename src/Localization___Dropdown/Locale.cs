/*
 * Loads the UI translation tables from JSON locale files under gamedata/localization, or from
 * locale data sent by the server. The tables are three static dictionaries for sentences, item
 * type names and item type uses. Each load rebuilds all three tables from a primary locale and up
 * to two fallback locales. Earlier locales win, and values starting with "_MISSING_" are skipped
 * so that a later locale can fill them. One of the Refresh methods must run first, because it sets
 * Instance, which the locale, font and path lookups depend on. Lookups return the key itself, or a
 * printable item name, when nothing is found.
 */
using System.Collections.Generic;
using System.IO;
using static ModLoader;
using Welremex;
using Welremex.JSON;
using General.Networking;
using Welremex.Threading;
using Welremex.UI.SettingsMenu;
using UnityEngine;

namespace Welremex.UI.Localization
{
	using JSON = Welremex.JSON.JSON;
	/// <summary>
	/// Loads and holds the translation tables used by the UI.
	/// Missing values fall back to the secondary and third locales.
	/// </summary>
	[ModManager]
	public class Locale : MonoBehaviour
	{
		/// <summary>
		/// These are the two fonts handed out by the four-argument GetTranslation, chosen only by
		/// its useNorse flag.
		/// </summary>
		public Font norseFont;
		public Font restFont;

		private string locale;
		/// <summary>
		/// Read from the primary locale's "coverage" field on every table rebuild.
		/// </summary>
		public static double Coverage;

		private static Locale Instance;
		/// <summary>
		/// This is null until the first SetLocale, and GetTranslation then returns keys unchanged.
		/// GetTypeTranslation and GetTypeUse read their tables without a null check, so SetLocale
		/// must have run before they are called.
		/// </summary>
		private static Dictionary<string, string> SentenceTranslations;
		private static Dictionary<string, string> TypesTranslations;
		private static Dictionary<string, string> TypeUsesTranslations;

		public static void RefreshLocaleFromDisk ()
		{
			Instance = UnityEngine.GameObject.FindObjectOfType<Locale>();
			Instance.locale = SavedVariables.Get.Localization;
			
			if (Instance.locale == "en-US")
			{
				SetLocale(Instance.locale, "en-US");
			}
			else
			{
				SetLocale(Instance.locale, "en-US");
			}

			// If no sentence table exists after the first attempt, it retries with en-US alone and
			// only logs if that also yields none.
			if (SentenceTranslations == null)
			{
				Log.WriteError("Failed to set locale to {0}, trying en-US only", Instance.locale);
				SetLocale("en-US", "en-US");
				if (SentenceTranslations == null)
				{
					Log.WriteError("Failed locale en-US as well :(");
				}
			}
		}

		public static void RefreshLocaleFromServer ()
		{
			Instance = UnityEngine.GameObject.FindObjectOfType<Locale>();
			Instance.locale = SavedVariables.Get.Localization;
			RequestLocale();
		}

		/// <summary>
		/// Reads the compressed block in this order: the locale name, the primary JSON, then a byte
		/// flag. If the flag is 1, a string that is discarded and a fallback JSON follow; otherwise
		/// the local en-US file is used as the fallback. A locale mismatch is only logged, and the
		/// data is still applied.
		/// </summary>
		public static void ReceiveLocaleFromServer (ByteReader comp)
		{
			using (ByteReader reader = comp.ReadCompressed())
			{
				string gotLocale = reader.ReadString();
				if (gotLocale != Instance.locale)
				{
					Log.WriteWarning("Received unexpected locale of type {0} (expected {1})", gotLocale, Instance.locale);
				}
				JSONNode locale1, locale2 = null;
				locale1 = reader.ReadJSON();
				if (reader.ReadU8() == 1)
				{
					reader.ReadString();
					locale2 = reader.ReadJSON();
				}
				else
				{
					JSON.Deserialize(Locale.GetLocaleFile("en-US"), out locale2);
				}
				// For other locales the local disk file of the chosen locale is placed between the
				// server data and the fallback, so gaps in the server table are filled from it
				// before the fallback is used.
				if (Instance.locale == "en-US")
				{
					SetLocale(locale1, locale2);
				}
				else
				{
					JSONNode locale2b = null;
					JSON.Deserialize(Locale.GetLocaleFile(Instance.locale), out locale2b);
					SetLocale(locale1, locale2b, locale2);
				}
			}
			SettingsLanguage.Reload();
		}

		/// <summary>
		/// Gets the localization JSON file for the locale to load, falling back to en-US if it does not exist.
		/// </summary>
		public static string GetLocaleFile (string locale = null)
		{
			// For example, locale "de-DE" gives "gamedata/localization/de-DE.json". If that file
			// does not exist, the en-US path is returned. A null argument uses Instance.locale.
			string filePath = string.Format("gamedata/localization/{0}.json", locale == null ? Locale.Instance.locale : locale);
			if (File.Exists(filePath))
			{
				return filePath;
			}

			return "gamedata/localization/en-US.json";
		}

		/// <summary>
		/// Loads the given locale files and sets the translation tables from them.
		/// </summary>
		public static void SetLocale (string primaryLocale, string secondaryLocale = "en-US", string thirdLocale = null)
		{
			// A null secondary or third locale is simply not loaded, so fewer fallbacks take part.
			JSONNode primaryLocaleJSON = null;
			JSONNode secondaryLocaleJSON = null;
			JSONNode thirdLocaleJSON = null;
			JSON.Deserialize(GetLocaleFile(primaryLocale), out primaryLocaleJSON);
			if (secondaryLocale != null)
			{
				JSON.Deserialize(GetLocaleFile(secondaryLocale), out secondaryLocaleJSON);
			}
			if (thirdLocale != null)
			{
				JSON.Deserialize(GetLocaleFile(thirdLocale), out thirdLocaleJSON);
			}
			SetLocale(primaryLocaleJSON, secondaryLocaleJSON, thirdLocaleJSON);
		}

		/// <summary>
		/// Where the translation tables are actually set.
		/// </summary>
		public static void SetLocale (JSONNode primaryLocaleJSON, JSONNode secondaryLocaleJSON = null, JSONNode thirdLocaleJSON = null)
		{
			// All three tables are replaced rather than merged, so entries from a previous locale
			// never survive a reload.
			SentenceTranslations = new Dictionary<string, string>();

			TypesTranslations = new Dictionary<string, string>(primaryLocaleJSON["types"].ChildCount);

			TypeUsesTranslations = new Dictionary<string, string>(primaryLocaleJSON["typeuses"].ChildCount);

			Coverage = primaryLocaleJSON.GetAs<double>("coverage");

			LoadSentences(primaryLocaleJSON["sentences"], false);
			// The primary locale writes its values unconditionally; only the "_MISSING_"
			// placeholders are left out.
			foreach (KeyValuePair<string, JSONNode> node in primaryLocaleJSON["types"].LoopObject())
			{
				string value = node.Value.GetAs<string>();
				if (!value.StartsWith("_MISSING_"))
				{
					TypesTranslations[node.Key] = value;
				}
			}

			foreach (KeyValuePair<string, JSONNode> node in primaryLocaleJSON["typeuses"].LoopObject())
			{
				string value = node.Value.GetAs<string>();
				if (!value.StartsWith("_MISSING_"))
				{
					TypeUsesTranslations[node.Key] = value;
				}
			}

			// Secondary values are added only for keys still absent. The third locale runs
			// afterwards, giving the priority primary, then secondary, then third.
			if (secondaryLocaleJSON != null)
			{
				LoadSentences(secondaryLocaleJSON["sentences"], true);
				foreach (KeyValuePair<string, JSONNode> node in secondaryLocaleJSON["types"].LoopObject())
				{
					if (TypesTranslations.ContainsKey(node.Key))
					{
						continue;
					}
					string value = node.Value.GetAs<string>();
					if (!value.StartsWith("_MISSING_"))
					{
						TypesTranslations[node.Key] = value;
					}
				}

				foreach (KeyValuePair<string, JSONNode> node in secondaryLocaleJSON["typeuses"].LoopObject())
				{
					if (TypeUsesTranslations.ContainsKey(node.Key))
					{
						continue;
					}
					string value = node.Value.GetAs<string>();
					if (!value.StartsWith("_MISSING_"))
					{
						TypeUsesTranslations[node.Key] = value;
					}
				}
			}
			if (thirdLocaleJSON != null)
			{
				LoadSentences(thirdLocaleJSON["sentences"], true);
				foreach (KeyValuePair<string, JSONNode> node in thirdLocaleJSON["types"].LoopObject())
				{
					if (TypesTranslations.ContainsKey(node.Key))
					{
						continue;
					}
					string value = node.Value.GetAs<string>();
					if (!value.StartsWith("_MISSING_"))
					{
						TypesTranslations[node.Key] = value;
					}
				}

				foreach (KeyValuePair<string, JSONNode> node in thirdLocaleJSON["typeuses"].LoopObject())
				{
					if (TypeUsesTranslations.ContainsKey(node.Key))
					{
						continue;
					}
					string value = node.Value.GetAs<string>();
					if (!value.StartsWith("_MISSING_"))
					{
						TypeUsesTranslations[node.Key] = value;
					}
				}
			}
		}

		/// <summary>
		/// Registered to run once the connection screen is done. It sends a LocalizationRequest
		/// carrying the current locale name over a reliable channel.
		/// </summary>
		[ModCallback(EModCallbackType.OnConnectionScreenDone, "welremex.client.requestlocale")]
		public static void RequestLocale ()
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write(ServerMessageType.LocalizationRequest);
				bb.Write(Instance.locale);
				ClientWrapper.Send(bb.ToArray(), NetworkMessageReliability.Reliable);
			}
		}

		/// <summary>
		/// Flattens nested sentence objects up to four levels into dot-joined keys:
		/// {"menu":{"main":{"play":"Play"}}} becomes "menu.main.play". Objects nested deeper than
		/// four levels are ignored. When skipIfSet is true, keys already stored are kept, so
		/// earlier locales keep priority.
		/// </summary>
		private static void LoadSentences (JSONNode sentenceJSON, bool skipIfSet)
		{
			foreach (KeyValuePair<string, JSONNode> sentence in sentenceJSON.LoopObject())
			{
				string fullKey0 = sentence.Key;
				string fullKey = fullKey0;
				if (sentence.Value.NodeType == NodeType.Value)
				{
					if (skipIfSet && Locale.SentenceTranslations.ContainsKey(fullKey))
					{
						continue;
					}
					string value = sentence.Value.GetAs<string>();
					if (!value.StartsWith("_MISSING_"))
					{
						Locale.SentenceTranslations[fullKey0] = value;
					}
					continue;
				}
				foreach (KeyValuePair<string, JSONNode> sentence2 in sentence.Value.LoopObject())
				{
					string fullKey1 = sentence2.Key;
					if (sentence2.Value.NodeType == NodeType.Value)
					{
						fullKey = fullKey0 + "." + fullKey1;
						if (skipIfSet && Locale.SentenceTranslations.ContainsKey(fullKey))
						{
							continue;
						}
						string value = sentence2.Value.GetAs<string>();
						if (!value.StartsWith("_MISSING_"))
						{
							Locale.SentenceTranslations[fullKey] = value;
						}
						continue;
					}
					foreach (KeyValuePair<string, JSONNode> sentence3 in sentence2.Value.LoopObject())
					{
						string fullKey2 = sentence3.Key;
						if (sentence3.Value.NodeType == NodeType.Value)
						{
							fullKey = fullKey0 + "." + fullKey1 + "." + fullKey2;
							if (skipIfSet && Locale.SentenceTranslations.ContainsKey(fullKey))
							{
								continue;
							}
							string value = sentence3.Value.GetAs<string>();
							if (!value.StartsWith("_MISSING_"))
							{
								Locale.SentenceTranslations[fullKey] = value;
							}
							continue;
						}
						foreach (KeyValuePair<string, JSONNode> sentence4 in sentence3.Value.LoopObject())
						{
							string fullKey3 = sentence4.Key;
							if (sentence4.Value.NodeType == NodeType.Value)
							{
								fullKey = fullKey0 + "." + fullKey1 + "." + fullKey2 + "." + fullKey3;
								if (skipIfSet && Locale.SentenceTranslations.ContainsKey(fullKey))
								{
									continue;
								}
								string value = sentence4.Value.GetAs<string>();
								if (!value.StartsWith("_MISSING_"))
								{
									Locale.SentenceTranslations[fullKey] = value;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For example, a key with no entry, such as "menu.play", is returned as "menu.play" and is
		/// shown as-is.
		/// </summary>
		public static string GetTranslation (string input)
		{
			string d;
			if (SentenceTranslations == null || !SentenceTranslations.TryGetValue(input, out d))
			{
				d = input;
			}
			return d;
		}
			
		public static void GetTranslation (string input, bool useNorse, out Font usableFont, out string output)
		{
			if (SentenceTranslations == null || !SentenceTranslations.TryGetValue(input, out output))
			{
				output = input;
			}

			// The font depends only on useNorse, whether or not a translation was found.
			usableFont = useNorse ? Instance.norseFont : Instance.restFont;
		}

		/// <summary>
		/// Tries the type's own name first, then each ParentItemType up the chain. If no name in
		/// the chain has a translation, it uses the index lookup's printable name for the original
		/// type.
		/// </summary>
		public static string GetTypeTranslation (ushort type)
		{
			ItemTypes.ItemType itemType = ItemTypes.GetType(type);
			string result;
			while (true)
			{
				if (TypesTranslations.TryGetValue(ItemTypes.IndexLookup.GetName(itemType.ItemIndex), out result))
				{
					break;
				}
				itemType = itemType.ParentItemType;
				if (itemType == null)
				{
					ItemTypes.IndexLookup.TryGetNamePrintable(type, out result);
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns an empty string rather than the key when no use text exists.
		/// </summary>
		public static string GetTypeUse (ushort type)
		{
			string result;
			if (TypeUsesTranslations.TryGetValue(ItemTypes.IndexLookup.GetName(type), out result))
			{
				return result;
			}
			return string.Empty;
		}
	}
}
