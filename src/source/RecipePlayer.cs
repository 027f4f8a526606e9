/*
 * Collects the recipes players can craft and sends each player the ones they have access to.
 * QueuePlayerRecipesFile parses JSON recipe files on worker threads into queued patches. The
 * ReadRecipes callback runs after item types are defined: it waits for those loads, applies the
 * patches in Index order and files each new recipe under DefaultRecipes or OptionalRecipes.
 * SendRecipes then serializes every default recipe, plus each optional recipe whose name the
 * player has unlocked through UnlockOptionalRecipe.
 */
using System.Collections.Generic;
using System.Threading;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using static Players;
using System;
using General.Networking;

[ModLoader.ModManager]
public static class RecipePlayer
{
    /// <summary>
    /// The only patch kind; ReadRecipes logs a warning for any other value.
    /// </summary>
    public enum EPlayerRecipePatchType
    {
        AddOrReplace
    }
    /// <summary>
    /// Recipes every player can craft; SendRecipes writes all of them to each client.
    /// </summary>
    public static List<Recipe> DefaultRecipes = new List<Recipe>();
    /// <summary>
    /// Recipes sent to a player only once their Name is in that player's set in
    /// UnlockedRecipesPerPlayer.
    /// </summary>
    public static List<Recipe> OptionalRecipes = new List<Recipe>();
    /// <summary>
    /// Names of unlocked optional recipes per player; a player's set is created on the first unlock
    /// and is not removed here.
    /// </summary>
    public static Dictionary<Player, HashSet<string>> UnlockedRecipesPerPlayer = new Dictionary<Player, HashSet<string>>();

    /// <summary>
    /// One parsed recipe file: its recipe JSON nodes, the patch kind and the Index that orders it
    /// among other patches.
    /// </summary>
    public struct PlayerRecipePatch
    {
        public EPlayerRecipePatchType Type;
        public int Index;
        public List<JSONNode> Data;

        public PlayerRecipePatch(EPlayerRecipePatchType type, int index, List<JSONNode> data)
        {
            Type = type;
            Index = index;
            Data = data;
        }
    }

    /// <summary>
    /// Patches waiting for ReadRecipes; QueuePlayerRecipes creates the list on first use, and it is
    /// reset to null once applied.
    /// </summary>
    private static List<PlayerRecipePatch> queuedRecipePatches;
    private static object queuedRecipePatchesLock = new object();
    /// <summary>
    /// Count of file loads still running on worker threads; ReadRecipes polls it until it reaches
    /// zero.
    /// </summary>
    private static int queuedRecipePatchesLoadingAsync = 0;

    public static void AddDefaultRecipe(Recipe recipe)
    {
        DefaultRecipes.Add(recipe);
    }

    public static void AddOptionalRecipe(Recipe recipe)
    {
        OptionalRecipes.Add(recipe);
    }

    public static void UnlockOptionalRecipe(Player player, string name)
    {
        HashSet<string> set;
        if (!UnlockedRecipesPerPlayer.TryGetValue(player, out set))
        {
            // Creates the set on this player's first unlock. Adding a name that is already present
            // changes nothing, but the full list is resent either way.
            UnlockedRecipesPerPlayer[player] = set = new HashSet<string>();
        }
        set.Add(name);
        SendRecipes(player);
    }

    public static void SendRecipes(Player player)
    {
        if (!player.ShouldSendData)
        {
            return;
        }
        HashSet<string> set;
        // Counted before writing because the entry count must precede the entries in the packet;
        // for example, 4 default recipes and 2 unlocked optionals give 6.
        int numOptionalUnlocked = 0;
        if (UnlockedRecipesPerPlayer.TryGetValue(player, out set))
        {
            for (int i = 0; i < OptionalRecipes.Count; i++)
            {
                if (set.Contains(OptionalRecipes[i].Name))
                    numOptionalUnlocked++;
            }
        }

        using (ByteBuilder byteBuilder = ByteBuilder.Get())
        {
            byteBuilder.Write(ClientMessageType.SendPlayerCraftables);
            using (ByteBuilder recipes = ByteBuilder.Get())
            {
                recipes.WriteVariable((uint)(DefaultRecipes.Count + numOptionalUnlocked));
                for (int i = 0; i < DefaultRecipes.Count; i++)
                    DefaultRecipes[i].ToBytesPlayerCraftable(recipes);
                // The count can only be above zero when the player's set was found, so set is
                // non-null inside this block.
                if (numOptionalUnlocked > 0)
                {
                    for (int i = 0; i < OptionalRecipes.Count; i++)
                    {
                        if (set.Contains(OptionalRecipes[i].Name))
                            OptionalRecipes[i].ToBytesPlayerCraftable(recipes);
                    }
                }
                // The recipe entries are built in a separate builder so the whole block can be
                // written compressed after the message type.
                byteBuilder.WriteCompressed(recipes);
            }

            NetworkWrapper.Send(byteBuilder.ToArray(), player, NetworkMessageReliability.Reliable);
        }
    }

