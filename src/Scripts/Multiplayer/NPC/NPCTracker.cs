using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Helpers;
using Welremex.JSON;

namespace NPC
{
    /// <summary>
    /// Static registry of every NPC, indexed by ID and by chunk for near lookups.
    /// </summary>
    [ModLoader.ModManager]
    public static class NPCTracker
    {
        /// <summary>
        /// Gets the system time when the NPC tracker was last run (updated)
        /// </summary>
        public static double TimeLastUpdateReal = -1;
        /// <summary>
        /// Gets the system time when the NPC tracker was last run (updated), as hours of TimeCycle.TotalTime
        /// </summary>
        public static double TimeLastUpdateIngameHours = -1;


        /// <summary>
        /// The amount of system/Real/WallClock time since the Updates got called
        /// </summary>
        public static float UpdateTimeReal = 0.01f;
        /// <summary>
        /// The amount of hours in Ingame time (TimeCycle.Hours) since the Updates got called
        /// </summary>
        public static float UpdateTimeIngameHours = 0.1f;

        /// <summary>
        /// Keyed by Position.ToChunk(). Lists left empty by Remove stay in the dictionary.
        /// </summary>
        private static Dictionary<Vector3Int, List<NPCBase>> npcListByChunk = new Dictionary<Vector3Int, List<NPCBase>>();
        private static Dictionary<int, NPCBase> npcAll = new Dictionary<int, NPCBase>();
        private static List<NPCBase> npcsToRemove = new List<NPCBase>();
        /// <summary>
        /// Starts at -1 so the first update always pushes the server browser stat.
        /// </summary>
        private static int SteamStatColonistCount = -1;

