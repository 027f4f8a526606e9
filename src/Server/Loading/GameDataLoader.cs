using System.Collections.Generic;
using System.IO;

namespace Server.Loading
{
	/// <summary>
	/// Queues the game's own data files under gamedata/ with the loaders that apply them once a world is
	/// selected: the texture mapping and item types (ItemTypesServer), the player's and the NPCs' recipes
	/// (RecipePlayer, RecipeStorage) and the locales (Localization). Each NPC recipe file is named after the
	/// block whose limits it holds: gamedata/recipes/npc/workbench.json holds the workbench's recipes.
	/// The researchables of gamedata/science/ are registered when ScienceManager asks for them (OnAddResearchables).
	/// </summary>
	[ModLoader.ModManager]
	public static class GameDataLoader
	{
		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterModsLoaded, "welremex.server.queuegamedata")]
		private static void QueueGameData(List<ModLoader.ModDescription> mods)
		{
			ItemTypesServer.QueueTextureMappingFile("gamedata/textures/materials/blocks/textureMapping.json", 0);
			ItemTypesServer.QueueItemTypePatches("gamedata/types.json", ItemTypesServer.EItemTypePatchType.AddNewTypes, 0);
			RecipePlayer.QueuePlayerRecipesFile("gamedata/recipes/player.json", RecipePlayer.EPlayerRecipePatchType.AddOrReplace, 0);
			foreach (string file in Directory.GetFiles("gamedata/recipes/npc/", "*.json"))
			{
				string block = Path.GetFileNameWithoutExtension(file);
				RecipeStorage.QueueNPCRecipesFile(file, RecipeStorage.ENPCRecipePatchType.AddOrReplace, 0, block);
				RecipeStorage.QueueLimitsMapping(block, block);
			}
			foreach (string file in Directory.GetFiles("gamedata/localization/", "*.json"))
			{
				Server.Localization.Localization.QueueLocalePatchFile(file, 0);
			}
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnAddResearchables, "welremex.server.addresearchables")]
		private static void AddResearchables()
		{
			foreach (string file in Directory.GetFiles("gamedata/science/", "*.json"))
			{
				foreach (Server.Science.Researchable researchable in Server.Science.Researchable.LoadFile(file))
				{
					Server.Science.ScienceManager.RegisterResearchable(researchable);
				}
			}
		}
	}
}
