/*
 * Loads and saves world chunks through one queue of jobs, keeping chunk bytes grouped by region in
 * memory and writing each region as a gzip file. QueueJob adds jobs, and ProcessJob handles them:
 * FillChunk loads the region from disk on first use and then either fills the chunk or sends its
 * position to the terrain generator, SaveChunk copies a dirty chunk's bytes into its region, and
 * CheckRegions and SaveAllRegions write dirty regions to disk. Two main-thread callbacks
 * reschedule themselves to queue CheckRegions and to run the mod autosave callbacks at configured
 * intervals. LoadedRegions and ExpiredRegions are used only inside ProcessJob and its region
 * lookup. Player data is saved apart from regions, as one JSON file per player, and a small
 * run-length codec for ushort arrays sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using Welremex;
using Welremex.JSON;
using Server.TerrainGeneration;
using Server.AI;
using General;
using Settings = General.Settings;
using Welremex.Helpers;
using Welremex.Threading;
using static DebugStats;

public class FileSaver
{
    /// <summary>
    /// Holds the Job queue that ProcessJob consumes. If construction throws, the exception is only
    /// logged.
    /// </summary>
    private readonly ThreadWrapper<Job> threadedJobs;

    private string worldName;

    private readonly Variables variables = new Variables();

    /// <summary>
    /// Keyed by region position (a chunk position after ToRegion). An entry stays until
    /// CheckRegions finds the region expired and no longer dirty.
    /// </summary>
    private readonly Dictionary<Vector3Int, FileRegion> LoadedRegions = new Dictionary<Vector3Int, FileRegion>();
    /// <summary>
    /// Holds keys to drop after the CheckRegions loop, because removing entries from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private readonly Queue<Vector3Int> ExpiredRegions = new Queue<Vector3Int>();

    #region API

    /// <summary>
    /// Starts the job worker, records the world name, and starts the two repeating main-thread
    /// cycles. Each try block only logs its failure, so construction always reaches the scheduling
    /// calls.
    /// </summary>
    public FileSaver(ref ServerOptions options)
    {
        try
        {
            threadedJobs = new ThreadWrapper<Job>(ProcessJob, "Filesaver", GraphType.FileSaver);
        }
        catch (Exception e)
        {
            Log.WriteException(e);
        }

        try
        {
            InitializeGeneratorData(ref options);
        }
        catch (Exception e)
        {
            Log.WriteException(e);
        }

        // Each callback schedules itself again when it runs, so these two calls start repeating
        // cycles rather than single runs.
        ThreadManager.InvokeOnMainThread(MainThreadQueueJob, variables.SecondsBetweenRegionAutosaveChecks);
        ThreadManager.InvokeOnMainThread(MainThreadAutoSaveJob, variables.SecondsBetweenMiscAutoSaving);
    }

    /// <summary>
    /// Count of queued jobs.
    /// </summary>
    public int QueuedJobCount
    {
        get { return threadedJobs.QueuedItems; }
    }

    public enum JobType
    {
        FillChunk,
        SaveChunk,
        SaveAllRegions,
        CheckRegions
    }

    /// <summary>
    /// Carries either a position or a chunk reference. The position constructor leaves chunk null,
    /// which tells SaveChunk to look the chunk up by position, while FillChunk only reads
    /// chunkPosition.
    /// </summary>
    public struct Job
    {
        public Vector3Int chunkPosition;
        public Chunk chunk;
        public JobType type;

        public Job(JobType type, Vector3Int chunkPosition)
        {
            this.type = type;
            this.chunkPosition = chunkPosition;
            chunk = null;
        }

        public Job(JobType type, Chunk chunk)
        {
            this.type = type;
            this.chunk = chunk;
            chunkPosition = Vector3Int.zero;
        }
    }

    /// <summary>
    /// Used to queue a new job.
    /// </summary>
    /// <param name="type">the type of job</param>
    /// <param name="chunkPosition">Chunk associated with the job</param>
    public void QueueJob(JobType type, Vector3Int chunkPosition)
    {
        threadedJobs.AddItem(new Job(type, chunkPosition));
    }

    /// <summary>
    /// Same as the previous one.
    /// </summary>
    /// <param name="type">the type of job</param>
    /// <param name="chunk">Chunk associated with the job</param>
    public void QueueJob(JobType type, Chunk chunk)
    {
        threadedJobs.AddItem(new Job(type, chunk));
    }

    /// <summary>
    /// For program termination.
    /// </summary>
    public void WaitTillDone()
    {
        // Counts down between log lines. It starts at 0, so the first log appears on the second 10
        // ms sleep, and after that it appears about every 25 sleeps, roughly every 250 ms.
        var jobsMinDiv10 = 0;
        while (threadedJobs.QueuedItems > 0)
        {
            while (threadedJobs.IsActive)
            {
                if (jobsMinDiv10-- < 0)
                {
                    Log.Write("[Closing] Waiting for {0} file saving jobs...", threadedJobs.QueuedItems);
                    jobsMinDiv10 += 25;
                }
                Thread.Sleep(10);
            }
            // The worker is idle, yet jobs are still queued, so it is poked to start on them. The
            // outer loop repeats until the queue is empty, and only then does the worker quit.
            if (threadedJobs.QueuedItems > 0)
            {
                Log.Write("[Closing] Poking for {0} file saving jobs...", threadedJobs.QueuedItems);
                threadedJobs.PokeThread();
            }
        }
        threadedJobs.Quit();
    }

    /// <summary>
    /// Converts the player to JSON and writes it to the player's save file.
    /// </summary>
    /// <param name="player">used for the network ids</param>
    public void SaveData(Players.Player player)
    {
        JSON.Serialize(
            string.Format("gamedata/savegames/{0}/players/{1}.json", worldName, GetSaveFileName(player)),
            SaveDataInternal(player),
            2);
    }

    /// <summary>
    /// Converts the player to JSON and writes it to the player's save file as part of quitting.
    /// </summary>
    /// <param name="player">used for the network ids</param>
    public void SaveDataOnQuit(Players.Player player)
    {
        // The JSON is built now, so it captures the player's state at quit time. Only the file
        // write is deferred to the quit task registered below.
        JSONNode json = SaveDataInternal(player);
        //deal with quit registraion.
        Application.StartAsyncQuitToComplete(
            delegate()
            {
                string filename = GetSaveFileName(player);
                JSON.Serialize(
                    string.Format("gamedata/savegames/{0}/players/{1}.json", worldName, filename),
                    json,
                    2);
            });
    }

    /// <summary>
    /// Steam players get their 64-bit id as the file name, while localhost and server get fixed
    /// names. Invalid and unknown id types all map to "0", so such players share one file.
    /// </summary>
    private static string GetSaveFileName(Players.Player player)
    {
        switch (player.ID.type)
        {
            case NetworkID.IDType.LocalHost:
                return "Player";
            case NetworkID.IDType.Steam:
                return player.ID.steamID.m_SteamID.ToString();
            case NetworkID.IDType.Server:
                return "Server";
            case NetworkID.IDType.Invalid:
            default:
                return "0";
        }
    }

    #endregion

    #region INTERNAL

    /// <summary>
    /// Clears ShouldSave first and writes into the player's existing SavegameNode, so keys not set
    /// here keep their earlier values. If a step throws, the error is logged, the partly updated
    /// node is still returned, and the OnSavingPlayer callbacks still run.
    /// </summary>
    private JSONNode SaveDataInternal(Players.Player player)
    {
        player.ShouldSave = false;
        JSONNode retNode = player.SavegameNode;
        try
        {
            retNode["position"] = player.Position.ToJSON();
            Inventory inv;
            if (Inventory.TryGetInventory(player, out inv))
            {
                JSONNode node = new JSONNode(NodeType.Array);
                inv.SaveJSON(node);
                retNode.SetAs("inventory", node);
            }
            Stockpile pile;
            if (Stockpile.TryGetStockpile(player, out pile))
            {
                JSONNode node = new JSONNode(NodeType.Array);
                pile.SerializeToJSON(node);
                retNode.SetAs("stockpile", node);
            }
            retNode.SetAs("health", player.Health);
            if (player.Name != null)
            {
                retNode.SetAs("name", player.Name);
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception saving a player: ", e);
        }

        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnSavingPlayer, retNode, player);

        return retNode;
    }

    /// <summary>
    /// The Job is built with an object initializer, so its chunk is null and its position is zero.
    /// CheckRegions uses neither.
    /// </summary>
    private void MainThreadQueueJob()
    {
        //queues a checkregions to the filesaver thread to check regions for expiration
        threadedJobs.AddItem(new Job { type = JobType.CheckRegions });
        ThreadManager.InvokeOnMainThread(MainThreadQueueJob, variables.SecondsBetweenRegionAutosaveChecks);
    }

    private void MainThreadAutoSaveJob()
    {
        // Waits for the pending quit-time tasks before the mod autosave callbacks run and are
        // timed.
        Application.WaitForQuits();
        
        var s = Stopwatch.StartNew();
        //then run all automatic save triggers from mods which can handle general player / world saving
        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnAutoSaveWorld);
        s.Stop();
        Log.Write("Autosaved world in {0} ms", s.Elapsed.TotalMilliseconds);
        ThreadManager.InvokeOnMainThread(MainThreadAutoSaveJob, variables.SecondsBetweenMiscAutoSaving);
    }

    private void ProcessJob(Job job)
    {
        switch (job.type)
        {
            case JobType.FillChunk:
            {
                // The chunk may have been unloaded after the job was queued, in which case there
                // is nothing to fill.
                var chunk = World.GetChunk(job.chunkPosition);
                if (chunk == null)
                {
                    break;
                }
                //check if we have this position in the loaded regions
                Vector3Int pos = chunk.Position;
                FileRegion appropriateRegion = GetAppropriateRegion(pos);
                // Prepare must come before TryGetData, because the region's dictionary stays null
                // until the region is loaded from disk.
                appropriateRegion.Prepare();
                byte[] compressedChunk;
                if (appropriateRegion.TryGetData(pos, out compressedChunk))
                {
                    //if we succeed, we will attempt to put the data into the chunk
                    bool unloadChunk = false;
                    // The write lock covers setting the data, sending it to players and the
                    // keep-loaded decision. World.Unload is called only after the lock is
                    // released.
                    chunk.LockWriteData();
                    try
                    {
                        chunk.SetData(compressedChunk);
                        //then run the chunk loaded from region event
                        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnLoadedChunkFromRegion, this, chunk);
                        //then send off to players
                        chunk.SendToReceivingPlayersDataLocked();
                        int keep;
                        if (ChunkUpdating.ShouldKeepChunkLoaded(chunk, out keep))
                        {
                            ChunkUpdating.Add(chunk.Position, keep);
                            AIManager.QueueDataReady(chunk);
                        }
                        else
                        {
                            unloadChunk = true;
                        }
                    }
                    finally
                    {
                        chunk.UnlockWriteData();
                    }
                    if (unloadChunk)
                    {
                        World.Unload(chunk);
                    }
                }
                else
                {
                    //if we fail, we queue the chunk to the world generator to be generated
                    TerrainGenerator.UsedGenerator.QueueChunk(pos);
                }
                break;
            }
            case JobType.SaveChunk:
            {
                //save chunk is pretty self descriptive, 
                //its want your process a chunk and add it to the in-memory buffer 
                //but also checking for dirty state.
                Chunk chunk;
                if (job.chunk != null)
                    chunk = job.chunk;
                else
                    chunk = World.GetChunk(job.chunkPosition);
                // Dirtiness is checked once before the region is loaded from disk, to avoid
                // needless work, and again under the write lock. That way the data copy and the
                // clearing of the flag happen together, and any later change marks the chunk dirty
                // again.
                if (chunk != null && chunk.IsDirty)
                {
                    FileRegion appropriateRegion = GetAppropriateRegion(chunk.Position);
                    appropriateRegion.Prepare();
                    //straight forward acquisition of a region and storing of a chunk in a region :)
                    if (chunk.IsDirty)
                    {
                        chunk.LockWriteData();
                        try
                        {
                            if (chunk.IsDirty)
                            {
                                appropriateRegion.SaveChunk(chunk);
                                chunk.IsDirty = false;
                            }
                        }
                        finally
                        {
                            chunk.UnlockWriteData();
                        }
                    }
                }
                break;
            }
            case JobType.SaveAllRegions:
            {
                // Each dirty region's SaveToDisk is handed to the quit-completion mechanism
                // instead of running inline on this thread.
                foreach (var fileRegion in LoadedRegions)
                {
                    if (fileRegion.Value.IsDirty)
                    {
                        Application.StartAsyncQuitToComplete(fileRegion.Value.SaveToDisk);
                    }
                }
                break;
            }
            case JobType.CheckRegions:
            {
                //iterate through our loaded regions and check for autosaving or expiration
                foreach (var loadedRegion in LoadedRegions)
                {
                    // An expired region is saved before it is dropped. SaveToDisk sets IsDirty
                    // back to true when writing or replacing fails, so a region whose save failed
                    // stays loaded and is tried again on the next check.
                    if (loadedRegion.Value.IsExpired)
                    {
                        //if its expired and dirty, save it :(
                        if (loadedRegion.Value.IsDirty)
                        {
                            loadedRegion.Value.SaveToDisk();
                        }
                        if (!loadedRegion.Value.IsDirty)
                        {
                            ExpiredRegions.Enqueue(loadedRegion.Key);
                        }
                    }
                    else if (loadedRegion.Value.ShouldAutoSave)
                    {
                        //autosave dirty regions but do not expire
                        loadedRegion.Value.SaveToDisk();
                    }
                }
                while (ExpiredRegions.Count > 0)
                {
                    LoadedRegions.Remove(ExpiredRegions.Dequeue());
                }
                break;
            }
        }
    }

    /// <summary>
    /// Called with positions of chunks, converts to region position, then gets from the loaded regions
    /// or creates a new one and adds it.
    /// </summary>
    private FileRegion GetAppropriateRegion(Vector3Int position)
    {
        // A new FileRegion is created without reading the disk, and its data loads on the first
        // Prepare. A region dropped after expiring is recreated and read again here the next time
        // one of its chunks is used.
        Vector3Int regionPos = position.ToRegion();
        FileRegion fileRegion;
        if (!LoadedRegions.TryGetValue(regionPos, out fileRegion))
        {
            //if its a new region
            fileRegion = new FileRegion(regionPos, worldName);             
            LoadedRegions[regionPos] = fileRegion;
        }

        return fileRegion;
    }

    /// <summary>
    /// Reads the world name from the server options.
    /// </summary>
    private void InitializeGeneratorData(ref ServerOptions options)
    {
        worldName = options.worldName;
    }

    #endregion

    /// <summary>
    /// Holds the disk-compressed bytes of each saved chunk in one region, keyed by chunk position,
    /// and tracks two timers: how long it has been dirty, for autosaving, and when it was last
    /// used, for expiry.
    /// </summary>
    public class FileRegion
    {
        private static Variables variables = new Variables();

        private Dictionary<Vector3Int, byte[]> data;
        private string saveRegionFilePath;
        private string worldName;
        /// <summary>
        /// Both delays are drawn at random within the configured min and max, so regions created at
        /// the same time get different autosave and expiry moments.
        /// </summary>
        private int msAutoSave;
        private int msExpiration;
        /// <summary>
        /// A value of -1 means the region is not dirty. The setter of IsDirty keeps this value in
        /// step with the flag.
        /// </summary>
        private long isDirtySince = -1;
        private long lastUsedAt = -1;

        #region api

        public FileRegion(Vector3Int position, string worldName)
        {
            this.worldName = worldName;
            RegionPosition = position;
            lastUsedAt = Time.MillisecondsSinceStartThisFrame;
            IsDirty = false;
            msAutoSave = Welremex.Random.Next(
                variables.MillisecondsBeforeAutosaveRegionMin,
                variables.MillisecondsBeforeAutosaveRegionMax);
            msExpiration = Welremex.Random.Next(
                variables.MillisecondsBeforeRegionExpiredMin,
                variables.MillisecondsBeforeRegionExpiredMax);
        }

        public Vector3Int RegionPosition
        {
            get;
            private set;
        }

        public bool ShouldAutoSave
        {
            // For example, if the region became dirty at 10000 ms and msAutoSave is 30000, this
            // turns true from 40000 ms onward.
            get { return IsDirty && Time.MillisecondsSinceStartThisFrame - isDirtySince >= msAutoSave; }
        }

        public bool IsExpired
        {
            // lastUsedAt is refreshed on construction, on load, when a stored chunk is found and
            // on SaveChunk. A lookup that finds nothing does not refresh it.
            get { return Time.MillisecondsSinceStartThisFrame - lastUsedAt >= msExpiration; }
        }

        public bool IsDirty
        {
            get { return _IsDirty; }
            // The time is stamped only when the flag goes from false to true. Repeated SaveChunk
            // calls therefore do not push the autosave moment later.
            set
            {
                if (_IsDirty && !value)
                {
                    isDirtySince = -1;
                }
                else if (!_IsDirty && value)
                {
                    isDirtySince = Time.MillisecondsSinceStartThisFrame;
                }
                _IsDirty = value;
            }
        }
        private bool _IsDirty;

        public void Prepare()
        {
            if (data == null)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Requires Prepare to have run, since data is null before that.
        /// </summary>
        public bool TryGetData(Vector3Int position, out byte[] compressedChunk)
        {
            bool ret = data.TryGetValue(position, out compressedChunk);
            if (ret)
            {
                lastUsedAt = Time.MillisecondsSinceStartThisFrame;
            }
            return ret;
        }

        public void SaveChunk(Chunk chunk)
        {
            IsDirty = true;
            // Replaces any earlier bytes for this position. The region becomes dirty until the
            // next successful SaveToDisk.
            data[chunk.Position] = chunk.Data.GetCompressedDisk();
            lastUsedAt = Time.MillisecondsSinceStartThisFrame;
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnSavedChunkToRegion, this, chunk);
        }

        /// <summary>
        /// Clears the dirty flag first and sets it again if writing or replacing fails. With no
        /// data loaded, or an empty dictionary, it returns with nothing written and the region
        /// counted as clean.
        /// </summary>
        public void SaveToDisk()
        {
            IsDirty = false;
            if (data == null || data.Count == 0)
            {
                return;
            }
            try
            {
                IOHelper.CreateDirectoryFromFile(saveRegionFilePath);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception creating directory: ", e);
            }

            // The random suffixes give the temporary and backup files names that differ from the
            // target file.
            string newFilePath = string.Format("{0}.new.{1}", saveRegionFilePath, Welremex.Random.Next(0, 2000000000));
            string oldFilePath = string.Format("{0}.old.{1}", saveRegionFilePath, Welremex.Random.Next(0, 2000000000));
            bool written = false;

            // Up to seven write attempts, 50 ms apart. Each entry is written as a true flag, the
            // x, y and z ints, the byte length and the bytes, and a final false marks the end.
            // Initialize reads this same layout back.
            for (int i = 0; i < 7; i++)
            {
                try
                {
                    using (FileStream fs = File.Open(newFilePath, FileMode.Create, FileAccess.Write))
                    using (GZipOutputStream gz = new GZipOutputStream(fs))
                    using (BinaryWriter bw = new BinaryWriter(gz))
                    {
                        foreach (KeyValuePair<Vector3Int, byte[]> chunkdata in data)
                        {
                            byte[] buffer = chunkdata.Value;
                            // Buffers that are null or no longer than 3 bytes are logged and
                            // skipped, so they are missing from the file.
                            if (buffer != null && buffer.Length > 3)
                            {
                                bw.Write(true);
                                bw.Write(chunkdata.Key.x);
                                bw.Write(chunkdata.Key.y);
                                bw.Write(chunkdata.Key.z);
                                bw.Write(buffer.Length);
                                bw.Write(buffer);
                            }
                            else if (buffer == null)
                            {
                                Log.WriteError("Chunk data {0} to save into region {1} was null",
                                    chunkdata.Key,
                                    RegionPosition);
                            }
                            else
                            {
                                Log.WriteError("Chunk data {0} to save into region {1} had compressed size {2}",
                                    chunkdata.Key,
                                    RegionPosition,
                                    buffer.Length);
                            }
                        }
                        bw.Write(false); //signal end of file
                    }
                    written = true;
                    break;
                }
                catch (Exception e)
                {
                    Log.WriteException("Error trying to save region {0} to disk (try #{1});", e, RegionPosition, i);
                }
                Thread.Sleep(50);
            }

            if (!written)
            {
                IsDirty = true;
                return;
            }

            //we delay replace after everything to make sure restarts do not corrupt data

            bool existsPrevious = File.Exists(saveRegionFilePath);
            bool moved = false;
            // The region file is replaced only after a complete new file exists. File.Replace
            // swaps it in and keeps the previous file as the backup, and File.Move is used when
            // there is no previous file.
            for (int i = 0; i < 7; i++)
            {
                try
                {
                    if (existsPrevious)
                    {
                        File.Replace(newFilePath, saveRegionFilePath, oldFilePath);
                    }
                    else
                    {
                        File.Move(newFilePath, saveRegionFilePath);
                    }
                    moved = true;
                    break;
                }
                catch (Exception e)
                {
                    Log.WriteException("Exception replacing region file: ", e);
                }
                Thread.Sleep(50);
            }
            // A failed replace leaves the region dirty, so CheckRegions writes it again later.
            if (!moved)
            {
                IsDirty = true;
            }
            // The backup from File.Replace is deleted with the same seven tries 50 ms apart.
            if (existsPrevious)
            {
                for (int i = 0; i < 7; i++)
                {
                    try
                    {
                        File.Delete(oldFilePath);
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception replacing region file: ", e);
                    }
                    Thread.Sleep(50);
                }
            }

            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnSavedRegionToDisk, this);
        }

        #endregion

        #region Internal

        /// <summary>
        /// Builds the region file path and reads the file if it exists, with up to five attempts. A
        /// failed attempt clears any partly read entries. If every attempt fails, or there is no
        /// file, the region starts empty, and OnLoadedRegionFromDisk fires in every case.
        /// </summary>
        protected void Initialize()
        {
            data = new Dictionary<Vector3Int, byte[]>();
            saveRegionFilePath = string.Format("gamedata/savegames/{0}/regions/Region_{1}_{2}_{3}.csregion",
                worldName,
                RegionPosition.x,
                RegionPosition.y,
                RegionPosition.z);
            lastUsedAt = Time.MillisecondsSinceStartThisFrame;
            if (File.Exists(saveRegionFilePath))
            {
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        using (FileStream fs = File.OpenRead(saveRegionFilePath))
                        using (GZipInputStream gz = new GZipInputStream(fs))
                        using (BinaryReader br = new BinaryReader(gz))
                        {
                            // Reads entries until the false end flag, matching the layout written
                            // by SaveToDisk.
                            while (br.ReadBoolean())
                            {
                                Vector3Int pos = new Vector3Int(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                                int size = br.ReadInt32();
                                data[pos] = br.ReadBytes(size);
                            }
                        }
                        ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnLoadedRegionFromDisk, this);
                        return;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Error reading region {0} from disk (try #{1});", e, RegionPosition, i);
                        data.Clear();
                    }
                }
            }
            ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnLoadedRegionFromDisk, this);
            //if there is no data or its corrupt, that is ok.
            //we write our internal data when needed, until then, there is no save file on disk
        }

        #endregion

        /// <summary>
        /// Min and max bounds, in milliseconds, for each region's random autosave and expiry
        /// delays, read from the Saving section of the server settings file.
        /// </summary>
        [Settings.AutoVariable]
        public class Variables : Settings.VariablesHelper
        {
            public Variables() : base("gamedata/settings/server.json", "Saving")
            {
            }

            public int MillisecondsBeforeAutosaveRegionMin;
            public int MillisecondsBeforeAutosaveRegionMax;

            public int MillisecondsBeforeRegionExpiredMin;
            public int MillisecondsBeforeRegionExpiredMax;

        }
    }

    #region compression

    public static class FileCompression
    {
        /// <summary>
        /// RLE Encoding.
        /// </summary>
        public static byte[] CompressRawToRLE(ushort[] raw)
        {
            using (var bb = ByteBuilder.Get())
            {
                ushort count = 1;
                ushort prev = raw[0];
                for (int i = 1; i < raw.Length; i++)
                {
                    if (raw[i] != prev)
                    {
                        bb.Write(count);
                        bb.Write(prev);
                        prev = raw[i];
                        count = 1;
                    }
                    else
                    {
                        count++;
                    }
                }
                bb.Write(count);
                bb.Write(prev);
                return bb.ToArray();
            }
        }

        /// <summary>
        /// Always fills exactly 4096 entries, so raw must hold at least that many. When the current
        /// run's count reaches zero, the next pair is read. For example, (3,5),(1,7) yields
        /// 5,5,5,7, and the reader must supply pairs enough for all 4096 entries.
        /// </summary>
        public static void DecompressRLEToRaw(byte[] encoded, ushort[] raw)
        {
            using (var rd = ByteReader.Get(encoded, 0))
            {
                ushort count = rd.ReadU16();
                ushort val = rd.ReadU16();
                for (int i = 0; i < 4096; i++)
                {
                    if (count <= 0)
                    {
                        count = rd.ReadU16();
                        val = rd.ReadU16();
                    }
                    raw[i] = val;
                    count--;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Intervals, in seconds, for the two repeating main-thread callbacks started in the
    /// constructor, read from the same Saving section.
    /// </summary>
    [Settings.AutoVariable]
    public class Variables : Settings.VariablesHelper
    {
        public Variables() : base("gamedata/settings/server.json", "Saving")
        {
        }

        public double SecondsBetweenRegionAutosaveChecks;
        public double SecondsBetweenMiscAutoSaving;
    }
}
