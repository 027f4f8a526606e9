/*
 * Runs one worker thread that turns chunk network messages into chunk data and builds chunk
 * meshes. Raw payloads come in through AddNetworkChunk into a fill queue. Chunks that need a mesh
 * are first collected by AddToMakingBuffered, then moved once per late update by FlushMakingBuffer
 * into a priority queue or a normal queue, based on their distance from the player. Each worker
 * pass handles up to 100 fill messages and then up to 100 mesh jobs, and blocks on a shared
 * AutoResetEvent when the pass did nothing. Producers set that event to wake it. OnQuit joins the
 * thread that Initialize created.
 */
using Welremex;
using System;
using System.Threading;
using static ModLoader;
using Welremex.Collections.Threadsafe;
using Welremex.Collections;
using Application = General.Application;

[ModManager]
public static class ChunkManager
{
    /// <summary>
    /// Counts fill messages and both make queues, but not the positions still waiting in the buffer
    /// for FlushMakingBuffer.
    /// </summary>
    public static int ChunksQueued { get { return chunksToMake.Count + chunksToMakePriority.Count + chunksToFill.Count; } }

    /// <summary>
    /// The whole buffer is queued; the worker reads it from offset 0, so the message type is read
    /// again from its start.
    /// </summary>
    public static void AddNetworkChunk(ByteReader data)
    {
        chunksToFill.Enqueue(data.Buffer);
        resetEvent.Set();
    }

    /// <summary>
    /// Does not wake the worker; the position waits here until the next FlushMakingBuffer call
    /// decides which make queue it joins.
    /// </summary>
    public static void AddToMakingBuffered(Chunk c)
    {
        chunksToMakeBuffer.EnqueueUnique(c.chunkPosition);
    }

    public static void Initialize()
    {
        ProcessingThread = new Thread(ThreadFunction);
        ProcessingThread.Start();
    }

    private static Thread ProcessingThread;

    private static readonly ThreadedQueue<byte[]>
        chunksToFill = new ThreadedQueue<byte[]>(1024);

    /// <summary>
    /// The worker always tries the priority queue before the normal one, so nearby chunks are
    /// meshed first.
    /// </summary>
    private static readonly ThreadedQueue<Vector3Int>
        chunksToMakePriority = new ThreadedQueue<Vector3Int>(16),
        chunksToMake = new ThreadedQueue<Vector3Int>(16),
        chunksToMakeBuffer = new ThreadedQueue<Vector3Int>(16);

    /// <summary>
    /// One scratch collection is reused by every MakeBlocks call, and only the worker thread
    /// touches it.
    /// </summary>
    private static readonly ChunkMesh.BufferDataCollection makeBufferData = new ChunkMesh.BufferDataCollection();

    private static readonly AutoResetEvent resetEvent = new AutoResetEvent(false);

    /// <summary>
    /// At its default of 0, AliveBufferCount &gt;= 0 always holds, so the stall check then depends
    /// only on SpareBuffers.
    /// </summary>
    public static int MaxAliveMeshBufferCount;
    /// <summary>
    /// Compared against MaxPartAbs, the largest absolute axis difference. For example, an offset of
    /// (10, -30, 4) gives 30, which is not below 25, so the chunk goes to the normal queue.
    /// </summary>
    private static int PriorityUpdateDistance = 25;

