/*
 * Describes a crafting recipe as lists of required and resulting items plus a default limit,
 * priority and optional flag, read from JSON or built in code. Against an owner's stockpile and
 * recipe settings, ShouldBeMade counts the crafts still needed to reach the limit, and CanBeMade
 * counts the crafts the stock allows. MatchRecipe combines both over a recipe list. It picks a
 * random craftable recipe of the highest priority, or else a needed recipe that lacks materials.
 * The ToBytes methods write a recipe for clients.
 */
using Welremex;
using System.Collections.Generic;
using System;

public class Recipe
{
    /// <summary>
    /// Result of MatchRecipe: the chosen recipe, how many times to craft it, and how many needed
    /// and craftable recipes were counted.
    /// </summary>
    public struct RecipeMatch<T> where T : Recipe
    {
        public T FoundRecipe;
        public int FoundRecipeCount;
        public RecipeMatchType MatchType;
        public int NeededRecipesCount;
        public int CraftableNeededRecipesCount;
    }

    public enum RecipeMatchType : byte
    {
        Invalid = 0,
        FoundCraftable = 1,
        FoundMissingRequirements = 2,
        AllDone = 3
    }

    List<InventoryItem> requirements;
    List<InventoryItem> results;
    string name;

    int defaultLimit;
    int defaultPriority;

    bool isOptional;

    /// <summary>
    /// A missing name throws DataMisalignedException; requires and results are read as arrays.
    /// </summary>
    public Recipe(Welremex.JSON.JSONNode node)
    {
        if (!node.TryGetAs("name", out this.name))
        {
            throw new DataMisalignedException("Expected recipe to have \"name\" key");
        }

        // 2000000000 serves as the no-limit default, and ShouldBeMade leaves it unscaled by result
        // amount.
        node.TryGetAsOrDefault<int>("defaultLimit", out this.defaultLimit, 2000000000);
        node.TryGetAsOrDefault<int>("defaultPriority", out this.defaultPriority, 0);

        node.TryGetAsOrDefault<bool>("isOptional", out this.isOptional, false);

        Welremex.JSON.JSONNode requirementsNode = node["requires"];
        Welremex.JSON.JSONNode resultsNode = node["results"];

        requirements = new List<InventoryItem>(requirementsNode.ChildCount);
        results = new List<InventoryItem>(resultsNode.ChildCount);

        foreach (Welremex.JSON.JSONNode subNode in requirementsNode.LoopArray())
        {
            InventoryItem item = new InventoryItem(subNode);
            // Entries with type 0 or an amount of 0 or less are logged and dropped, so the lists
            // can be shorter than the JSON arrays.
            if (item.Type == 0 ||
                item.Amount <= 0)
            {
                Log.WriteWarning("Invalid requirement for recipe: {0} (type unknown or amount <= 0)", name);
            }
            else
            {
                requirements.Add(item);
            }
        }

        foreach (Welremex.JSON.JSONNode subNode in resultsNode.LoopArray())
        {
            InventoryItem item = new InventoryItem(subNode);
            if (item.Type == 0 ||
                item.Amount <= 0)
            {
                Log.WriteWarning("Invalid result for recipe: {0} (type unknown or amount <= 0)", name);
            }
            else
            {
                results.Add(item);
            }
        }
    }

    /// <summary>
    /// The lists are stored as given, not copied, so later changes by the caller show through.
    /// </summary>
    public Recipe(string name,
                  List<InventoryItem> requirements,
                  List<InventoryItem> results,
                  int defaultLimit = 2000000000,
                  bool isOptional = false,
                  int defaultPriority = 0)
    {
        this.name = name;
        this.requirements = requirements;
        this.results = results;

        this.defaultLimit = defaultLimit;
        this.isOptional = isOptional;
        this.defaultPriority = defaultPriority;
    }

    public List<InventoryItem> Requirements { get { return requirements; } }
    public List<InventoryItem> Results { get { return results; } }
    public string Name { get { return name; } }
    public int DefaultLimit { get { return defaultLimit; } }
    public int DefaultPriority { get { return defaultPriority; } }
    public bool IsOptional { get { return isOptional; } }

    /// <summary>
    /// Tries to get the missing requirement of the player. Returns air (0) if there's none.
    /// </summary>
    /// <returns>The type id of a missing requirement or air if none is missing.</returns>
    public virtual ushort FindMissingType(Players.Player p)
    {
        // Returns the first requirement, in list order, that the owner's stockpile does not
        // contain.
        Stockpile stockpile = Stockpile.GetStockPile(p);
        for (int i = 0; i < this.requirements.Count; i++)
        {
            if (!stockpile.Contains(requirements[i]))
            {
                return requirements[i].Type;
            }
        }
        return 0;
    }

    /// <summary>
    /// Quick check if the inventory has the necessary materials to craft this and the pile still needs it
    /// </summary>
    /// <param name="inventory"> the inventory holding the requirements. </param>
    public virtual bool IsPossible(Stockpile pile, NPC.NPCInventory inventory)
    {
        // Requires both that the NPC inventory holds every requirement and that the owner's
        // settings still want at least one craft.
        return inventory.Contains(this.Requirements) && ShouldBeMade(pile) > 0;
    }