        /// <summary>
        /// Runs after item types are defined and after the banners callback.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadnpcs")]
        [ModLoader.ModCallbackDependsOn("welremex.server.loadbanners")]
        private static void Load()
        {
            try
            {
                JSONNode npcRoot;
                string filename = string.Format("gamedata/savegames/{0}/npc.json", ServerManager.WorldName);

                // With no save file, nothing is loaded and no error is raised.
                if (JSON.Deserialize(filename, out npcRoot, false, true))
                {
                    foreach (KeyValuePair<string, JSONNode> kvp in npcRoot.LoopObject())
                    {
                        // Errors are caught per player and per NPC, so one bad entry doesn't stop
                        // the rest from loading.
                        try
                        {
                            NetworkID networkID;
                            if (!NetworkID.TryParse(kvp.Key, out networkID))
                            {
                                Log.WriteError("Failed to parse {0} as ID, skipping npc's of that player.", kvp.Key);
                                continue;
                            }
                            Players.Player playerOwner = Players.GetPlayer(networkID);

                            foreach (JSONNode node in kvp.Value.LoopArray())
                            {
                                try
                                {
                                    NPCBase npc = new NPCBase(playerOwner, node);
                                    ModLoader.TriggerCallbacks<NPCBase, JSONNode>(ModLoader.EModCallbackType.OnNPCLoaded, npc, node);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException("Error loading an npc: ", ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception loading npc's for a player;", ex);
                        }
                    }
                    Log.Write("[Initializing] Loaded {0} NPC's", npcAll.Count);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// Saves all npc's 
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.server.savenpc")]
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.autosavenpcs")]
        private static void Save()
        {
            // With no world loaded there is nowhere to save.
            if (ServerManager.WorldName == null)
                return;

            string filename = string.Format("gamedata/savegames/{0}/npc.json", ServerManager.WorldName);
            if (General.Application.IsQuiting) //if called from auto-save don't write this every few minutes / save
            {
                Log.Write("Saving {0} npc's", npcAll.Count);
            }

            if (npcAll.Count > 0)
            {
                JSONNode root = new JSONNode(NodeType.Object);

                // Groups NPCs under the owner's ID string, which Load parses back with
                // NetworkID.TryParse.
                Colony.collection.ForeachValue(delegate (Colony colony)
                {
                    try
                    {
                        //please, please, do not call toString on playerID's when loading a colony instance, o_O
                        string playerIDString = colony.Owner.IDString; 
                        JSONNode npcsListNode;
                        if (!root.TryGetChild(playerIDString, out npcsListNode))
                        {
                            npcsListNode = new JSONNode(NodeType.Array);
                            npcsListNode.SetArrayCapacity(colony.FollowerCount);
                            root[playerIDString] = npcsListNode;
                        }

                        List<NPCBase> followerlist = colony.Followers; //using the list directly to avoid a copy
                        for (int iter = 0; iter < followerlist.Count; iter++) //foreaching a list is not allocation friendly
                        {
                            NPCBase npc = followerlist[iter];
                            try
                            {
                                JSONNode node;
                                // Invalid NPCs and NPCs that give no JSON are left out of the
                                // file.
                                if (npc.IsValid && npc.TryGetJSON(out node))
                                {
                                    ModLoader.TriggerCallbacks<NPCBase, JSONNode>(ModLoader.EModCallbackType.OnNPCSaved, npc, node);
                                    npcsListNode.AddToArray(node);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException("[Error] Exception in saving NPC's:", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("[Error] Exception in saving NPC's:", ex);
                    }
                });
                // The JSON tree is built on this thread. Only the directory creation and file
                // write go through StartAsyncQuitToComplete.
                General.Application.StartAsyncQuitToComplete(delegate
                {
                    IOHelper.CreateDirectoryFromFile(filename);
                    JSON.Serialize(filename, root, 2);
                });
            }
            else
            {
                General.Application.StartAsyncQuitToComplete(delegate
                {
                    IOHelper.CreateDirectoryFromFile(filename);
                    System.IO.File.Delete(filename); //remove save file if saving colony overwrites to 0 npc's due to removal, preventing resurrections.
                });
            }
        }

        /// <summary>
        /// Registers the <see cref="NPCBase"/> instance in the tracker.
        /// Will cause concurrency errors if your have multiple instances of a single NPC.
        /// </summary>
        public static void Add(NPCBase npc)
        {
            // Dictionary.Add throws ArgumentException if the ID is already tracked.
            npcAll.Add(npc.ID, npc);
            Vector3Int chunkPos = npc.Position.ToChunk();
            List<NPCBase> npcsInChunk;
            if (npcListByChunk.TryGetValue(chunkPos, out npcsInChunk))
            {
                npcsInChunk.Add(npc);
            }
            else
            {
                npcListByChunk[chunkPos] = new List<NPCBase>(2) { npc };
            }
        }




        /// <summary>
        /// Removes the specifed NPCBase instance from all tracking.
        /// </summary>
        public static void Remove(NPCBase npc)
        {
            // The chunk list is found from the NPC's current position, so the chunk index must be
            // kept current through UpdateNPCChunk or the entry stays in its old list.
            npcAll.Remove(npc.ID);
            List<NPCBase> npcsInChunk;
            Vector3Int npcChunk = npc.Position.ToChunk();
            if (npcListByChunk.TryGetValue(npcChunk, out npcsInChunk))
            {
                npcsInChunk.Remove(npc);
            }
        }

        /// <summary>
        /// Removes all NPC that are tracked for the owner.
        /// </summary>
        public static void RemoveAll(NetworkID owner)
        {
            // Matches are collected first because changing npcAll during its foreach throws.
            // OnDeath runs before removal.
            npcsToRemove.Clear();
            foreach (KeyValuePair<int, NPCBase> kvp in npcAll)
            {
                Colony c = kvp.Value.Colony;
                if (c != null && c.Owner.ID == owner)
                {
                    kvp.Value.OnDeath();
                    npcsToRemove.Add(kvp.Value);
                }
            }
            if (npcsToRemove.Count > 0)
            {
                for (int iterator = 0; iterator < npcsToRemove.Count; iterator++)
                {
                    Remove(npcsToRemove[iterator]);
                }
                npcsToRemove.Clear();
            }
        }

        /// <summary>
        /// Gets an NPCBase instance by ID
        /// </summary>
        /// <param name="ID">The ID to look for</param>
        /// <param name="npc">instance to provide when found</param>
        /// <returns>True if found, false otherwise</returns>
        public static bool TryGetNPC(int ID, out NPCBase npc)
        {
            return npcAll.TryGetValue(ID, out npc);
        }

        /// <summary>
        /// Gets the closest NPCBase that is within range of a position
        /// </summary>
        /// <param name="posStart">Position where the NPC is within range of</param>
        /// <param name="range">The range where the NPC needs to be to be found</param>
        /// <param name="result">Gets filled in with the result if any NPC was found</param>
        /// <returns>True if an NPC was found, false otherwise</returns>
        public static bool TryGetNear(UnityEngine.Vector3 posStart, int range, out NPCBase result)
        {
            result = null;
            Vector3Int fromPos = new Vector3Int(posStart);
            // The loops step by 16, so chunk keys are expected on a 16-block grid covering the box
            // of ±range around the start.
            Vector3Int minvec = (fromPos - (Vector3Int.one * range)).ToChunk();
            Vector3Int maxvec = (fromPos + (Vector3Int.one * range)).ToChunk();
            // Compares squared distances to avoid a square root. Strict < means an NPC at exactly
            // range is not found.
            double bestPow = range * range;

            for (int x = minvec.x; x <= maxvec.x; x += 16)
            {
                for (int y = minvec.y; y <= maxvec.y; y += 16)
                {
                    for (int z = minvec.z; z <= maxvec.z; z += 16)
                    {
                        List<NPCBase> npcsInChunk;
                        if (npcListByChunk.TryGetValue(new Vector3Int(x, y, z), out npcsInChunk))
                        {
                            // Null lists are dropped so later lookups skip them.
                            if (npcsInChunk == null)
                            {
                                npcListByChunk.Remove(new Vector3Int(x, y, z));
                                continue;
                            }
                            for (int iter = 0; iter < npcsInChunk.Count; iter++)
                            {
                                NPCBase npc = npcsInChunk[iter];
                                if (!npc.IsValid)
                                {
                                    continue;
                                }
                                UnityEngine.Vector3 npcPos = npc.Position.Vector;
                                // Distance is measured from the unrounded start position, not the
                                // rounded fromPos.
                                double xSqr = (posStart - npcPos).sqrMagnitude;
                                if (xSqr < bestPow)
                                {
                                    result = npc;
                                    bestPow = xSqr;
                                }
                            }
                        }
                    }
                }
            }
            return result != null;
        }


        /// <summary>
        /// Returns true if the the npc is part of the Tracker
        /// </summary>
        /// <param name="ID"></param>
        public static bool Contains(int ID)
        {
            return npcAll.ContainsKey(ID);
        }

        /// <summary>
        /// Updates the position in the tracker, to have the npc lie in its proper tracker chunk.
        /// </summary>
        public static void UpdateNPCChunk(int ID, Vector3Int oldChunk, Vector3Int newChunk)
        {
            List<NPCBase> npcsNearby;
            // Moves the NPC's entry from the old chunk list to the new one. The new list is
            // created if it is missing or null.
            bool oldChunkExists = npcListByChunk.TryGetValue(oldChunk, out npcsNearby);
            NPCBase reference = null;
            for (int iter = 0; iter < npcsNearby.Count; iter++)
            {
                if (npcsNearby[iter].ID == ID)
                {
                    reference = npcsNearby[iter];
                    npcsNearby.RemoveAt(iter);
                    break;
                }
            }
            if (npcListByChunk.TryGetValue(newChunk, out npcsNearby))
            {
                if (npcsNearby != null)
                {
                    npcsNearby.Add(reference);
                    return;
                }
            }
            npcListByChunk[newChunk] = new List<NPCBase>(2) { reference };
        }

        /// <summary>
        /// Calls Update on all NPC's. Used internally.
        /// </summary>
        public static void Update()
        {
            // The first call only records baseline times and updates no NPC.
            if (TimeLastUpdateReal < 0.0)
            {
                TimeLastUpdateReal = Time.SecondsSinceStartDoubleThisFrame;
                TimeLastUpdateIngameHours = (double)TimeCycle.TotalTime;
                return;
            }
            UpdateTimeReal = (float)(Time.SecondsSinceStartDoubleThisFrame - TimeLastUpdateReal);
            // Clamped to 0 so in-game time moving backwards never gives a negative delta.
            UpdateTimeIngameHours = Welremex.Math.Max(0f, (float)TimeCycle.TotalTime - (float)TimeLastUpdateIngameHours);
            TimeLastUpdateReal = Time.SecondsSinceStartDoubleThisFrame;
            TimeLastUpdateIngameHours = (double)TimeCycle.TotalTime;
            // The baselines are already advanced, so after a skipped jump over 1 in-game hour the
            // next call sees a normal small delta.
            if (UpdateTimeIngameHours > 1f)
            {
                //Whenever we have a really big time difference, and we try to use that inside the NPC updates, we get 'Frozen' NPC's.
                //The game would roll by a day, and all NPC's would start pushing themselves like crazy to get to the colony home, this fixes it.
                return;
            }

            foreach (NPCBase npc in npcAll.Values)
            {
                try
                {
                    // Remove is a flag, so it is tested with a mask and can be combined with other
                    // results.
                    NPCBase.UpdateResult result = npc.Update();
                    if ((result & NPCBase.UpdateResult.Remove) != NPCBase.UpdateResult.None)
                    {
                        npc.OnDeath();
                        npcsToRemove.Add(npc);
                    }
                }
                catch (Exception e)
                {
                    // A throwing NPC is logged and skipped; it is not removed, and the other NPCs
                    // still update.
                    Log.WriteException<Vector3Int>("Error with npc at {0}", e, npc.Position);
                }
            }
            if (npcsToRemove.Count > 0)
            {
                for (int iterator = 0; iterator < npcsToRemove.Count; iterator++)
                {
                    Remove(npcsToRemove[iterator]);
                }
                npcsToRemove.Clear();
            }
            DebugStats.SetStat(DebugStats.NumberType.NPCCount, npcAll.Count);
            switch (NetworkWrapper.NetworkType)
            {
                case General.Networking.NetworkType.SteamLAN:
                case General.Networking.NetworkType.SteamOnline:
                    int count = npcAll.Count; 
                    // SetKeyValue is only called when the count changes.
                    if (count != SteamStatColonistCount) //update the visibility stat on the server browser
                    {
                        SteamStatColonistCount = count;
                        Steamworks.SteamGameServer.SetKeyValue("_COLONISTCOUNT", count.ToString());
                    }
                    break;
                default:                    
                    break;
            }
        }
    }
}