    private static void ThreadFunction()
    {
        // When the inner loop throws, the outer loop restarts it. The thread leaves only through
        // the return once the application is quitting.
        while (true) // this thread never terminates, so we'll insert an infinite while
        {
            try
            {
                while (!Application.IsQuiting)
                {

                    DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);

                    byte[] filledData;
                    bool effectedMeshes = false;
                    // The 100-item budget makes fill work and mesh work alternate, so neither
                    // queue can starve the other within one pass.
                    int count = 100;
                    while (!Application.IsQuiting && count-- > 0 && chunksToFill.TryDequeue(out filledData))
                    {
                        using (ByteReader reader = ByteReader.Get(filledData, 0))
                        {
                            General.Networking.ClientMessageType type = reader.ReadClientMessageType();
                            switch (type)
                            {
                                case General.Networking.ClientMessageType.ReceiveChunkUniform:
                                case General.Networking.ClientMessageType.ReceiveChunkAir:
                                    {
                                        Vector3Int position = reader.ReadChunkPosition();
                                        // The request is reported as answered even when the chunk
                                        // is no longer loaded, so ChunkRequests stops tracking it
                                        // either way.
                                        ChunkRequests.ReceiveChunk(position);
                                        Chunk c = Data.World.GetChunk(position);
                                        // A chunk unloaded since its request was sent has its data
                                        // dropped here.
                                        if (c != null)
                                        {
                                            effectedMeshes = true;
                                            c.SetData(type, reader);
                                        }
                                        break;
                                    }
                                case General.Networking.ClientMessageType.ReceiveChunkCompressed:
                                    // For compressed messages, the position and the chunk data are
                                    // both read from the decompressed reader, not the outer one.
                                    using (ByteReader decompressed = reader.ReadCompressed())
                                    {
                                        Vector3Int position = decompressed.ReadChunkPosition();
                                        ChunkRequests.ReceiveChunk(position);
                                        Chunk c = Data.World.GetChunk(position);
                                        if (c != null)
                                        {
                                            effectedMeshes = true;
                                            c.SetData(type, decompressed);
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    count = 100;

                    DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
                    DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);

                    bool isDoingWork = false;

                    bool stallForRender = false;
                    while (!stallForRender && !Application.IsQuiting && count-- > 0)
                    {
                        Vector3Int currentPos;
                        // Takes from the normal queue only when the priority queue is empty.
                        if (!chunksToMakePriority.TryDequeue(out currentPos) && !chunksToMake.TryDequeue(out currentPos))
                        {
                            break;
                        }

                        Chunk c = Data.World.GetChunk(currentPos);
                        // Positions whose chunk is gone or has left MakingMesh since the flush are
                        // skipped and do not count as work.
                        if (c == null || c.chunkType != ChunkType.MakingMesh)
                            continue;

                        isDoingWork = true;

                        // Backpressure: while mesh buffers are at the limit and fewer than two are
                        // spare, the worker sleeps 1 ms at a time. It stops waiting if the chunk
                        // leaves MakingMesh. After this chunk, stallForRender ends the mesh loop
                        // for the pass.
                        while (MeshBuffers.AliveBufferCount >= MaxAliveMeshBufferCount &&
                            MeshBuffers.SpareBuffers < 2 && !Application.IsQuiting && c.chunkType == ChunkType.MakingMesh)
                        {
                            stallForRender = true;
                            DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
                            Thread.Sleep(1);
                            DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);
                        }

                        c.MakeBlocks(makeBufferData);
                    }

                    DebugStats.SetStat(DebugStats.NumberType.ChunkUpdatesQueued, chunksToMakePriority.Count + chunksToMake.Count + chunksToFill.Count);

                    // Blocks with no timeout, and only after a pass that applied no data and built
                    // no mesh. A producer or OnQuit must set the event to resume it.
                    if (!effectedMeshes && !isDoingWork && !Application.IsQuiting)
                    {
                        DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
                        resetEvent.WaitOne();
                        DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);
                    }

                    DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
                }
                Log.Write("Chunk filling thread stopped");
                return;
            }
            catch (Exception e)
            {
                // Exceptions are logged only while a world exists; the outer loop then restarts
                // the work.
                if (Data.World != null)
                    Log.WriteException("ChunkFilling exception:", e);
            }
        }
    }

    /// <summary>
    /// Drops all pending work when returning to the main menu; it does not wake the worker.
    /// </summary>
    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.chunkmanagerclear")]
    private static void Release()
    {
        chunksToFill.Clear();
        chunksToMake.Clear();
        chunksToMakePriority.Clear();
        chunksToMakeBuffer.Clear();
    }

    /// <summary>
    /// Setting the event lets a waiting worker see IsQuiting and return. Join then blocks the
    /// quitting thread until it has.
    /// </summary>
    [ModCallback(EModCallbackType.OnQuit, "welremex.client.chunkmanagerquit")]
    private static void OnQuit()
    {
        resetEvent.Set();
        ProcessingThread.Join();
    }


    [ModCallback(EModCallbackType.OnLateUpdate, "welremex.client.chunkmanagerflushbuffer")]
    private static void FlushMakingBuffer()
    {
        // The count is taken first, so positions re-enqueued during this loop wait for the next
        // call instead of looping forever.
        int bufferSize = chunksToMakeBuffer.Count;
        if (bufferSize > 0)
        {
            // Without a world, buffered positions are discarded rather than kept.
            if (Data.World == null)
            {
                chunksToMakeBuffer.Clear();
                return;
            }
            Vector3Int currentChunkPos = new Vector3Int(PlayerBody.PositionReal);
            for (int i = 0; i < bufferSize; i++)
            {
                Vector3Int temppos;
                if(chunksToMakeBuffer.TryDequeue(out temppos))
                {
                    Chunk bufferChunk = Data.World.GetChunk(temppos);
                    if (bufferChunk != null)
                    {
                        // Data or Full chunks are marked MakingMesh and queued. Chunks already in
                        // MakingMesh are put back in the buffer for a later flush. Any other state
                        // drops the position.
                        if(bufferChunk.chunkType == ChunkType.Data || bufferChunk.chunkType == ChunkType.Full)
                        {
                            bufferChunk.chunkType = ChunkType.MakingMesh;
                            if((temppos - currentChunkPos).MaxPartAbs < PriorityUpdateDistance )
                            {
                                chunksToMakePriority.Enqueue(temppos);
                            }
                            else
                            {
                                chunksToMake.Enqueue(temppos);
                            }
                        }
                        else if(bufferChunk.chunkType == ChunkType.MakingMesh)
                        {
                            chunksToMakeBuffer.Enqueue(temppos);
                        }
                    }
                }
            }
            // Wakes the worker once after the whole batch is moved.
            resetEvent.Set();
        }
    }
}