    //How many times should this recipe be crafted
    public virtual int ShouldBeMade(Stockpile pile, RecipeStorage.PlayerRecipeStorage playerStorage = null)
    {
        // Returns the crafts needed by the result furthest below its limit. The limit comes from
        // the owner's setting for this recipe and counts crafts, so it is scaled to items by each
        // result amount.
        int amount = int.MinValue;
        bool found = false;
        if (playerStorage == null)
        {
            playerStorage = RecipeStorage.GetPlayerStorage(pile.Owner);
        }
        for (int i = 0; i < this.results.Count; i++)
        {
            int itemCount = pile.AmountContained(results[i].Type);
            int limit = playerStorage.GetRecipeSetting(this.Name, this).Limit;
            // Multiplying the 2000000000 no-limit value would overflow int for any amount above 1,
            // so it stays unscaled.
            if (limit < 2000000000)
            {
                limit *= results[i].Amount;
            }

            // Results above the limit are ignored; a result exactly at the limit counts as found
            // but needs 0.
            if (limit < itemCount)
            {
                continue;
            }

            found = true;

            int needed = limit - itemCount;
            // Example: a limit of 10 crafts at 4 items each gives 40; with 30 in stock 10 items
            // are needed, and (10 + 3) / 4 gives 3 crafts.
            needed = (needed + results[i].Amount - 1) / results[i].Amount;//integer ceil
            amount = Welremex.Math.Max(needed, amount);
        }

        // An empty results list also gives 0.
        return (found ? amount : 0);//is 0 if every result is above its limit.
    }

    /// <summary>
    /// Writes only the first result, so a recipe with no results cannot be written this way; the
    /// requirement count and each type and amount follow.
    /// </summary>
    public virtual void ToBytesPlayerCraftable(ByteBuilder b)
    {
        b.WriteVariable(this.results[0].Type);
        b.WriteVariable((uint)this.results[0].Amount);
        b.WriteVariable((uint)this.requirements.Count);
        for (int i = 0; i < this.requirements.Count; i++)
        {
            b.WriteVariable(this.requirements[i].Type);
            b.WriteVariable((uint)this.requirements[i].Amount);
        }
    }

    /// <summary>
    /// Layout: name, requirement count with type and amount pairs, result count with pairs, then
    /// the setting's limit and priority.
    /// </summary>
    public virtual void ToBytesLimitRecipe(ByteBuilder b, RecipeStorage.RecipeSetting settings)
    {
        b.Write(this.name);

        b.WriteVariable((uint)requirements.Count);
        for (int i = 0; i < requirements.Count; i++)
        {

            b.WriteVariable(requirements[i].Type);
            b.WriteVariable((uint)requirements[i].Amount);
        }

        b.WriteVariable((uint)results.Count);
        for (int i = 0; i < results.Count; i++)
        {
            b.WriteVariable(results[i].Type);
            b.WriteVariable((uint)results[i].Amount);
        }

        b.WriteVariable(settings.Limit);
        b.WriteVariable(settings.Priority);
    }

    //How many times can this recipe be crafted
    public virtual int CanBeMade(Stockpile pile)
    {
        // Starts at int.MaxValue, so a recipe with no requirements reports that value.
        int recipesPossible = int.MaxValue;

        for (int i = 0; i < this.Requirements.Count; i++)
        {
            InventoryItem requirement = this.Requirements[i];
            int itemCount = pile.AmountContained(requirement.Type);
            if (itemCount >= requirement.Amount)
            {
                // Each requirement allows count / amount crafts and the smallest wins: needing 3
                // of one item with 10 in stock allows 3, needing 2 of another with 5 allows 2, so
                // the recipe can be made 2 times.
                recipesPossible = Welremex.Math.Min(itemCount / requirement.Amount, recipesPossible);
            }
            else
            {
                // Any requirement short of even one craft makes the recipe impossible.
                return 0;
            }
        }

        return recipesPossible;
    }

    /// <summary>
    /// Shares the other recipe's lists rather than copying them.
    /// </summary>
    public virtual void CopySettingsFrom(Recipe recipe)
    {
        this.requirements = recipe.requirements;
        this.results = recipe.results;
        this.name = recipe.name;
        this.defaultLimit = recipe.defaultLimit;
        this.defaultPriority = recipe.defaultPriority;
        this.isOptional = recipe.isOptional;
    }

