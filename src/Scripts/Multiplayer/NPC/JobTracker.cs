/*
 * Keeps a per-owner list of open NPC jobs and, every three seconds, gives those jobs to laborers
 * the colony can supply, charging each job's RecruitementItem from the colony stockpile. Jobs come
 * in through Add and GetOrCreateJobFinder, and leave through Remove or by being filled in
 * JobFinder.Update. The static Update drives every finder and drops any finder whose job list has
 * emptied. While it fills jobs, a JobFinder also sends chat warnings to the owner. One warning
 * covers having fewer laborers than jobs, and another covers each NPC type whose jobs still lack
 * their item, with state kept so an unchanged count is not reported again. Two mod callbacks put a
 * job's recruitment item back into the stockpile when an NPC changes job or dies.
 */
using System;
using System.Collections.Generic;

using Welremex;
using Welremex.Chatting;
using Server.NPCs;
using Shared;

namespace NPC
{
    /// <summary>
    /// Tracks jobs you can assign to NPC's, and handles pairing idle NPC's with jobs.
    /// </summary>
    [ModLoader.ModManager]
    public static class JobTracker
    {
        /// <summary>
        /// Finders are only reached through this interface, so the jobFinderCreation factory can
        /// return a different implementation.
        /// </summary>
        public interface IJobFinder
        {
            int JobCount
            {
                get;
            }

            bool CanDiscard
            {
                get;
            }

            void AddJob(IJob job);

            void RemoveJobAt(Vector3Int pos);

            void Update();
        }

        public class JobFinder : IJobFinder
        {
            /// <summary>
            /// Jobs still waiting for an NPC, in the order they were added; Update walks them front
            /// to back, so earlier jobs are filled first.
            /// </summary>
            public List<IJob> openJobs = new List<IJob>();
            /// <summary>
            /// Per NPC type, the missing-item count last reported to the owner; set to -1 after any
            /// job is filled so the next count is reported even if unchanged.
            /// </summary>
            private Dictionary<NPCType, int> warnedJobs;
            /// <summary>
            /// Scratch counts rebuilt on each Update, kept as a field so the dictionary is reused
            /// rather than reallocated.
            /// </summary>
            private Dictionary<NPCType, int> warnedJobsNew;

            /// <summary>
            /// The colony whose jobs this finder fills.
            /// </summary>
            private Colony colony;


            // How many jobs are lacking an NPC, in the most recent update.
            private int warnedJobDeficit = -1;

            /// <summary>
            /// The colony is looked up once here and used for laborers, stockpile and chat for the
            /// finder's whole life.
            /// </summary>
            public JobFinder(Players.Player owner)
            {
                colony = Colony.Get(owner);
                warnedJobs = new Dictionary<NPCType, int>();
                warnedJobsNew = new Dictionary<NPCType, int>();
            }

            /// <summary>
            /// Read by JobTracker.Update after each pass; true removes this finder from jobFinders
            /// until a new job creates another.
            /// </summary>
            public bool CanDiscard
            {
                get { return openJobs.Count == 0; }
            }

            public int JobCount
            {
                get { return openJobs.Count; }
            }

            /// <summary>
            /// A job already in the list, as judged by List.Contains, is not added a second time.
            /// </summary>
            public void AddJob(IJob job)
            {
                if (!openJobs.Contains(job))
                    openJobs.Add(job);
            }

            /// <summary>
            /// Removes only the first job whose KeyLocation equals the position and stops there; no
            /// match leaves the list unchanged.
            /// </summary>
            public void RemoveJobAt(Vector3Int position)
            {
                for (int iter = 0; iter < openJobs.Count; iter++)
                {
                    if (openJobs[iter].KeyLocation == position)
                    {
                        openJobs.RemoveAt(iter);
                        return;
                    }
                }
            }

