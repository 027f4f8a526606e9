/*
 * Keeps the server-wide recipe registry and each player's recipe limits, priorities and unlocked
 * optional recipes. Recipes are grouped by a limit-type identifier into default and optional
 * lists. These lists are filled either directly or by the ReadRecipes callback, which applies JSON
 * patch files parsed on worker threads and then the queued block-to-limit-type mappings. A
 * per-player PlayerRecipeStorage keeps only settings that differ from a recipe's defaults, and it
 * is saved and loaded with the player. SendLimits and SendLimitsMapping turn this state into
 * compressed client messages, and AvailableRecipesIList presents one limit type's recipes as a
 * read-only list.
 */
using System.Collections.Generic;
using System.Collections;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using static Players;
using System.Threading;
using General.Networking;

[ModLoader.ModManager]
public static class RecipeStorage
{
    /// <summary>
    /// Registry of every recipe by Name; AddRecipe refuses duplicate names.
    /// </summary>
    public static Dictionary<string, Recipe> Recipes { get { return recipeStorage; } }
    public static Dictionary<Player, PlayerRecipeStorage> PerPlayerStorage { get { return perPlayerStorage; } }
    /// <summary>
    /// Maps a limit-type identifier to the recipes shown to all players; filled by
    /// AddDefaultLimitTypeRecipe.
    /// </summary>
    public static Dictionary<string, List<Recipe>> DefaultRecipesPerLimitType { get { return defaultRecipesPerLimitType; } }
    /// <summary>
    /// Maps a limit-type identifier to recipes that are shown only after a player has unlocked
    /// them.
    /// </summary>
    public static Dictionary<string, List<Recipe>> OptionalRecipesPerLimitType { get { return optionalRecipesPerLimitType; } }
    /// <summary>
    /// Maps a block name to a limit-type identifier; SendLimitsMapping serializes this to clients.
    /// </summary>
    public static Dictionary<string, string> BlockNameToLimitTypeMapping { get { return blockNameToLimitTypeMapping; } }

    private static Dictionary<Player, PlayerRecipeStorage> perPlayerStorage = new Dictionary<Player, PlayerRecipeStorage>();
    private static Dictionary<string, List<Recipe>> defaultRecipesPerLimitType = new Dictionary<string, List<Recipe>>();
    private static Dictionary<string, List<Recipe>> optionalRecipesPerLimitType = new Dictionary<string, List<Recipe>>();
    private static Dictionary<string, Recipe> recipeStorage = new Dictionary<string, Recipe>();
    private static Dictionary<string, string> blockNameToLimitTypeMapping = new Dictionary<string, string>();

    /// <summary>
    /// One player's overridden settings and unlocked optional recipe names. Count is the number of
    /// overridden recipes, not the number of recipes in general.
    /// </summary>
    public class PlayerRecipeStorage
    {
        private readonly Player player;
        /// <summary>
        /// Holds only settings that differ from a recipe's defaults; SetRecipeSetting removes an
        /// entry once it matches the defaults again.
        /// </summary>
        private readonly Dictionary<string, RecipeSetting> limits = new Dictionary<string, RecipeSetting>();
        private readonly HashSet<string> unlockedRecipes = new HashSet<string>();

        public PlayerRecipeStorage(Player player)
        {
            this.player = player;
        }

        public Player Player { get { return player; } }
        public int Count { get { return limits.Count; } }
        public Dictionary<string, RecipeSetting> Limits { get { return limits; } }
        public HashSet<string> UnlockedRecipes { get { return unlockedRecipes; } }

        /// <summary>
        /// Returns the player's override if one exists. Otherwise it returns the recipe's default
        /// limit and priority, taken from recipe when passed or looked up by name. An unknown name
        /// with no recipe passed logs an error and yields RecipeSetting.Default, which is limit 0
        /// and priority 0.
        /// </summary>
        public RecipeSetting GetRecipeSetting(string recipeName, Recipe recipe = null)
        {
            RecipeSetting recipeSetting;
            if (limits.TryGetValue(recipeName, out recipeSetting))
            {
                return recipeSetting;
            }
            else if (recipe != null || recipeStorage.TryGetValue(recipeName, out recipe))
            {
                return new RecipeSetting(recipe);
            }
            else
            {
                Log.WriteError("Invalid recipe: {0}", recipeName);
                return RecipeSetting.Default;
            }
        }

