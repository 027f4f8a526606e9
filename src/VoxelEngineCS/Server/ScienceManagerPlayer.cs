/*
 * Tracks one player's research: stored progress entries, one active entry held by value, selection
 * gated on dependencies, progress with completion callbacks, JSON save and load, and network sync.
 * The active entry is a separate copy that reaches the list only through StoreProgress, which runs
 * on switching, completion and save. HasCompleted reads only the list. The first send is a full
 * state message and later ones are deltas that carry dirty entries plus the active one;
 * ResetDeltaUpdates forces full state again. Loading replays completion callbacks and forces the
 * dependencies of completed research to completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using General.Networking;
using Welremex;
using Welremex.Chatting;

namespace Server.Science
{
    [ModLoader.ModManager]
    public class ScienceManagerPlayer
    {
        /// <summary>
        /// Sets are cleared by the pool on return; the loading constructor uses one as its visited
        /// set.
        /// </summary>
        private static ThreadedObjectPool<HashSet<string>> seenObjectsSetPool = new ThreadedObjectPool<HashSet<string>>(
            null,
            2,
            set => set.Clear(),
            null
        );

        readonly Players.Player player;
        /// <summary>
        /// Null until the first entry is stored. Completed research stays in it, since entries are
        /// only ever added or raised.
        /// </summary>
        List<ResearchProgress> inProgressResearch;
        /// <summary>
        /// A research of null means nothing is active. Being a struct copy, its progress differs
        /// from the matching list entry until StoreProgress runs.
        /// </summary>
        ResearchProgress activeResearch;

        bool didSendInitial;

        public ScienceManagerPlayer(Players.Player player)
        {
            this.player = player;
        }

        /// <summary>
        /// Each child key of the saved object becomes an entry, with progress defaulting to 0. Keys
        /// no longer registered are dropped. If several entries are marked active, the last one
        /// read wins.
        /// </summary>
        public ScienceManagerPlayer(Players.Player player, Welremex.JSON.JSONNode savedData)
        {
            this.player = player;

            Welremex.JSON.JSONNode scienceDataNode;
            if (savedData != null && savedData.TryGetChild("welremex.research", out scienceDataNode))
            {
                foreach (var kvp in scienceDataNode.LoopObject())
                {
                    string key = kvp.Key;
                    int progress = kvp.Value.GetAsOrDefault("progress", 0);

                    ResolvedResearchable resolved;
                    if (ScienceManager.TryGetResearchable(key, out resolved))
                    {
                        ResearchProgress progressStruct = new ResearchProgress(resolved.researchable, progress);
                        if (inProgressResearch == null)
                            inProgressResearch = new List<ResearchProgress>();
                        inProgressResearch.Add(progressStruct);

                        if (kvp.Value.GetAsOrDefault("isActive", false))
                        {
                            activeResearch = progressStruct;
                        }

                    }
                }

                // Deals with potential issues where we completed a research,
                // but not all of it's dependencies
                if (inProgressResearch != null)
                {
                    // One set is shared across all completed entries, so each key is processed at
                    // most once overall.
                    var marked = seenObjectsSetPool.Get();
                    for (int i = 0; i < inProgressResearch.Count; i++)
                    {
                        var data = inProgressResearch[i];
                        if (data.IsCompleted)
                        {
                            CheckCompleteDependency(marked, data.research.GetKey());
                        }
                    }
                    seenObjectsSetPool.Return(marked);
                }
            }

        }

        /// <summary>
        /// Walks depth-first so a research's dependencies get their callbacks before it does, and
        /// the marked set stops revisits and cycles. For example, if completed A depends on B at 2
        /// of 5, B is raised to 5 with ProgressCompleted and then A gets Loaded. A registered key
        /// with no entry is added as completed, and its own dependencies are not visited.
        /// </summary>
        private void CheckCompleteDependency(HashSet<string> marked, string check)
        {
            if (marked.Add(check))
            {
                for (int i = 0; i < inProgressResearch.Count; i++)
                {
                    var resDat = inProgressResearch[i];
                    if (resDat.research.GetKey() == check)
                    {
                        var deps = resDat.research.GetDependencies();
                        if (deps != null)
                        {
                            for (int j = 0; j < deps.Count; j++)
                            {
                                CheckCompleteDependency(marked, deps[j]);
                            }
                        }

                        if (resDat.IsCompleted)
                        {
                            resDat.research.OnResearchComplete(
                                this,
                                EResearchCompletionReason.Loaded);
                        }
                        else
                        {
                            // Forcing progress to the iteration count makes IsCompleted true for
                            // this entry from now on.
                            resDat.progress = resDat.research.GetResearchIterationCount();
                            resDat.research.OnResearchComplete(
                                this,
                                EResearchCompletionReason.ProgressCompleted);
                            // Writes the changed struct copy back, or the forced completion would
                            // be lost.
                            inProgressResearch[i] = resDat;
                        }
                        // Stops after the first entry with this key.
                        return;
                    }
                }

                // If somehow it wasn't found as a completed requirement, handle it here
                ResolvedResearchable resolved;
                if (ScienceManager.TryGetResearchable(check, out resolved))
                {
                    inProgressResearch.Add(new ResearchProgress(resolved.researchable, resolved.researchable.GetResearchIterationCount()));
                    resolved.researchable.OnResearchComplete(this, EResearchCompletionReason.ProgressCompleted);
                }
                
            }
        }

        public Players.Player Player { get { return player; } }

        public ResearchProgress ActiveResearch
        {
            get
            {
                return activeResearch;
            }
        }

        /// <summary>
        /// Reads a research key from the client's message and ignores keys that are not registered.
        /// </summary>
        public void Select(ByteReader reader)
        {
            string researchableKey = reader.ReadString(false);
            ResolvedResearchable resolved;

            if (ScienceManager.TryGetResearchable(researchableKey, out resolved))
            {
                Select(resolved);
            }
        }

        /// <summary>
        /// Does nothing without active research or when it is already complete. On completion it
        /// fires the callback, notifies a connected player and stores the result, so HasCompleted
        /// and dependent selections see it. Progress short of completion stays only in the active
        /// copy.
        /// </summary>
        public void AddActiveResearchProgress(int progress)
        {
            if (activeResearch.research == null)
                return;

            if (activeResearch.IsCompleted)
            {
                return;
            }
            ScienceManager.QueueSend(this);

            activeResearch.AddProgress(progress);

            if (activeResearch.IsCompleted)
            {
                activeResearch.research.OnResearchComplete(this, EResearchCompletionReason.ProgressCompleted);
                if (player.ShouldSendData)
                {
                    ServerManager.SendAudio("researchComplete", player);
                    Chat.Send(player, "You've completed some research!", ChatSenderType.Server);
                }

                StoreProgress(activeResearch.research, activeResearch.progress);
            }
        }

        /// <summary>
        /// Sweeps every key repeatedly, completing any research whose dependencies are done, until
        /// a sweep changes nothing. With C needing B and B needing A, swept in the order C, B, A,
        /// the passes complete A, then B, then C, and a fourth pass ends the loop.
        /// </summary>
        public void CompleteResearch()
        {
            var keys = ScienceManager.GetAllResearchableKeys();
            bool loop = true;
            while (loop)
            {
                loop = false;
                for (int i = 0; i < keys.Count; i++)
                {
                    var resolved = ScienceManager.GetResearchable(keys[i]);
                    if (!HasCompleted(resolved) && HasCompleted(resolved.dependencies))
                    {
                        loop = true;
                        Select(resolved);
                        AddActiveResearchProgress(10000000);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores research whose dependencies are not all complete. When switching to a stored,
        /// unfinished entry, the current active progress is stored first so it is not lost. A
        /// brand-new research is stored only when it has progress above 0. Sends at once rather
        /// than through the queue.
        /// </summary>
        public void Select(ResolvedResearchable newResolvedResearchable)
        {
            var researchable = newResolvedResearchable.researchable;

            if (!HasCompleted(newResolvedResearchable.dependencies))
                return;

            ResearchProgress progress;
            if (TryGetProgress(researchable, out progress))
            {
                if (progress.IsCompleted)
                    return;

                if (activeResearch.research != null)
                    StoreProgress(activeResearch.research, activeResearch.progress);

                activeResearch = progress;
            }
            else
            {
                if (activeResearch.research != null && activeResearch.progress > 0)
                    StoreProgress(activeResearch.research, activeResearch.progress);

                activeResearch = new ResearchProgress(researchable, 0);

            }
            SendAuto();
        }

        /// <summary>
        /// Merges with the maximum, so stored progress never goes down: stored 3, storing 2 keeps 3
        /// and stays clean, while storing 7 gives 7 and marks it dirty. Entries are matched by
        /// object reference.
        /// </summary>
        public void StoreProgress(IResearchable researchable, int progress)
        {
            if (inProgressResearch == null)
            {
                inProgressResearch = new List<ResearchProgress>();
                inProgressResearch.Add(new ResearchProgress(researchable, progress));
                return;
            }

            for (int i = 0; i < inProgressResearch.Count; i++)
            {
                var item = inProgressResearch[i];
                if (item.research == researchable)
                {
                    int newProgress = Welremex.Math.Max(item.progress, progress);
                    if (newProgress != item.progress)
                    {
                        item.progress = newProgress;
                        item.isDirty = true;
                        inProgressResearch[i] = item;
                    }
                    return;
                }
            }

            inProgressResearch.Add(new ResearchProgress(researchable, progress));
        }

        /// <summary>
        /// A null or empty list counts as complete. A research with no stored entry counts as not
        /// complete, even if it is the active one.
        /// </summary>
        public bool HasCompleted(IList<ResolvedResearchable> researchables)
        {
            if (researchables != null)
            {
                for (int i = 0; i < researchables.Count; i++)
                {
                    ResearchProgress progress;
                    if (!this.TryGetProgress(researchables[i].researchable, out progress) || !progress.IsCompleted)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Null counts as complete.
        /// </summary>
        public bool HasCompleted(ResolvedResearchable researchable)
        {
            if (researchable != null)
            {
                ResearchProgress progress;
                if (!this.TryGetProgress(researchable.researchable, out progress) || !progress.IsCompleted)
                {
                    return false;
                }
            }
            return true;
        }
        

        public void ResetDeltaUpdates()
        {
            didSendInitial = false;
        }

        /// <summary>
        /// Linear search by reference. On a miss it returns a default entry with null research.
        /// </summary>
        public bool TryGetProgress(IResearchable researchable, out ResearchProgress progress)
        {
            if (inProgressResearch != null)
            {
                for (int i = 0; i < inProgressResearch.Count; i++)
                {
                    var prog = inProgressResearch[i];
                    if (prog.research == researchable)
                    {
                        progress = prog;
                        return true;
                    }
                }
            }
            progress = new ResearchProgress();
            return false;
        }

        /// <summary>
        /// Stores the active entry first so its latest progress is saved. Writes one object per
        /// entry with its progress, and marks the one that matches the active research as active.
        /// </summary>
        public void SaveToJSON(Welremex.JSON.JSONNode node)
        {
            if(activeResearch.research != null)
                StoreProgress(activeResearch.research, activeResearch.progress);
            if (inProgressResearch != null)
            {
                for (int i = 0; i < inProgressResearch.Count; i++)
                {
                    var item = inProgressResearch[i];
                    if (item.research != null)
                    {
                        var node2 = new Welremex.JSON.JSONNode(Welremex.JSON.NodeType.Object).SetAs("progress", item.progress);

                        if (item.research == activeResearch.research)
                        {
                            node2.SetAs("isActive", true);
                        }
                        node[item.research.GetKey()] = node2;
                    }
                }
            }
        }
        
        public void SendAuto()
        {
            if (!didSendInitial)
            {

                SendInitialUpdate();
            }
            else
            {
                SendDeltaUpdate();
            }
        }

        /// <summary>
        /// When the player should not get data, it returns before setting didSendInitial, so the
        /// next SendAuto tries a full send again. Records are tagged 2 for stored entries and 1 for
        /// the active one, and a 0 byte ends them. Dirty flags are not cleared here.
        /// </summary>
        public void SendInitialUpdate()
        {
            if (!player.ShouldSendData)
                return;

            didSendInitial = true;
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.PlayerResearchState);
                using (ByteBuilder dataBuilder = ByteBuilder.Get())
                {
                    dataBuilder.Write((byte)0);

                    if (inProgressResearch != null)
                    {
                        for (int i = 0; i < inProgressResearch.Count; i++)
                        {
                            var progress = inProgressResearch[i];
                            dataBuilder.Write((byte)2);
                            dataBuilder.Write(progress.research.GetKey());
                            dataBuilder.WriteVariable((UInt32)progress.progress);
                        }
                    }

                    if (activeResearch.research != null)
                    {
                        dataBuilder.Write((byte)1);
                        dataBuilder.Write(activeResearch.research.GetKey());
                        dataBuilder.WriteVariable((UInt32)activeResearch.progress);
                    }

                    dataBuilder.Write((byte)0);

                    builder.WriteCompressed(dataBuilder);
                }

                NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
        /// <summary>
        /// Sends only dirty stored entries and clears each flag through a written-back copy. The
        /// active entry is always included, so a message goes out even when nothing else changed.
        /// </summary>
        public void SendDeltaUpdate()
        {
            if (!player.ShouldSendData)
                return;
            if (!didSendInitial)
                return;

            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.PlayerResearchState);
                using (ByteBuilder dataBuilder = ByteBuilder.Get())
                {
                    dataBuilder.Write((byte)1);
                    if (inProgressResearch != null)
                    {
                        for (int i = 0; i < inProgressResearch.Count; i++)
                        {
                            var progress = inProgressResearch[i];

                            if (progress.isDirty)
                            {
                                dataBuilder.Write((byte)2);
                                dataBuilder.Write(progress.research.GetKey());
                                dataBuilder.WriteVariable((UInt32)progress.progress);

                                progress.isDirty = false;
                                inProgressResearch[i] = progress;
                            }
                        }
                    }

                    if (activeResearch.research != null)
                    {
                        dataBuilder.Write((byte)1);
                        dataBuilder.Write(activeResearch.research.GetKey());
                        dataBuilder.WriteVariable((UInt32)activeResearch.progress);
                    }

                    dataBuilder.Write((byte)0);

                    builder.WriteCompressed(dataBuilder);
                }

                NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }
}
