/*
 * Keeps loaded chunks under periodic review and autosaves dirty ones from the per-frame update
 * callback. chunkHeap holds chunk positions keyed by the millisecond time of their next check.
 * Update pops every due entry and asks the OnShouldKeepChunkLoaded callbacks, through
 * ShouldKeepChunkLoaded, whether to keep the chunk. It then either re-adds the chunk with a new
 * delay or unloads it. Positions collected by AddDirty are flushed at most once per
 * DelayBetweenAutosaves, queueing SaveChunk jobs for chunks that are still loaded, dirty and
 * allowed to autosave.
 */
using System;
using static ModLoader;
using Welremex;
using Welremex.Collections.Threadsafe;

[ModLoader.ModManager]
public static class ChunkUpdating
{
    /// <summary>
    /// This is a min-heap on due time, so the earliest check is always extracted first.
    /// </summary>
    static ThreadedBinaryHeap<long, Vector3Int> chunkHeap = new ThreadedBinaryHeap<long, Vector3Int>(40000);
    static ThreadedList<Vector3Int> dirtyChunks = new ThreadedList<Vector3Int>(100);

    /// <summary>
    /// Each check picks a random delay between these bounds, in milliseconds, so chunks loaded
    /// together do not all come due in the same frame.
    /// </summary>
    public static int ChunksCheckDelayMinimum = 24000;
    public static int ChunksCheckDelayMaximum = 64000;

    public static int DelayBetweenAutosaves = 16000;

    static long nextAutoSave = 0;
    static ThreadedObjectPool<KeepChunkLoadedData> loadedDataPool = new ThreadedObjectPool<KeepChunkLoadedData>(null, 10);

    public class KeepChunkLoadedData
    {
        public Chunk CheckedChunk;
        public int MillisecondsTillNextCheck;
        public bool Result;
    }

    /// <summary>
    /// PlayerLoadedMinRange is the half-width of the box that ChunkQueue.LoadSurroundings queues
    /// around a player.
    /// </summary>
    public static int PlayerLoadedMaxRange = 144; //9 chunks
    public static int PlayerLoadedMinRange = 112; //7 chunks

    public static void Add(Vector3Int position, int delay)
    {
        // delay is in milliseconds and counts from this frame's time, not from the current wall
        // clock.
        chunkHeap.Add(Time.MillisecondsSinceStartThisFrame + delay, position);
    }

    public static void AddDirty(Vector3Int chunk)
    {
        dirtyChunks.Add(chunk);
    }

    public static void SaveAll()
    {
        // This unloads every chunk in the heap whether or not it is due, leaving the heap empty.
        // Chunks that were never added are not touched.
        while (chunkHeap.Count > 0)
        {
            World.Unload(chunkHeap.ExtractValueMin());
        }
    }

    public static bool ShouldKeepChunkLoaded(Chunk chunk, out int timeTillNextUpdate)
    {
        // The data object is pooled and reset on every call. Result defaults to false, so the
        // chunk is unloaded unless a callback sets it. Callbacks may also change the delay. The
        // object goes back to the pool in finally, even if a callback throws.
        KeepChunkLoadedData data = loadedDataPool.Get();
        try
        {
            data.CheckedChunk = chunk;
            data.MillisecondsTillNextCheck = Welremex.Random.Next(ChunksCheckDelayMinimum, ChunksCheckDelayMaximum);
            data.Result = false;
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, data);
            timeTillNextUpdate = data.MillisecondsTillNextCheck;
            return data.Result;
        }
        finally
        {
            loadedDataPool.Return(data);
        }
    }

    [ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.chunkupdater")]
    static void Update()
    {
        if (chunkHeap.Count > 0)
        {
            long currentTime = Time.MillisecondsSinceStartThisFrame;
            long key;
            Vector3Int position;
            while (chunkHeap.TryExtractKeyValueMin(out key, out position))
            {
                // Entries come out in due order, so the first one not yet due goes back into the
                // heap and the loop stops, because every remaining entry is later. Entries whose
                // chunk is no longer loaded are simply dropped.
                if (key > currentTime)
                {
                    chunkHeap.Add(key, position);
                    break;
                }
                Chunk chunk = World.GetChunk(position);
                if (chunk != null)
                {
                    int timeTillNextUpdate;
                    if (ShouldKeepChunkLoaded(chunk, out timeTillNextUpdate))
                    {
                        chunkHeap.Add(Time.MillisecondsSinceStartThisFrame + timeTillNextUpdate, position);
                    }
                    else
                    {
                        //unload, writing out to file if necessary
                        World.Unload(chunk);
                    }
                }
            }
        }
        // nextAutoSave starts at 0, so the first Update runs an autosave pass. The timer resets
        // even when nothing was dirty.
        if (Time.MillisecondsSinceStartThisFrame > nextAutoSave)
        {
            if (dirtyChunks.Count > 0)
            {
                dirtyChunks.ForeachAndClear(TrySaveChunk);
            }
            nextAutoSave = Time.MillisecondsSinceStartThisFrame + DelayBetweenAutosaves;
        }
    }

    /// <summary>
    /// Positions whose chunk has since been unloaded are skipped. The save job is queued by
    /// position, not by chunk object.
    /// </summary>
    static void TrySaveChunk(Vector3Int location)
    {
        Chunk c = World.GetChunk(location);
        if (c != null)
        {
            if (c.IsDirty && c.ShouldAutoSave)
            {
                ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveChunk, c.Position);
            }
        }
    }
}
