/*
 * Decides which chunks the client asks the server for, and sends those requests. Main-thread calls
 * and ReceiveChunk, which the chunk worker thread calls, append JobItems to two separate lists.
 * Update swaps those lists out with Interlocked.Exchange and queues them on a RequestThread. That
 * thread keeps pending positions in a min-heap keyed by squared distance to the player and tracks
 * requests in flight with their send time. It lets CongestionTracker decide how many to issue, and
 * passes the picked positions back through ChunksToSend. Update then writes each picked list as
 * one compressed RequestChunks message. JobItem lists are recycled through one shared pool.
 */
using System.Collections.Generic;
using Welremex;
using Welremex.Collections.Threadsafe;
using System;
using System.Threading;
using static ModLoader;
using Welremex.Collections;
using UnityEngine;
using ColonySurvival.Client.Scenes;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;
using Application = General.Application;

[ModManager]
public static class ChunkRequests
{
    /// <summary>
    /// Add queues a position. Remove marks a request as answered. Recalculate re-keys the heap but
    /// may be skipped. RecalculateForced always re-keys.
    /// </summary>
    private enum JobItemType : byte
    {
        Add,
        Remove,
        Recalculate,
        RecalculateForced
    }

    private struct JobItem
    {
        public Vector3Int Position;
        public JobItemType Type;
    }

    /// <summary>
    /// Written on the main thread and read by the request thread in GetHeuristic.
    /// </summary>
    private static Vector3Int playerLocation;
    private static RequestThread requestThread;

    // this is being filled up on the mainthread
    private static List<JobItem>
        mainThreadBuffer = new List<JobItem>(),
        receiveThreadBuffer = new List<JobItem>();

    /// <summary>
    /// Lists of positions chosen by the request thread, waiting for Update to send them on the main
    /// thread.
    /// </summary>
    private static ThreadedQueue<List<JobItem>> ChunksToSend = new ThreadedQueue<List<JobItem>>(16);
    /// <summary>
    /// Holds up to 100 lists and is given list.Clear as its callback, so recycled lists can be
    /// emptied for reuse.
    /// </summary>
    private static ThreadedObjectPool<List<JobItem>> ObjectPool = new ThreadedObjectPool<List<JobItem>>(null, 100, list => list.Clear(), null);

    private sealed class RequestThread
    {
        private Thread requestThread;
        private AutoResetEvent requestThreadResetEvent;
        private ThreadedQueue<List<JobItem>> jobQueue;

        /// <summary>
        /// Points at requests1 or requests2. A recalculation re-keys into the other heap and then
        /// switches this reference to it.
        /// </summary>
        private BinaryHeap<int, Vector3Int> queuedByHeuristic;
        private BinaryHeap<int, Vector3Int> requests1, requests2;
        /// <summary>
        /// Requests in flight, mapped to the frame time they were sent. It blocks duplicate Adds
        /// and feeds CongestionTracker.
        /// </summary>
        private Dictionary<Vector3Int, double> activeRequests;
        /// <summary>
        /// Mirrors the positions in the active heap for membership tests, and its size is what
        /// TotalRequests reports.
        /// </summary>
        private HashSet<Vector3Int> queuedSet;

        /// <summary>
        /// Counts Recalculate jobs skipped since the last rebuild; see the throttle in UpdateLoop.
        /// </summary>
        private int ignoredRecalculates;

        public RequestThread()
        {
            requests1 = new BinaryHeap<int, Vector3Int>(5000);
            requests2 = new BinaryHeap<int, Vector3Int>(5000);
            queuedSet = new HashSet<Vector3Int>();
            queuedByHeuristic = requests1;

            activeRequests = new Dictionary<Vector3Int, double>(1000);
            jobQueue = new ThreadedQueue<List<JobItem>>(10);
            // Starts signalled, so the first wait returns at once.
            requestThreadResetEvent = new AutoResetEvent(true);

            requestThread = new Thread(UpdateLoop);
            // A background thread does not keep the process alive on exit.
            requestThread.IsBackground = true;
            requestThread.Start();
        }

        public int TotalRequests { get { return queuedSet.Count; } }

        /// <summary>
        /// Empties all queued and in-flight state but leaves the thread running;
        /// ignoredRecalculates and the active heap choice are kept.
        /// </summary>
        public void Reset()
        {
            requests1.Clear();
            requests2.Clear();
            queuedSet.Clear();
            activeRequests.Clear();
            jobQueue.Clear();
        }

        /// <summary>
        /// Setting the event lets the jobs be handled without waiting out the 100 ms poll.
        /// </summary>
        public void Queue(List<JobItem> jobs)
        {
            jobQueue.Enqueue(jobs);
            requestThreadResetEvent.Set();
        }