        /// <summary>
        /// A single box shared by every PlayerRecipeStorage and reused on each call to hand the
        /// setting to the callbacks.
        /// </summary>
        static Box<RecipeSetting> settingsBox = new Box<RecipeSetting>();
        public void SetRecipeSetting(string recipeName, RecipeSetting settings)
        {
            // High values are clamped to 2,000,000,000 first, so only negative limits are
            // rejected, with a chat message to the player.
            settings.Limit = Math.Min(settings.Limit, 2000000000);
            if (settings.Limit < 0)
            {
                Welremex.Chatting.Chat.Send(player, "Can't set limit to lower than zero", Welremex.Chatting.ChatSenderType.Server);
                return;
            }
            Recipe recipe;
            if (!TryGetRecipe(recipeName, out recipe))
            {
                Log.WriteError("Invalid recipe: {0}", recipeName);
                return;
            }
            // Callbacks for OnPlayerRecipeSettingChanged receive the box and may replace the
            // setting; the value read back after them is the one stored.
            settingsBox.item1 = settings;
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnPlayerRecipeSettingChanged, this, recipe, settingsBox);
            settings = settingsBox.item1;
            // Example: for a recipe with default limit 10 and priority 0, setting limit 10 and
            // priority 0 drops its entry, so GetJSON saves only real overrides.
            if (settings.Limit == recipe.DefaultLimit && settings.Priority == recipe.DefaultPriority)
                limits.Remove(recipeName);
            else
                limits[recipeName] = settings;
        }

        public void SetLimit(string recipeName, int value)
        {
            // Starts from the current setting so the priority is kept. Because it goes through
            // SetRecipeSetting, clamping, callbacks and default pruning all apply.
            SetRecipeSetting(recipeName, GetRecipeSetting(recipeName).SetLimit(value));
        }

        public void SetPriority(string recipeName, int value)
        {
            SetRecipeSetting(recipeName, GetRecipeSetting(recipeName).SetPriority(value));
        }

        /// <summary>
        /// Writes one object per overridden recipe, keyed by recipe name, with limit and priority
        /// fields; LoadFromJSON reads the same shape.
        /// </summary>
        public JSONNode GetJSON()
        {
            JSONNode node = new JSONNode(NodeType.Object);
            foreach (var pair in limits)
            {
                node.SetAs(pair.Key, new JSONNode(NodeType.Object).SetAs("limit", pair.Value.Limit).SetAs("priority", pair.Value.Priority));
            }
            return node;
        }

        public void LoadFromJSON(JSONNode node)
        {
            foreach (var pair in node.LoopObject())
            {
                // Names that are not in the registry are skipped, so saved entries for unknown
                // recipes are dropped on load.
                if (recipeStorage.ContainsKey(pair.Key))
                {
                    // A bare number sets only the limit and keeps the current priority; an object
                    // sets both limit and priority.
                    if (pair.Value.NodeType == NodeType.Value)
                    {
                        SetLimit(pair.Key, pair.Value.GetAs<int>());
                    }
                    else
                    {
                        SetRecipeSetting(pair.Key, new RecipeSetting(pair.Value.GetAs<int>("limit"), pair.Value.GetAs<int>("priority")));
                    }
                }
            }
        }

        public bool IsRecipeAvailable(string recipeName)
        {
            return unlockedRecipes.Contains(recipeName);
        }

        /// <summary>
        /// Adds or removes the name. When a limitType is given and the player receives data, that
        /// limit type's list is resent so the client sees the change.
        /// </summary>
        public void SetRecipeAvailability(string recipeName, bool state, string limitType = null)
        {
            if (state) unlockedRecipes.Add(recipeName);
            else unlockedRecipes.Remove(recipeName);
            if (limitType != null && player.ShouldSendData)
            {
                RecipeStorage.SendLimits(player, limitType);
            }
        }

