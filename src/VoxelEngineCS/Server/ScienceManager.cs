/*
 * Keeps a global registry of researchable items keyed by string, links them into a dependency
 * graph, and caches one compressed network package that describes all of them. Mods register items
 * while Load fires the OnAddResearchables callbacks. Load then resolves every item's dependency
 * keys into two-way links and serializes the package, which SendResearchables sends unchanged to
 * each client. One ScienceManagerPlayer per player is created on load or on demand and saved under
 * the "welremex.research" child of the player's JSON. Managers queued through QueueSend are
 * flushed by OnUpdate at most once every 1.5 seconds.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Server.FileTable;
using Server.Science;
using Shared;

namespace Server.Science
{
    /// <summary>
    /// Value type, so a copy taken from a list does not change the list entry; callers write
    /// changed copies back by index.
    /// </summary>
    public struct ResearchProgress
    {
        /// <summary>
        /// Starts dirty so that a newly created entry goes out in the next delta update.
        /// </summary>
        public ResearchProgress(IResearchable researchable, int progress)
        {
            research = researchable;
            this.progress = progress;
            this.isDirty = true;
        }

        /// <summary>
        /// Needs research to be set, and a default instance has it null. With an iteration count of
        /// 5, progress 5 or more counts as completed.
        /// </summary>
        public bool IsCompleted {  get { return research.GetResearchIterationCount() <= progress; } }

        public IResearchable research;

        public int progress;
        /// <summary>
        /// Set when an entry is created or when StoreProgress raises its progress, and cleared once
        /// SendDeltaUpdate has written the entry.
        /// </summary>
        public bool isDirty;

        /// <summary>
        /// Clamps at the iteration count, so with a count of 10, progress 8 plus 5 gives 10. It
        /// leaves isDirty as it was.
        /// </summary>
        public void AddProgress(int progress)
        {
            this.progress = Welremex.Math.Min(this.progress + progress, research.GetResearchIterationCount());
        }
    }

    /// <summary>
    /// Pairs a researchable with links in both directions, which Resolve fills in; a null list
    /// means no links.
    /// </summary>
    public class ResolvedResearchable
    {
        public ResolvedResearchable(IResearchable researchable)
        {
            this.researchable = researchable;
        }

        public IResearchable researchable;

        // Dependencies this category has before it can be researched
        public IList<ResolvedResearchable> dependencies = null;

        // Other categories that depend on this category
        public IList<ResolvedResearchable> providesfor = null;

        /// <summary>
        /// Looks up keys in ScienceManager's registry, so it must run after all items are
        /// registered. Each found dependency gets a back link to this item, and this item gets a
        /// forward link to it. Missing keys are logged and skipped, so HasCompleted never checks
        /// them. A null dependency list leaves both link lists null.
        /// </summary>
        public void Resolve()
        {
            IList<string> deps = researchable.GetDependencies();

            if (deps == null)
                return;

            for (int i = 0; i < deps.Count; i++)
            {
                string dependencyKey = deps[i];
                ResolvedResearchable otherResolvedRef;
                if (ScienceManager.TryGetResearchable(dependencyKey, out otherResolvedRef))
                {
                    otherResolvedRef.AddProvidesFor(this);
                    AddDependency(otherResolvedRef);
                }
                else
                {
                    Log.WriteWarning("Could not find dependency {0}", dependencyKey);
                }
            }
        }
        /// <summary>
        /// The list is created on first use, so an item that nothing depends on keeps it null.
        /// </summary>
        public void AddProvidesFor(ResolvedResearchable other)
        {
            if (providesfor == null)
                providesfor = new List<ResolvedResearchable>();
            providesfor.Add(other);
        }

        /// <summary>
        /// A null list stays null for an item without resolved dependencies, and HasCompleted
        /// treats that as satisfied.
        /// </summary>
        public void AddDependency(ResolvedResearchable other)
        {
            if (dependencies == null)
                dependencies = new List<ResolvedResearchable>();
            dependencies.Add(other);
        }
    }

    [ModLoader.ModManager]
    public static class ScienceManager
    {
        // Record of all the researchable items
        private static Dictionary<string, ResolvedResearchable> researchableTree = new Dictionary<string, ResolvedResearchable>();
        /// <summary>
        /// One manager per player, filled by OnPlayerLoad, SetPlayerManager or on demand by
        /// GetPlayerManager.
        /// </summary>
        private static Dictionary<Players.Player, ScienceManagerPlayer> playerManagers = new Dictionary<Players.Player, ScienceManagerPlayer>();
        // List of all the lookup keys (for network messages)
        private static List<string> researchableKeys = new List<string>();

        /// <summary>
        /// Managers waiting for the next throttled send. QueueSend keeps out duplicates and
        /// OnUpdate clears the list after sending.
        /// </summary>
        private static List<ScienceManagerPlayer> playersToSend = new List<ScienceManagerPlayer>();
        /// <summary>
        /// Game time in seconds after which OnUpdate may flush the queue again.
        /// </summary>
        private static double nextDirtySend = 0;
        /// <summary>
        /// Null until Load has built it. After that it is shared, and the same bytes go to every
        /// client.
        /// </summary>
        private static byte[] researchPackage;

        /// <summary>
        /// The icon path is simplified, redirected and registered in the file table as an icon.
        /// Registering an existing key replaces its entry but does not add the key again, so
        /// researchableKeys stays free of duplicates and keeps the order of first registration.
        /// That order is the order of the network package.
        /// </summary>
        public static void RegisterResearchable(IResearchable researchable)
        {
            // Register Icon
            string icon = researchable.GetIcon();
            if(icon != null)
            {
                icon = Welremex.Helpers.IOHelper.SimplifyRelativeDirectory(icon, string.Empty);
                icon = ModLoader.RedirectFile(icon);
                FileTable.FileTable.Register(icon, ECachedFileType.Icon);
            }

            // Register Research
            string key = researchable.GetKey();
            if (researchableTree.ContainsKey(key))
            {
                Log.Write("Overwriting research [{0}]!", key);
            }
            else
            {
                researchableKeys.Add(key);
            }

            // Should always update because it can be an updated version of the mod
            researchableTree[key] = new ResolvedResearchable(researchable);
        }

        public static bool TryGetResearchable(string key, out ResolvedResearchable result)
        {
            return researchableTree.TryGetValue(key, out result);
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unknown key throws instead of returning null.
        /// </summary>
        public static ResolvedResearchable GetResearchable(string key)
        {
            return researchableTree[key];
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by a caller change the
        /// registry's key order.
        /// </summary>
        public static List<string> GetAllResearchableKeys()
        {
            return researchableKeys;
        }

        /// <summary>
        /// Removes the key from both collections. Links held in other entries' dependency and
        /// provides-for lists are left as they are.
        /// </summary>
        public static bool TryRemoveResearchable(string key)
        {
            if (researchableTree.Remove(key))
            {
                researchableKeys.Remove(key);
                return true;
            }
            return false;
        }


        public static bool TryGetPlayerManager(Players.Player player, out ScienceManagerPlayer manager)
        {
            return playerManagers.TryGetValue(player, out manager);
        }

        /// <summary>
        /// Creates and stores a fresh manager with no progress when the player has none yet.
        /// </summary>
        public static ScienceManagerPlayer GetPlayerManager(Players.Player player)
        {
            ScienceManagerPlayer manager;
            if (!playerManagers.TryGetValue(player, out manager))
            {
                manager = new ScienceManagerPlayer(player);
                playerManagers[player] = manager;
            }
            return manager;
        }

        public static void SetPlayerManager(Players.Player player, ScienceManagerPlayer manager)
        {
            playerManagers[player] = manager;
        }

        public static void SendResearchables(Players.Player player)
        {
            // Sends the package cached by Load, so it needs Load to have run.
            NetworkWrapper.Send(researchPackage, player.ID, NetworkMessageReliability.ReliableWithBuffering);
        }

        /// <summary>
        /// Players that should not receive data are never queued, and the Contains check keeps each
        /// manager in the queue only once.
        /// </summary>
        public static void QueueSend(ScienceManagerPlayer manager)
        {
            if (manager.Player.ShouldSendData && !playersToSend.Contains(manager))
            {
                playersToSend.Add(manager);
            }
        }

        /// <summary>
        /// Runs after item types exist and is declared as providing for player loading. This way
        /// the registry is filled and resolved before saved player research is matched against it.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadresearchables")]
        [ModLoader.ModCallbackProvidesFor("welremex.server.loadplayers")]
        static void Load()
        {
            // Registrations from all mods happen during this trigger, so the resolve step below
            // sees every key whatever the registration order.
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnAddResearchables);

            // Resolve all the research
            foreach (var item in researchableTree.Values)
            {
                item.Resolve();
            }

            // Construct researchable package
            using (var builder = ByteBuilder.Get())
            {
                // The message type is written plainly and the payload after it is compressed.
                builder.Write(General.Networking.ClientMessageType.ResearchData);

                using (var dataBuilder = ByteBuilder.Get())
                {
                    // Write all the keys and information
                    dataBuilder.WriteVariable((UInt32)researchableKeys.Count);
                    for (int i = 0; i < researchableKeys.Count; i++)
                    {
                        IResearchable item = GetResearchable(researchableKeys[i]).researchable;

                        dataBuilder.Write(item.GetKey());

                        string icon = item.GetIcon();
                        if (icon != null)
                        {
                            icon = Welremex.Helpers.IOHelper.SimplifyRelativeDirectory(icon, string.Empty);
                            icon = ModLoader.RedirectFile(icon);
                        }
                        // An item without an icon falls back to the icon of the "missingerror"
                        // item type.
                        dataBuilder.Write(icon == null
                            ? ItemTypes.GetType(ItemTypes.IndexLookup.GetIndex("missingerror")).Icon
                            : icon);
                        dataBuilder.WriteVariable((UInt32)item.GetResearchIterationCount());
                        
                        IList<InventoryItem> items = item.GetScienceRequirements();
                        dataBuilder.WriteVariable((UInt32)items.Count);
                        for (int j = 0; j < items.Count; j++)
                        {
                            var invItem = items[j];
                            dataBuilder.WriteVariable(invItem.Type);
                            dataBuilder.WriteVariable((UInt32)invItem.Amount);
                        }

                        IList<string> deps = item.GetDependencies();
                        if (deps == null)
                        {
                            // A null dependency list is written as a zero count, the same as an
                            // empty one.
                            dataBuilder.WriteVariable(0u);
                        }
                        else
                        {
                            dataBuilder.WriteVariable((UInt32)deps.Count);
                            for (int j = 0; j < deps.Count; j++)
                            {
                                dataBuilder.Write(deps[j]);
                            }
                        }
                    }
                    builder.WriteCompressed(dataBuilder);
                }

                researchPackage = builder.ToArray();
            }
        }

        /// <summary>
        /// Throttles sends. A flush at t=10.0 sets the next allowed flush to after 11.5, and
        /// managers queued in between wait until then.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.senddirtyscience")]
        static void OnUpdate()
        {
            if (Time.SecondsSinceStartDoubleThisFrame > nextDirtySend)
            {
                nextDirtySend = Time.SecondsSinceStartDoubleThisFrame + 1.5;
                for (int i = 0; i < playersToSend.Count; i++)
                {
                    playersToSend[i].SendAuto();
                }
                playersToSend.Clear();
            }
        }

        /// <summary>
        /// Clears the initial-send flag so that a reconnecting player gets full state instead of a
        /// delta.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedEarly, "welremex.server.resetsciencedeltaupdates")]
        static void OnPlayerConnectedEarly(Players.Player player)
        {
            ScienceManagerPlayer playerManager;
            if (TryGetPlayerManager(player, out playerManager))
                playerManager.ResetDeltaUpdates();
        }

        /// <summary>
        /// Creates a manager if the player has none. After the early reset, SendAuto sends the full
        /// state.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.queueinitialsend")]
        static void OnPlayerConnectedLate(Players.Player player)
        {
            GetPlayerManager(player).SendAuto();
        }

        /// <summary>
        /// Does nothing for players without a manager. Otherwise it reuses or creates the
        /// "welremex.research" object and lets the manager write one child per research key into
        /// it.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnSavingPlayer, "welremex.server.saveplayerscience")]
        static void OnPlayerSave(Welremex.JSON.JSONNode node, Players.Player player)
        {
            ScienceManagerPlayer manager;
            if (TryGetPlayerManager(player, out manager))
            {
                Welremex.JSON.JSONNode scienceNode;
                if (!node.TryGetChild("welremex.research", out scienceNode))
                {
                    scienceNode = new Welremex.JSON.JSONNode(Welremex.JSON.NodeType.Object);
                    node["welremex.research"] = scienceNode;
                }

                manager.SaveToJSON(scienceNode);
            }
        }

        /// <summary>
        /// Always replaces any existing manager with one rebuilt from the saved node, which may
        /// lack research data.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnLoadingPlayer, "welremex.server.loadplayerscience")]
        static void OnPlayerLoad(Welremex.JSON.JSONNode node, Players.Player player)
        {
            SetPlayerManager(player, new ScienceManagerPlayer(player, node));
        }

    }
}
