using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Welremex;
using Welremex.Helpers;
using System.Linq;

public static partial class ModLoader
{
    /// <summary>
    /// ParseAssembly scans only types carrying this attribute for callback methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public class ModManagerAttribute : System.Attribute
    {
        public ModManagerAttribute()
        {
        }
    }

	/// <summary>
	/// For reducing garbage in the update loop methods, we cache arrays of the updater callback delegates.
	/// By caching we implicitly assume that all AssemblyLoaded callbacks happen before any update loop callbacks.
	/// </summary>
	private static Delegate[][] callBackCache;
    
    /// <summary>
    /// Indexed by the int value of EModCallbackType, and each dictionary maps callback identifiers
    /// to builders. It is null except while Initialize runs.
    /// </summary>
    private static Dictionary<string, CallbackBuilder>[] callBackBuilder;

	/// <summary>
	/// A mod callback is a static method in a class that has the attribute ModManagerAttribute.
	/// A method is marked by the attribute ModCallbackAttribute.
	/// Its argument and return types are used to cast it to the correct Action hook.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackAttribute : System.Attribute
    {
        /// <summary>
        /// AllowMultiple lets one method register for several callback types. Those registrations
        /// share one delegate and the same ProvidesFor and DependsOn lists.
        /// </summary>
        public ModCallbackAttribute(EModCallbackType type, string identifier)
        {
            this.CallbackType = type;
            this.Identifier = identifier;
        }
        public EModCallbackType CallbackType
        {
            get;
            private set;
        }
        public string Identifier
        {
            get;
            private set;
        }
    }

	/// <summary>
	/// Used after a ModCallbackAttribute
	/// 
    /// [ModCallback(EModCallbackType.AfterItemTypesDefined, nameof(ExampleMod.AfterItemType))
    /// [ModCallbackProvidesFor(nameof(ExampleMod.OnSave))]
    /// [ModCallbackDependsOn(nameof(ExampleMod.RegisterServerConstants))]
    /// static void AfterItemTypesDefined(Dictionary<ushort, ItemTypesServer.ItemTypeRaw> allItems)
    /// {
    ///     Welremex.Log.Write("ExampleMod: AfterItemTypesDefined");
    /// }
	/// 
	/// Other callbacks of the same callback type can refer to this one by its identifier.
	/// 
	/// When mods are loaded, the named callbacks are looked up by identifier within the same callback type.
	/// If a named callback is not found, an error is logged at mod loading.
	/// In the above example, ExampleMod.AfterItemTypesDefined is called before ExampleMod.OnSave
	/// and after the callback from ExampleMod.RegisterServerConstants.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackProvidesForAttribute : System.Attribute
    {
        public ModCallbackProvidesForAttribute(string str)
        {
            this.CallbackName = str;
        }

        public string CallbackName
        {
            get;
            private set;
        }
    }

	/// <summary>
	/// Used after a ModCallbackAttribute.
	/// See <see cref="ModLoader.ModCallbackProvidesForAttribute"/> for more details
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackDependsOnAttribute : System.Attribute
	{
        public ModCallbackDependsOnAttribute(string str)
        {
            this.CallbackName = str;
        }

        public string CallbackName
        {
            get;
            private set;
        }
    }

	/// <summary>
	/// This maintains the directed acyclic graph of callbacks for execution on each callback type.
	/// Every builder has an optional children array. There is no current way to obtain links to the parent
	/// array, even though they are implicitly known.
	/// </summary>
	private class CallbackBuilder
    {
        /// <summary>
        /// Edges point from a callback to the callbacks that must run after it. The graph is
        /// complete only once Resolve has run on every builder of the type.
        /// </summary>
        private Delegate dlg;
        private ModLoader.ModCallbackAttribute callback;
        private List<ModLoader.ModCallbackProvidesForAttribute> desiredParents;
        private List<ModLoader.ModCallbackDependsOnAttribute> desiredChild;
        private HashSet<CallbackBuilder> children;

