/*
 * Loads locale JSON files on worker threads, merges them per locale after world load, and builds a
 * ready-to-send translation package for each locale. QueueLocalePatchFile counts pending parses.
 * Convert waits for that count to reach zero, sorts the patches by Index, and merges later patches
 * into the first patch for the same locale. It then writes a compressed package per locale,
 * bundling en-US data as a fallback. LocaleRequest sends a client its locale's package, or en-US
 * if that locale is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Welremex;
using Welremex.JSON;
using static ModLoader;
using General.Networking;

namespace Server.Localization
{
	[ModLoader.ModManager]
	public static class Localization
	{
		/// <summary>
		/// Keyed by locale name; each value is a complete network message.
		/// </summary>
		public static Dictionary<string, byte[]> TranslationPackages = new Dictionary<string, byte[]>();
		private static object queuedLocalesLock = new object();
		/// <summary>
		/// Number of file parses still running; Convert waits until it is zero.
		/// </summary>
		private static int queuedLocalesAsyncCount = 0;
		/// <summary>
		/// Null until the first patch is queued, and set back to null by Convert.
		/// </summary>
		private static List<LocalePatch> queuedLocalePatches;
		/// <summary>
		/// Patches with a lower Index are merged first, so later ones override them.
		/// </summary>
		public struct LocalePatch
		{
			public int Index;
			public JSONNode Data;
			public string Locale;

			public LocalePatch(int index, JSONNode data, string locale)
			{
				this.Locale = locale;
				this.Index = index;
				this.Data = data;
			}
		}

		public static void LocaleRequest(Players.Player player, ByteReader reader)
		{
			LocaleRequest(player, reader.ReadString(false));
		}

		public static void LocaleRequest(Players.Player player, string locale)
		{
			byte[] translationPackage;
			if (!TranslationPackages.TryGetValue(locale, out translationPackage))
			{
				// Falls back to en-US; if that is missing too, nothing is sent.
				if (!TranslationPackages.TryGetValue("en-US", out translationPackage)) //default
				{
					Log.WriteError("Could not find {0} or en-US locale, check files.", locale);
					return;
				}
			}

			NetworkWrapper.Send(translationPackage, player, NetworkMessageReliability.ReliableWithBuffering);

		}

		public static void QueueLocalePatchFile(string filePath, int index)
		{
			// Counted before the work is queued, so Convert cannot see zero while a parse is
			// pending. The finally block lowers the count even if parsing throws, in which case
			// that file's patch is lost.
			Interlocked.Increment(ref queuedLocalesAsyncCount);
			Welremex.Threading.ThreadManager.QueueUserWorkItem(delegate ()
			{
				try
				{
					JSONNode node = JSON.Deserialize(filePath, false);

					// The locale name is the file name without extension, so "de-DE.json" gives
					// "de-DE".
					QueueLocalePatch(new LocalePatch(index, node, Path.GetFileNameWithoutExtension(filePath)));
				}
				finally
				{
					Interlocked.Decrement(ref queuedLocalesAsyncCount);
				}
			});
		}

		public static void QueueLocalePatch(LocalePatch patch)
		{
			// Worker threads call this concurrently, so the list is guarded by the lock.
			lock (queuedLocalesLock)
			{
				if (queuedLocalePatches == null)
					queuedLocalePatches = new List<LocalePatch>();
				queuedLocalePatches.Add(patch);
			}
		}


		[ModCallback (ModLoader.EModCallbackType.AfterWorldLoad, "welremex.server.localization.convert")]
		private static void Convert()
		{
			// CompareExchange with 0 and 0 is an atomic read; this polls every 50 ms.
			while (Interlocked.CompareExchange(ref queuedLocalesAsyncCount, 0, 0) > 0)
			{
				Log.Write("Waiting for locales to load...");
				Thread.Sleep(50);
			}
			lock (queuedLocalesLock)
			{
				if (queuedLocalePatches != null)
				{
					// List.Sort is not stable, so patches with equal Index merge in no fixed
					// order.
					queuedLocalePatches.Sort((LocalePatch a, LocalePatch b) => a.Index.CompareTo(b.Index));
					Dictionary<string, JSONNode> combinedData = new Dictionary<string, JSONNode>();
					for (int i = 0; i < queuedLocalePatches.Count; i++)
					{
						LocalePatch patch = queuedLocalePatches[i];
						if (combinedData.ContainsKey(patch.Locale))
						{
							// The first patch's node becomes the base and is changed in place.
							MergeLocales(combinedData[patch.Locale], patch.Data);
						}
						else
						{
							combinedData[patch.Locale] = patch.Data;
						}
					}

					queuedLocalePatches = null;
					// One builder is reused for all locales and reset after each package is copied
					// out.
					using (ByteBuilder bb = ByteBuilder.Get())
					{
						foreach (KeyValuePair<string, JSONNode> locale in combinedData)
						{
							var data = locale.Value;
							bb.Write((ushort)General.Networking.ClientMessageType.Translation);
							using (ByteBuilder contents = ByteBuilder.Get())
							{
								contents.Write(locale.Key);
								contents.Write(data);
								JSONNode base_data;
								// Packages other than en-US carry a flag byte 1 and the en-US
								// data; en-US itself, or any package when en-US is absent, gets
								// flag 0.
								if (locale.Key != "en-US" && combinedData.TryGetValue("en-US", out base_data))
								{
									contents.Write((byte)1);
									contents.Write("en-US");
									contents.Write(base_data);
								}
								else
								{
									contents.Write((byte)0);
								}
								// The compressed contents follow the ushort message type.
								bb.WriteCompressed(contents);
							}
							TranslationPackages[locale.Key] = bb.ToArray();
							bb.Reset();
						}
					}
				}
			}
			// Convert is meant to run once; after this, QueueLocalePatch would throw, because
			// locking a null object throws.
			queuedLocalesLock = null;
		}

		/// <summary>
		/// Only the sentences, types and typeuses sections are merged; other keys in toMerge are
		/// ignored.
		/// </summary>
		static void MergeLocales(JSONNode goal, JSONNode toMerge)
		{
			if (toMerge.HasChild("sentences"))
			{
				if (goal.HasChild("sentences")) {
					MergeSentences(goal["sentences"], toMerge["sentences"]);
				}
				else
				{
					goal["sentences"] = toMerge["sentences"];
				}
			}
			
			if (toMerge.HasChild("types"))
			{
				if (goal.HasChild("types")) {
					MergeTypes(goal["types"], toMerge["types"]);
				}
				else
				{
					goal["types"] = toMerge["types"];
				}
			}

			if (toMerge.HasChild("typeuses"))
			{
				if (goal.HasChild("typeuses")) {
					MergeTypes(goal["typeuses"], toMerge["typeuses"]);
				}
				else
				{
					goal["typeuses"] = toMerge["typeuses"];
				}
			}
		}

		/// <summary>
		/// Value leaves overwrite, nested objects merge recursively, and new keys are added. For
		/// goal {a:{x:1}} and toMerge {a:{y:2}}, the result is {a:{x:1,y:2}}.
		/// </summary>
		static void MergeSentences(JSONNode goal, JSONNode toMerge)
		{
			foreach (KeyValuePair<string, JSONNode> kvp in toMerge.LoopObject())
			{
				if (kvp.Value.NodeType == Welremex.JSON.NodeType.Value)
				{
					goal[kvp.Key] = kvp.Value; //value takes precedence
				}
				else if (goal.HasChild(kvp.Key))
				{
					MergeSentences(goal[kvp.Key], kvp.Value);
				}
				else
				{
					goal[kvp.Key] = kvp.Value;
				}
			}
		}

		/// <summary>
		/// Shallow: each top-level entry replaces the goal's entry as a whole.
		/// </summary>
		static void MergeTypes(JSONNode goal, JSONNode toMerge)
		{
			foreach (KeyValuePair<string, JSONNode> kvp in toMerge.LoopObject())
			{
				goal[kvp.Key] = kvp.Value;
			}
		}
	}
}