        /// <summary>
        /// Returns a view that reads the registry and this storage on each access rather than
        /// copying the recipes.
        /// </summary>
        public AvailableRecipesIList<T> GetAvailableRecipes<T>(string limitType) where T : Recipe
        {
            return new AvailableRecipesIList<T>(this, limitType);
        }
    }

    /// <summary>
    /// A limit and priority pair; SetLimit and SetPriority return changed copies rather than
    /// modifying this value.
    /// </summary>
    public struct RecipeSetting
    {
        public readonly static RecipeSetting Default = new RecipeSetting(0, 0);

        public int Limit;
        public int Priority;

        public RecipeSetting(int limit, int priority)
        {
            this.Limit = limit;
            this.Priority = priority;
        }

        public RecipeSetting(Recipe recipe) : this(recipe.DefaultLimit, recipe.DefaultPriority)
        {

        }

        public RecipeSetting SetLimit(int limit)
        {
            return new RecipeSetting(limit, Priority);
        }

        public RecipeSetting SetPriority(int priority)
        {
            return new RecipeSetting(Limit, priority);
        }
    }

    /// <summary>
    /// Cached serialized mapping message; AddBlockToRecipeMapping sets it to null so the next
    /// SendLimitsMapping rebuilds it.
    /// </summary>
    static byte[] limitMappingPackage;

    /// <summary>
    /// Creates and registers an empty storage on the first request, so it never returns null.
    /// </summary>
    public static RecipeStorage.PlayerRecipeStorage GetPlayerStorage(Player player)
    {
        RecipeStorage.PlayerRecipeStorage playerStorage;
        if (!perPlayerStorage.TryGetValue(player, out playerStorage))
            perPlayerStorage[player] = playerStorage = new PlayerRecipeStorage(player);
        return playerStorage;
    }

    /// <summary>
    /// Refuses a name that is already registered and logs an error; callers use the false result to
    /// keep the recipe out of every list.
    /// </summary>
    public static bool AddRecipe(Recipe recipe)
    {
        if (recipeStorage.ContainsKey(recipe.Name))
        {
            Log.WriteError("Trying to overwrite recipe {0}, ignoring. Remove it explicitly before or choose a unique name.", recipe.Name);
            return false;
        }
        recipeStorage[recipe.Name] = recipe;
        return true;
    }

    public static bool TryGetRecipe(string name, out Recipe recipe)
    {
        return recipeStorage.TryGetValue(name, out recipe);
    }

    /// <summary>
    /// Removes the name from the registry dictionary only.
    /// </summary>
    public static bool RemoveRecipe(string name)
    {
        return recipeStorage.Remove(name);
    }

    public static bool TryGetOptionalRecipes(string limitType, out List<Recipe> recipes)
    {
        return optionalRecipesPerLimitType.TryGetValue(limitType, out recipes);
    }

    public static bool TryGetDefaultRecipes(string limitType, out List<Recipe> recipes)
    {
        return defaultRecipesPerLimitType.TryGetValue(limitType, out recipes);
    }

    /// <summary>
    /// Overwrites any earlier mapping for the block and invalidates the cached mapping packet.
    /// </summary>
    public static void AddBlockToRecipeMapping(string blockName, string identifier)
    {
        blockNameToLimitTypeMapping[blockName] = identifier;
        limitMappingPackage = null;
    }

    /// <summary>
    /// The recipe joins the limit type's default list only if AddRecipe accepted its name; the list
    /// is created on first use.
    /// </summary>
    public static void AddDefaultLimitTypeRecipe(string identifier, Recipe recipe)
    {
        if (AddRecipe(recipe))
        {
            List<Recipe> recipes;
            if (defaultRecipesPerLimitType.TryGetValue(identifier, out recipes))
            {
                recipes.Add(recipe);
            }
            else
            {
                defaultRecipesPerLimitType[identifier] = new List<Recipe>() { recipe };
            }
        }
    }

    /// <summary>
    /// Routes each recipe by IsOptional; recipes whose names are already registered are skipped by
    /// the Add methods.
    /// </summary>
    public static void AddLimitTypeRecipes(string identifier, IList<Recipe> recipes)
    {
        for(int i = 0; i < recipes.Count; i++)
        {
            if(recipes[i].IsOptional)
            {
                RecipeStorage.AddOptionalLimitTypeRecipe(identifier, recipes[i]);
            }
            else
            {
                RecipeStorage.AddDefaultLimitTypeRecipe(identifier, recipes[i]);
            }
        }
    }

    public static void AddOptionalLimitTypeRecipe(string identifier, Recipe recipe)
    {
        if (AddRecipe(recipe))
        {
            List<Recipe> recipes;
            if (optionalRecipesPerLimitType.TryGetValue(identifier, out recipes))
            {
                recipes.Add(recipe);
            }
            else
            {
                optionalRecipesPerLimitType[identifier] = new List<Recipe>() { recipe };
            }
        }
    }

    public static void SendLimitsMapping(Player player)
    {
        // Built once and reused for every player until the mapping changes.
        if (limitMappingPackage == null)
        {
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(ClientMessageType.LimitsTankMapping);
                using (ByteBuilder tankMappings = ByteBuilder.Get())
                {
                    // Packet layout: the entry count, then a block name and a limit type for each
                    // pair, all compressed after the message type.
                    tankMappings.WriteVariable((uint)blockNameToLimitTypeMapping.Count);
                    foreach (var pair in blockNameToLimitTypeMapping)
                    {
                        tankMappings.Write(pair.Key);
                        tankMappings.Write(pair.Value);
                    }
                    bytes.WriteCompressed(tankMappings);
                }
                limitMappingPackage = bytes.ToArray();
            }
        }
        NetworkWrapper.Send(limitMappingPackage, player.ID, NetworkMessageReliability.ReliableWithBuffering);
    }

    /// <summary>
    /// Sends the player's settings for one limit type. It writes all default recipes, then only the
    /// optional recipes the player has unlocked, each with the player's override or the recipe
    /// defaults.
    /// </summary>
    public static void SendLimits(Player player, string type)
    {
        var playerStorage = GetPlayerStorage(player);
        int numOptionalUnlocked = 0;
        // A missing default list leaves defaultRecipes null, which is counted as zero below.
        RecipeStorage.TryGetDefaultRecipes(type, out List<Recipe> defaultRecipes);
        if (RecipeStorage.TryGetOptionalRecipes(type, out List<Recipe> optionalRecipes))
        {
            for (var i = 0; i < optionalRecipes.Count; i++)
            {
                if (playerStorage.IsRecipeAvailable(optionalRecipes[i].Name))
                    numOptionalUnlocked++;
            }
        }

        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.Limits);
            using (ByteBuilder limits = ByteBuilder.Get())
            {
                // The count must match the entries written; for example, 3 defaults plus 2
                // unlocked out of 5 optionals write 5.
                limits.WriteVariable((uint)((defaultRecipes == null ? 0 : defaultRecipes.Count) + numOptionalUnlocked));
                if (defaultRecipes != null)
                {
                    for (int i = 0; i < defaultRecipes.Count; i++)
                    {
                        defaultRecipes[i].ToBytesLimitRecipe(limits, playerStorage.GetRecipeSetting(defaultRecipes[i].Name));
                    }
                }

                // The count can only be above zero when the optional lookup succeeded, so
                // optionalRecipes is non-null here.
                if (numOptionalUnlocked > 0)
                {
                    for (var i = 0; i < optionalRecipes.Count; i++)
                    {
                        if (playerStorage.IsRecipeAvailable(optionalRecipes[i].Name))
                            optionalRecipes[i].ToBytesLimitRecipe(limits, playerStorage.GetRecipeSetting(optionalRecipes[i].Name));
                    }
                }
                bytes.WriteCompressed(limits);
            }
            NetworkWrapper.Send(bytes.ToArray(), player.ID, NetworkMessageReliability.ReliableWithBuffering);
        }
    }

    /// <summary>
    /// Separate from RecipePlayer's fields of the same names; counts NPC recipe file loads still
    /// running on worker threads.
    /// </summary>
    static int queuedRecipePatchesLoadingAsync = 0;
    static object queuedRecipePatchesLock = new object();
    static List<NPCRecipePatch> queuedRecipePatches;
    /// <summary>
    /// Queues a json recipe definition file to be loaded with a patch type.
    /// </summary>
    /// <param name="filePath">The path to the file to be loaded</param>
    /// <param name="patchType">How to patch the recipes already loaded.</param>
    /// <param name="index">Order in which the patch is applied; lower goes first.</param>
    public static void QueueNPCRecipesFile(string filePath, ENPCRecipePatchType patchType, int index, string npcType)
    {
        // Incremented before the work is queued, so ReadRecipes waits for this file even before
        // the worker starts. The npcType becomes the limit-type identifier the parsed recipes are
        // filed under.
        Interlocked.Increment(ref queuedRecipePatchesLoadingAsync);
        ThreadManager.QueueUserWorkItem(() =>
        {
            try
            {
                JSONNode recipesJson = JSON.Deserialize(filePath, false);
                List<JSONNode> data = new List<JSONNode>(recipesJson.ChildCount);
                for (int i = 0; i < recipesJson.ChildCount; i++)
                    data.Add(recipesJson[i]);
                QueueNPCRecipes(new NPCRecipePatch(patchType, index, data, npcType));
            }
            finally
            {
                // Decremented in finally, so a failed parse still releases the wait in
                // ReadRecipes.
                Interlocked.Decrement(ref queuedRecipePatchesLoadingAsync);
            }
        });
    }

    public static void QueueNPCRecipes(NPCRecipePatch patch)
    {
        lock (queuedRecipePatchesLock)
        {
            if (queuedRecipePatches == null)
                queuedRecipePatches = new List<NPCRecipePatch>();
            queuedRecipePatches.Add(patch);
        }
    }

    /// <summary>
    /// Block-to-limit-type pairs held until ReadRecipes applies them after the recipe patches.
    /// </summary>
    static List<KeyValuePair<string, string>> queuedLimitsMapping;
    public static void QueueLimitsMapping(string block, string limitNPCType)
    {
        if (queuedLimitsMapping == null)
            queuedLimitsMapping = new List<KeyValuePair<string, string>>();
        queuedLimitsMapping.Add(new KeyValuePair<string, string>(block, limitNPCType));
    }

    /// <summary>
    /// One parsed file: its recipe nodes, the Index that orders it and the limit type its recipes
    /// belong to.
    /// </summary>
    public struct NPCRecipePatch
    {
        public ENPCRecipePatchType Type;
        public int Index;
        public List<JSONNode> Data;
        public string NPCType;

        public NPCRecipePatch(ENPCRecipePatchType type, int index, List<JSONNode> data, string npcType)
        {
            Type = type;
            Index = index;
            Data = data;
            NPCType = npcType;
        }
    }

    public enum ENPCRecipePatchType
    {
        AddOrReplace
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.recipenpcload")]
    [ModLoader.ModCallbackProvidesFor("welremex.server.loadresearchables")]
    private static void ReadRecipes()
    {
        // Atomic read of the counter; blocks until every queued NPC recipe file has been parsed,
        // polling every 50 ms.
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
                // Patches apply in ascending Index order; List.Sort is not stable, so patches with
                // equal Index have no guaranteed order between them.
                for (int p = 0; p < queuedRecipePatches.Count; p++)
                {
                    NPCRecipePatch patch = queuedRecipePatches[p];

                    switch (patch.Type)
                    {
                        case ENPCRecipePatchType.AddOrReplace:
                            {
                                for (int i = 0; i < patch.Data.Count; i++)
                                {
                                    Recipe newRecipe = new Recipe(patch.Data[i]);
                                    Recipe existing;
                                    // An existing name keeps its object and its place in any
                                    // lists, and only takes the new settings.
                                    if (TryGetRecipe(newRecipe.Name, out existing))
                                    {
                                        existing.CopySettingsFrom(newRecipe);
                                    }
                                    else
                                    {
                                        // A new recipe is registered and filed under the patch's
                                        // NPCType in either the default or the optional list.
                                        if (newRecipe.IsOptional)
                                            AddOptionalLimitTypeRecipe(patch.NPCType, newRecipe);
                                        else
                                            AddDefaultLimitTypeRecipe(patch.NPCType, newRecipe);
                                    }
                                }
                            }
                            break;
                        default:
                            Log.WriteWarning("Unexpected patch type: {0}", patch.Type);
                            break;
                    }
                }

                queuedRecipePatches = null;
            }
        }
        queuedRecipePatchesLock = null;

        // Mappings are applied after all recipe patches; each one clears the cached mapping
        // packet.
        if (queuedLimitsMapping != null)
        {
            for (int i = 0; i < queuedLimitsMapping.Count; i++)
                RecipeStorage.AddBlockToRecipeMapping(queuedLimitsMapping[i].Key, queuedLimitsMapping[i].Value);
        }
    }

    /// <summary>
    /// Read-only view over one limit type: default recipes first, then unlocked optional recipes in
    /// list order. Every member that would change the list throws NotSupportedException.
    /// </summary>
    public struct AvailableRecipesIList<T> : IList<T>, ICollection<T>, IEnumerable<T> where T : Recipe
    {
        private PlayerRecipeStorage storage;
        private string limitType;

        public AvailableRecipesIList(PlayerRecipeStorage storage, string limitType)
        {
            this.storage = storage;
            this.limitType = limitType;
        }

        /// <summary>
        /// Walks the lists on each access. Example with 2 defaults: index 3 becomes 1 after the
        /// defaults, and the loop returns the second optional recipe the player has unlocked,
        /// skipping locked ones. An index past the end throws ArgumentOutOfRangeException.
        /// </summary>
        public T this[int index] { get { 
                if (RecipeStorage.TryGetDefaultRecipes(limitType, out List<Recipe> defaultRecipes))
                {
                    if (index < defaultRecipes.Count) return (T)defaultRecipes[index];
                    index -= defaultRecipes.Count;
                }
                if (RecipeStorage.TryGetOptionalRecipes(limitType, out List<Recipe> optionalRecipes))
                {
                    for (int i = 0; i < optionalRecipes.Count; i++)
                    {
                        if (storage.IsRecipeAvailable(optionalRecipes[i].Name))
                        {
                            if (index-- == 0)
                                return (T)optionalRecipes[i];
                        }
                    }
                }
                throw new System.ArgumentOutOfRangeException();
            } set { throw new System.NotSupportedException(); } }

        /// <summary>
        /// Recounts the unlocked optional recipes on every call, so the result follows unlock
        /// changes.
        /// </summary>
        public int Count { get {
                int c = 0;
                if(RecipeStorage.TryGetDefaultRecipes(limitType, out List<Recipe> defaultRecipes))
                    c = defaultRecipes.Count;
                int o = 0;
                if (RecipeStorage.TryGetOptionalRecipes(limitType, out List<Recipe> optionalRecipes))
                {
                    for (int i = 0; i < optionalRecipes.Count; i++)
                    {
                        if (storage.IsRecipeAvailable(optionalRecipes[i].Name))
                            o++;
                    }
                }
                return c + o;
            } }

        public bool IsReadOnly { get { return true; } }

        public void Add(T item)
        {
            throw new System.NotSupportedException();
        }

        public void Clear()
        {
            throw new System.NotSupportedException();
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Count is read once; each element is then found by a fresh indexer walk.
            int count = Count;
            for (int i = 0; i < count; i++)
                array[arrayIndex + i] = this[i];
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The count is taken when enumeration starts, and each element costs a scan from the
            // start of the lists.
            int count = Count;
            for (int i = 0; i < count; i++)
                yield return this[i];
        }

        public int IndexOf(T item)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                // Compares references, so only the same recipe object matches.
                if (this[i] == item)
                    return i;
            }
            return -1;
        }

        public void Insert(int index, T item)
        {
            throw new System.NotSupportedException();
        }

        public bool Remove(T item)
        {
            throw new System.NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new System.NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }


    /// <summary>
    /// Only players who have a storage get a recipeLimits node, and it holds just their overrides.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnSavingPlayer, "welremex.server.saveplayerlimits")]
    private static void SavePlayer(JSONNode n, Player player)
    {
        if (perPlayerStorage.TryGetValue(player, out PlayerRecipeStorage playerStorage))
        {
            n.SetAs("recipeLimits", playerStorage.GetJSON());
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnLoadingPlayer, "welremex.server.loadplayerlimits")]
    private static void LoadPlayer(JSONNode n, Player player)
    {
        // Ignores a missing or non-object recipeLimits node; otherwise creates the storage if
        // needed and loads the saved settings into it.
        if (n.TryGetChild("recipeLimits", out JSONNode node) && node.NodeType == NodeType.Object)
        {
            if (!perPlayerStorage.TryGetValue(player, out PlayerRecipeStorage playerStorage))
            {
                playerStorage = new PlayerRecipeStorage(player);
                perPlayerStorage[player] = playerStorage;
            }
            playerStorage.LoadFromJSON(node);
        }
    }
}
