/*
 * Keeps a single background thread that works through a deduplicated queue of chunk and
 * neighbour-list precalculation jobs, and adds block-level helpers for finding standable
 * positions. Game code enqueues jobs through the Queue methods under a spin lock, and each new job
 * signals an auto-reset event that wakes the thread. The thread drains the queue, runs each job
 * outside the lock, and sleeps on the event once the queue is empty. Mod callbacks start the
 * thread after startup, install the default path finders after world load, flush per-frame chunk
 * batches on late update and wake the thread on quit so it can exit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using static ModLoader;
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.Threading;

namespace Server.AI
{
    [ModManager]
    public static class AIManager
    {
        public static IPathFinder NPCPathFinder;
        public static IPathFinder ZombiePathFinder;
        private static bool threadActive = false;
        private static bool threadBusy = false;
        private static readonly AutoResetEvent threadEvent = new AutoResetEvent(false);
        private static Thread thread;

        private static Welremex.Threading.SpinLock jobsLock = default(Welremex.Threading.SpinLock);
        private static int maxJobsCapacity = 0;
        private static Queue<AIPrecalculationJob> jobsQueue = new Queue<AIPrecalculationJob>();
        /// <summary>
        /// Holds the jobs currently in the queue, keyed by object and type, so an identical pending
        /// job is not queued twice.
        /// </summary>
        private static HashSet<object> jobsLookup = new HashSet<object>();

        /// <summary>
        /// Collects chunks during a frame, with repeats dropped by TryAddUnique, until
        /// QueueBatchedChunks moves them into the job queue.
        /// </summary>
        private static ThreadedList<Chunk> batchedPreRenderChunk = new ThreadedList<Chunk>(16);

        public static void QueuePreRenderChunk(Chunk chunk)
        {
            QueueJob(EAIPrecalculationJobType.PreRenderChunk, chunk);
        }

        public static void QueuePreRenderChunkBatched(Chunk chunk)
        {
            batchedPreRenderChunk.TryAddUnique(chunk);
        }

        public static void QueueUpdateNeighbours(DataList list)
        {
            QueueJob(EAIPrecalculationJobType.UpdateNeighbours, list);
        }

        public static void QueueDataReady(Chunk chunk)
        {
            QueueJob(EAIPrecalculationJobType.MarkDataReady, chunk);
        }

        /// <summary>
        /// A job equal to one still pending returns early without signalling the thread. Once a job
        /// is dequeued its lookup entry is removed, so the same job can be queued again.
        /// maxJobsCapacity records the peak queue length, which the thread uses to decide when to
        /// trim storage.
        /// </summary>
        private static void QueueJob(EAIPrecalculationJobType type, object obj)
        {
            jobsLock.Enter();
            try
            {
                AIPrecalculationJob newJob = new AIPrecalculationJob(obj, type);
                if (jobsLookup.Add(newJob))
                {
                    jobsQueue.Enqueue(newJob);
                    maxJobsCapacity = Welremex.Math.Max(jobsQueue.Count, maxJobsCapacity);
                }
                else
                {
                    return;
                }
            }
            finally
            {
                jobsLock.Exit();
            }

            // Signalling after the lock is released is enough because the event is auto-reset: a
            // Set while the thread is busy stays signalled, so its next WaitOne returns at once
            // and the job is not missed.
            threadEvent.Set();
        }

        public static bool IsBusy()
        {
            // False only while the thread is blocked waiting for new jobs.
            return threadBusy;
        }

        public static bool Loaded(Vector3Int pos)
        {
            Chunk chunk = World.GetChunk(pos.ToChunk());
            return chunk != null && chunk.AIState == Chunk.ChunkAIState.Full;
        }

        /// <summary>
        /// Requires a solid block below and non-solid blocks at the position and the one above it,
        /// a two-block-high space. If any TryIsSolid call fails the result is false, and the checks
        /// stop at the first failure.
        /// </summary>
        public static bool CanStandAt(Vector3Int pos)
        {
            bool solid;
            return World.TryIsSolid(pos.Add(0, -1, 0), out solid) && solid && World.TryIsSolid(pos, out solid) && !solid && World.TryIsSolid(pos.Add(0, 1, 0), out solid) && !solid;
        }

        /// <summary>
        /// Checks the position and its four horizontal neighbours only, with no diagonals or
        /// vertical offsets.
        /// </summary>
        public static bool CanStandNear(Vector3Int pos)
        {
            return CanStandAt(pos) || CanStandAt(pos.Add(1, 0, 0)) || CanStandAt(pos.Add(-1, 0, 0)) || CanStandAt(pos.Add(0, 0, -1)) || CanStandAt(pos.Add(0, 0, 1));
        }

        public static Vector3Int ClosestPosition(Vector3Int goalPos, Vector3Int currentPos)
        {
            if (CanStandAt(goalPos))
                return goalPos;
            return ClosestPositionNotAt(goalPos, currentPos);
        }

        /// <summary>
        /// Tries the four horizontal neighbours of the goal at the goal's height, with the side
        /// facing the current position first. For example, goal (0,0,0) and current (5,y,2) give
        /// diff (5,2), so the order is +x, +z, -z, -x. A tie such as (3,3) takes the else branch
        /// and tries z first. Returns Vector3Int.invalidPos when none of the four is standable.
        /// </summary>
        public static Vector3Int ClosestPositionNotAt(Vector3Int goalPos, Vector3Int currentPos)
        {
            Vector2Int diff = new Vector2Int(currentPos.x - goalPos.x, currentPos.z - goalPos.z);
            Vector3Int first, second, third, fourth;
            int xDirection = diff.x >= 0 ? 1 : -1;
            int zDirection = diff.y >= 0 ? 1 : -1;
            if (xDirection * diff.x > zDirection * diff.y)
            {
                first = goalPos.Add(xDirection, 0, 0);
                second = goalPos.Add(0, 0, zDirection);
                third = goalPos.Add(0, 0, -zDirection);
                fourth = goalPos.Add(-xDirection, 0, 0);
            }
            else
            {
                first = goalPos.Add(0, 0, zDirection);
                second = goalPos.Add(xDirection, 0, 0);
                third = goalPos.Add(-xDirection, 0, 0);
                fourth = goalPos.Add(0, 0, -zDirection);
            }

            if (CanStandAt(first))
                return first;
            if(CanStandAt(second))
                return second;
            if (CanStandAt(third))
                return third;
            if(CanStandAt(fourth))
                return fourth;
            return Vector3Int.invalidPos;
        }

        public static DataList GetAssociatedList(Vector3Int position)
        {
            Chunk chunk = World.GetChunk(position.ToChunk());
            // Returns null when the chunk containing the position is not loaded.
            return chunk == null ? null : chunk.GetAssociatedList(position.ToChunkLocal(), null);
        }

        [ModCallback(EModCallbackType.OnLateUpdate, "welremex.server.ai.aimanager.queuebatchedchunks")]
        static void QueueBatchedChunks() 
        {
            // Runs once per late update, so chunks batched within a frame become at most one job
            // each.
            batchedPreRenderChunk.ForeachAndClear(QueuePreRenderChunk);
        }

        [ModCallback(EModCallbackType.AfterStartup, "welremex.server.ai.aimanager.startthread")]
        static void Initialize()
        {
            thread = new Thread(ThreadLoop);
            thread.Start();
            // The flag is set only after Start, and OnQuit checks it before signalling the thread.
            threadActive = true;
        }

        [ModCallback(EModCallbackType.AfterWorldLoad, "welremex.server.ai.aimanager.defaultpathfinder")]
        static void DefaultNPCPathfinder()
        {
            DefaultPathFinder defaultPath = new DefaultPathFinder();
            // Both NPCs and zombies share the same path finder instance.
            NPCPathFinder = defaultPath;
            ZombiePathFinder = defaultPath;
        }

        [ModCallback(EModCallbackType.OnQuit, "welremex.server.ai.aimanager.quitthread")]
        static void OnQuit()
        {
            if (threadActive)
            {
                // Wakes the thread from WaitOne so it sees IsQuiting and leaves its loop.
                threadEvent.Set();
            }
        }

        static void ThreadLoop()
        {
            try
            {
                threadBusy = true;
                // One buffer is created for the life of the thread and reused by every PreRender
                // call.
                TraversabilityBuffer buffer = TraversabilityBuffer.New();

                DebugStats.StartGraph(DebugStats.GraphType.AIGeneration);

                while (!General.Application.IsQuiting)
                {
                    while (!General.Application.IsQuiting && jobsQueue.Count > 0)
                    {
                        DebugStats.StartGraph(DebugStats.GraphType.AIGeneration);

                        AIPrecalculationJob job;
                        jobsLock.Enter();
                        try
                        {
                            if (jobsQueue.Count == 0)
                            {
                                // When the queue is found empty under the lock and its peak length
                                // passed 100000, the collections are trimmed and the peak is
                                // reset. The finally block still releases the lock on continue.
                                if (maxJobsCapacity > 100000)
                                {
                                    jobsLookup.TrimExcess();
                                    jobsQueue.TrimExcess();
                                    maxJobsCapacity = 0;
                                }
                                continue;
                            }
                            job = jobsQueue.Dequeue();
                            jobsLookup.Remove(job);
                        }
                        finally
                        {
                            jobsLock.Exit();
                        }

                        DebugStats.SetStat(DebugStats.NumberType.AIJobs, jobsQueue.Count);

                        try
                        {
                            // Each job re-checks the state of its target before acting, because
                            // that state may have changed since the job was queued. PreRender runs
                            // only on chunks with full data, and ResolveNeighbours only on lists
                            // that are still alive. MarkDataReady runs unconditionally.
                            switch (job.type)
                            {
                                case EAIPrecalculationJobType.PreRenderChunk:
                                    Chunk chunk = (Chunk)job.obj;
                                    if (chunk.DataState == Chunk.ChunkDataState.DataFull)
                                    {
                                        chunk.PreRender(buffer);
                                    }
                                    break;
                                case EAIPrecalculationJobType.UpdateNeighbours:
                                    DataList list = (DataList)job.obj;
                                    if (list.IsAlive)
                                    {
                                        list.ResolveNeighbours(false);
                                    }
                                    break;
                                case EAIPrecalculationJobType.MarkDataReady:
                                    ((Chunk)job.obj).MarkReadyToNeighbours(true);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from a single job is logged and the loop moves on to
                            // the next job without stopping the thread.
                            Log.WriteException("Exception in AIThreadLoop:", ex);
                        }

                        DebugStats.StopGraph(DebugStats.GraphType.AIGeneration);
                    }

                    if (!General.Application.IsQuiting)
                    {
                        // The busy flag is cleared around the wait, so IsBusy reports true while
                        // jobs are being processed.
                        threadBusy = false;
                        threadEvent.WaitOne();
                        threadBusy = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the outer loop ends the thread. The finally block then
                // marks it inactive, so OnQuit no longer signals it.
                Log.WriteException("AI thread exception:", ex);
            }
            finally
            {
                if (!General.Application.IsQuiting)
                {
                    Log.WriteWarning("AI thread stopped.");
                }
                threadActive = false;
                DebugStats.StopGraph(DebugStats.GraphType.AIGeneration);
            }
        }

        /// <summary>
        /// Default struct equality compares both fields, which is what lets jobsLookup spot
        /// duplicate jobs.
        /// </summary>
        struct AIPrecalculationJob
        {
            public object obj;
            public EAIPrecalculationJobType type;

            public AIPrecalculationJob(object obj, EAIPrecalculationJobType type)
            {
                this.obj = obj;
                this.type = type;
            }
        }

        enum EAIPrecalculationJobType : byte
        {
            PreRenderChunk,
            UpdateNeighbours,
            MarkDataReady
        }
    }
}