        /// <summary>
        /// Null or empty attribute arrays leave the matching list null, so Resolve skips it.
        /// </summary>
        public CallbackBuilder(Delegate dlg, ModCallbackAttribute callback, object[] beforeCallbacks, object[] afterCallbacks)
        {
            this.dlg = dlg;
            this.callback = callback;

            if (beforeCallbacks != null && beforeCallbacks.Length > 0)
            {
                desiredParents = new List<ModCallbackProvidesForAttribute>();
                for (int i = 0; i < beforeCallbacks.Length; i++)
                {
                    desiredParents.Add((ModCallbackProvidesForAttribute)beforeCallbacks[i]);
                }
            }

            if (afterCallbacks != null && afterCallbacks.Length > 0)
            {
                desiredChild = new List<ModLoader.ModCallbackDependsOnAttribute>();
                for (int i = 0; i < afterCallbacks.Length; i++)
                {
                    desiredChild.Add((ModCallbackDependsOnAttribute)afterCallbacks[i]);
                }
            }
        }

        /// <summary>
        /// Visit state for ReduceGraphRecursive: 0 unvisited, 1 on the current path, 2 finished. It
        /// is never reset, so a builder is ordered once.
        /// </summary>
        public int IsSeen
        {
            get;
            set;
        }

        public string Identifier
        {
            get
            {
                return callback.Identifier;
            }
        }

        public Delegate StoredDelegate
        {
            get
            {
                return dlg;
            }
        }

        public HashSet<CallbackBuilder> Children
        {
            get
            {
                return children;
            }
        }

        public void Resolve(Dictionary<string, CallbackBuilder> dict)
        {
            // ProvidesFor X makes X a child of this builder, so this one runs before X.
            if (desiredParents != null)
            {
                for (int i = 0; i < desiredParents.Count; i++)
                {
                    var child = desiredParents[i].CallbackName;
                    CallbackBuilder builder;
                    if (dict.TryGetValue(child, out builder))
                    {
                        if (children == null)
                        {
                            children = new HashSet<CallbackBuilder>();
                        }
                        // The HashSet drops a link named twice. Names are looked up only among
                        // callbacks of the same type, and an unknown name is logged and adds no
                        // link.
                        children.Add(builder);
                    }
                    else
                    {
                        Log.WriteError("Could not find desired child [{0}] for callback [{1}]", child, callback.Identifier);
                    }
                }
            }
            // DependsOn Y makes this builder a child of Y, so Y runs first. This writes into
            // another builder, which is why every builder must resolve before sorting.
            if (desiredChild != null)
            {
                for (int i = 0; i < desiredChild.Count; i++)
                {
                    var child = desiredChild[i].CallbackName;
                    CallbackBuilder builder;
                    if (dict.TryGetValue(child, out builder))
                    {
                        if (builder.children == null)
                        {
                            builder.children = new HashSet<CallbackBuilder>();
                        }
                        builder.children.Add(this);
                    }
                    else
                    {
                        Log.WriteError("Could not find desired parent [{0}] for callback [{1}]", child, callback.Identifier);
                    }
                }
            }
        }
    }

	/// <summary>
	/// A mod is loaded by attempting to load an assembly and parseing the types
	/// Any static methods in a class marked with the ModManagerAttribute will be loaded
	/// The method will also be analyzed for ModCallbackAttributes and strongly typed action: Action<a,b,.c...>
	/// </summary>
	public class ModDescription
    {
        /// <summary>
        /// Describes one mod. The base api entry has an assembly but no assemblyPath.
        /// </summary>
        private System.Reflection.Assembly assembly;
        private System.Type[] types;
        public string name;
        public string assemblyPath;
        public VersionTracker.Version version;
        public Welremex.JSON.JSONNode modJSON;
        public bool loadedSuccesfully;

        public ModDescription()
        {
        }

        public bool HasAssembly
        {
            get
            {
                return this.assembly != null;
            }
        }

        public System.Reflection.Assembly LoadedAssembly
        {
            get
            {
                return this.assembly;
            }
        }

        public Type[] LoadedAssemblyTypes
        {
            get
            {
                // GetTypes runs once and is cached. With no assembly set this throws, so callers
                // check HasAssembly first.
                if (this.types == null)
                {
                    this.types = this.assembly.GetTypes();
                }
                return this.types;
            }
        }

        public void LoadAssembly()
        {
            this.SetAssembly(System.Reflection.Assembly.LoadFrom(this.assemblyPath));
        }

        public void SetAssembly(System.Reflection.Assembly assembly)
        {
            this.assembly = assembly;
        }
    }

