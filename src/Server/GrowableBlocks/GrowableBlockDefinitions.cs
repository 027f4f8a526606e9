/*
 * Reads each top-level entry of gamedata/growables.json as a growable definition keyed by its
 * name, keeps it for lookup through TryGet and registers it with GrowableBlockManager; the
 * callback attributes order this after item types are defined and before the growable blocks load.
 */
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace Server.GrowableBlocks
{
	/// <summary>
	/// Registers the plants of gamedata/growables.json with GrowableBlockManager before it loads the growing blocks.
	/// </summary>
	[ModLoader.ModManager]
	public static class GrowableBlockDefinitions
	{
		static readonly Dictionary<string, GrowableBlockDefinition> byName = new Dictionary<string, GrowableBlockDefinition>();

		public static bool TryGet(string name, out GrowableBlockDefinition definition)
		{
			// Before Register has run, or when the file failed to load, this finds nothing and
			// returns false.
			return byName.TryGetValue(name, out definition);
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.registergrowabledefinitions")]
		[ModLoader.ModCallbackProvidesFor("welremex.server.growableblocks.loadblocks")]
		static void Register()
		{
			JSONNode root;
			// A failed read leaves byName empty and registers no growable.
			if (!JSON.Deserialize("gamedata/growables.json", out root, false))
			{
				return;
			}
			foreach (KeyValuePair<string, JSONNode> entry in root.LoopObject())
			{
				GrowableBlockDefinition definition = new GrowableBlockDefinition(entry.Key, entry.Value);
				// The indexer replaces an earlier entry with the same key instead of throwing as
				// Add would.
				byName[entry.Key] = definition;
				GrowableBlockManager.RegisterGrowableBlockType(definition);
			}
		}
	}
}
