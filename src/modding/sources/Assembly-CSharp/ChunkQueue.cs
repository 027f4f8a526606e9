/*
 * Feeds a single background thread that loads chunks and sends them to players. Three thread-safe
 * queues collect the work: banner positions, positions around a moving player (filled by
 * LoadSurroundings on the OnPlayerMoved callback), and network requests held in a min-heap keyed
 * by squared distance to the requesting player. Each pass of the worker takes up to MaxQueueSize
 * items across the queues in that order. Missing chunks are registered and get a FillChunk job on
 * the file saver, and the worker then spin-waits while the file saver or terrain generator backlog
 * exceeds MaxQueueSize. Between batches the worker sleeps on an AutoResetEvent;
 * QueuePlayerNetworkRequest sets it, but the banner and surrounding enqueue methods do not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using General;
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using Server.TerrainGeneration;
using static ModLoader;
using General.Settings;

[ModLoader.ModManager]
public static class ChunkQueue
{
    [AutoVariable]
    public class Variables : VariablesHelper
    {
        /// <summary>
        /// MaxQueueSize does two jobs: it is the item budget for one pass of the worker, and it is
        /// the backlog size above which the worker waits for the file saver and terrain generator.
        /// </summary>
        public int MaxQueueSize = 500;

        public Variables() : base("gamedata/settings/server.json", "ChunkQueue") { }
    }


    static Thread thread;

    /// <summary>
    /// The key is ChunkToSend.Desire, taken once when the request is added and never updated as the
    /// player moves. Because extraction takes the minimum, nearer chunks go first, and requests for
    /// players with ShouldSendData false (key 0) go before all of them. Example: a chunk at
    /// (32,0,0) for a player at (0,0,0) gets key 1024.
    /// </summary>
    static ThreadedBinaryHeap<float, ChunkToSend> PlayerRequestsNetwork = new ThreadedBinaryHeap<float, ChunkToSend>(16);
    static ThreadedQueue<Vector3Int> BannerRequests = new ThreadedQueue<Vector3Int>(16);
    static ThreadedQueue<Vector3Int> PlayerRequestSurrounding = new ThreadedQueue<Vector3Int>(16);

    /// <summary>
    /// An AutoResetEvent wakes one WaitOne per Set and then resets itself. Several Sets made while
    /// the worker is busy collapse into one wake-up, which is harmless because the worker checks
    /// all three counts again before it waits.
    /// </summary>
    static AutoResetEvent threadEvent = new AutoResetEvent(false);

    /// <summary>
    /// This holds the chunk each player was last in, so LoadSurroundings can queue only the newly
    /// exposed slab. It is touched only by LoadSurroundings.
    /// </summary>
    static Dictionary<Players.Player, Vector3Int> lastChunks = new Dictionary<Players.Player, Vector3Int>();

    static Variables variables = new Variables();

    /// <summary>
    /// The quit handler is registered before the thread starts, so a worker blocked in WaitOne
    /// always gets woken when the application quits.
    /// </summary>
    public static void Initialize()
    {
        Application.OnQuit(0, OnQuit, "Marking ChunkQueueThreads for quitting");

        thread = new Thread(ChunkSendingThread);
        thread.Start();
    }

    private static void OnQuit()
    {
        // This wakes a worker waiting in WaitOne so it can see Application.IsQuiting and leave its
        // loop. It then gets 10 ms to finish.
        threadEvent.Set();
        System.Threading.Thread.Sleep(10);
        if (thread.IsAlive)
        {
            thread.IsBackground = true; // Thread.Abort does not run on .NET: the thread, maybe waiting on the file saver, no longer keeps the program open
        }
    }

    public static void QueueLoadBanner(Vector3Int positionForBanner)
    {
        BannerRequests.Enqueue(positionForBanner);
    }

    public static void QueuePlayerSurrounding(Vector3Int position)
    {
        PlayerRequestSurrounding.Enqueue(position);
    }

    /// <summary>
    /// The compressed block holds a count and then that many x, y, z triples. Each coordinate is
    /// shifted left by 4 (multiplied by 16), which turns chunk indices into the voxel-space chunk
    /// origins used everywhere else. y is read as unsigned. Example: the triple (2, 1, -3) becomes
    /// (32, 16, -48). The thread is poked once, after all requests are queued.
    /// </summary>
    public static void QueuePlayerNetworkRequest(Players.Player sender, ByteReader comp)
    {
        using (var decomp = comp.ReadCompressed())
        {
            uint count = decomp.ReadVariableUInt();
            for (uint i = 0; i < count; i++)
            {
                Vector3Int pos = new Vector3Int(decomp.ReadVariableInt() << 4, (int)decomp.ReadVariableUInt() << 4, decomp.ReadVariableInt() << 4);
                QueuePlayerRequest(pos, sender);
            }
        }
        PokeThread();
    }

    public static void QueuePlayerRequest(Vector3Int position, Players.Player player)
    {
        ChunkToSend tts = new ChunkToSend(position, player);
        PlayerRequestsNetwork.Add(tts.Desire, tts);
    }

    public static void PokeThread()
    {
        threadEvent.Set();
    }

    static void ChunkSendingThread()
    {
        DebugStats.StartGraph(DebugStats.GraphType.ChunkQueue);
        try
        {
            while (!Application.IsQuiting)
            {
                while (PlayerRequestsNetwork.Count > 0 || BannerRequests.Count > 0 || PlayerRequestSurrounding.Count > 0)
                {
                    // count is decremented in every loop test, including the test whose dequeue
                    // fails, so each empty queue also costs one unit. Example: with 500 and three
                    // banners, four tests run and count drops to 496 before the surrounding queue
                    // is read.
                    int count = variables.MaxQueueSize;
                    Vector3Int position;
                    while (count-- > 0 && BannerRequests.TryDequeue(out position))
                    {
                        ProcessChunk(position);
                    }

                    while (count-- > 0 && PlayerRequestSurrounding.TryDequeue(out position))
                    {
                        ProcessChunk(position);
                    }

                    float f;
                    ChunkToSend cts;
                    while (count-- > 0 && PlayerRequestsNetwork.TryExtractKeyValueMin(out f, out cts))
                    {
                        ProcessChunk(cts.Position, cts.GoalPlayer);
                    }
                    //while files are queued up: spin wait
                    while (Welremex.Math.Max(ServerManager.fileSaver.QueuedJobCount, TerrainGenerator.UsedGenerator.QueueSize) > variables.MaxQueueSize)
                    {
                        // The graph is stopped around each 1 ms sleep so that time spent waiting
                        // on the file saver or generator backlog is not counted as ChunkQueue
                        // work.
                        DebugStats.StopGraph(DebugStats.GraphType.ChunkQueue);
                        System.Threading.Thread.Sleep(1);
                        DebugStats.StartGraph(DebugStats.GraphType.ChunkQueue);
                    }
                }
                // The worker only gets here when all three queues are empty. The idle wait is
                // likewise kept out of the graph.
                DebugStats.StopGraph(DebugStats.GraphType.ChunkQueue);
                threadEvent.WaitOne();
                DebugStats.StartGraph(DebugStats.GraphType.ChunkQueue);
            }
        }
        catch (Exception e)
        {
            // While quitting, exceptions are swallowed and only the stop message below is logged.
            // Otherwise the exception is logged and rethrown out of the thread.
            if (!Application.IsQuiting)
            {
                Log.WriteException("Exception in ChunkGenerationThread:", e);
                throw;
            }
        }
        finally
        {
            if (!Application.IsQuiting)
            {
                Log.WriteError("ChunkGenerationThread crashed. Wont send any chunks now :(");
            }
            else
            {
                Log.Write("ChunkGenerationThread stopped.");
            }
        }
    }

    /// <summary>
    /// This overload serves banner and surrounding requests, which carry no player. A missing chunk
    /// is registered before the FillChunk job is queued, and the method polls every 10 ms until
    /// ServerManager.fileSaver exists. Destroyed restarts the whole lookup by recursion. Chunks
    /// still filling are left alone. A full chunk is sent with a null player.
    /// </summary>
    private static void ProcessChunk(Vector3Int chunkPosition)
    {
        Chunk c = World.GetChunk(chunkPosition);
        if (c == null)
        {
            c = new Chunk(chunkPosition);
            World.RegisterChunk(c);
            while (ServerManager.fileSaver == null)
            {
                System.Threading.Thread.Sleep(10);
            }
            ServerManager.fileSaver.QueueJob(FileSaver.JobType.FillChunk, chunkPosition);
            return;
        }
        switch (c.DataState)
        {
            case Chunk.ChunkDataState.Destroyed:
                ProcessChunk(chunkPosition);
                return;
            case Chunk.ChunkDataState.FillingData:
            case Chunk.ChunkDataState.DataMinusTrees:
                return;
            case Chunk.ChunkDataState.DataFull:
                c.SendToReceivingPlayers(null);
                break;
            case Chunk.ChunkDataState.Empty:
                Log.WriteWarning("Unexpected empty chunk");
                break;
        }
    }

    /// <summary>
    /// A missing chunk gets the requesting player attached before its FillChunk job is queued.
    /// Unlike the overload above, this one does not wait for fileSaver. It also sends while the
    /// chunk is still FillingData or DataMinusTrees, not only when it is DataFull.
    /// </summary>
    private static void ProcessChunk(Vector3Int chunkPosition, Players.Player player)
    {
        Chunk c = World.GetChunk(chunkPosition);
        if (c == null)
        {
            //create new chunk, add requesting player, queue up for generation
            c = new Chunk(chunkPosition);
            World.RegisterChunk(c);
            c.AddReceivingPlayer(player);
            ServerManager.fileSaver.QueueJob(FileSaver.JobType.FillChunk, chunkPosition);
            return;
        }
        switch (c.DataState)
        {
            case Chunk.ChunkDataState.Destroyed:
                ProcessChunk(chunkPosition, player);
                return;
            case Chunk.ChunkDataState.FillingData:
            case Chunk.ChunkDataState.DataMinusTrees:
            case Chunk.ChunkDataState.DataFull:
                c.SendToReceivingPlayers(player);
                break;
            case Chunk.ChunkDataState.Empty:
                Log.WriteWarning("Unexpected empty chunk");
                break;
        }
    }

    [ModCallback(ModLoader.EModCallbackType.OnPlayerMoved, "welremex.server.loadsurroundings")]
    static void LoadSurroundings(Players.Player player)
    {
        Vector3Int lastChunk;
        // A first-time player gets a sentinel y of -1000000. That makes the difference to any real
        // chunk exceed 16, so the full box is loaded.
        if (!lastChunks.TryGetValue(player, out lastChunk))
        {
            lastChunk = new Vector3Int(0, -1000000, 0);
        }
        Vector3Int pos = player.VoxelPosition;
        Vector3Int chunkPos = pos.ToChunk();
        if (chunkPos != lastChunk)
        {
            lastChunks[player] = chunkPos;
            // Chunk positions step by 16 voxels, so a range of 112 covers 7 chunks on each side,
            // giving 15 positions per axis and 3375 for the full box.
            Vector3Int range = new Vector3Int(ChunkUpdating.PlayerLoadedMinRange, ChunkUpdating.PlayerLoadedMinRange, ChunkUpdating.PlayerLoadedMinRange);
            Vector3Int diff = chunkPos - lastChunk;
            // A jump of more than one chunk on any axis reloads the whole box. A one-chunk step
            // loads only the face that has come into range.
            if (diff.MaxPartAbs > 16)
            {
                LoadBox(chunkPos - range, chunkPos + range);
            }
            else
            {
                if (diff.x == 16)
                {
                    // Example: a move of +16 on x gives min (chunkPos.x+112, chunkPos.y-112,
                    // chunkPos.z-112) and max chunkPos+112, which is one 15×15 slab of 225
                    // positions. A diagonal step loads one slab per axis, so edge chunks are
                    // queued twice, and ProcessChunk handles the repeat.
                    LoadBox(chunkPos + range.Scale(+1, -1, -1), chunkPos + range);
                }
                else if (diff.x == -16)
                {
                    LoadBox(chunkPos - range, chunkPos + range.Scale(-1, +1, +1));
                }

                if (diff.y == 16)
                {
                    LoadBox(chunkPos + range.Scale(-1, +1, -1), chunkPos + range);
                }
                else if (diff.y == -16)
                {
                    LoadBox(chunkPos - range, chunkPos + range.Scale(+1, -1, +1));
                }

                if (diff.z == 16)
                {
                    LoadBox(chunkPos + range.Scale(-1, -1, +1), chunkPos + range);
                }
                else if (diff.z == -16)
                {
                    LoadBox(chunkPos - range, chunkPos + range.Scale(+1, +1, -1));
                }
            }
        }
    }

    /// <summary>
    /// Both bounds are inclusive and the step is 16, so min and max are expected to be
    /// chunk-aligned. If min exceeds max on any axis, nothing is queued.
    /// </summary>
    static void LoadBox(Vector3Int min, Vector3Int max)
    {
        for (int x = min.x; x <= max.x; x += 16)
        {
            for (int y = min.y; y <= max.y; y += 16)
            {
                for (int z = min.z; z <= max.z; z += 16)
                {
                    QueuePlayerSurrounding(new Vector3Int(x, y, z));
                }
            }
        }
    }

}

/// <summary>
/// A network chunk request pairing a chunk position with the player who asked for it. Desire is its
/// heap key: 0 when the player has ShouldSendData false, otherwise the squared distance between the
/// chunk origin and the player.
/// </summary>
public struct ChunkToSend
{
    Players.Player goalPlayer;
    Vector3Int position;

    public ChunkToSend(Vector3Int ChunkPosition, Players.Player player)
    {
        position = ChunkPosition;
        goalPlayer = player;
    }

    public float Desire
    {
        get
        {
            if (!goalPlayer.ShouldSendData)
            {
                return 0f;
            }
            return (position.Vector - goalPlayer.Position).sqrMagnitude;
        }
    }

    public Vector3Int Position
    {
        get
        {
            return position;
        }
    }

    public bool IsStillNeeded
    {
        get { return goalPlayer.ShouldSendData; }
    }

    public Players.Player GoalPlayer
    {
        get { return goalPlayer; }
    }
}