	/// <summary>
	/// The types of callbacks a mod can register for.
	/// Callbacks of one type are executed in the order of the supplied directed graph, some of which are specified dependencies between mods. 
	/// </summary>
	public enum EModCallbackType
    {
        /// <summary>
        /// Each value indexes callBackBuilder and callBackCache, so values must stay below 255.
        /// </summary>
        None = 0,

        /// <summary>
        /// This type of callback iterates over every assembly and type with the ModManagerAttribute in no guaranteed order
        /// </summary>
        OnAssemblyLoaded = 1,

        /// <summary>
        /// This indicates that the api is loaded and items can be registered
        /// </summary>
        AfterModsLoaded = 2,
        OnItemTypeRegistered = 3,
        OnLateUpdate = 4,
        AfterStartup = 5,
        AfterSelectedWorld = 6,
        AfterAddingBaseTypes = 7,
        AddItemTypes = 8,
        AfterItemTypesDefined = 9,
        OnAddResearchables = 10,
        AfterWorldLoad = 11,
        AfterNetworkSetup = 12,
        OnAutoSaveWorld = 13,
        OnPlayerConnectedEarly = 14,
        OnPlayerConnectedLate = 15,
        OnPlayerDisconnected = 16,
        OnLoadingPlayer = 17,
        OnSavingPlayer = 18,
        OnPlayerClicked = 19,
        OnPlayerHit = 20,
        OnPlayerDeath = 21,
        OnPlayerRespawn = 22,
        OnPlayerMoved = 23,
        OnPlayerRecipeSettingChanged = 24,
        OnTryChangeBlock = 25,
        OnShouldKeepChunkLoaded = 26,
        OnLoadedChunkFromRegion = 27,
        OnSavedChunkToRegion = 28,
        OnLoadedRegionFromDisk = 29,
        OnSavedRegionToDisk = 30,
        OnNPCRecruited = 31,
        OnNPCDied = 32,
        OnNPCLoaded = 33,
        OnNPCSaved = 34,
        OnNPCJobChanged = 35,
        OnMonsterSpawned = 36,

        //These must match the usages in other files
        OnConnectionScreenDone = 101,
        OnMainMenuLoaded = 102,
        OnOriginShift = 103,
        OnUpdate = 104,
        OnPlayerPositionReceived = 105,
        OnFixedUpdate = 106,
        OnUpdateStart = 107,
        OnUpdateEnd = 108,
        OnGUI = 109,
        OnApplicationFocus = 110,
        OnApplicationPause = 111,
        OnQuitEarly = 119,
        OnQuit = 120,
        OnQuitLate = 121,
    }

    public static List<ModDescription> LoadedMods
    {
        get
        {
            // Null until Initialize runs.
            return ModLoader.loadedMods;
        }
    }

	/// <summary>
	/// Registers the base api, parses the loaded assemblies for callbacks and triggers AfterModsLoaded.
	/// </summary>
	public static void Initialize()
    {
        // Everything is rebuilt from scratch, and the base api is always entry 0.
        loadedMods = new List<ModDescription>();

        callBackBuilder = new Dictionary<string, CallbackBuilder>[255];

        //the base api.
        {
            ModDescription desc = new ModDescription();
            desc.SetAssembly(System.Reflection.Assembly.GetExecutingAssembly());
            desc.name = "welremex.game";
            desc.version = VersionTracker.Current;
            desc.loadedSuccesfully = true;
            loadedMods.Add(desc);
        }

        int i = 0;
        // Count is re-read on each pass, so mods appended to LoadedMods during parsing are parsed
        // too. i is not advanced after RemoveAt because the next mod has shifted into slot i.
        while (i < loadedMods.Count)
        {
            var mod = loadedMods[i];
            if (mod.HasAssembly)
            {
                try
                {
                    ModLoader.ParseAssembly(mod);
                }
                catch(Exception e)
                {
                    // Reached when the assembly's types cannot be enumerated. Failures inside a
                    // single type or method are caught in ParseAssembly instead.
                    Log.WriteException("Error parsing assembly {0}:", e, mod.name);
                    loadedMods.RemoveAt(i);
                    continue;
                }
            }
            i++;
        }
        // The cache must exist before ResolveAndConvertCallbacks fills it. Until it exists, every
        // TriggerCallbacks call returns without doing anything.
        callBackCache = new Delegate[255][];

        // Once this has run, the set of callbacks is fixed. InsertCallback cannot be used later
        // because the builders are dropped.
        ResolveAndConvertCallbacks();
        //builders aren't needed after callbacks are added.
        callBackBuilder = null;

        // AfterModsLoaded callbacks must take exactly one List<ModDescription> parameter to pass
        // the delegate cast.
        ModLoader.TriggerCallbacks<List<ModDescription>>(EModCallbackType.AfterModsLoaded, loadedMods);
        Log.Write("Mod: AfterModsLoaded");
    }

