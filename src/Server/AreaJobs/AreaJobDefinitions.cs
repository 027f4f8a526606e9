using System.Collections.Generic;
using Server.GrowableBlocks;
using Welremex;
using Welremex.JSON;

namespace Server.AreaJobs
{
	/// <summary>
	/// Registers the area job definitions of gamedata/areajobs.json with AreaJobTracker before it loads the saved areas:
	/// each under its identifier, of its kind ("job": builder, digger or farm, whose "growable" names one of
	/// gamedata/growables.json).
	/// </summary>
	[ModLoader.ModManager]
	public static class AreaJobDefinitions
	{
		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.registerareajobdefinitions")]
		[ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
		[ModLoader.ModCallbackDependsOn("welremex.server.registergrowabledefinitions")]
		[ModLoader.ModCallbackProvidesFor("welremex.server.loadareajobs")]
		static void Register()
		{
			JSONNode root;
			if (!JSON.Deserialize("gamedata/areajobs.json", out root, false))
			{
				return;
			}
			foreach (KeyValuePair<string, JSONNode> entry in root.LoopObject())
			{
				AreaJobDefinition definition = null;
				switch (entry.Value.GetAsOrDefault("job", ""))
				{
					case "builder":
						definition = new BuilderAreaJobDefinition(entry.Key, entry.Value);
						break;
					case "digger":
						definition = new DiggerAreaJobDefinition(entry.Key, entry.Value);
						break;
					case "farm":
						GrowableBlockDefinition growable;
						if (GrowableBlockDefinitions.TryGet(entry.Value.GetAsOrDefault("growable", ""), out growable))
						{
							definition = new FarmAreaJobDefinition(entry.Key, entry.Value, growable);
						}
						break;
				}
				if (definition == null)
				{
					Log.WriteError("Area job {0}: unknown job or growable", entry.Key);
					continue;
				}
				AreaJobTracker.RegisterAreaJobDefinition(definition);
			}
		}
	}
}