        private void UpdateLoop()
        {
            Log.Write("Started thread ChunkRequests");
			// Restarts the inner loop after a logged exception, as long as the application is
			// alive.
			while (Application.IsAlive)
			{
				try
				{
					while (Application.IsAlive)
					{
						DebugStats.StartGraph(DebugStats.GraphType.ChunkRequests);

						// With no world loaded, queued jobs are left untouched and the thread
						// polls every 100 ms.
						if (Data.World == null)
						{
							DebugStats.StopGraph(DebugStats.GraphType.ChunkRequests);
							requestThreadResetEvent.WaitOne(100);
							continue;
						}

						List<JobItem> jobs;
						while (jobQueue.TryDequeue(out jobs))
						{
							for (int i = 0; i < jobs.Count; i++)
							{
								JobItem item = jobs[i];
								switch (item.Type)
								{
									case JobItemType.Add:
										// A position already in flight or already queued is
										// ignored, so duplicates never enter the heap.
										if (!activeRequests.ContainsKey(item.Position) && !queuedSet.Contains(item.Position))
										{
											queuedByHeuristic.Add(GetHeuristic(item.Position), item.Position);
											queuedSet.Add(item.Position);
										}
										break;
									case JobItemType.Remove:
										{
											double timeSent;
											// A Remove for a position that is not in flight is
											// ignored. Otherwise the send time goes to
											// CongestionTracker before the entry is dropped.
											if (activeRequests.TryGetValue(item.Position, out timeSent))
											{
												CongestionTracker.ReceivedChunk(timeSent);
												activeRequests.Remove(item.Position);
											}
										}
										break;
									case JobItemType.Recalculate:
										if (queuedByHeuristic.Count > 0)
										{
											int minHeur = queuedByHeuristic.PeekMinKey();
											// Throttle: skips floor(sqrt(minHeur) / 32)
											// Recalculates in a row. For example, minHeur 4096
											// gives sqrt 64, times 0.03125, which is 2. Two are
											// ignored and the third rebuilds. Below 1024 the
											// result is 0, so every Recalculate rebuilds, and an
											// empty heap falls through as well.
											int recalculatesToIng = (int)(Mathf.Sqrt(minHeur) * 0.03125f);
											if (ignoredRecalculates < recalculatesToIng)
											{
												ignoredRecalculates++;
												break;
											}
											ignoredRecalculates = 0;
										}
										goto case JobItemType.RecalculateForced;
									case JobItemType.RecalculateForced:
										{
											BinaryHeap<int, Vector3Int> newRequests;
											if (queuedByHeuristic == requests1)
											{
												newRequests = requests2;
											}
											else
											{
												newRequests = requests1;
											}

											// GetHeuristicChecked supplies each position's new key
											// from the current player location.
											queuedByHeuristic.RecalculateTo(newRequests, GetHeuristicChecked);
											queuedByHeuristic = newRequests;
										}
										break;
								}
							}
							ObjectPool.Return(jobs);
						}

						DebugStats.StopGraph(DebugStats.GraphType.ChunkRequests);
						DebugStats.StartGraph(DebugStats.GraphType.ChunkRequests);

						if (queuedByHeuristic.Count > 0)
						{
							int key;
							Vector3Int position;
							List<JobItem> outgoing = null;
							// The number of new requests depends on how many are already in
							// flight.
							int nrOfRequestsToAdd = CongestionTracker.RequestsToAdd(activeRequests.Count);
							// Extracts the nearest positions first, since the key is the squared
							// distance.
							while (nrOfRequestsToAdd-- > 0 && queuedByHeuristic.TryExtractKeyValueMin(out key, out position))
							{
								queuedSet.Remove(position);
								Chunk c = Data.World.GetChunk(position);
								// Only chunks still in RequestedData are requested. Others are
								// dropped, since they were already removed from queuedSet above.
								if (c != null && c.chunkType == ChunkType.RequestedData)
								{
									activeRequests.Add(position, Time.SecondsSinceStartDoubleThisFrame);
									if (outgoing == null)
									{
										outgoing = ObjectPool.Get();
									}
									outgoing.Add(new JobItem { Position = position });
								}
							}
							if (outgoing != null)
							{
								// Ordered by Vector3Int.CompareTo, so the message lists positions
								// in that order rather than by distance.
								outgoing.Sort((a, b) => a.Position.CompareTo(b.Position));
								ChunksToSend.Enqueue(outgoing);
							}
						}

						DebugStats.SetStat(DebugStats.NumberType.QueuedChunks, queuedByHeuristic.Count);
						DebugStats.SetStat(DebugStats.NumberType.ChunksInTransfer, activeRequests.Count);

						DebugStats.StopGraph(DebugStats.GraphType.ChunkRequests);

						// Waits up to 100 ms, or less if Queue signals new jobs.
						requestThreadResetEvent.WaitOne(100);
					}
				}
				catch (Exception e)
				{
					Log.WriteException("Error in thread ChunkRequests", e);
				}
			}
			Log.Write("Stopped thread ChunkRequests");
		}

        /// <summary>
        /// Squared distance to the player in chunk-position units. For example, chunk (3, 0, -4)
        /// with the player at the origin gives 9 + 0 + 16 = 25.
        /// </summary>
        private static int GetHeuristic(Vector3Int chunk)
        {
            chunk.x -= playerLocation.x;
            chunk.y -= playerLocation.y;
            chunk.z -= playerLocation.z;
            return chunk.x * chunk.x + chunk.y * chunk.y + chunk.z * chunk.z;
        }

