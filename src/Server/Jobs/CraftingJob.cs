using NPC;
using Server.NPCs;
using Shared;
using Welremex;
using Welremex.JSON;

namespace Server.Jobs
{
	/// <summary>
	/// A crafter at a block with crafting limits (RecipeStorage.BlockNameToLimitTypeMapping: a workbench crafts the
	/// "workbench" recipes). At the stockpile it picks a recipe by its owner's limits and priorities (Recipe.MatchRecipe
	/// over the recipes available to the owner) and takes what as many crafts as the limit still needs take; at the
	/// block it crafts them one by one, then brings the results back.
	/// </summary>
	public class CraftingJob : BlockJob
	{
		/// <summary>
		/// Seconds one craft takes.
		/// </summary>
		public const float CraftingCooldown = 3f;

		/// <summary>
		/// Seconds before a crafter with nothing to craft looks again.
		/// </summary>
		public const float WaitCooldown = 5f;

		string limitType;
		Recipe recipe;
		int toCraft;

		public CraftingJob()
		{
		}

		public CraftingJob(Vector3Int position, Players.Player owner, string limitType) : base(position, owner)
		{
			this.limitType = limitType;
		}

		public override NPCType NPCType { get { return NPCType.GetByKeyNameOrDefault("welremex.crafter"); } }

		/// <summary>
		/// The limit type of its block's recipes.
		/// </summary>
		public string LimitType { get { return limitType; } }

		public override void OnNPCAtStockpile(ref NPCBase.NPCState state)
		{
			Stockpile pile = Stockpile.GetStockPile(owner);
			Recipe.RecipeMatch<Recipe> match = Recipe.MatchRecipe<Recipe, RecipeStorage.AvailableRecipesIList<Recipe>>(
				RecipeStorage.GetPlayerStorage(owner).GetAvailableRecipes<Recipe>(limitType), pile);
			switch (match.MatchType)
			{
				case Recipe.RecipeMatchType.FoundCraftable:
					recipe = match.FoundRecipe;
					toCraft = match.FoundRecipeCount;
					for (int i = 0; i < recipe.Requirements.Count; i++)
					{
						InventoryItem needed = new InventoryItem(recipe.Requirements[i].Type, recipe.Requirements[i].Amount * toCraft);
						pile.TryRemove(needed);
						state.Inventory.Add(needed);
					}
					toStockpile = false;
					break;
				case Recipe.RecipeMatchType.FoundMissingRequirements:
					npc.SetIndicatorState(new IndicatorState(WaitCooldown, match.FoundRecipe.FindMissingType(owner), true, false));
					state.Cooldown = WaitCooldown;
					break;
				default:
					npc.SetIndicatorState(new IndicatorState(WaitCooldown, BlockTypes.Builtin.BuiltinBlocks.ErrorIdle));
					state.Cooldown = WaitCooldown;
					break;
			}
		}

		public override void OnNPCAtJob(ref NPCBase.NPCState state)
		{
			if (recipe != null && toCraft > 0 && state.Inventory.TryRemove(recipe.Requirements))
			{
				state.Inventory.Add(recipe.Results);
				toCraft--;
				state.Cooldown = CraftingCooldown;
				npc.SetIndicatorState(new IndicatorState(CraftingCooldown, recipe.Results[0].Type));
				if (toCraft > 0)
				{
					return;
				}
			}
			recipe = null;
			toCraft = 0;
			toStockpile = true;
			state.JobIsDone = true;
		}

		public override ITrackableBlock InitializeFromJSON(Players.Player player, JSONNode node)
		{
			limitType = node.GetAs<string>("limitType");
			return base.InitializeFromJSON(player, node);
		}

		public override JSONNode GetJSON()
		{
			JSONNode node = base.GetJSON();
			if (node != null)
			{
				node.SetAs("limitType", limitType);
			}
			return node;
		}
	}
}