    public static void QueuePlayerRecipesFile(string filePath, EPlayerRecipePatchType patchType, int index)
    {
        // Incremented before the work item is queued, so ReadRecipes already waits for this file
        // even if the worker has not started yet.
        Interlocked.Increment(ref queuedRecipePatchesLoadingAsync);
        ThreadManager.QueueUserWorkItem(() =>
        {
            try
            {
                JSONNode recipesJson = JSON.Deserialize(filePath, false);
                // Each child of the file's root node becomes one recipe definition in the patch.
                List<JSONNode> data = new List<JSONNode>(recipesJson.ChildCount);
                for (int i = 0; i < recipesJson.ChildCount; i++)
                    data.Add(recipesJson[i]);
                QueuePlayerRecipes(new PlayerRecipePatch(patchType, index, data));
            }
            finally
            {
                // Decremented in finally, so a file that fails to parse still lets ReadRecipes
                // stop waiting.
                Interlocked.Decrement(ref queuedRecipePatchesLoadingAsync);
            }
        });
    }

    public static void QueuePlayerRecipes(PlayerRecipePatch patch)
    {
        lock (queuedRecipePatchesLock)
        {
            if (queuedRecipePatches == null)
                queuedRecipePatches = new List<PlayerRecipePatch>();
            queuedRecipePatches.Add(patch);
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.recipeplayerload")]
    [ModLoader.ModCallbackProvidesFor("welremex.server.loadresearchables")]
    private static void ReadRecipes()
    {
        // CompareExchange with equal values is an atomic read of the counter; polling every 50 ms
        // blocks this callback until every queued file has been parsed.
        while (Interlocked.CompareExchange(ref queuedRecipePatchesLoadingAsync, 0, 0) > 0)
        {
            Log.Write("Waiting for player recipe patches to load...");
            System.Threading.Thread.Sleep(50);
        }
        lock (queuedRecipePatchesLock)
        {
            if (queuedRecipePatches != null)
            {
                // sorting in case we support patches inserting array elements.
                queuedRecipePatches.Sort((a, b) => a.Index.CompareTo(b.Index));
                // Patches run in ascending Index order, so a later patch's values overwrite an
                // earlier one's for the same recipe name.
                for (int p = 0; p < queuedRecipePatches.Count; p++)
                {
                    PlayerRecipePatch patch = queuedRecipePatches[p];

                    switch (patch.Type)
                    {
                        case EPlayerRecipePatchType.AddOrReplace:
                            {
                                for (int i = 0; i < patch.Data.Count; i++)
                                {
                                    Recipe newRecipe = new Recipe(patch.Data[i]);
                                    Recipe existing;
                                    // A name already in RecipeStorage keeps its object and only
                                    // takes the new settings; it is not added to DefaultRecipes or
                                    // OptionalRecipes again.
                                    if (RecipeStorage.TryGetRecipe(newRecipe.Name, out existing))
                                    {
                                        existing.CopySettingsFrom(newRecipe);
                                    }
                                    else if (RecipeStorage.AddRecipe(newRecipe))
                                    {
                                        // Only recipes that RecipeStorage accepted reach the
                                        // craftable lists, so this path adds each name to them at
                                        // most once.
                                        if (newRecipe.IsOptional)
                                            OptionalRecipes.Add(newRecipe);
                                        else
                                            DefaultRecipes.Add(newRecipe);
                                    }
                                }
                            }
                            break;
                        default:
                            Log.WriteWarning("Unexpected patch type: {0}", patch.Type);
                            break;
                    }
                }

                // Clearing the queue releases the applied JSON data.
                queuedRecipePatches = null;
            }
        }
        queuedRecipePatchesLock = null;
    }
}