        /// <summary>
        /// Positions the world no longer roughly contains return false and are removed from
        /// queuedSet, so the set stays in step with the rebuilt heap.
        /// </summary>
        private bool GetHeuristicChecked(Vector3Int chunkPosition, out int newKey)
        {
            if (Data.World.ContainsRoughly(chunkPosition))
            {
                newKey = GetHeuristic(chunkPosition);
                return true;
            }
            newKey = 0;
            queuedSet.Remove(chunkPosition);
            return false;
        }
    }

    /// <summary>
    /// Counts queued positions only, not requests already in flight.
    /// </summary>
    public static int TotalRequests { get { return requestThread.TotalRequests; } }

    /// <summary>
    /// Must be called on the main thread. At 1000 items the buffer is handed off at once instead of
    /// waiting for Update.
    /// </summary>
    public static void QueueChunk(Vector3Int newChunk)
    {
        mainThreadBuffer.Add(new JobItem { Type = JobItemType.Add, Position = newChunk });
        if (mainThreadBuffer.Count >= 1000)
        {
            List<JobItem> newList = ObjectPool.Get();
            List<JobItem> swappedOut = Interlocked.Exchange(ref mainThreadBuffer, newList);
            requestThread.Queue(swappedOut);
        }
    }

    /// <summary>
    /// Subject to the skip throttle in UpdateLoop; TriggerOnWorldMovedALot always rebuilds.
    /// </summary>
    public static void TriggerOnWorldMoved()
    {
        mainThreadBuffer.Add(new JobItem { Type = JobItemType.Recalculate });
    }

    public static void TriggerOnWorldMovedALot()
    {
        mainThreadBuffer.Add(new JobItem { Type = JobItemType.RecalculateForced });
    }

    /// <summary>
    /// Uses its own list because the chunk worker thread calls this. It hands off at 1000 items
    /// just like QueueChunk.
    /// </summary>
    public static void ReceiveChunk(Vector3Int position)
    {
        receiveThreadBuffer.Add(new JobItem { Type = JobItemType.Remove, Position = position });
        if (receiveThreadBuffer.Count >= 1000)
        {
            List<JobItem> newList = ObjectPool.Get();
            List<JobItem> swappedOut = Interlocked.Exchange(ref receiveThreadBuffer, newList);
            requestThread.Queue(swappedOut);
        }
    }

    [ModCallback(EModCallbackType.OnPlayerPositionReceived, "welremex.client.setplayerpos")]
    private static void OnPositionReceived(Vector3 location)
    {
        playerLocation = new Vector3Int(location);
    }

    /// <summary>
    /// Runs on main menu load: creates the thread the first time and afterwards only resets its
    /// state.
    /// </summary>
    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.stopthread")]
    private static void StopThread()
    {
        if (requestThread == null)
            requestThread = new RequestThread();
        else
            requestThread.Reset();
    }

    [ModCallback(EModCallbackType.OnUpdate, "welremex.client.updatechunkrequests")]
    private static void Update()
    {
        // all of this stuff needs to only be run ingame
        if (SceneManagerWrapper.GetStateGeneral() != SceneManagerWrapper.SceneStateGeneral.Ingame)
        {
            return;
        }
        // Overwrites the value set by OnPositionReceived every in-game frame, using the camera
        // position.
        playerLocation = new Vector3Int(PlayerBody.PositionRealCamera);

        // take over the buffers on the main thread
        if (mainThreadBuffer.Count > 0)
        {
            // Each non-empty buffer is swapped for a fresh pooled list and handed to the request
            // thread.
            List<JobItem> newList = ObjectPool.Get();
            List<JobItem> swappedOut = Interlocked.Exchange(ref mainThreadBuffer, newList);
            requestThread.Queue(swappedOut);
        }
        if (receiveThreadBuffer.Count > 0)
        {
            List<JobItem> newList = ObjectPool.Get();
            List<JobItem> swappedOut = Interlocked.Exchange(ref receiveThreadBuffer, newList);
            requestThread.Queue(swappedOut);
        }

        if (ChunksToSend.Count > 0)
        {
            // While the client is not alive, picked requests are discarded instead of sent.
            if (ClientWrapper.IsAlive)
            {
                List<JobItem> items;
                while (ChunksToSend.TryDequeue(out items))
                {
                    using (ByteBuilder bb = ByteBuilder.Get())
                    {
                        bb.Write(General.Networking.ServerMessageType.RequestChunks);

                        using (ByteBuilder compressed = ByteBuilder.Get())
                        {
                            // The count is a variable-length uint followed by each position, and
                            // the whole block is compressed into the outer message.
                            compressed.WriteVariable((uint)items.Count);
                            for (int i = 0; i < items.Count; i++)
                            {
                                compressed.WriteChunkPosition(items[i].Position);
                            }
                            bb.WriteCompressed(compressed);
                        }

                        ClientWrapper.Send(bb.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
                    }
                    // The list goes back to the pool once it has been serialized.
                    ObjectPool.Return(items);
                }
            }
            else
                ChunksToSend.Clear();
        }
    }
}