    private static bool VersionAtLeast(List<VersionTracker.Version> list, int major, int minor, int build)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].IsNewerThan(major, minor, build) || list[i].IsSubVersionOf(major, minor, build))
            {
                return true;
            }
        }
        return false;
    }

	/// <summary>
	/// A module redirection creates a mapping from parent file structures to mod storage
	/// that can be used for easy access to the assets.
	/// </summary>
	/// <param name="src"></param>
	/// <param name="tgt"></param>
	/// <param name="extension"></param>
	public static void AddFolderRedirection(string src, string tgt, string extension)
    {
        // src is normalized the same way RedirectFile normalizes its results, so paths given to
        // RedirectFile must be in this "./" form to match.
        src = IOHelper.SimplifyRelativeDirectory(src, string.Empty);
        // The target's file list is read once, here, and only at its top level, so files added
        // later are not redirected. GetFiles throws if tgt does not exist.
        List<string> fileMatches = new DirectoryInfo(tgt).GetFiles("*" + extension, SearchOption.TopDirectoryOnly).Select(o => o.Name).ToList();
        RedirectedFolder rf = new RedirectedFolder();
        rf.extension = extension;
        rf.fileMatches = fileMatches;
        rf.tgt = tgt;

        List<RedirectedFolder> folderList = null;

        // Redirections for the same src share one list and are tried in the order they were added.
        foreach(var kvp in RedirectedFolders)
        {
            if(kvp.Key == src)
            {
                folderList = kvp.Value;
            }
        }

        if(folderList == null)
        {
            folderList = new List<RedirectedFolder>(2);
            RedirectedFolders.Add(new KeyValuePair<string, List<RedirectedFolder>>(src, folderList));
        }

        folderList.Add(rf);
    }

    /// <summary>
    /// This is the default loading mechanism for content in the game.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string RedirectFile(string path)
    {
        // src is matched as a prefix. Within a matching src, the first redirection holding the
        // file wins, and an unmatched path is returned unchanged.
        for (int i = 0; i < RedirectedFolders.Count; i++)
        {
            string src = RedirectedFolders[i].Key;
            if (path.StartsWith(src))
            { 
                var list = RedirectedFolders[i].Value;

                for(int j = 0; j < list.Count; j++)
                {
                    string result;
                    if(list[j].Redirect(src, path, out result))
                    {
                        result = IOHelper.SimplifyRelativeDirectory(result, string.Empty);
                        return result;
                    }
                }
            }
            
        }
        return path;
    }

    public static void ParseAssembly(ModDescription assembly)
    {
        foreach (Type type in assembly.LoadedAssemblyTypes)
        {
            try
            {
                if (type.IsDefined(typeof(ModManagerAttribute), true))
                {
                    // Both public and private static methods are scanned; instance methods are
                    // ignored.
                    foreach (MethodInfo info in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Each method and each type has its own try, so one bad callback skips
                        // only itself.
                        try
                        {
                            if (info.IsDefined(typeof(ModCallbackAttribute), true))
                            {

                                ModCallbackAttribute[] attributes = (ModCallbackAttribute[])info.GetCustomAttributes(typeof(ModCallbackAttribute), true);

                                // The delegate is built once per method and shared by all its
                                // callback attributes.
                                var dlg = GetDelegate(info);
                                for (int i = 0; i < attributes.Length; i++)
                                {
                                    var callback = attributes[i];
                                    // OnAssemblyLoaded callbacks run immediately with this mod's
                                    // assemblyPath and are never stored. They must take a single
                                    // string.
                                    if (callback.CallbackType == EModCallbackType.OnAssemblyLoaded)
                                    {
                                        ((Action<string>)dlg)(assembly.assemblyPath);
                                    }
                                    else
                                    {
                                        InsertCallback(dlg, callback, info.GetCustomAttributes(typeof(ModCallbackProvidesForAttribute), true), info.GetCustomAttributes(typeof(ModCallbackDependsOnAttribute), true));
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException("Error loading mod method: {0}.{1}", e, info.DeclaringType.FullName, info.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Error loading type: {0}", e, type.FullName);
            }
        }
    }

    private static void InsertCallback(Delegate dlg, ModCallbackAttribute callback, object[] beforeCallbacks, object[] afterCallbacks)
    {
        // Identifiers must be unique per callback type; a duplicate is logged and the first
        // registration is kept. A null identifier makes the dictionary throw, and ParseAssembly
        // logs that.
        int index = (int)callback.CallbackType;
        var builder = new CallbackBuilder(dlg, callback, beforeCallbacks,  afterCallbacks);
        if (callBackBuilder[index] == null)
        {
            callBackBuilder[index] = new Dictionary<string, CallbackBuilder>();
        }

        if (callBackBuilder[index].ContainsKey(callback.Identifier))
        {
            Log.WriteError("Tried to override callback {0} (already registered)", callback.Identifier);
            return;
        }
        callBackBuilder[index].Add(callback.Identifier, builder);
    }

    /// <summary>
    /// Resolves the desired links and appends proper types
    /// </summary>
    private static void ResolveAndConvertCallbacks()
    {
        // list is reused for each type, but ToArray copies it, so clearing it leaves earlier cache
        // entries intact. A type with no callbacks keeps a null entry, which TriggerCallbacks
        // skips.
        var list = new List<CallbackBuilder>();
        for(int i = 0; i < callBackBuilder.Length; i++)
        {
            var dict = callBackBuilder[i];
            if (dict != null && dict.Count > 0)
            {
                list.Clear();
                foreach(var kvp in dict)
                {
                    // Every builder of the type must resolve before sorting, because Resolve adds
                    // links to other builders.
                    kvp.Value.Resolve(dict);
                }
                //all links are in place.
                ReduceGraph(dict, list);
                //reverse sort stack implementation.
                callBackCache[i] = list.Select(b => b.StoredDelegate).ToArray();
            }
        }
    }

    private static void ReduceGraph(Dictionary<string, CallbackBuilder> builders, List<CallbackBuilder> reduced)
    {
        // Starting a search from every builder puts callbacks without links in the result too.
        // Their relative order follows dictionary enumeration.
        foreach(var kvp in builders)
        {
            ReduceGraphRecursive(kvp.Value, reduced);
        }
    }

    private static void ReduceGraphRecursive(CallbackBuilder builder, List<CallbackBuilder> reduced)
    {
        // This is a depth-first topological sort. A builder is inserted at the front only after
        // all its children, so outside cycles it precedes them. For example, when A provides for
        // B, the list becomes [B], then [A, B].
        if (builder.IsSeen == 2)
        {
            return;
        }
        else if(builder.IsSeen == 1)
        {
            // Reaching a builder that is still on the path means a cycle. That link is ignored, so
            // the builder is still listed, but one ordering inside the cycle is not met.
            Log.WriteError("ModLoader found a cycle in the dependency graph around {0}, some callbacks may not be properly registered.", builder.Identifier);
            return;
        }

        builder.IsSeen = 1;
        if (builder.Children != null)
        {
            foreach (var item in builder.Children)
            {
                ReduceGraphRecursive(item, reduced);
            }
        }
        builder.IsSeen = 2;
        reduced.Insert(0, builder);
        
    }

    /// <summary>
    /// Appends the builder to the sorted list.
    /// </summary>
    /// <param name="sorted"></param>
    /// <param name="builder"></param>
    private static void InsertSortedCallback(List<CallbackBuilder> sorted, CallbackBuilder builder)
    {
        sorted.Add(builder);
    }

    /// <summary>
    /// Each callback must be declared with exactly the parameters (T1, T2, T3). Any other signature
    /// fails the cast and is logged instead of run.
    /// </summary>
    public static void TriggerCallbacks<T1, T2, T3>(EModCallbackType type, T1 arg1, T2 arg2, T3 arg3)
    {
        //Hack to catch OnUpdate race condition during shutdown
        if (callBackCache == null)
        {
            return;
        }

        // The outer try catches a type value outside callBackCache. The inner try, per callback,
        // keeps a throwing or wrongly typed callback from stopping the rest.
        try
        {
            var linkedList = callBackCache[(int)type];
            if (linkedList != null)
            {
                for (int i = 0; i < linkedList.Length; i++)
                {
                    try
                    {
						if (linkedList[i] != null)
						{
							((Action<T1, T2, T3>)linkedList[i])(arg1, arg2, arg3);
						}
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in callback of type: {0}, method: {1}", e, type, linkedList[i] == null ? "null" : linkedList[i].ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception trigger callbacks of type: {0}", e, type);
        }
    }

    /// <summary>
    /// Same rules as the three-argument overload, with parameters (T1, T2).
    /// </summary>
    public static void TriggerCallbacks<T1, T2>(EModCallbackType type, T1 arg1, T2 arg2)
    {
        //Hack to catch OnUpdate race condition during shutdown
        if (callBackCache == null)
        {
            return;
        }
        try
        {
            var linkedList = callBackCache[(int)type];
            if (linkedList != null)
            {
                for (int i = 0; i < linkedList.Length; i++)
                {
                    try
                    {
						if (linkedList[i] != null)
						{
							((Action<T1, T2>)linkedList[i])(arg1, arg2);
						}
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in callback of type: {0}, method: {1}", e, type, linkedList[i] == null ? "null" : linkedList[i].ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception trigger callbacks of type: {0}", e, type);
        }
    }

    /// <summary>
    /// Same rules as the three-argument overload, with a single T parameter.
    /// </summary>
    public static void TriggerCallbacks<T>(EModCallbackType type, T arg)
    {
        //Hack to catch OnUpdate race condition during shutdown
        if (callBackCache == null)
        {
            return;
        }
        try
        {
            var linkedList = callBackCache[(int)type];
            if (linkedList != null)
            {
                for (int i = 0; i < linkedList.Length; i++)
                {
                    try
                    {
						if (linkedList[i] != null)
						{
							((Action<T>)linkedList[i])(arg);
						}
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in callback of type: {0}, method: {1}", e, type, linkedList[i] == null ? "null" : linkedList[i].ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception trigger callbacks of type: {0}", e, type);
        }
    }

    /// <summary>
    /// Same rules as the three-argument overload, for callbacks with no parameters.
    /// </summary>
    public static void TriggerCallbacks(EModCallbackType type)
    {
        //Hack to catch OnUpdate race condition during shutdown
        if (callBackCache == null)
        {
            return;
        }
        try
        {
            var linkedList = callBackCache[(int)type];
            if (linkedList != null)
            {
                for (int i = 0; i < linkedList.Length; i++)
                {
                    try
                    {
						if (linkedList[i] != null)
						{
							((Action)linkedList[i])();
						}
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception in callback of type: {0}, method: {1}", e, type, linkedList[i] == null ? "null" : linkedList[i].ToString());
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception trigger callbacks of type: {0}", e, type);
        }
    }

    private static Delegate GetDelegate(MethodInfo info)
    {
        // The delegate type is Action over the method's parameter types, which is what
        // TriggerCallbacks later casts to.
        return Delegate.CreateDelegate(System.Linq.Expressions.Expression.GetActionType(info.GetParameters().Select(p => p.ParameterType).ToArray()), info);
    }

    private class RedirectedFolder
    {
        public string tgt;
        public string extension;
        public List<string> fileMatches;

        public RedirectedFolder()
        {
        }

        public bool Redirect(string src, string path, out string result)
        {
            if (fileMatches != null && path.EndsWith(extension))
            {
                // Skips src and one separator. For example, src ./data and path ./data/a.json give
                // a.json, so the result is tgt/a.json. A path inside a subfolder keeps its
                // separator and never equals a listed name.
                string relativePath = path.Substring(src.Length + 1, path.Length - src.Length - 1);
                for (int j = 0; j < fileMatches.Count; j++)
                {
                    string fileName = fileMatches[j];
                    if (fileName == relativePath)
                    {
                        result = tgt + '/' + fileName;
                        return true;
                    }
                }
            }
            result = null;
            return false;
        }
    }

    private static List<ModDescription> loadedMods;
    /// <summary>
    /// Searched linearly in registration order, which decides the order in which RedirectFile tries
    /// each src.
    /// </summary>
    private static List<KeyValuePair<string, List<RedirectedFolder>>> RedirectedFolders = new List<KeyValuePair<string, List<RedirectedFolder>>>();
}
