/*
 * Keeps the server's registry of item types, block textures, audio files and per-type block event
 * handlers, and turns them into cached network messages for connecting players. Mod files for
 * texture mappings and item type patches are parsed on worker threads, collected under locks, then
 * merged in ascending index order once the matching mod callback runs. Raw JSON type descriptions
 * in rawByName inherit properties through their "parentType" chain and are converted to
 * ItemTypes.ItemType inside ReadTypesServer, after which rawByName is cleared. Block add, remove,
 * change and neighbour-update events are dispatched through ItemAction records that also fall back
 * along parent types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static ModLoader;
using Welremex;
using Welremex.Helpers;
using Welremex.JSON;
using General.Networking;
using Welremex.Threading;
using Server.FileTable;
using Server.NPCs;
using Shared;

[ModManager]
public static class ItemTypesServer
{
    /// <summary>
    /// Handler records keyed by item type index. ItemAction is a struct, so every Register* method
    /// reads a copy, edits it and stores it back.
    /// </summary>
    private static Dictionary<ushort, ItemAction> itemActions = new Dictionary<ushort, ItemAction>();

    /// <summary>
    /// Mapping name to its four texture paths. Each key is the name that item types use in their
    /// "sideall" and "sidex+"-style properties.
    /// </summary>
    public static Dictionary<string, TextureMapping> TextureMappings = new Dictionary<string, TextureMapping>();
    private static object queuedTextureMappingLock = new object();
    /// <summary>
    /// Count of texture mapping files still being parsed on worker threads;
    /// ApplyTextureMappingPatches polls it until it reaches zero.
    /// </summary>
    private static int queuedTextureMappingsLoadingAsync = 0;
    private static List<TextureMappingPatch> queuedTextureMappingDicts;
    /// <summary>
    /// Cached, ready-to-send message bytes; null means it is rebuilt on the next WriteTo. The other
    /// package fields below follow the same rule.
    /// </summary>
    private static byte[] TextureMappingPackage = null;

    private static object queuedItemTypePatchesLock = new object();
    /// <summary>
    /// Same background-load counter as for texture mappings, polled by ApplyPatches.
    /// </summary>
    private static int queuedItemTypePatchesLoadingAsync = 0;
    private static Dictionary<string, List<ItemTypePatch>> queuedItemTypePatches;
    /// <summary>
    /// All raw item type descriptions by name. ItemTypeRaw parent lookups read from this
    /// dictionary, so it must stay filled until every ToType call in ReadTypesServer has run.
    /// </summary>
    private static Dictionary<string, ItemTypeRaw> rawByName = new Dictionary<string, ItemTypeRaw>();
    private static byte[] ItemTypesPackage = null;
    private static byte[] ItemTypesMappingPackage = null;
    private static byte[] PerClientSettingsPackage = null;

    public static string Texture_Water_Albedo = "gamedata/textures/materials/water/albedo.png";
    public static string Texture_Water_Normal = "gamedata/textures/materials/water/normal.png";
    public static string Texture_Water_Special1 = "gamedata/textures/materials/water/HeightSmoothnessSpecularity.png";

    public static JSONNode AudioFilesJSON;
    private static byte[] AudioFilesPackage = null;

    #region Callbacks
    /// <summary>
    /// Runs after item types are defined, because each RegisterOn* call turns the name into an
    /// index through ItemTypes.IndexLookup.GetIndex. Every call appends a handler, so running this
    /// twice would register each handler twice.
    /// </summary>
    [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.registercallbacks")]
    private static void RegisterCallbacks()
    {
        // banners
        RegisterOnAdd("banner", BannerTracker.Add);
        RegisterOnRemove("banner", BannerTracker.Remove);

        // water
        RegisterOnAdd("water", Water.OnAdd);
        RegisterOnUpdateAdjacent("water", Water.OnUpdateAdjacent);

        // torches
        RegisterOnUpdateAdjacent("torch", Torch.OnUpdateAdjacent);

        //stockpiles
        RegisterOnAdd("crate", StockpileBlockTracker.Add);
        RegisterOnRemove("crate", StockpileBlockTracker.Remove);

        //beds
        RegisterOnAdd("bed", BedBlockTracker.OnAdd);
        RegisterOnRemove("bed", BedBlockTracker.OnRemove);

        //log
        RegisterOnRemove("log", BlockTypes.Log.OnRemove);
    }
    #endregion

    #region texture mapping

    /// <summary>
    /// Registers a texture mapping.
    /// </summary>
    /// <param name="key">The internal name of the type</param>
    /// <param name="mapping">The mapping itself. See base mod types and the wiki for a better info</param>
    public static void SetTextureMapping(string key, TextureMapping mapping)
    {
        // Clearing the cache makes the next WriteTo rebuild the package with the new entry.
        TextureMappingPackage = null; //invalidate the cached package
        TextureMappings[key] = mapping;
    }
    /// <summary>
    /// Counts the pending load before queuing the work item so ApplyTextureMappingPatches cannot
    /// see zero between queuing and the start of parsing. The finally block lowers the count even
    /// if the file fails to parse, so the waiting loop cannot hang on a bad file.
    /// </summary>
    public static void QueueTextureMappingFile(string filePath, int index)
    {
        Interlocked.Increment(ref queuedTextureMappingsLoadingAsync);
        ThreadManager.QueueUserWorkItem(() =>
        {
            try
            {
                QueueTextureMappings(new TextureMappingPatch(TextureMappingLoadHelper(filePath), index));
            }
            finally
            {
                Interlocked.Decrement(ref queuedTextureMappingsLoadingAsync);
            }
        });
    }
    /// <summary>
    /// Callable from several worker threads at once; the lock guards the shared list, which is
    /// created on first use. Patches must be queued before ApplyTextureMappingPatches runs.
    /// </summary>
    public static void QueueTextureMappings(TextureMappingPatch patch)
    {
        lock (queuedTextureMappingLock)
        {
            if (queuedTextureMappingDicts == null)
                queuedTextureMappingDicts = new List<TextureMappingPatch>(3);
            queuedTextureMappingDicts.Add(patch);
        }
    }
    /// <summary>
    /// Later merges overwrite earlier ones per key, which is how a higher-index patch wins over a
    /// lower one.
    /// </summary>
    public static void MergeTextureMapping(TextureMappingPatch dict)
    {
        foreach (KeyValuePair<string, TextureMapping> mapping in dict.Patches)
        {
            TextureMappings[mapping.Key] = mapping.Value;
        }
    }

    /// <summary>
    /// One parsed mapping file plus its Index, which decides merge order: lower indices are merged
    /// first and can be overwritten by higher ones.
    /// </summary>
    public struct TextureMappingPatch
    {
        public int Index;
        public Dictionary<string, TextureMapping> Patches;
        public TextureMappingPatch(Dictionary<string, TextureMapping> patches, int index)
        {
            this.Index = index;
            this.Patches = patches;
        }
    }

    /// <summary>
    /// Reads the JSON file and parses it, using the file's own path as the base for relative
    /// texture paths.
    /// </summary>
    public static Dictionary<string, TextureMapping> TextureMappingLoadHelper(string jsonPath)
    {
        return TextureMappingLoadHelper(jsonPath, JSON.Deserialize(jsonPath, false));
    }
    /// <summary>
    /// Reads an optional "_settings" object (folders, defaults and file extension), then builds one
    /// TextureMapping for every other top-level field. Without "_settings", an empty object gives
    /// all "./" defaults relative to the JSON folder.
    /// </summary>
    public static Dictionary<string, TextureMapping> TextureMappingLoadHelper(string basePath, JSONNode node)
    {
        JSONNode settingsNode;
        TextureMappingParserSettings settings = null;
        if (node.TryGetChild("_settings", out settingsNode))
        {
            settings = new TextureMappingParserSettings(basePath, settingsNode);
        }
        else
        {
            settings = new TextureMappingParserSettings(basePath, new JSONNode(NodeType.Object));
        }
        // Capacity excludes the "_settings" child; for example, 4 children give 3. Max keeps it at
        // least 1 for an empty object, where ChildCount - 1 would be -1.
        Dictionary<string, TextureMapping> dict = new Dictionary<string, TextureMapping>(Welremex.Math.Max(1, node.ChildCount - 1));
        foreach (KeyValuePair<string, JSONNode> field in node.LoopObject())
        {
            if (field.Key == "_settings")
                continue;
            dict[field.Key] = new TextureMapping(field.Value, settings);
        }
        return dict;
    }

    /// <summary>
    /// Blocks the main thread until every queued file has been parsed, then merges the patches in
    /// ascending Index order. It provides for texture registration, so RegisterTextures sees the
    /// merged set. The lock object is set to null at the end, so queuing must be finished before
    /// this runs.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.applytexturemappingpatches")]
    [ModCallbackProvidesFor("welremex.server.registertexturemappingtextures")]
    private static void ApplyTextureMappingPatches()
    {
        // CompareExchange with equal values is an atomic read of the counter; polling every 50 ms
        // avoids spinning.
        while (Interlocked.CompareExchange(ref queuedTextureMappingsLoadingAsync, 0, 0) > 0)
        {
            Log.Write("Waiting for queued texture mappings to load...");
            System.Threading.Thread.Sleep(50);
        }
        lock (queuedTextureMappingLock)
        {
            if (queuedTextureMappingDicts != null)
            {
                //sort by index
                queuedTextureMappingDicts.Sort((a, b) => a.Index.CompareTo(b.Index));
                for (int i = 0; i < queuedTextureMappingDicts.Count; i++)
                {
                    MergeTextureMapping(queuedTextureMappingDicts[i]);
                }
                queuedTextureMappingDicts = null;
            }
        }
        queuedTextureMappingLock = null;
    }

    /// <summary>
    /// TextureMapping is a struct, so the indexer returns a copy. Register changes that copy's
    /// paths, which is why it is written back. The key list is copied first so the dictionary can
    /// be written to inside the loop.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.registertexturemappingtextures")]
    private static void RegisterTextures()
    {
        foreach (string key in TextureMappings.Keys.ToList())
        {
            TextureMapping mapping = TextureMappings[key];
            mapping.Register();
            TextureMappings[key] = mapping;
        }
    }

    /// <summary>
    /// Four texture paths for one mapping name. They are resolved and redirected when the mapping
    /// is built, and normalized and registered with FileTable when Register is called.
    /// </summary>
    public struct TextureMapping
    {
        public string AlbedoPath, NormalPath, EmissivePath, HeightPath;
        /// <summary>
        /// Each null argument falls back to a fixed default texture; the albedo default is the
        /// error texture.
        /// </summary>
        [System.ObsoleteAttribute]
        public TextureMapping(string fullAlbedoPath = null, string fullNormalPath = null, string fullEmissivePath = null, string fullHeightPath = null)
        {
            this.AlbedoPath = fullAlbedoPath != null ? fullAlbedoPath : "gamedata/textures/materials/blocks/albedo/error.png";
            this.NormalPath = fullNormalPath != null ? fullNormalPath : "gamedata/textures/materials/blocks/normal/neutral.png";
            this.EmissivePath = fullEmissivePath != null ? fullEmissivePath : "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png";
            this.HeightPath = fullHeightPath != null ? fullHeightPath : "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png";
        }
        public TextureMapping(JSONNode node) : this(node, TextureMappingParserSettings.DefaultSettings) { }
        /// <summary>
        /// The this() call zero-initializes every field, which the struct needs before its fields
        /// can be passed by ref into ResolveKey.
        /// </summary>
        public TextureMapping(JSONNode node, TextureMappingParserSettings settings)
            : this()
        {
            ResolveKey(settings, node, "albedo", ref AlbedoPath, settings.FolderAlbedo, settings.DefaultAlbedo);
            ResolveKey(settings, node, "emissive", ref EmissivePath, settings.FolderEmissive, settings.DefaultEmissive);
            ResolveKey(settings, node, "height", ref HeightPath, settings.FolderHeight, settings.DefaultHeight);
            ResolveKey(settings, node, "normal", ref NormalPath, settings.FolderNormal, settings.DefaultNormal);
        }
        /// <summary>
        /// Paths starting with "." come from the bare-name branch of ResolveKey and are already
        /// relative to the working directory, so they are left as they are; others are simplified
        /// against an empty base. All four are then registered as linear block textures.
        /// </summary>
        public void Register()
        {
            if (!AlbedoPath.StartsWith("."))
            {
                AlbedoPath = IOHelper.SimplifyRelativeDirectory(AlbedoPath, string.Empty);
            }
            if (!EmissivePath.StartsWith("."))
            {
                EmissivePath = IOHelper.SimplifyRelativeDirectory(EmissivePath, string.Empty);
            }
            if (!HeightPath.StartsWith("."))
            {
                HeightPath = IOHelper.SimplifyRelativeDirectory(HeightPath, string.Empty);
            }
            if (!NormalPath.StartsWith("."))
            {
                NormalPath = IOHelper.SimplifyRelativeDirectory(NormalPath, string.Empty);
            }
            FileTable.Register(AlbedoPath, ECachedFileType.BlockTextureLinear);
            FileTable.Register(EmissivePath, ECachedFileType.BlockTextureLinear);
            FileTable.Register(HeightPath, ECachedFileType.BlockTextureLinear);
            FileTable.Register(NormalPath, ECachedFileType.BlockTextureLinear);
        }

        /// <summary>
        /// A value ending in .png, .jpg or .jpeg is a path relative to the JSON file's folder. Any
        /// other value is a bare name placed into the folder and given the settings extension. For
        /// example, folder "gamedata/textures/materials/blocks/albedo/", name "stone" and ".png"
        /// become "./gamedata/textures/materials/blocks/albedo/stone.png". The extension check is
        /// case-sensitive. A missing key uses defaultFile. Every result goes through
        /// ModLoader.RedirectFile.
        /// </summary>
        static void ResolveKey(TextureMappingParserSettings settings, JSONNode node, string key, ref string pathResult, string folder, string defaultFile)
        {
            string fileName;
            if (node.TryGetAs<string>(key, out fileName))
            {
                if (!fileName.EndsWith(".png") && !fileName.EndsWith(".jpg") && !fileName.EndsWith(".jpeg"))
                {
                    fileName = string.Format("{0}{1}{2}", folder, fileName, settings.FileExtension);
                    // GetFullPath makes the path absolute from the current directory; replacing
                    // that directory with "." turns it back into a "./"-prefixed relative path.
                    fileName = System.IO.Path.GetFullPath(fileName).Replace(Environment.CurrentDirectory, ".");
                }
                else
                    fileName = IOHelper.SimplifyRelativeDirectory(fileName, settings.JSONFolder);
                pathResult = ModLoader.RedirectFile(fileName);
            }
            else
            {
                pathResult = ModLoader.RedirectFile(defaultFile);
            }
        }
    }

    /// <summary>
    /// Per-file parser options from "_settings". Folder and default values are resolved against the
    /// folder that holds the JSON file.
    /// </summary>
    public class TextureMappingParserSettings
    {
        public string DefaultAlbedo, FolderAlbedo, DefaultEmissive, FolderEmissive, FileExtension, DefaultHeight, FolderHeight, DefaultNormal, FolderNormal, JSONFolder;
        static TextureMappingParserSettings defaultSettings;
        public TextureMappingParserSettings() { }

        /// <summary>
        /// Each missing setting defaults to "./" (the JSON file's own folder), and the extension
        /// defaults to ".png". An empty jsonPath leaves JSONFolder empty, so settings resolve from
        /// the working directory.
        /// </summary>
        public TextureMappingParserSettings(string jsonPath, JSONNode settings)
        {
            FileExtension = settings.GetAsOrDefault<string>("fileExtension", ".png");
            if (!string.IsNullOrEmpty(jsonPath))
                JSONFolder = System.IO.Path.GetDirectoryName(jsonPath);
            else
                JSONFolder = string.Empty;
            FolderAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderAlbedo", "./"), JSONFolder);
            DefaultAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultAlbedo", "./"), JSONFolder);
            FolderEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderEmissive", "./"), JSONFolder);
            DefaultEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultEmissive", "./"), JSONFolder);
            FolderHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderHeight", "./"), JSONFolder);
            DefaultHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultHeight", "./"), JSONFolder);
            FolderNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderNormal", "./"), JSONFolder);
            DefaultNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultNormal", "./"), JSONFolder);
        }

        /// <summary>
        /// Built on first use from an empty JSON path, so the game's block texture folders and
        /// neutral or error defaults resolve from the working directory.
        /// </summary>
        public static TextureMappingParserSettings DefaultSettings
        {
            get
            {
                if (defaultSettings == null)
                    defaultSettings = new TextureMappingParserSettings(string.Empty, new JSONNode(NodeType.Object)
                        .SetAs("defaultAlbedo", "gamedata/textures/materials/blocks/albedo/error.png")
                        .SetAs("defaultEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png")
                        .SetAs("defaultHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png")
                        .SetAs("defaultNormal", "gamedata/textures/materials/blocks/normal/neutral.png")
                        .SetAs("folderAlbedo", "gamedata/textures/materials/blocks/albedo/")
                        .SetAs("folderEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/")
                        .SetAs("folderHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/")
                        .SetAs("folderNormal", "gamedata/textures/materials/blocks/normal/")
                        .SetAs("fileExtension", ".png"));
                return defaultSettings;
            }
        }
    }

    #endregion

    /// <summary>
    /// Writes the message type uncompressed, then a compressed body with the three water textures,
    /// the mapping count, and each key followed by albedo, emissive, height and normal paths. The
    /// client must read these fields in exactly this order.
    /// </summary>
    private static void MakeTextureMappingPackage()
    {
        using (ByteBuilder tmp = ByteBuilder.Get())
        {
            tmp.Write((General.Networking.ClientMessageType)ClientMessageType.ItemTypesTextureMapping);

            using (ByteBuilder tmp2 = ByteBuilder.Get())
            {
                tmp2.Write(Texture_Water_Albedo);
                tmp2.Write(Texture_Water_Normal);
                tmp2.Write(Texture_Water_Special1);

                tmp2.Write(TextureMappings.Count);
                foreach (KeyValuePair<string, TextureMapping> map in TextureMappings)
                {
                    tmp2.Write(map.Key);
                    tmp2.Write(map.Value.AlbedoPath);
                    tmp2.Write(map.Value.EmissivePath);
                    tmp2.Write(map.Value.HeightPath);
                    tmp2.Write(map.Value.NormalPath);
                }

                tmp.WriteCompressed(tmp2);
            }

            TextureMappingPackage = tmp.ToArray();
        }
    }

    #region Item Types
    /// <summary>
    /// Runs when ReadTypesServer triggers AddItemTypes with rawByName as types. After waiting for
    /// pending patch files, it adds new types and applies overrides per item name. The queue and
    /// its lock are then set to null, so queuing must finish before this callback.
    /// </summary>
    [ModCallback(EModCallbackType.AddItemTypes, "welremex.server.applymoditempatches")]
    private static void ApplyPatches(Dictionary<string, ItemTypeRaw> types)
    {
        while (Interlocked.CompareExchange(ref queuedItemTypePatchesLoadingAsync, 0, 0) > 0)
        {
            Log.Write("Waiting for item type patches to load...");
            System.Threading.Thread.Sleep(50);
        }
        foreach (KeyValuePair<string, List<ItemTypePatch>> kvp in queuedItemTypePatches)
        {
            // Only the first AddNewTypes patch per name creates the type; Dictionary.Add throws if
            // the name already exists. Any further AddNewTypes patches stay in the list and are
            // skipped by the switch.
            int addNewTypeIndex = kvp.Value.FindIndex(test => test.Type == EItemTypePatchType.AddNewTypes);
            if (addNewTypeIndex >= 0)
            {
                types.Add(kvp.Key, new ItemTypeRaw(kvp.Key, kvp.Value[addNewTypeIndex].Data));
                kvp.Value.RemoveAt(addNewTypeIndex);
            }
            if (kvp.Value.Count == 0)
                continue;

            // The type must exist by now, either from an earlier source or from the AddNewTypes
            // step above; otherwise the indexer throws.
            JSONNode description = types[kvp.Key].description;
            // Ascending Index order lets higher-index patches overwrite keys set by lower ones.
            kvp.Value.Sort((a, b) => a.Index.CompareTo(b.Index));
            for (int i = 0; i < kvp.Value.Count; i++)
            {
                ItemTypePatch patch = kvp.Value[i];
                switch (patch.Type)
                {
                    case EItemTypePatchType.OverrideTypeProperties:
                        // Overrides replace whole top-level keys with deep copies rather than
                        // merging into them. For example, a patch with "colliders":
                        // {"collidePlayer": false} drops any existing "boxes" under colliders.
                        foreach (KeyValuePair<string, JSONNode> kv in patch.Data.LoopObject())
                        {
                            description[kv.Key] = kv.Value.DeepClone();
                        }
                        break;
                    case EItemTypePatchType.AddNewTypes:
                    default:
                        break; //no real need to re-add the node
                }
            }
        }
        queuedItemTypePatches = null;
        queuedItemTypePatchesLock = null;
    }

    /// <summary>
    /// How a queued patch file is applied: by replacing properties of an existing type, or by
    /// defining a type that is not yet present.
    /// </summary>
    public enum EItemTypePatchType
    {
        OverrideTypeProperties,
        AddNewTypes,
    }
    /// <summary>
    /// Same background-count pattern as QueueTextureMappingFile. Each top-level field of the file
    /// is one item name whose value is its patch, queued with the shared type and index.
    /// </summary>
    public static void QueueItemTypePatches(string filePath, EItemTypePatchType type, int index)
    {
        Interlocked.Increment(ref queuedItemTypePatchesLoadingAsync);
        ThreadManager.QueueUserWorkItem(() =>
        {
            try
            {
                JSONNode rootNode = JSON.Deserialize(filePath, false);
                ResolveRelativePathsOnTypesJSON(filePath, rootNode);
                foreach (KeyValuePair<string, JSONNode> field in rootNode.LoopObject())
                {
                    QueueItemTypePatch(field.Key, type, field.Value, index);
                }
            }
            finally
            {
                Interlocked.Decrement(ref queuedItemTypePatchesLoadingAsync);
            }
        });
    }
    /// <summary>
    /// Rewrites every "icon" and "mesh" value in place so it is relative to the folder of the JSON
    /// file. Queued patches then hold paths that no longer depend on where the file was loaded
    /// from.
    /// </summary>
    public static void ResolveRelativePathsOnTypesJSON(string filePath, JSONNode rootNode)
    {
        string rootRelativeToJSON = System.IO.Path.GetDirectoryName(filePath);
        foreach (KeyValuePair<string, JSONNode> field in rootNode.LoopObject())
        {
            foreach (KeyValuePair<string, JSONNode> typeField in field.Value.LoopObject())
            {
                switch (typeField.Key)
                {
                    case "icon":
                    case "mesh":
                        typeField.Value.SetAs<string>(IOHelper.SimplifyRelativeDirectory(typeField.Value.GetAs<string>(), rootRelativeToJSON));
                        break;
                    default:
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Thread-safe append to the per-name patch list. The outer dictionary is created on the first
    /// call.
    /// </summary>
    public static void QueueItemTypePatch(string itemName, EItemTypePatchType patchType, JSONNode patchNode, int index)
    {
        lock (queuedItemTypePatchesLock)
        {
            if (queuedItemTypePatches == null)
                queuedItemTypePatches = new Dictionary<string, List<ItemTypePatch>>(3);
            List<ItemTypePatch> list;
            if (!queuedItemTypePatches.TryGetValue(itemName, out list))
            {
                list = new List<ItemTypePatch>();
                queuedItemTypePatches[itemName] = list;
            }
            list.Add(new ItemTypePatch(patchType, patchNode, index));
        }
    }
    public struct ItemTypePatch
    {
        public EItemTypePatchType Type;
        public JSONNode Data;
        public int Index;
        public ItemTypePatch(EItemTypePatchType type, JSONNode data, int index)
        {
            this.Type = type;
            this.Data = data;
            this.Index = index;
        }
    }


    /// <summary>
    /// One item type as raw JSON. Every property getter walks the "parentType" chain through
    /// rawByName, so these getters only work while rawByName is still set.
    /// </summary>
    public class ItemTypeRaw
    {
        public string name;
        public JSONNode description;

        public ItemTypeRaw(string itemName, JSONNode description)
        {
            this.name = itemName;
            this.description = description;
        }
        /// <summary>
        /// Creates a type whose only content is a parent link, so it inherits everything from
        /// parent.
        /// </summary>
        public ItemTypeRaw(string itemName, ItemTypeRaw parent)
        {
            this.name = itemName;
            this.description = new JSONNode(NodeType.Object)
                .SetAs("parentType", parent.name);
        }

        /// <summary>
        /// The last argument of PropertyOrDefault says whether parents are searched. Rotation,
        /// parentType, the rotated variants and categories are read from this type only.
        /// </summary>
        public bool IsDestructible
        {
            get { return PropertyOrDefault<bool>("isDestructible", true, true); }
        }

        public bool IsRotatable
        {
            get { return PropertyOrDefault<bool>("isRotatable", false, false); }
        }

        public string Mesh
        {
            get { return PropertyOrDefault<string>("mesh", null, true); }
        }

        public string Icon
        {
            get { return PropertyOrDefault<string>("icon", null, true); }
        }

        public bool IsSolid
        {
            get { return PropertyOrDefault<bool>("isSolid", true, true); }
        }

        public bool IsFertile
        {
            get { return PropertyOrDefault<bool>("isFertile", false, true); }
        }

        public bool IsPlaceable
        {
            get { return PropertyOrDefault<bool>("isPlaceable", true, true); }
        }

        public bool NeedsBase
        {
            get { return PropertyOrDefault<bool>("needsBase", false, true); }
        }

        public ushort MaxStackSize
        {
            get { return PropertyOrDefault<ushort>("maxStackSize", 50, true); }
        }

        public float NutritionalValue
        {
            get { return PropertyOrDefault<float>("nutritionalValue", 0f, true); }
        }

        public string ParentType
        {
            get { return PropertyOrDefault<string>("parentType", null, false); }
        }

        public string OnRemoveAudio
        {
            get { return PropertyOrDefault<string>("onRemoveAudio", null, true); }
        }

        public string OnPlaceAudio
        {
            get { return PropertyOrDefault<string>("onPlaceAudio", null, true); }
        }

        public int DestructionTime
        {
            get { return PropertyOrDefault<int>("destructionTime", 400, true); }
        }

        /// <summary>
        /// Defaults to IsSolid, which is itself inherited. A type with isSolid false and no
        /// blocksPathing anywhere in its chain therefore does not block pathing.
        /// </summary>
        public bool BlocksPathing
        {
            get { return PropertyOrDefault<bool>("blocksPathing", IsSolid, true); }
        }

        /// <summary>
        /// Read from this type only; returns null when the type has no "categories" array, not an
        /// empty list.
        /// </summary>
        public List<string> Categories
        {
            get
            {
                JSONNode categoriesNode;
                if (TryGetProperty("categories", out categoriesNode, false))
                {
                    List<string> categories = new List<string>();
                    for (int i = 0; i < categoriesNode.ChildCount; i++)
                        categories.Add(categoriesNode[i].GetAs<string>());
                    return categories;
                }
                return null;
            }
        }

        /// <summary>
        /// If "colliders" exists anywhere in the chain, the nearest one is used, and a missing
        /// "collidePlayer" inside it still counts as true.
        /// </summary>
        public bool CollidePlayer
        {
            get
            {
                JSONNode collidePlayerNode;
                if (TryGetProperty("colliders", out collidePlayerNode, true))
                {
                    return collidePlayerNode.GetAsOrDefault<bool>("collidePlayer", true);
                }
                return true;
            }
        }

        public bool CollideSelection
        {
            get
            {
                JSONNode collideSelectionNode;
                if (TryGetProperty("colliders", out collideSelectionNode, true))
                {
                    return collideSelectionNode.GetAsOrDefault<bool>("collideSelection", true);
                }
                return true;
            }
        }

        /// <summary>
        /// Each box needs "min" and "max" arrays of three floats. A malformed box is logged and
        /// makes the whole property return null, the same as having no boxes.
        /// </summary>
        public List<BoundsPip> BoxColliders
        {
            get
            {
                JSONNode colliders, boxes;
                if (TryGetProperty("colliders", out colliders, true) && colliders.TryGetChild("boxes", out boxes))
                {
                    try
                    {
                        List<BoundsPip> boundsList = new List<BoundsPip>(boxes.ChildCount);
                        for (int i = 0; i < boxes.ChildCount; i++)
                        {
                            JSONNode min = boxes[i]["min"];
                            JSONNode max = boxes[i]["max"];
                            boundsList.Add(new BoundsPip(new UnityEngine.Vector3(min[0].GetAs<float>(), min[1].GetAs<float>(), min[2].GetAs<float>()),
                                                          new UnityEngine.Vector3(max[0].GetAs<float>(), max[1].GetAs<float>(), max[2].GetAs<float>())));
                        }
                        return boundsList;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception reading boxColliders of type {0}", e, this.name);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Parses an HTML-style colour (default "#FFFFFF"), converts it from gamma to linear space
        /// and packs it into bytes; an unparsable string gives linear white.
        /// </summary>
        public UnityEngine.Color32 Color
        {
            get
            {
                UnityEngine.Color resultColor;
                if (UnityEngine.ColorUtility.TryParseHtmlString(PropertyOrDefault<string>("color", "#FFFFFF", true), out resultColor))
                {
                    return (UnityEngine.Color32)resultColor.linear;
                }
                return (UnityEngine.Color32)UnityEngine.Color.white.linear;
            }
        }

        /// <summary>
        /// "air" is pinned to index 0; any other name gets its stored index, or a new one is
        /// generated.
        /// </summary>
        public ushort ItemIndex
        {
            get { return this.name == "air" ? (ushort)0 : ItemTypes.IndexLookup.GetOrGenerate(this.name); }
        }

        /// <summary>
        /// The nearest "customData" in the chain is returned whole; child and parent custom data
        /// are never merged.
        /// </summary>
        public JSONNode CustomDataNode
        {
            get
            {
                ItemTypeRaw head = this;
                do
                {
                    if (head.description.HasChild("customData"))
                        return head.description["customData"];
                } while (head.TryGetParent(out head));
                return null;
            }
        }

        public string RotatedXPlus
        {
            get { return PropertyOrDefault<string>("rotatablex+", null, false); }
            set { description.SetAs<string>("rotatablex+", value); }
        }
        public string RotatedXMinus
        {
            get { return PropertyOrDefault<string>("rotatablex-", null, false); }
            set { description.SetAs<string>("rotatablex-", value); }
        }
        public string RotatedZPlus
        {
            get { return PropertyOrDefault<string>("rotatablez+", null, false); }
            set { description.SetAs<string>("rotatablez+", value); }
        }
        public string RotatedZMinus
        {
            get { return PropertyOrDefault<string>("rotatablez-", null, false); }
            set { description.SetAs<string>("rotatablez-", value); }
        }

        /// <summary>
        /// Finds how many parent steps away "sideall" is defined and walks to that ancestor. "SELF"
        /// resolves to the name of the ancestor that defines it, not this type: if "stone" has
        /// "sideall": "SELF", a child of stone returns "stone".
        /// </summary>
        public string SideAll
        {
            get
            {
                int depth;
                if (TryGetPropertyDepth("sideall", out depth))
                {
                    ItemTypeRaw parent = this;
                    for (; depth > 0; depth--)
                    {
                        parent = rawByName[parent.description.GetAs<string>("parentType")];
                    }
                    string res = parent.description.GetAs<string>("sideall");
                    if (res == "SELF")
                        res = parent.name;
                    return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Finds the nearest ancestor that defines any onRemove key. With none in the chain, a
        /// removed block drops one of its root ancestor at chance 1. Otherwise an "onRemove" array
        /// on that ancestor wins. Failing that, single-drop values are read from that ancestor
        /// only, defaulting to its own name, amount 1 and chance 1. For example, a child whose
        /// parent sets only "onRemoveAmount": 3 drops 3 of the parent.
        /// </summary>
        public List<ItemTypes.ItemTypeDrops> OnRemoveItems
        {
            get
            {
                int minDepth = int.MaxValue;
                int depth;
                if (TryGetPropertyDepth("onRemoveType", out depth))
                {
                    minDepth = Welremex.Math.Min(minDepth, depth);
                }
                if (TryGetPropertyDepth("onRemoveAmount", out depth))
                {
                    minDepth = Welremex.Math.Min(minDepth, depth);
                }
                if (TryGetPropertyDepth("onRemoveChance", out depth))
                {
                    minDepth = Welremex.Math.Min(minDepth, depth);
                }
                if (TryGetPropertyDepth("onRemove", out depth))
                {
                    minDepth = Welremex.Math.Min(minDepth, depth);
                }
                ItemTypeRaw parent = this;
                if (minDepth == int.MaxValue)
                {
                    ItemTypeRaw next;
                    while (parent.TryGetParent(out next))
                        parent = next;
                    return new List<ItemTypes.ItemTypeDrops>
                    {
                        new ItemTypes.ItemTypeDrops(parent.ItemIndex, 1, 1)
                    };
                }
                for (; minDepth > 0;--minDepth)
                {
                    parent = rawByName[parent.description.GetAs<string>("parentType")];
                }

                if (parent.description.HasChild("onRemove"))
                {
                    JSONNode array = parent.description["onRemove"];
                    List<ItemTypes.ItemTypeDrops> items = new List<ItemTypes.ItemTypeDrops>(array.ChildCount);
                    foreach (JSONNode node in array.LoopArray())
                    {
                        items.Add(new ItemTypes.ItemTypeDrops(ItemTypes.IndexLookup.GetOrGenerate(node.GetAs<string>("type")),
                            node.GetAs<int>("amount"), node.GetAs<double>("chance")));
                    }
                    return items;
                }
                return new List<ItemTypes.ItemTypeDrops>
                {
                    new ItemTypes.ItemTypeDrops(rawByName[parent.PropertyOrDefault<string>("onRemoveType", parent.name, false)].ItemIndex, 
                        parent.PropertyOrDefault<int>("onRemoveAmount", 1, false), 
                        parent.PropertyOrDefault<double>("onRemoveChance", 1, false))
                };
            }
        }

        /// <summary>
        /// A specific side is used only if it is defined no farther up the chain than "sideall". If
        /// a parent sets "sidex+" but the child sets "sideall", the depths are 1 and 0, so the
        /// result is null and the child's sideall covers that face.
        /// </summary>
        public string GetUVSide(string key)
        {
            int sideAllDepth;
            if (!TryGetPropertyDepth("sideall", out sideAllDepth))
                sideAllDepth = int.MaxValue;
            int sideDepth;
            if (TryGetPropertyDepth(key, out sideDepth) && sideDepth <= sideAllDepth)
            {
                return PropertyOrDefault<string>(key, null, true);
            }
            return null;
        }

        T PropertyOrDefault<T>(string name, T defaultProperty, bool recursion = true)
        {
            JSONNode property;
            if (TryGetProperty(name, out property, recursion))
                return property.GetAs<T>();
            else
                return defaultProperty;
        }

        /// <summary>
        /// Returns how many parent steps separate this type from the nearest one that defines name;
        /// 0 means this type defines it.
        /// </summary>
        bool TryGetPropertyDepth(string name, out int depth)
        {
            ItemTypeRaw head = this;
            depth = 0;
            while (!head.description.HasChild(name))
            {
                if (head.TryGetParent(out head))
                    depth++;
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// With recursion false only this type is checked. Otherwise the first match walking up the
        /// parent chain is returned.
        /// </summary>
        bool TryGetProperty(string name, out JSONNode property, bool recursion = true)
        {
            ItemTypeRaw head = this;
            while (!head.description.TryGetChild(name, out property))
            {
                if (!recursion || !head.TryGetParent(out head))
                {
                    property = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A parent name missing from rawByName makes the dictionary indexer throw instead of
        /// returning false.
        /// </summary>
        public bool TryGetParent(out ItemTypeRaw parent)
        {
            string parentName;
            if (description.TryGetAs<string>("parentType", out parentName))
            {
                parent = rawByName[parentName];
                return true;
            }
            parent = null;
            return false;
        }

        /// <summary>
        /// Evaluates every inherited property once into a flat ItemType, so the result no longer
        /// depends on rawByName. Reading ItemIndex can generate a new index for this name.
        /// </summary>
        public ItemTypes.ItemType ToType
        {
            get
            {
                ItemTypes.ItemType t = new ItemTypes.ItemType();
                t.ItemIndex = ItemIndex;
                t.Name = name;
                t.TypeFlags = ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= IsDestructible ? ItemTypes.ItemTypeFlags.isDestructible : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= IsRotatable ? ItemTypes.ItemTypeFlags.isRotatable : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= IsSolid ? ItemTypes.ItemTypeFlags.isSolid : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= IsFertile ? ItemTypes.ItemTypeFlags.isFertile : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= IsPlaceable ? ItemTypes.ItemTypeFlags.isPlaceable : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= NeedsBase ? ItemTypes.ItemTypeFlags.needsBase : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= CollidePlayer ? ItemTypes.ItemTypeFlags.collidePlayer : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= CollideSelection ? ItemTypes.ItemTypeFlags.collideSelection : ItemTypes.ItemTypeFlags.None;
                t.TypeFlags |= BlocksPathing ? ItemTypes.ItemTypeFlags.blocksPathing : ItemTypes.ItemTypeFlags.None;
                t.MaxStackSize = MaxStackSize;
                t.NutritionalValue = NutritionalValue;
                t.Mesh = Mesh;
                t.Icon = Icon;
                t.OnRemoveAudio = OnRemoveAudio;
                t.OnPlaceAudio = OnPlaceAudio;
                t.DestructionTime = DestructionTime;
                t.CustomDataNode = CustomDataNode;
                t.ParentType = ParentType;
                t.RotatedXPlus = RotatedXPlus;
                t.RotatedXMinus = RotatedXMinus;
                t.RotatedZPlus = RotatedZPlus;
                t.RotatedZMinus = RotatedZMinus;
                t.SideAll = SideAll;
                t.SideXPlus = GetUVSide("sidex+");
                t.SideXMinus = GetUVSide("sidex-");
                t.SideYPlus = GetUVSide("sidey+");
                t.SideYMinus = GetUVSide("sidey-");
                t.SideZPlus = GetUVSide("sidez+");
                t.SideZMinus = GetUVSide("sidez-");
                t.Color = this.Color;
                t.OnRemoveItems = OnRemoveItems;
                t.BoxColliders = BoxColliders;
                t.Categories = Categories;
                return t;
            }
        }
    }
    #endregion

    /// <summary>
    /// Message type header followed by the compressed output of ItemTypes.GetBytes.
    /// </summary>
    private static void MakeItemTypesPackage()
    {
        using (ByteBuilder tmp = ByteBuilder.Get())
        {
            tmp.Write((General.Networking.ClientMessageType)ClientMessageType.ItemTypes);

            using (ByteBuilder tmp2 = ByteBuilder.Get())
            {
                ItemTypes.GetBytes(tmp2);
                tmp.WriteCompressed(tmp2);
            }

            ItemTypesPackage = tmp.ToArray();
        }
    }

    /// <summary>
    /// Reads the settings file from disk only when the package is built. After that, edits to the
    /// file are not sent until the cached package is cleared.
    /// </summary>
    private static void MakePerClientSettingsPackage()
    {
        using (ByteBuilder tmp = ByteBuilder.Get())
        {
            tmp.Write((General.Networking.ClientMessageType)ClientMessageType.PerClientSettings);

            using (ByteBuilder tmp2 = ByteBuilder.Get())
            {
                //write the gamedata/settings/serverperclient.json into settings
                tmp2.Write(System.IO.File.ReadAllText("gamedata/settings/serverperclient.json"));

                tmp.WriteCompressed(tmp2);
            }

            PerClientSettingsPackage = tmp.ToArray();
        }
    }

    /// <summary>
    /// Sends the name-to-index table as JSON so the client can map the indices used in item type
    /// data.
    /// </summary>
    private static void MakeItemTypesMappingPackage()
    {
        using (ByteBuilder tmp = ByteBuilder.Get())
        {
            tmp.Write((General.Networking.ClientMessageType)ClientMessageType.ItemTypesMapping);

            using (ByteBuilder tmp2 = ByteBuilder.Get())
            {
                tmp2.Write(ItemTypes.IndexLookup.ToJSON());

                tmp.WriteCompressed(tmp2);
            }

            ItemTypesMappingPackage = tmp.ToArray();
        }
    }

    /// <summary>
    /// Builds any missing package on first use, then sends all four in a fixed order: texture
    /// mappings, per-client settings, the index mapping, and the item types.
    /// </summary>
    public static void WriteTo(Players.Player player)
    {
        if (TextureMappingPackage == null)
        {
            MakeTextureMappingPackage();
        }
        NetworkWrapper.Send(TextureMappingPackage, player, NetworkMessageReliability.ReliableWithBuffering);

        if (PerClientSettingsPackage == null)
        {
            MakePerClientSettingsPackage();
        }
        NetworkWrapper.Send(PerClientSettingsPackage, player, NetworkMessageReliability.ReliableWithBuffering);

        if (ItemTypesMappingPackage == null)
        {
            MakeItemTypesMappingPackage();
        }
        NetworkWrapper.Send(ItemTypesMappingPackage, player, NetworkMessageReliability.ReliableWithBuffering);

        if (ItemTypesPackage == null)
        {
            MakeItemTypesPackage();
        }
        NetworkWrapper.Send(ItemTypesPackage, player, NetworkMessageReliability.ReliableWithBuffering);
    }

    #region Types

    #region Register the types
    /// <summary>
    /// Runs once per registered type. It links the type to its parent's handlers, normalizes and
    /// registers icon and mesh files, and warns about side names that have no texture mapping.
    /// </summary>
    [ModCallback(EModCallbackType.OnItemTypeRegistered, "welremex.server.itemtypesserver")]
    private static void OnRegisteredItemType(ItemTypes.ItemType type)
    {
        if (type.ParentType != null)
        {
            // RegisterParent resolves the parent with GetIndex, so the parent needs an index
            // before that call.
            ItemTypes.IndexLookup.GetOrGenerate(type.ParentType); //creates index for parenttype if it doesn't exist
            ItemTypesServer.RegisterParent(type.Name, type.ParentType);
        }

        if (type.Icon != null)
        {
            // Icon is simplified and then redirected, while mesh below is redirected and then
            // simplified.
            type.Icon = IOHelper.SimplifyRelativeDirectory(type.Icon, string.Empty);
            type.Icon = ModLoader.RedirectFile(type.Icon);
            FileTable.Register(type.Icon, ECachedFileType.Icon);
        }
        if (type.Mesh != null)
        {
            type.Mesh = ModLoader.RedirectFile(type.Mesh);
            type.Mesh = IOHelper.SimplifyRelativeDirectory(type.Mesh, string.Empty);
            FileTable.Register(type.Mesh, ECachedFileType.Mesh);
        }

        CheckTypeSideMapping(type.Name, type.SideAll);

        CheckTypeSideMapping(type.Name, type.SideXMinus);
        CheckTypeSideMapping(type.Name, type.SideXPlus);

        CheckTypeSideMapping(type.Name, type.SideYMinus);
        CheckTypeSideMapping(type.Name, type.SideYPlus);

        CheckTypeSideMapping(type.Name, type.SideZMinus);
        CheckTypeSideMapping(type.Name, type.SideZPlus);
    }

    /// <summary>
    /// Only logs a warning; the type is still registered with the unknown mapping name.
    /// </summary>
    private static void CheckTypeSideMapping(string name, string side)
    {
        if (side != null && !ItemTypesServer.TextureMappings.ContainsKey(side))
        {
            Log.WriteWarning("Type {0} has sidemapping {1} but that mapping isn't registered", name, side);
        }
    }
    #endregion

    #region RegisterOn(Add, Remove etc.)
    /// <summary>
    /// Handlers for one item type plus typeMain, the index of its parent type, where 0 means no
    /// parent. When a type has no handlers of a kind, the Invoke methods search its parents for
    /// them.
    /// </summary>
    public struct ItemAction
    {
        public Action<Vector3Int, ushort, Players.Player>[] onAdd;
        public Action<Vector3Int, ushort, Players.Player>[] onRemove;

        /// <summary>
        /// Indices of new types that count as a change of this block. OnChange calls onChange for
        /// them instead of onRemove followed by onAdd.
        /// </summary>
        public ushort[] changeTypes;
        public Action<Vector3Int, ushort, ushort, Players.Player>[] onChange;

        public Action<OnUpdateData>[] onUpdateAdjacent;

        public ushort typeMain;

        /// <summary>
        /// Tests only the parent chain: typeMain of this record and then of each ancestor. The type
        /// itself is checked by the static overload.
        /// </summary>
        public bool TypeHasParentOfType(ushort type)
        {
            ItemAction head = this;
            do
            {
                if (head.typeMain == type)
                    return true;
                if (head.typeMain == 0)
                    return false;
            } while (head.TryGetParent(out head));
            return false;
        }

        #region Actions
        /// <summary>
        /// Runs the handlers of the nearest type in the chain that has onAdd handlers, then stops.
        /// A child's own handlers replace its parent's instead of adding to them. Each handler's
        /// exception is logged and the next one still runs.
        /// </summary>
        public void InvokeOnAdd(Vector3Int position, ushort type, Players.Player player)
        {
            ItemAction head = this;
            do
            {
                if (head.onAdd != null)
                {
                    for (int i = 0; i < head.onAdd.Length; i++)
                    {
                        try
                        {
                            head.onAdd[i](position, type, player);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e);
                        }
                    }
                    break;
                }
            }
            while (head.TryGetParent(out head));
        }

        /// <summary>
        /// Same nearest-level rule as InvokeOnAdd, applied to onRemove handlers.
        /// </summary>
        public void InvokeOnRemove(Vector3Int position, ushort typeOld, Players.Player player)
        {
            ItemAction head = this;
            do
            {
                if (head.onRemove != null)
                {
                    for (int i = 0; i < head.onRemove.Length; i++)
                    {
                        try
                        {
                            head.onRemove[i](position, typeOld, player);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e);
                        }
                    }
                    break;
                }
            }
            while (head.TryGetParent(out head));
        }

        /// <summary>
        /// Returns true at the first level whose changeTypes contains typeNew, after running that
        /// level's onChange handlers, or none if it has no handlers. A level whose list does not
        /// match is skipped and its parent is tried. False tells OnChange to fall back to remove
        /// then add.
        /// </summary>
        public bool InvokeOnChange(Vector3Int position, ushort typeOld, ushort typeNew, Players.Player player)
        {
            ItemAction head = this;
            do
            {
                if (head.changeTypes != null)
                {
                    for (int i = 0; i < head.changeTypes.Length; i++)
                    {
                        if (head.changeTypes[i] == typeNew)
                        {
                            if (head.onChange != null)
                            {
                                for (int j = 0; j < head.onChange.Length; j++)
                                {
                                    try
                                    {
                                        head.onChange[j](position, typeOld, typeNew, player);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteException(e);
                                    }
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            while (head.TryGetParent(out head));
            return false;
        }

        /// <summary>
        /// Runs the nearest level's onUpdateAdjacent handlers. The default neighbour rule runs only
        /// when no level in the chain has any.
        /// </summary>
        public void InvokeOnUpdateAdjacent(OnUpdateData data)
        {
            ItemAction head = this;
            do
            {
                if (head.onUpdateAdjacent != null)
                {
                    for (int j = 0; j < head.onUpdateAdjacent.Length; j++)
                    {
                        try
                        {
                            head.onUpdateAdjacent[j](data);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e);
                        }
                    }
                    return;
                }
            }
            while (head.TryGetParent(out head));
            OnUpdateAdjacentDefault(data);
        }
        #endregion
        /// <summary>
        /// action starts as this so the out value is set on every path. A missing parent record
        /// makes TryGetValue reset it and return false, which ends the walk.
        /// </summary>
        bool TryGetParent(out ItemAction action)
        {
            action = this;
            return typeMain != 0 && itemActions.TryGetValue(typeMain, out action);
        }
    }

    /// <summary>
    /// Replaces any handlers already registered for the type rather than merging with them.
    /// </summary>
    public static void RegisterType(string itemName, ItemAction action)
    {
        ItemTypesServer.itemActions[ItemTypes.IndexLookup.GetIndex(itemName)] = action;
    }
    public static void RegisterType(ushort itemType, ItemAction action)
    {
        ItemTypesServer.itemActions[itemType] = action;
    }
    public static bool TryGetType(string itemName, out ItemAction action)
    {
        return ItemTypesServer.itemActions.TryGetValue(ItemTypes.IndexLookup.GetIndex(itemName), out action);
    }
    public static bool TryGetType(ushort itemType, out ItemAction action)
    {
        return ItemTypesServer.itemActions.TryGetValue(itemType, out action);
    }
    public static void RegisterOnAdd(string itemName, Action<Vector3Int, ushort, Players.Player> onAdd)
    {
        RegisterOnAdd(ItemTypes.IndexLookup.GetIndex(itemName), onAdd);
    }
    /// <summary>
    /// Missing entries come back from TryGetValue as an empty default struct. Handlers are
    /// appended, so they run in registration order.
    /// </summary>
    public static void RegisterOnAdd(ushort itemType, Action<Vector3Int, ushort, Players.Player> onAdd)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        if (action.onAdd == null)
            action.onAdd = new Action<Vector3Int, ushort, Players.Player>[] { onAdd };
        else
            action.onAdd = action.onAdd.Concat(Enumerable.Repeat(onAdd, 1)).ToArray();
        itemActions[itemType] = action;
    }
    public static void RegisterOnRemove(string itemName, Action<Vector3Int, ushort, Players.Player> onRemove)
    {
        RegisterOnRemove(ItemTypes.IndexLookup.GetIndex(itemName), onRemove);
    }
    public static void RegisterOnRemove(ushort itemType, Action<Vector3Int, ushort, Players.Player> onRemove)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        if (action.onRemove == null)
            action.onRemove = new Action<Vector3Int, ushort, Players.Player>[] { onRemove };
        else
            action.onRemove = action.onRemove.Concat(Enumerable.Repeat(onRemove, 1)).ToArray();
        itemActions[itemType] = action;
    }
    public static void RegisterOnChange(string itemName, Action<Vector3Int, ushort, ushort, Players.Player> onChange)
    {
        RegisterOnChange(ItemTypes.IndexLookup.GetIndex(itemName), onChange);
    }
    public static void RegisterOnChange(ushort itemType, Action<Vector3Int, ushort, ushort, Players.Player> onChange)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        if (action.onChange == null)
            action.onChange = new Action<Vector3Int, ushort, ushort, Players.Player>[] { onChange };
        else
            action.onChange = action.onChange.Concat(Enumerable.Repeat(onChange, 1)).ToArray();
        itemActions[itemType] = action;
    }
    public static void RegisterOnUpdateAdjacent(string itemName, Action<OnUpdateData> onUpdateAdjacent)
    {
        RegisterOnUpdateAdjacent(ItemTypes.IndexLookup.GetIndex(itemName), onUpdateAdjacent);
    }
    public static void RegisterOnUpdateAdjacent(ushort itemType, Action<OnUpdateData> onUpdateAdjacent)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        if (action.onUpdateAdjacent == null)
            action.onUpdateAdjacent = new Action<OnUpdateData>[] { onUpdateAdjacent };
        else
            action.onUpdateAdjacent = action.onUpdateAdjacent.Concat(Enumerable.Repeat(onUpdateAdjacent, 1)).ToArray();
        itemActions[itemType] = action;
    }
    public static void RegisterChangeTypes(string itemName, List<string> changeTypes)
    {
        RegisterChangeTypes(ItemTypes.IndexLookup.GetIndex(itemName), changeTypes);
    }
    /// <summary>
    /// Names are turned into indices with GetIndex, so every listed type must already be indexed.
    /// </summary>
    public static void RegisterChangeTypes(ushort itemType, List<string> changeTypes)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        if (action.changeTypes != null)
        {
            action.changeTypes = action.changeTypes.Concat(changeTypes.Select(ItemTypes.IndexLookup.GetIndex)).ToArray();
        }
        else
        {
            action.changeTypes = changeTypes.Select(ItemTypes.IndexLookup.GetIndex).ToArray();
        }
        itemActions[itemType] = action;
    }
    public static void RegisterParent(string itemName, string itemMain)
    {
        RegisterParent(ItemTypes.IndexLookup.GetIndex(itemName), itemMain);
    }
    /// <summary>
    /// Only typeMain changes; handlers already stored for the type are kept.
    /// </summary>
    public static void RegisterParent(ushort itemType, string itemMain)
    {
        ItemAction action;
        itemActions.TryGetValue(itemType, out action);
        action.typeMain = ItemTypes.IndexLookup.GetIndex(itemMain);
        itemActions[itemType] = action;
    }
    #endregion

    /// <summary>
    /// True when the types are equal, or when typeParent appears in typeTest's registered parent
    /// chain; types without a record give false.
    /// </summary>
    public static bool TypeHasParentOfType(ushort typeTest, ushort typeParent)
    {
        if (typeTest == typeParent)
            return true;
        ItemAction action;
        if (itemActions.TryGetValue(typeTest, out action))
            return action.TypeHasParentOfType(typeParent);
        return false;
    }

    #region Data from the world
    #region OnUpdateAdjacent
    /// <summary>
    /// Notifies the six face neighbours in the order -x, +x, -y, +y, -z, +z. data is a struct
    /// passed by value, so the offset set in each call does not carry into the next.
    /// </summary>
    public static void UpdateNear(Vector3Int position, ushort oldType, ushort newType)
    {
        OnUpdateData data = new OnUpdateData();
        data.changedNewType = newType;
        data.changedOldType = oldType;
        data.changedPosition = position;

        OnUpdateAdjacent(data, new Vector3Int(-1, 0, 0));
        OnUpdateAdjacent(data, new Vector3Int(1, 0, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, -1, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, 1, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, 0, -1));
        OnUpdateAdjacent(data, new Vector3Int(0, 0, 1));
    }

    /// <summary>
    /// Applies only to the block directly above the changed position. If that block needs a base
    /// and the new block below is not solid, it is set to air; placing air under a torch that needs
    /// a base removes the torch.
    /// </summary>
    private static void OnUpdateAdjacentDefault(OnUpdateData data)
    {
        // if the updated block is on top and needs a base
        // and the new block below is not solid
        // delete it
        //e.g.: removing a table should remove the item standing on it too
        if (data.updateOffset == new Vector3Int(0, 1, 0) &&
            ItemTypes.GetType(data.updateType).NeedsBase &&
            !ItemTypes.Solids[data.changedNewType])
            ServerManager.TryChangeBlock(data.changedPosition + data.updateOffset, 0, null, ServerManager.SetBlockFlags.None);
    }


    /// <summary>
    /// A neighbour with no handler record, or a position whose type cannot be read, still gets the
    /// default rule.
    /// </summary>
    private static void OnUpdateAdjacent(OnUpdateData data, Vector3Int offset)
    {
        data.updateOffset = offset;
        Vector3Int updateVector = data.changedPosition + offset;
        ItemAction action;
        if (World.TryGetTypeAt(updateVector, out data.updateType) && itemActions.TryGetValue(data.updateType, out action))
        {
            action.InvokeOnUpdateAdjacent(data);
        }
        else
        {
            OnUpdateAdjacentDefault(data);
        }
    }
    /// <summary>
    /// Passed to onUpdateAdjacent handlers; the changed fields describe the edited block, and the
    /// update fields describe the neighbour being notified.
    /// </summary>
    public struct OnUpdateData
    {
        /// <summary>
        /// The position where the block is changed
        /// </summary>
        public Vector3Int changedPosition;
        /// <summary>
        /// the position of the block being updated
        /// </summary>
        public Vector3Int updatePosition { get { return changedPosition + updateOffset; } }
        /// <summary>
        /// the vector pointing to updatePosition, from the changedPosition
        /// </summary>
        public Vector3Int updateOffset;
        /// <summary>
        /// the old itemType at updatePosition
        /// </summary>
        public ushort updateType;
        /// <summary>
        /// the old itemType at changedPosition
        /// </summary>
        public ushort changedOldType;
        /// <summary>
        /// the new itemType at changedPosition
        /// </summary>
        public ushort changedNewType;
    }
    #endregion
    #region OnChange
    /// <summary>
    /// Notifies the ItemTypesServer that an item has changed.
    /// </summary>
    public static void OnChange(Vector3Int position, ushort typeOld, ushort typeNew, Players.Player player)
    {
        ItemAction itemAction;
        // Placing into air (old 0, new non-zero) skips straight to onAdd. Removing to air runs
        // onRemove. Replacing one block with another tries onChange first and, if the old type's
        // chain does not claim the new type, runs onRemove for the old and onAdd for the new.
        if (typeNew == 0 || typeOld != 0)
        {
            if (itemActions.TryGetValue(typeOld, out itemAction))
            {
                if (typeNew == 0)
                    itemAction.InvokeOnRemove(position, typeOld, player);
                else if (!itemAction.InvokeOnChange(position, typeOld, typeNew, player))
                {
                    itemAction.InvokeOnRemove(position, typeOld, player);
                    if (itemActions.TryGetValue(typeNew, out itemAction))
                        itemAction.InvokeOnAdd(position, typeNew, player);
                }
            }
            else if (typeNew != 0 && itemActions.TryGetValue(typeNew, out itemAction))
                itemAction.InvokeOnAdd(position, typeNew, player);
        }
        else if (itemActions.TryGetValue(typeNew, out itemAction))
        {
            itemAction.InvokeOnAdd(position, typeNew, player);
        }
    }
    #endregion
    #endregion
    #region Texture Mapping
    /// <summary>
    /// Redirects the three water textures and registers them as linear block textures. The texture
    /// mapping package includes these paths.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.registerwatertextures")]
    private static void RegisterWaterTextures()
    {
        ItemTypesServer.Texture_Water_Albedo = ModLoader.RedirectFile(ItemTypesServer.Texture_Water_Albedo);
        ItemTypesServer.Texture_Water_Normal = ModLoader.RedirectFile(ItemTypesServer.Texture_Water_Normal);
        ItemTypesServer.Texture_Water_Special1 = ModLoader.RedirectFile(ItemTypesServer.Texture_Water_Special1);
        FileTable.Register(Texture_Water_Albedo, ECachedFileType.BlockTextureLinear);
        FileTable.Register(Texture_Water_Normal, ECachedFileType.BlockTextureLinear);
        FileTable.Register(Texture_Water_Special1, ECachedFileType.BlockTextureLinear);
    }

    /// <summary>
    /// Albedo and special textures are registered as gamma textures and the normal map as linear,
    /// matching how each is sampled.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.registernpctextures")]
    private static void RegisterNPCTextures()
    {
        NPCTypeStandardSettings.AlbedoTexture = ModLoader.RedirectFile(NPCTypeStandardSettings.AlbedoTexture);
        NPCTypeStandardSettings.NormalTexture = ModLoader.RedirectFile(NPCTypeStandardSettings.NormalTexture);
        NPCTypeStandardSettings.SpecialTexture1 = ModLoader.RedirectFile(NPCTypeStandardSettings.SpecialTexture1);
        FileTable.Register(NPCTypeStandardSettings.AlbedoTexture, ECachedFileType.NPCTextureGamma);
        FileTable.Register(NPCTypeStandardSettings.NormalTexture, ECachedFileType.NPCTextureLinear);
        FileTable.Register(NPCTypeStandardSettings.SpecialTexture1, ECachedFileType.NPCTextureGamma);
    }
    #endregion

    #region Audio

    /// <summary>
    /// Loads the audio definition JSON; LoadAudioFiles depends on this callback and edits the same
    /// node.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.registeraudiofiles")]
    private static void RegisterAudioFiles()
    {
        ItemTypesServer.AudioFilesJSON = JSON.Deserialize("gamedata/audio/audioFiles.json", false);
    }

    /// <summary>
    /// Rewrites every "path" in place with its redirected value and registers it, then packs the
    /// edited JSON into the audio message, so clients receive the redirected paths.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.loadaudiofiles")]
    [ModCallbackDependsOn("welremex.server.registeraudiofiles")]
    private static void LoadAudioFiles()
    {
        //redirect it all
        foreach (JSONNode category in ItemTypesServer.AudioFilesJSON.LoopArray())
        {
            foreach (JSONNode fileDefinition in category["fileList"].LoopArray())
            {
                string filePath = fileDefinition.GetAs<string>("path");
                filePath = ModLoader.RedirectFile(filePath);
                fileDefinition.SetAs<string>("path", filePath);
                FileTable.Register(filePath, ECachedFileType.Audio);
            }
        }

        using (ByteBuilder tmp = ByteBuilder.Get())
        {
            tmp.Write((General.Networking.ClientMessageType)ClientMessageType.AudioFiles);

            using (ByteBuilder tmp2 = ByteBuilder.Get())
            {
                tmp2.Write(ItemTypesServer.AudioFilesJSON);

                tmp.WriteCompressed(tmp2);
            }

            ItemTypesServer.AudioFilesPackage = tmp.ToArray();
        }
    }

    /// <summary>
    /// Sends the package built by LoadAudioFiles, so that callback must have run before a player
    /// connects.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.sendaudiomapping")]
    private static void SendAudioMapping(Players.Player player)
    {
        NetworkWrapper.Send(AudioFilesPackage, player, NetworkMessageReliability.ReliableWithBuffering);
    }
    #endregion

    /// <summary>
    /// Restores saved name-to-index pairs so indices stay stable across sessions, then lets mods
    /// add and patch raw types. It fills holes in the index range with placeholder types and
    /// registers every type. Finally it clears rawByName and saves the index table back to the
    /// world's folder, for new worlds as well.
    /// </summary>
    public static void ReadTypesServer(string worldName, bool isNewWorld)
    {
        ItemTypes.IndexLookup.Reset();
        string typeTablePath = string.Format("gamedata/savegames/{0}/itemTypeTable.json", worldName);
        if (!isNewWorld)
        {
            JSONNode node = null;
            bool loadedFileFlag = false;
            // The per-world table is preferred; the shared table in the savegames folder is the
            // fallback when the world has none or it fails to parse.
            if (System.IO.File.Exists(typeTablePath) && JSON.Deserialize(typeTablePath, out node, false, true))
            {
                loadedFileFlag = true;
            }
            else if (System.IO.File.Exists("gamedata/savegames/itemTypeTable.json") && JSON.Deserialize("gamedata/savegames/itemTypeTable.json", out node, false, true))
            {
                loadedFileFlag = true;
            }

            if (loadedFileFlag)
            {
                foreach (KeyValuePair<string, JSONNode> kvp in node.LoopObject())
                {
                    ushort index = kvp.Value.GetAs<ushort>();
                    ItemTypes.IndexLookup.Register(kvp.Key, index);
                }
            }
        }
        // ApplyPatches runs inside this trigger, with rawByName as its types dictionary.
        ModLoader.TriggerCallbacks(EModCallbackType.AddItemTypes, rawByName);
        Log.Write("Mod: AddItemTypes");
        ModLoader.TriggerCallbacks(EModCallbackType.AfterAddingBaseTypes, rawByName);
        Log.Write("Mod: AfterAddingBaseTypes");

        // Index 0 belongs to air and is skipped. Every other index up to MaxRegistered needs a raw
        // type, so saved indices whose type is gone still resolve.
        for (ushort i = 0; i < (int)ItemTypes.IndexLookup.MaxRegistered; i++)
        {
            if (i == 0)
                continue;
            string name;
            if (ItemTypes.IndexLookup.TryGetName(i, out name))
            {

                // A name known from the saved table but with no definition becomes a child of
                // "missingerror", which must exist as a raw type.
                if (!rawByName.ContainsKey(name))
                {
                    JSONNode description = new JSONNode(NodeType.Object)
                        .SetAs("parentType", rawByName["missingerror"].name);
                    rawByName[name] = new ItemTypeRaw(name, description);
                }
            }
            else
            {
                // An index with no name gets a placeholder whose name starts with "_MISSING:" and
                // the index, also inheriting "missingerror".
                Log.WriteWarning("Missing item type table number {0}", i);
                string missingName = string.Format("_MISSING:{0}:{1}", i, name);
                JSONNode description = new JSONNode(NodeType.Object)
                        .SetAs("parentType", rawByName["missingerror"].name);
                rawByName.Add(missingName, new ItemTypeRaw(missingName, description));
            }
        }
        foreach (ItemTypeRaw rawType in rawByName.Values)
        {
            // ToType must run while rawByName is still set, because its property getters walk
            // parent chains through it.
            ItemTypes.RegisterType(rawType.ToType);
        }
        // After this point ItemTypeRaw getters that look up parents can no longer be used.
        rawByName = null;

        BlockTypes.Builtin.BuiltinBlocks.ResolveIndices();

        // Written with indentation 2 to the per-world path, even when the table was read from the
        // shared fallback.
        JSON.Serialize(typeTablePath, ItemTypes.IndexLookup.ToJSON(), 2);
    }
    #endregion
}
