using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace Server.Science
{
	/// <summary>
	/// A research read from gamedata/science/*.json (an array of them): its "key", "icon" (optional), "iterations", the
	/// items each iteration takes from the stockpile ("requires": [{ "type", "amount" }]), the keys it "dependencies" on,
	/// and the optional "recipes" its completion unlocks: a player's recipe (RecipePlayer) or an NPC job's (RecipeStorage,
	/// by its limit type). GameDataLoader registers them with ScienceManager.
	/// </summary>
	public class Researchable : IResearchable
	{
		readonly string key;
		readonly string icon;
		readonly int iterations;
		readonly List<InventoryItem> requirements = new List<InventoryItem>();
		readonly List<string> dependencies = new List<string>();
		readonly List<string> recipes = new List<string>();

		public Researchable(JSONNode node)
		{
			key = node.GetAs<string>("key");
			node.TryGetAsOrDefault("icon", out icon, null);
			iterations = node.GetAsOrDefault("iterations", 1);
			JSONNode array;
			if (node.TryGetChild("requires", out array))
			{
				foreach (JSONNode child in array.LoopArray())
				{
					InventoryItem item = new InventoryItem(child);
					if (item.Type == 0 || item.Amount <= 0)
					{
						Log.WriteWarning("Invalid requirement for research: {0} (type unknown or amount <= 0)", key);
						continue;
					}
					requirements.Add(item);
				}
			}
			if (node.TryGetChild("dependencies", out array))
			{
				foreach (JSONNode child in array.LoopArray())
				{
					dependencies.Add(child.GetAs<string>());
				}
			}
			if (node.TryGetChild("recipes", out array))
			{
				foreach (JSONNode child in array.LoopArray())
				{
					recipes.Add(child.GetAs<string>());
				}
			}
		}

		public string GetKey()
		{
			return key;
		}

		public string GetIcon()
		{
			return icon;
		}

		public IList<string> GetDependencies()
		{
			return dependencies;
		}

		public IList<InventoryItem> GetScienceRequirements()
		{
			return requirements;
		}

		public int GetResearchIterationCount()
		{
			return iterations;
		}

		/// <summary>
		/// Unlocks the recipes for the player: as it completes the research, and again as it is loaded with it completed.
		/// </summary>
		public void OnResearchComplete(ScienceManagerPlayer manager, EResearchCompletionReason reason)
		{
			Players.Player player = manager.Player;
			for (int i = 0; i < recipes.Count; i++)
			{
				string name = recipes[i];
				if (RecipePlayer.OptionalRecipes.Exists(recipe => recipe.Name == name))
				{
					RecipePlayer.UnlockOptionalRecipe(player, name);
					continue;
				}
				string limitType = null;
				foreach (KeyValuePair<string, List<Recipe>> pair in RecipeStorage.OptionalRecipesPerLimitType)
				{
					if (pair.Value.Exists(recipe => recipe.Name == name))
					{
						limitType = pair.Key;
						break;
					}
				}
				if (limitType == null)
				{
					Log.WriteWarning("Research {0} unlocks recipe {1}, which is no optional recipe", key, name);
					continue;
				}
				RecipeStorage.GetPlayerStorage(player).SetRecipeAvailability(name, true, limitType);
			}
		}

		/// <summary>
		/// Reads the researchables of each file (an array).
		/// </summary>
		public static List<Researchable> LoadFile(string path)
		{
			List<Researchable> list = new List<Researchable>();
			JSONNode root;
			if (!JSON.Deserialize(path, out root, false))
			{
				Log.WriteError("Could not read researchables from {0}", path);
				return list;
			}
			foreach (JSONNode node in root.LoopArray())
			{
				list.Add(new Researchable(node));
			}
			return list;
		}
	}
}