    public static RecipeMatch<TRecipe> MatchRecipe<TRecipe, TList>(TList recipes, Stockpile pile)
        where TRecipe : Recipe
        where TList : IList<TRecipe>
    {
        RecipeMatch<TRecipe> recipeMatch;
        recipeMatch = new RecipeMatch<TRecipe>();
        // Settings are looked up once from the pile owner's storage and shared by every
        // ShouldBeMade call.
        RecipeStorage.PlayerRecipeStorage playerStorage = RecipeStorage.GetPlayerStorage(pile.Owner);
        // maxPriority starts at int.MinValue and rises only when a needed recipe is also
        // craftable, so CraftableNeededRecipesCount ends as the number of craftable needed recipes
        // at the highest such priority. NeededRecipesCount counts needed recipes whose priority
        // reached the bar when they were checked, which can include some below the final bar.
        int maxPriority = int.MinValue;
        int recipeCount = recipes.Count;
        for (int i = 0; i < recipeCount; i++)
        {
            TRecipe recipe = recipes[i];
            RecipeStorage.RecipeSetting recipeSetting = playerStorage.GetRecipeSetting(recipe.Name, recipe);
            if (recipeSetting.Priority >= maxPriority)
            {
                if (recipe.ShouldBeMade(pile, playerStorage) > 0)
                {
                    recipeMatch.NeededRecipesCount++;
                    if (recipe.CanBeMade(pile) > 0)
                    {
                        if (recipeSetting.Priority > maxPriority)
                        {
                            maxPriority = recipeSetting.Priority;
                            recipeMatch.CraftableNeededRecipesCount = 1;
                        }
                        else
                        {
                            recipeMatch.CraftableNeededRecipesCount++;
                        }
                    }
                }
            }
        }
        // Nothing needed means every recipe is at or above its limit.
        if (recipeMatch.NeededRecipesCount == 0)
        {
            recipeMatch.MatchType = Recipe.RecipeMatchType.AllDone;
            return recipeMatch;
        }
        int selectedCraftingNumber;
        if (recipeMatch.CraftableNeededRecipesCount > 0)
        {
            // Picks one of the craftable recipes at maxPriority and walks the list counting down.
            // With craftable A and C and a pick of 1, A lowers it to 0 and C is returned.
            selectedCraftingNumber = Welremex.Random.Next(0, recipeMatch.CraftableNeededRecipesCount);
            recipeMatch.MatchType = Recipe.RecipeMatchType.FoundCraftable;
            for (int m = 0; m < recipeCount; m++)
            {
                recipeMatch.FoundRecipe = recipes[m];
                if (playerStorage.GetRecipeSetting(recipeMatch.FoundRecipe.Name, recipeMatch.FoundRecipe).Priority == maxPriority)
                {
                    recipeMatch.FoundRecipeCount = recipeMatch.FoundRecipe.ShouldBeMade(pile, playerStorage);
                    if (recipeMatch.FoundRecipeCount > 0)
                    {
                        // The craft count is capped by what the stock allows.
                        recipeMatch.FoundRecipeCount = Welremex.Math.Min(recipeMatch.FoundRecipeCount, recipeMatch.FoundRecipe.CanBeMade(pile));
                        if (recipeMatch.FoundRecipeCount > 0)
                        {
                            if (selectedCraftingNumber-- == 0)
                            {
                                return recipeMatch;
                            }
                        }
                    }
                }
            }
            return recipeMatch;
        }
        // No needed recipe is craftable, so the pick is made among all recipes still needed,
        // whatever their priority.
        selectedCraftingNumber = Welremex.Random.Next(0, recipeMatch.NeededRecipesCount);
        recipeMatch.MatchType = Recipe.RecipeMatchType.FoundMissingRequirements;
        for (int l = 0; l < recipeCount; l++)
        {
            recipeMatch.FoundRecipe = recipes[l];
            recipeMatch.FoundRecipeCount = recipeMatch.FoundRecipe.ShouldBeMade(pile, playerStorage);
            if (recipeMatch.FoundRecipeCount > 0)
            {
                if (selectedCraftingNumber-- == 0)
                {
                    return recipeMatch;
                }
            }
        }
        return recipeMatch;
    }

    /// <summary>
    /// The file must hold a JSON array of recipe objects; an entry without a name throws out of
    /// this method.
    /// </summary>
    public static List<Recipe> LoadRecipes(string path)
    {
        List<Recipe> recipes = new List<Recipe>();

        Welremex.JSON.JSONNode node = Welremex.JSON.JSON.Deserialize(path, true);

        foreach (Welremex.JSON.JSONNode n in node.LoopArray())
        {
            //add recipe
            recipes.Add(new Recipe(n));
        }

        return recipes;
    }

    /// <summary>
    /// Produces text like (Recipe:{2*a,} --&gt; {1*b,}} with item names looked up from their types;
    /// the closing braces are appended literally.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("(Recipe:{");

        for (int i = 0; i < this.requirements.Count; i++)
        {
            sb.AppendFormat("{0}*{1},", this.requirements[i].Amount, ItemTypes.IndexLookup.GetName(this.requirements[i].Type));
        }

        sb.Append("} --> {");

        for (int i = 0; i < this.results.Count; i++)
        {
            sb.AppendFormat("{0}*{1},", this.results[i].Amount, ItemTypes.IndexLookup.GetName(this.results[i].Type));
        }

        sb.Append("}}");

        return sb.ToString();
    }
};