            /// <summary>
            /// Runs in three steps: warn about too few laborers, give jobs to laborers, then flag
            /// and report jobs held back by a missing RecruitementItem.
            /// </summary>
            public void Update()
            {
                if (openJobs.Count == 0)
                {
                    return;
                }
                // Example: 5 open jobs and 2 laborers give a deficit of 3, sent once; later passes
                // with a deficit of 3 stay silent until the count changes or a job is filled.
                if (colony.LaborerCount < openJobs.Count)
                {
                    int newWarningDeficit = openJobs.Count - colony.LaborerCount;
                    if (newWarningDeficit != warnedJobDeficit && colony.Owner.ShouldSendData)
                    {
                        warnedJobDeficit = newWarningDeficit;
                        Chat.Send(colony.Owner, string.Format("<color=red>No unemployed colonists left to take {0} remaining jobs</color>", newWarningDeficit), ChatSenderType.Server);
                    }
                }

                if (colony.LaborerCount == 0) //don't bother iterating all the jobs, none will match (possibly a micro-optimization).
                {
                    return;
                }

                NPCBase laborer;
                int currentJobIndex = 0;

                // FindLaborer is fetched again after each job is taken, and the loop ends once it
                // returns null or every job has been visited.
                laborer = colony.FindLaborer();
                while (currentJobIndex < openJobs.Count && laborer != null)
                {
                    IJob job = openJobs[currentJobIndex];
                    if (job.NeedsNPC)
                    {
                        InventoryItem recruitementItem = job.RecruitementItem;
                        // An empty RecruitementItem costs nothing; otherwise the job is taken only
                        // when the stockpile's TryRemove succeeds, and the job stays open for a
                        // later pass.
                        if (recruitementItem == InventoryItem.Empty || colony.UsedStockpile.TryRemove(recruitementItem))
                        {
                            laborer.TakeJob(job);
                            warnedJobDeficit = -1; //did a successfull removal, reset deficit warnings.
                            warnedJobs[job.NPCType] = -1;
                            // The index is not advanced after RemoveAt, because the next job has
                            // moved down into this slot.
                            openJobs.RemoveAt(currentJobIndex);
                            laborer = colony.FindLaborer();
                            colony.SendUpdate();
                        }
                        else
                        {
                            currentJobIndex++;
                        }
                    }
                    else
                    {
                        // Jobs that no longer need an NPC are dropped from the list without using
                        // up the laborer.
                        openJobs.RemoveAt(currentJobIndex);
                    }
                }

                //after matching everything up, find any jobs still lacking an NPC because of non-available food / items.
                if (colony.LaborerCount > 0 && openJobs.Count > 0)
                {
                    warnedJobsNew.Clear(); //not using a local dictionary, to avoid allocations.


                    // Pairs the nth job that needs an item with the laborer FindLaborer returns
                    // for index n, so each waiting laborer shows the item that job is missing.
                    int laborerIndex = 0;
                    currentJobIndex = 0;
                    //prepare waiting npcs for their jobs.
                    for (; currentJobIndex < openJobs.Count; currentJobIndex++)
                    {
                        IJob job = openJobs[currentJobIndex];
                        if (job.RecruitementItem != InventoryItem.Empty)
                        {
                            int missingJobCount = 0;
                            // TryGetValue leaves missingJobCount at 0 for a type not yet seen, so
                            // the first job of a type stores 1.
                            warnedJobsNew.TryGetValue(job.NPCType, out missingJobCount);
                            warnedJobsNew[job.NPCType] = missingJobCount + 1;

                            NPCBase currentLaborer = colony.FindLaborer(laborerIndex++);
                            if (currentLaborer != null)
                            {
                                currentLaborer.SetIndicatorState(new IndicatorState(3f, job.RecruitementItem.Type, true, false), false);
                            }
                        }
                    }

                    currentJobIndex = 0;
                    for (; currentJobIndex < openJobs.Count; currentJobIndex++)
                    {
                        NPCType npcType = openJobs[currentJobIndex].NPCType;
                        InventoryItem recruitementItem = openJobs[currentJobIndex].RecruitementItem;
                        if (recruitementItem == InventoryItem.Empty)
                        {
                            continue;
                        }
                        int amountMissing = 0;
                        int previouslyMissing = 0;
                        // A type already reported in this pass has been removed from
                        // warnedJobsNew, so only its first job reaches the message. For example,
                        // three Miner jobs give one "3 Jobs" message.
                        if (!warnedJobsNew.TryGetValue(npcType, out amountMissing))
                        {
                            continue;
                        }
                        warnedJobs.TryGetValue(npcType, out previouslyMissing);
                        // An unchanged count for the type is skipped so the same message is not
                        // repeated every three seconds.
                        if (previouslyMissing == amountMissing)
                        {
                            continue;
                        }

                        // When skipped here, warnedJobs is not updated, so the count is still
                        // reported once the owner can receive data.
                        if (!colony.Owner.ShouldSendData) //no need to send chat message to offline players, that would just clutter active players their chat views.
                        {
                            continue;
                        }

                        warnedJobs[npcType] = amountMissing;
                        warnedJobsNew.Remove(npcType);
                        if (amountMissing <= 0)
                        {
                            continue;
                        }
                        string name;
                        ItemTypes.IndexLookup.TryGetNamePrintable(recruitementItem.Type, out name);
                        if (amountMissing == 1)
                        {
                            Chat.Send(colony.Owner, string.Format("<color=red>1 Job ({0}) is missing item {1}.</color>", npcType, name), ChatSenderType.Server);
                        }
                        else
                        {
                            Chat.Send(colony.Owner, string.Format("<color=red>{0} Jobs ({1}) are missing item {2}.</color>", amountMissing, npcType, name), ChatSenderType.Server);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an owner's ID to their finder; entries are created on demand by
        /// GetOrCreateJobFinder and removed in Update once CanDiscard is true.
        /// </summary>
        public static readonly Dictionary<NetworkID, IJobFinder> jobFinders = new Dictionary<NetworkID, IJobFinder>(1);

        /// <summary>
        /// Factory used by GetOrCreateJobFinder; it can be replaced to supply another IJobFinder
        /// implementation, and by default it builds a JobFinder.
        /// </summary>
        public static Func<Players.Player, IJobFinder> jobFinderCreation = new Func<Players.Player, IJobFinder>((Players.Player player) => { return new JobFinder(player); });

        /// <summary>
        /// Keys are collected here during the foreach and removed afterwards, since removing from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<NetworkID> trackerTempRemovals = new List<NetworkID>(1);

        /// <summary>
        /// Time value from Time.SecondsSinceStartDoubleThisFrame before which Update does nothing.
        /// </summary>
        private static double nextCheckTime = 0.0;

        /// <summary>
        /// Returns 0 both for an owner who never had jobs and for one whose finder was discarded
        /// after its list emptied.
        /// </summary>
        public static int GetOpenJobCount(Players.Player player)
        {
            IJobFinder finder;
            if (jobFinders.TryGetValue(player.ID, out finder))
            {
                return finder.JobCount;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// If the job is valid and not yet added to the job pool of the owner of the job, adds the job to the pool.
        /// </summary>
        public static void Add(IJob job)
        {
            if (job == null || !job.IsValid)
            {
                return;
            }
            GetOrCreateJobFinder(job.Owner).AddJob(job);
            // The laborer count is sent to the owner after every accepted job.
            Colony.SendLaborerCount(job.Owner);
        }

        public static IJobFinder GetOrCreateJobFinder(Players.Player owner)
        {
            IJobFinder finder;
            if (!jobFinders.TryGetValue(owner.ID, out finder))
            {
                finder = jobFinderCreation(owner);
                jobFinders.Add(owner.ID, finder);
            }
            return finder;
        }

        /// <summary>
        /// If the player is valid and contains a job-pool at pos, removes that job from the pool.
        /// </summary>
        public static void Remove(Players.Player owner, Vector3Int pos)
        {
            // A zero position is treated as no job. The laborer count is still sent when the owner
            // has no finder.
            if (pos != Vector3Int.zero && owner.IsValid)
            {
                IJobFinder finder;
                if (jobFinders.TryGetValue(owner.ID, out finder))
                {
                    finder.RemoveJobAt(pos);
                }
				Colony.SendLaborerCount (owner);
            }
        }

        public static void Update()
        {
            if (jobFinders.Count == 0)
            {
                return; //skip mem-allocations;
            }
            double now = Time.SecondsSinceStartDoubleThisFrame;
            if (now < nextCheckTime)
            {
                return;
            }
            // Example: a pass at 10.0 seconds sets the next pass to 13.0, so finders update at
            // most once every three seconds.
            nextCheckTime = now + 3.0;
            foreach (KeyValuePair<NetworkID, IJobFinder> kvp in jobFinders)
            {
                kvp.Value.Update();
                if (kvp.Value.CanDiscard)
                {
                    trackerTempRemovals.Add(kvp.Key);
                }
            }
            if (trackerTempRemovals.Count > 0)
            {
                for (int iter = 0; iter < trackerTempRemovals.Count; iter++)
                {
                    jobFinders.Remove(trackerTempRemovals[iter]);
                }
                trackerTempRemovals.Clear();
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnNPCJobChanged, "welremex.server.refundrecruitement")]
        static void OnJobChanged(TupleStruct<NPCBase, IJob, IJob> data)
        {
            NPCBase npc = data.item1;
            IJob prevJob = data.item2;
            if (npc != null && prevJob != null)
            {
                npc.Colony.UsedStockpile.Add(prevJob.RecruitementItem);
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnNPCDied, "welremex.server.refundrecruitment")]
        static void OnNPCDiedRefund(NPCBase npc)
        {
            if (npc != null)
            {
                IJob job = npc.Job;
                if (job != null)
                {
                    npc.Colony.UsedStockpile.Add(job.RecruitementItem);
                }
            }
        }
    }
}
