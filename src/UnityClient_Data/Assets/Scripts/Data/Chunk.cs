/*
 * Holds one 16×16×16 cube of client-side block data, stores its block types in one of two
 * interchangeable forms, and feeds them to meshing, lighting and per-block special load and remove
 * hooks. Data arrives through SetData, which may swap the IChunkData implementation, applies
 * writes queued earlier by AddPendingUpdate, and queues this chunk and its face neighbours for
 * meshing once every required neighbour has data. MakeBlocks fills a ChunkMesh under the read lock
 * and posts CompleteMakeBlocks to the main thread, which writes the mesh and runs queued lighting
 * updates. A ReadWriteSpinLock guards data, mesh and state for the locking methods, while the
 * Silently and Unchecked variants work without taking it. Every IChunkData mutation returns the
 * object to keep, so callers always reassign data.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using General.Networking;
using General.Utilities;
using BlockTypes.Builtin;

public class Chunk : IEquatable<Chunk>
{
    /// <summary>
    /// Storage strategy for one chunk's 4096 block types. Set and SetAt may return a different
    /// implementation from the one called, so the caller must store the returned value. The x, y, z
    /// overload maps to the linear index x*256 + y*16 + z.
    /// </summary>
    private interface IChunkData
    {
        bool HasWater { get; }
        bool IsAir { get; }

        void OnClean(Vector3Int chunkPosition);
        void Clear();

        void FillLightBuffer(byte[] buffer);
        void FillMeshBufferSide(int index, ChunkMesh.BufferData[] buffer);
        ushort GetAt(Vector3Byte location);
        ushort GetAt(int index);
        ushort GetAt(int x, int y, int z);
        void MeshingFillBuffer(ChunkMesh.BufferData[] buffer);
        void OnDataAdded(Chunk chunk);
        IChunkData Set(ClientMessageType type, ByteReader data);
        IChunkData SetAt(Vector3Byte position, ushort type);
    }

    /// <summary>
    /// Chunk whose blocks all share one type, held in a single int. Every reader except OnClean
    /// throws until Set has run, and writing a different type at any position converts to
    /// ChunkDataCompressed.
    /// </summary>
    private class ChunkDataSimplest : IChunkData
    {
        /// <summary>
        /// -1 means no data yet; otherwise a block type that fits in a ushort.
        /// </summary>
        private int type = -1;

        public ChunkDataSimplest()
        {

        }

        public ChunkDataSimplest(ushort type)
        {
            this.type = type;
        }

        public bool HasWater
        {
            get
            {
                if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
                return type == BuiltinBlocks.Water;
            }
        }
        public bool IsAir
        {
            get
            {
                if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
                return type == 0;
            }
        }

        public void Clear()
        {
            type = -1;
        }

        public void FillLightBuffer(byte[] buffer)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            // Solid types and water give 1, everything else 0, written to all 4096 entries; this
            // matches what the compressed form produces per block.
            byte light = (ItemTypes.Solids[type]) ? (byte)1 : (byte)0;
            if (type == BuiltinBlocks.Water) { light = 1; } //reuse not-visible light for water

            for (int i = 0; i < CHUNKSIZE_3; i++)
            {
                buffer[i] = light;
            }
        }
        /// <summary>
        /// A uniform chunk looks the same from every face, so the face index is ignored and all 256
        /// entries get the same value.
        /// </summary>
        public void FillMeshBufferSide(int index, ChunkMesh.BufferData[] buffer)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            ChunkMesh.BufferData bufferData = GetBufferData((ushort)type);
            for (int i = 0; i < CHUNKSIZE_2; i++)
            {
                buffer[i] = bufferData;
            }
        }
        public ushort GetAt(int index)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            return (ushort)type;
        }
        public ushort GetAt(Vector3Byte location)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            return (ushort)type;
        }
        public ushort GetAt(int x, int y, int z)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            return (ushort)type;
        }
        public void MeshingFillBuffer(ChunkMesh.BufferData[] buffer)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            ChunkMesh.BufferData bufferData = GetBufferData((ushort)type);
            for (int i = 0; i < CHUNKSIZE_3; i++)
            {
                buffer[i] = bufferData;
            }
        }

        /// <summary>
        /// Returns quietly when uninitialized because Clean calls this on whatever data the chunk
        /// holds, including one whose data never arrived. A type needing special action costs 4096
        /// SpecialRemove calls.
        /// </summary>
        public void OnClean(Vector3Int chunkPosition)
        {
            if (type == -1) { return; }
            if (ItemTypesClient.RequiresSpecialAction[type])
            {
                for (int x = 0; x < Chunk.CHUNKSIZE; x++)
                {
                    for (int y = 0; y < Chunk.CHUNKSIZE; y++)
                    {
                        for (int z = 0; z < Chunk.CHUNKSIZE; z++)
                        {
                            ItemTypesClient.SpecialRemove(chunkPosition.Add(x, y, z), (ushort)type, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Mirror of OnClean: one SpecialLoad call per block, at offsets from the chunk origin.
        /// </summary>
        public void OnDataAdded(Chunk chunk)
        {
            if (type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            if (ItemTypesClient.RequiresSpecialAction[type])
            {
                for (int x = 0; x < Chunk.CHUNKSIZE; x++)
                {
                    for (int y = 0; y < Chunk.CHUNKSIZE; y++)
                    {
                        for (int z = 0; z < Chunk.CHUNKSIZE; z++)
                        {
                            ItemTypesClient.SpecialLoad(chunk.chunkPosition.Add(x, y, z), (ushort)type, false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Air and uniform messages stay in this object; uniform reads one variable-length type id
        /// and rejects ids outside the Solids table. A compressed message builds a new
        /// ChunkDataCompressed, and any other message type throws FormatException.
        /// </summary>
        public IChunkData Set(ClientMessageType messageType, ByteReader data)
        {
            switch (messageType)
            {
                case ClientMessageType.ReceiveChunkAir:
                    type = 0;
                    return this;

                case ClientMessageType.ReceiveChunkUniform:
                    long uniformType = data.ReadVariableUInt();
                    if (uniformType < 0 || uniformType >= ItemTypes.Solids.Length)
                    {
                        throw new FormatException();
                    }
                    type = (int)uniformType;
                    return this;

                case ClientMessageType.ReceiveChunkCompressed:
                    return new ChunkDataCompressed().Set(messageType, data);
            }
            throw new FormatException();
        }
        /// <summary>
        /// Writing the current type is a no-op. Otherwise the chunk expands into one 4096-block run
        /// of the old type before the write, e.g. air at index 100 in a uniform type-3 chunk gives
        /// runs (3,100),(0,1),(3,3995).
        /// </summary>
        public IChunkData SetAt(Vector3Byte position, ushort type)
        {
            if (this.type == -1) { throw new InvalidOperationException("ChunkDataSimplest not initialized yet"); }
            if (this.type == type) { return this; }
            return new ChunkDataCompressed(this).SetAt(position, type);
        }
    }

    /// <summary>
    /// Run-length form: storage holds alternating type and count entries, read in pairs, whose
    /// counts sum to 4096 in linear index order. Reads walk the runs, while writes decompress the
    /// whole chunk into a pooled array and compress it again.
    /// </summary>
    private class ChunkDataCompressed : IChunkData
    {
        private StructList<ushort> storage;

        /// <summary>
        /// Starts as a single air run covering all 4096 blocks.
        /// </summary>
        public ChunkDataCompressed()
        {
            storage = new StructList<ushort>(4);
            storage.Add(0, CHUNKSIZE_3);
        }

        /// <summary>
        /// data.GetAt(0) throws if the source has no type yet; otherwise the result is one run of
        /// that type.
        /// </summary>
        public ChunkDataCompressed(ChunkDataSimplest data)
        {
            storage = new StructList<ushort>(4);
            storage.Add(data.GetAt(0), CHUNKSIZE_3);
        }

        public void Clear()
        {
            storage.Clear();
        }

        /// <summary>
        /// Only run types are checked, so the cost grows with the number of runs, not blocks.
        /// </summary>
        public bool IsAir
        {
            get
            {
                for (int i = 0; i < storage.Count; i += 2)
                {
                    if (storage[i] != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool HasWater
        {
            get
            {
                for (int i = 0; i < storage.Count; i += 2)
                {
                    if (storage[i] == BuiltinBlocks.Water)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The first pass lets chunks holding no special-action types skip the per-block walk. The
        /// second pass tracks the linear block index: special runs call SpecialRemove for each
        /// block, and other runs just advance the index by their length.
        /// </summary>
        public void OnClean(Vector3Int chunkPosition)
        {
            bool actionRequired = false;
            for (int i = 0; i < storage.Count; i += 2)
            {
                if (ItemTypesClient.RequiresSpecialAction[storage[i]])
                {
                    actionRequired = true;
                    break;
                }
            }
            if (!actionRequired) { return; }
            int index = 0;
            for (int i = 0; i < storage.Count; i += 2)
            {
                ushort type = storage[i];
                ushort count = storage[i + 1];
                if (ItemTypesClient.RequiresSpecialAction[type])
                {
                    while (count-- > 0)
                    {
                        ItemTypesClient.SpecialRemove(new Vector3Byte(index).ToWorld(chunkPosition), type, true);
                        index++;
                    }
                }
                else
                {
                    index += count;
                }
            }
        }

        /// <summary>
        /// Air and uniform messages replace this object with a ChunkDataSimplest. A compressed
        /// payload is variable-length (type, count) pairs read until the reader ends; each type
        /// must be inside the Solids table, each count must fit in the space left, and the counts
        /// must total exactly 4096. For example, (0,4000),(3,96) is accepted, but (0,4000) alone
        /// throws.
        /// </summary>
        public IChunkData Set(ClientMessageType type, ByteReader data)
        {
            switch (type)
            {
                case ClientMessageType.ReceiveChunkAir:
                    return new ChunkDataSimplest().Set(type, data);

                case ClientMessageType.ReceiveChunkUniform:
                    return new ChunkDataSimplest().Set(type, data);

                case ClientMessageType.ReceiveChunkCompressed:
                    if (storage.Count > 0)
                    {
                        storage.Clear();
                    }

                    int total = 0;
                    while (!data.AtEnd)
                    {
                        long blockType = data.ReadVariableUInt();
                        long count = data.ReadVariableUInt();
                        if (blockType < 0 || blockType >= ItemTypes.Solids.Length || count < 0 || count > CHUNKSIZE_3 - total)
                        {
                            throw new FormatException();
                        }
                        total += (int)count;
                        storage.Add((ushort)blockType, (ushort)count);
                    }
                    if (total != CHUNKSIZE_3)
                    {
                        throw new FormatException();
                    }
                    return this;
            }

            throw new FormatException();
        }
        /// <summary>
        /// Every write decompresses and recompresses all 4096 entries; the pooled array goes back
        /// in finally even if a step throws. The object itself is always kept.
        /// </summary>
        public IChunkData SetAt(Vector3Byte position, ushort type)
        {
            ushort[] decompressed = arrBuffer4096.Get();
            try
            {
                DecompressData(ref storage, decompressed);
                decompressed[position.Index] = type;
                CompressData(decompressed, ref storage);
            }
            finally
            {
                arrBuffer4096.Return(decompressed);
            }

            return this;
        }


        public ushort GetAt(Vector3Byte location)
        {
            return GetAt(location.Index);
        }
        public ushort GetAt(int x, int y, int z)
        {
            return GetAt(x * CHUNKSIZE_2 + y * CHUNKSIZE + z);
        }
        /// <summary>
        /// Adds run lengths until the running total passes index. Example: runs (0,16),(5,4080)
        /// with index 20: after the first run the total is 16, not above 20; after the second it is
        /// 4096, so 5 is returned. An index of 4096 or more reaches the throw.
        /// </summary>
        public ushort GetAt(int index)
        {
            int total = 0;
            for (int i = 0; i < storage.Count; i += 2)
            {
                total += storage[i + 1];
                if (total > index)
                {
                    return storage[i];
                }
            }
            throw new System.ApplicationException(string.Format("Unreachable code reached, index:{0}", index));
        }

        /// <summary>
        /// Same index walk as the second pass of OnClean but with SpecialLoad, and with no
        /// pre-scan.
        /// </summary>
        public void OnDataAdded(Chunk chunk)
        {
            int index = 0;
            for (int i = 0; i < storage.Count; i += 2)
            {
                ushort type = storage[i];
                ushort count = storage[i + 1];

                if (ItemTypesClient.RequiresSpecialAction[type])
                {
                    while (count-- > 0)
                    {
                        ItemTypesClient.SpecialLoad(new Vector3Byte(index).ToWorld(chunk.chunkPosition), type, false);
                        index++;
                    }
                }
                else
                {
                    index += count;
                }
            }
        }

        /// <summary>
        /// Writes one byte per block in index order, 1 for water or a solid type and 0 otherwise,
        /// so the buffer needs at least 4096 entries.
        /// </summary>
        public void FillLightBuffer(byte[] buffer)
        {
            System.Collections.BitArray Solids = ItemTypes.Solids;
            int index = 0;
            for (int i = 0; i < storage.Count; i += 2)
            {
                ushort type = storage[i];
                int count = storage[i + 1];

                byte light = 0;
                if (type == BuiltinBlocks.Water || Solids[type]) { light = 1; } //reuse not-visible light for water

                while (--count >= 0)
                {
                    buffer[index++] = light;
                }
            }
        }
        /// <summary>
        /// index selects a face: 0 and 1 are x=0 and x=15, 2 and 3 are y=0 and y=15, 4 and 5 are
        /// z=0 and z=15. The 256-entry buffer is filled row-major over the two remaining axes, e.g.
        /// index 3 puts block (x,15,z) at entry x*16+z. Any other index leaves the buffer
        /// untouched.
        /// </summary>
        public void FillMeshBufferSide(int index, ChunkMesh.BufferData[] buffer)
        {

            ushort[] decompressed = arrBuffer4096.Get();
            try
            {
                DecompressData(ref storage, decompressed);
                if (index == 0 || index == 1)
                {
                    //x side
                    int value = (index == 0) ? 0 : CHUNKSIZE - 1;
                    for (int y = 0; y < CHUNKSIZE; y++)
                    {
                        for (int z = 0; z < CHUNKSIZE; z++)
                        {
                            buffer[y * CHUNKSIZE + z] = GetBufferData(decompressed[value * CHUNKSIZE_2 + y * CHUNKSIZE + z]);
                        }
                    }
                }
                else if (index == 2 || index == 3)
                {
                    int value = (index == 2) ? 0 : CHUNKSIZE - 1;
                    for (int x = 0; x < CHUNKSIZE; x++)
                    {
                        for (int z = 0; z < CHUNKSIZE; z++)
                        {
                            buffer[x * CHUNKSIZE + z] = GetBufferData(decompressed[x * CHUNKSIZE_2 + value * CHUNKSIZE + z]);
                        }
                    }
                }
                else if (index == 4 || index == 5)
                {
                    int value = (index == 4) ? 0 : CHUNKSIZE - 1;
                    for (int x = 0; x < CHUNKSIZE; x++)
                    {
                        for (int y = 0; y < CHUNKSIZE; y++)
                        {
                            buffer[x * CHUNKSIZE + y] = GetBufferData(decompressed[x * CHUNKSIZE_2 + y * CHUNKSIZE + value]);
                        }
                    }
                }
            }
            finally
            {
                arrBuffer4096.Return(decompressed);
            }
        }
        /// <summary>
        /// Expands the runs straight into the buffer, without the pooled array, one entry per block
        /// in index order.
        /// </summary>
        public void MeshingFillBuffer(ChunkMesh.BufferData[] buffer)
        {
            int index = 0;
            for (int i = 0; i < storage.Count; i += 2)
            {
                ushort type = storage[i];
                ushort count = storage[i + 1];
                ChunkMesh.BufferData bufferData = GetBufferData(type);
                while (count-- > 0)
                {
                    buffer[index++] = bufferData;
                }
            }
        }

        /// <summary>
        /// Writes exactly as many entries as the counts add up to, 4096 for valid storage, so the
        /// target must be at least that long.
        /// </summary>
        private static void DecompressData(ref StructList<ushort> compressed, ushort[] decompressed)
        {
            int location = 0;
            for (int i = 0; i < compressed.Count; i += 2)
            {
                ushort value = compressed[i];
                ushort count = compressed[i + 1];
                while (count-- > 0)
                {
                    decompressed[location++] = value;
                }
            }
        }

        /// <summary>
        /// Extends the current run while values repeat, emits a pair when the value changes, and
        /// emits the last run after the loop; e.g. an array starting 2,2,2,7 begins with the run
        /// (2,3). It reads element 0, so the array must not be empty, and ushort counts hold the
        /// largest run of 4096.
        /// </summary>
        private static void CompressData(ushort[] decompressed, ref StructList<ushort> compressed)
        {
            if (compressed.Count > 0)
            {
                compressed.Clear();
            }
            ushort value = decompressed[0];
            ushort count = 1;

            for (int i = 1; i < decompressed.Length; i++)
            {
                if (decompressed[i] == value)
                {
                    count++;
                }
                else
                {
                    compressed.Add(value, count);
                    value = decompressed[i];
                    count = 1;
                }
            }
            compressed.Add(value, count);
        }

        /// <summary>
        /// A static pool shared across threads by SetAt and FillMeshBufferSide; the factory builds
        /// 4096-entry arrays, and the callback zeroes an array.
        /// </summary>
        private static ThreadedObjectPool<ushort[]> arrBuffer4096 = new ThreadedObjectPool<ushort[]>(() => new ushort[CHUNKSIZE_3], 3, obj =>
        {
            Array.Clear(obj, 0, obj.Length);
        });
    }

    /// <summary>
    /// The chunk edge is 2^4 = 16 blocks, so CHUNKSIZE_2 is 256 blocks per face and CHUNKSIZE_3 is
    /// 4096 blocks per chunk.
    /// </summary>
    public const int CHUNKSIZE_LOG_2 = 4;
    public const int CHUNKSIZE = 1 << CHUNKSIZE_LOG_2;
    public const int CHUNKSIZE_2 = CHUNKSIZE * CHUNKSIZE;
    public const int CHUNKSIZE_3 = CHUNKSIZE * CHUNKSIZE * CHUNKSIZE;


    /// <summary>
    /// Origin in block units, since neighbour lookups step by CHUNKSIZE from it. It stays at
    /// int.MaxValue until the coordinate constructor or Clean sets it.
    /// </summary>
    public Vector3Int chunkPosition = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
    /// <summary>
    /// The code compares states with &lt; and &gt;=, so reordering the members of ChunkType changes
    /// every one of these checks.
    /// </summary>
    public ChunkType chunkType;
    /// <summary>
    /// Null only after the parameterless constructor, until Clean creates a ChunkDataSimplest.
    /// </summary>
    private IChunkData data;

    private ReadWriteSpinLock chunkLock;

    private ChunkMesh meshes;
    /// <summary>
    /// Set again by SetData for non-air data; ProcessTorchUpdate clears it after one lighting
    /// update around the whole chunk.
    /// </summary>
    private bool queuedAll = true;

    /// <summary>
    /// Local positions whose change needs a lighting update. Created on demand, drained by
    /// ProcessTorchUpdate after a mesh write, and dropped by Destroy.
    /// </summary>
    private Stack<Vector3Byte> queuedTorchUpdates;

    /// <summary>
    /// Writes that arrive before the chunk's data. SetData applies them in insertion order right
    /// after the data is set, then discards the list.
    /// </summary>
    private List<PendingUpdate> pendingUpdates;
    struct PendingUpdate { public Vector3Byte position; public ushort type; public PendingUpdate(Vector3Byte p, ushort t) { position = p; type = t; } }

    /// <summary>
    /// Forwards to the storage, so it throws while a uniform chunk has no type yet.
    /// </summary>
    public bool HasWater { get { return data.HasWater; } }

    public Chunk() { }

    /// <summary>
    /// Starts in RequestedData with uniform storage that has no type, ready for SetData.
    /// </summary>
    public Chunk(int x, int y, int z)
    {
        chunkPosition = new Vector3Int(x, y, z);
        chunkType = ChunkType.RequestedData;
        this.data = new ChunkDataSimplest();
    }

    public void LockRead()
    {
        this.chunkLock.EnterReader();
    }
    public void UnlockRead()
    {
        this.chunkLock.ExitReader();
    }
    public void LockWrite()
    {
        this.chunkLock.EnterWriter();
    }
    public void UnlockWrite()
    {
        this.chunkLock.ExitWriter();
    }

    public void AddPendingUpdate(Vector3Byte location, ushort type)
    {
        if (pendingUpdates == null) { pendingUpdates = new List<PendingUpdate>(3); }
        pendingUpdates.Add(new PendingUpdate(location, type));
    }
    public void SetCloseMeshState(bool state)
    {
        if (meshes != null)
        {
            meshes.SetCloseMesh(state);
        }
    }

    /// <summary>
    /// Keeps the storage object but empties it, returns mesh buffers and drops queued lighting.
    /// Setting Empty makes SetData ignore any data still arriving, because it only accepts
    /// RequestedData.
    /// </summary>
    public void Destroy()
    {
        this.chunkLock.EnterWriter();
        try
        {
            if (data != null) { data.Clear(); }
            if (meshes != null)
            {
                meshes.ReturnBuffers();
                meshes = null;
            }
            queuedTorchUpdates = null;
            chunkType = ChunkType.Empty;
        }
        finally
        {
            this.chunkLock.ExitWriter();
        }
    }

    public void OnNewOrigin()
    {
        if (meshes != null)
            meshes.OnNewOrigin();
    }

    /// <summary>
    /// Reuses the chunk at a new position. The special-remove hooks run for the old position before
    /// the data is cleared, and a data request is sent only when the new y is 0 or more.
    /// </summary>
    public void Clean(Vector3Int newPosition)
    {
        this.chunkLock.EnterWriter();
        try
        {
            if (data != null) { data.OnClean(chunkPosition); data.Clear(); }
            else { data = new ChunkDataSimplest(); }
            if (meshes != null)
            {
                meshes.Clean();
                meshes = null;
            }
            chunkPosition = newPosition;
            chunkType = ChunkType.RequestedData;
            if (chunkPosition.y >= 0) { ChunkRequests.QueueChunk(chunkPosition); }
        }
        finally
        {
            this.chunkLock.ExitWriter();
        }
    }

    /// <summary>
    /// Data is ignored unless the state is RequestedData, so a duplicate message, or one reaching a
    /// destroyed chunk, is dropped. Pending writes are applied before the air test, so they can
    /// make an air chunk non-air.
    /// </summary>
    public void SetData(ClientMessageType type, ByteReader message)
    {
        DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);
        chunkLock.EnterWriter();
        // Captured under the lock, so the neighbour lookups done after the lock is released use
        // the position this data belongs to.
        Vector3Int chunkCenterPosition = chunkPosition;
        try
        {
            if (chunkType != ChunkType.RequestedData)
            {
                return;
            }

            data = data.Set(type, message);
            chunkType = ChunkType.Data;

            if (pendingUpdates != null)
            {
                for (int i = 0; i < pendingUpdates.Count; i++)
                {
                    data = data.SetAt(pendingUpdates[i].position, pendingUpdates[i].type);
                }
                pendingUpdates = null;
            }

            // An all-air chunk goes straight to Full: no special-load hooks run and no mesh is
            // queued.
            if (data.IsAir)
            {
                chunkType = ChunkType.Full;
            }
            else
            {
                data.OnDataAdded(this);
                queuedAll = true;

                if (HasNeighbours())
                {
                    ChunkManager.AddToMakingBuffered(this);
                }
            }
        }
        finally
        {
            chunkLock.ExitWriter();
        }
        // This chunk's arrival may complete a neighbour's set, so each face neighbour in Data
        // state is requeued once its own neighbours all have data. The chunk below is checked only
        // at y >= 16, matching HasNeighbours.
        Chunk n = Data.World.GetChunk(chunkCenterPosition.Add(CHUNKSIZE, 0, 0));
        if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
        {
            ChunkManager.AddToMakingBuffered(n);
        }
        n = Data.World.GetChunk(chunkCenterPosition.Add(-CHUNKSIZE, 0, 0));
        if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
        {
            ChunkManager.AddToMakingBuffered(n);
        }
        n = Data.World.GetChunk(chunkCenterPosition.Add(0, CHUNKSIZE, 0));
        if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
        {
            ChunkManager.AddToMakingBuffered(n);
        }
        if (chunkPosition.y >= CHUNKSIZE)
        {
            n = Data.World.GetChunk(chunkCenterPosition.Add(0, -CHUNKSIZE, 0));
            if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
            {
                ChunkManager.AddToMakingBuffered(n);
            }
        }
        n = Data.World.GetChunk(chunkCenterPosition.Add(0, 0, CHUNKSIZE));
        if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
        {
            ChunkManager.AddToMakingBuffered(n);
        }
        n = Data.World.GetChunk(chunkCenterPosition.Add(0, 0, -CHUNKSIZE));
        if (n != null && n.chunkType == ChunkType.Data && n.HasNeighbours())
        {
            ChunkManager.AddToMakingBuffered(n);
        }
        DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
    }

    /// <summary>
    /// Only chunks in Full or a later state are requeued, and only when all their neighbours have
    /// data.
    /// </summary>
    public void RefreshMeshIfNeeded()
    {
        if (chunkType >= ChunkType.Full)
        {
            if (HasNeighbours())
            {
                ChunkManager.AddToMakingBuffered(this);
            }
        }
    }

    public void MeshingFillBuffer(ChunkMesh.BufferData[] buffer)
    {
        data.MeshingFillBuffer(buffer);
    }

    /// <summary>
    /// Equality uses position alone, so two chunks at the same position are equal whatever their
    /// contents.
    /// </summary>
    public bool Equals(Chunk other)
    {
        return this.chunkPosition.Equals(other.chunkPosition);
    }

    /// <summary>
    /// type is 1 on every false return. While the chunk is below Full this returns false.
    /// Out-of-bounds positions are resolved through the world only after this chunk's read lock has
    /// been released.
    /// </summary>
    public bool TryGetTypeAt(Vector3Byte localPosition, out ushort type)
    {
        chunkLock.EnterReader();
        try
        {
            type = 1;
            if (chunkType < ChunkType.Full)
            {
                return false;
            }
            if (localPosition.IsInBounds)
            {
                type = data.GetAt(localPosition);
                return true;
            }
        }
        finally
        {
            chunkLock.ExitReader();
        }
        return Data.World.TryGetTypeAt(localPosition.ToWorld(chunkPosition), out type);
    }
    /// <summary>
    /// Lock-free form of TryGetTypeAt with no bounds check, so callers pass in-bounds positions.
    /// </summary>
    public bool TryGetTypeAtSilently(Vector3Byte localPosition, out ushort type)
    {
        type = 1;
        if (chunkType < ChunkType.Full)
        {
            return false;
        }
        type = data.GetAt(localPosition);
        return true;
    }
    /// <summary>
    /// No lock, state or bounds check; the coordinates go straight to storage.
    /// </summary>
    public ushort GetTypeAtLocalUnchecked(int x, int y, int z)
    {
        return data.GetAt(x, y, z);
    }

    /// <summary>
    /// True when each face neighbour exists and is at least in Data state. Chunks below y 0 never
    /// qualify, and a chunk at y 0 skips the one below: y 16 checks y 0, but y 0 checks nothing
    /// lower.
    /// </summary>
    public bool HasNeighbours()
    {
        if (this.chunkPosition.y < 0) { return false; }
        Chunk v = Data.World.GetChunk(this.chunkPosition.Add(CHUNKSIZE, 0, 0));
        if (v == null || v.chunkType < ChunkType.Data) { return false; }
        v = Data.World.GetChunk(this.chunkPosition.Add(-CHUNKSIZE, 0, 0));
        if (v == null || v.chunkType < ChunkType.Data) { return false; }
        v = Data.World.GetChunk(this.chunkPosition.Add(0, CHUNKSIZE, 0));
        if (v == null || v.chunkType < ChunkType.Data) { return false; }
        if (this.chunkPosition.y >= CHUNKSIZE)
        {
            v = Data.World.GetChunk(this.chunkPosition.Add(0, -CHUNKSIZE, 0));
            if (v == null || v.chunkType < ChunkType.Data) { return false; }
        }
        v = Data.World.GetChunk(this.chunkPosition.Add(0, 0, CHUNKSIZE));
        if (v == null || v.chunkType < ChunkType.Data) { return false; }
        v = Data.World.GetChunk(this.chunkPosition.Add(0, 0, -CHUNKSIZE));
        if (v == null || v.chunkType < ChunkType.Data) { return false; }
        return true;
    }

    /// <summary>
    /// When the type can't be read, result stays true and the method returns false.
    /// </summary>
    private bool TryIsSolidSilently(Vector3Byte localPosition, out bool result)
    {
        result = true;

        ushort type;
        if (TryGetTypeAtSilently(localPosition, out type))
        {
            result = ItemTypes.Solids[type];
            return true;
        }
        else // neighbouring data missing
        {
            return false;
        }
    }

    /// <summary>
    /// The mesh object is created on first use. Completion is posted to the main thread after the
    /// read lock is released.
    /// </summary>
    public void MakeBlocks(ChunkMesh.BufferDataCollection buffer)
    {
        this.chunkLock.EnterReader();
        try
        {
            if (meshes == null)
            {
                meshes = new ChunkMesh(chunkPosition);
            }
            meshes.FillAll(this, buffer);
        }
        finally
        {
            this.chunkLock.ExitReader();
        }
        ThreadManager.InvokeOnMainThread(CompleteMakeBlocks);
    }

    public void FillMeshBufferSide(int index, ChunkMesh.BufferData[] buffer)
    {
        data.FillMeshBufferSide(index, buffer);
    }

    /// <summary>
    /// Out-of-bounds positions are forwarded to the world in world coordinates. When the mesh must
    /// change, blocks across every chunk face the position touches are refreshed (none below world
    /// y 0), and this chunk is queued for meshing.
    /// </summary>
    public void SetTypeAt(Vector3Byte localPosition, ushort type)
    {
        if (localPosition.IsInBounds)
        {
            this.chunkLock.EnterWriter();
            try
            {
                ushort oldType = data.GetAt(localPosition);
                data = data.SetAt(localPosition, type);

                bool updateNeighbour;
                if (ShouldUpdateTorch(oldType, type, localPosition, out updateNeighbour))
                {
                    if (queuedTorchUpdates == null)
                    {
                        queuedTorchUpdates = new Stack<Vector3Byte>(3);
                    }
                    queuedTorchUpdates.Push(localPosition);
                }
                if (updateNeighbour)
                {
                    Vector3Int worldPosition = localPosition.ToWorld(chunkPosition);
                    if (localPosition.x == 0) { Data.World.TryRefreshBlockSilent(worldPosition.Add(-1, 0, 0)); }
                    if (localPosition.x == CHUNKSIZE - 1) { Data.World.TryRefreshBlockSilent(worldPosition.Add(1, 0, 0)); }
                    if (localPosition.y == 0 && worldPosition.y != 0) { Data.World.TryRefreshBlockSilent(worldPosition.Add(0, -1, 0)); }
                    if (localPosition.y == CHUNKSIZE - 1) { Data.World.TryRefreshBlockSilent(worldPosition.Add(0, 1, 0)); }
                    if (localPosition.z == 0) { Data.World.TryRefreshBlockSilent(worldPosition.Add(0, 0, -1)); }
                    if (localPosition.z == CHUNKSIZE - 1) { Data.World.TryRefreshBlockSilent(worldPosition.Add(0, 0, 1)); }

                    ChunkManager.AddToMakingBuffered(this);
                }
            }
            finally
            {
                this.chunkLock.ExitWriter();
            }
        }
        else
        {
            Data.World.SetTypeAt(localPosition.ToWorld(chunkPosition), type);
        }
    }

    /// <summary>
    /// The return value says whether lighting must update; ShouldUpdateMesh says whether the mesh
    /// must. Positions with no see-through neighbour, unchanged types, and swaps between air and
    /// custom-mesh types need neither. Otherwise the mesh updates, and lighting updates only when
    /// solidity changes or water is involved; e.g. swapping two solid non-water types without
    /// custom meshes updates the mesh only.
    /// </summary>
    bool ShouldUpdateTorch(ushort oldType, ushort newType, Vector3Byte position, out bool ShouldUpdateMesh)
    {
        if (!IsVisible(position) || oldType == newType) { ShouldUpdateMesh = false; return false; }
        if (oldType == 0 || ItemTypesClient.HasCustomMesh[oldType])
        {
            if (newType == 0 || ItemTypesClient.HasCustomMesh[newType])
            {
                ShouldUpdateMesh = false;
                return false;
            }
        }

        ShouldUpdateMesh = true;
        if (ItemTypes.Solids[oldType] == ItemTypes.Solids[newType])
        {
            if (oldType == BuiltinBlocks.Water || newType == BuiltinBlocks.Water)
            {
                return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes no lock, and the mesh flag is discarded: no neighbour refresh or meshing is queued
    /// here.
    /// </summary>
    public void SetTypeAtSilently(Vector3Byte localPosition, ushort type)
    {
        ushort oldType = data.GetAt(localPosition);
        bool updateMesh;
        if (ShouldUpdateTorch(oldType, type, localPosition, out updateMesh))
        {
            if (queuedTorchUpdates == null) { queuedTorchUpdates = new Stack<Vector3Byte>(3); }
            queuedTorchUpdates.Push(localPosition);
        }
        data = data.SetAt(localPosition, type);
    }

    /// <summary>
    /// Called from CompleteMakeBlocks after a new mesh is written: each queued position updates the
    /// lights covering it, and a pending whole-chunk update runs once.
    /// </summary>
    void ProcessTorchUpdate()
    {
        if (queuedTorchUpdates != null)
        {
            while (queuedTorchUpdates.Count > 0)
            {
                LightWrappers.UpdateLightsCovering(queuedTorchUpdates.Pop().ToWorld(chunkPosition));
            }
        }
        if (queuedAll)
        {
            queuedAll = false;
            LightWrappers.UpdateNearChunk(chunkPosition);
        }
    }



    /// <summary>
    /// Read-locked wrapper; the buffer needs at least 4096 entries.
    /// </summary>
    public void FillLightBuffer(byte[] buffer)
    {
        chunkLock.EnterReader();
        try
        {
            data.FillLightBuffer(buffer);
        }
        finally
        {
            chunkLock.ExitReader();
        }
    }

    /// <summary>
    /// Main-thread half of MakeBlocks. The mesh is written and lights processed only if the state
    /// is Meshing or later; otherwise the filled buffers are returned unwritten. No work is done
    /// when the mesh was dropped in the meantime.
    /// </summary>
    void CompleteMakeBlocks()
    {
        chunkLock.EnterReader();
        try
        {
            if (meshes != null)
            {
                if (chunkType >= ChunkType.Meshing)
                {
                    meshes.WriteMesh(chunkPosition);
                    chunkType = ChunkType.Full;
                    ProcessTorchUpdate();
                }
                else
                {
                    meshes.ReturnBuffers();
                }
            }
        }
        finally
        {
            chunkLock.ExitReader();
        }
    }

    



    /// <summary>
    /// A position counts as visible when any of its six neighbours is known to be non-solid.
    /// </summary>
    bool IsVisible(Vector3Byte localPosition)
    {
        return SampleIsVisible(localPosition.Add(1, 0, 0)) ||
                SampleIsVisible(localPosition.Add(-1, 0, 0)) ||
                SampleIsVisible(localPosition.Add(0, 1, 0)) ||
                SampleIsVisible(localPosition.Add(0, -1, 0)) ||
                SampleIsVisible(localPosition.Add(0, 0, 1)) ||
                SampleIsVisible(localPosition.Add(0, 0, -1));
    }

    /// <summary>
    /// Neighbours outside the chunk are looked up in the world. Positions whose type can't be read
    /// count as not visible, including in-bounds ones while this chunk is below Full.
    /// </summary>
    bool SampleIsVisible(Vector3Byte possiblyLocalPosition)
    {
        bool isSolid;
        if (possiblyLocalPosition.IsInBounds)
        {
            return TryIsSolidSilently(possiblyLocalPosition, out isSolid) && !isSolid;
        }
        return Data.World.TryIsSolid(possiblyLocalPosition.ToWorld(chunkPosition), out isSolid) && !isSolid;
    }

    /// <summary>
    /// Water is tested before the custom-mesh flag, so it always yields WaterBlock. Air,
    /// custom-mesh types and non-solid types all give Ignore.
    /// </summary>
    private static ChunkMesh.BufferData GetBufferData(ushort type)
    {
        if (type == 0)
        {
            return ChunkMesh.BufferData.Ignore;
        } //empty
        if (type == BuiltinBlocks.Water)
        {
            return ChunkMesh.BufferData.WaterBlock;
        } //water
        if (ItemTypesClient.HasCustomMesh[type])
        {
            return ChunkMesh.BufferData.Ignore;
        } //fancy rotate regular block
        if (ItemTypes.Solids[type])
        {
            return ChunkMesh.BufferData.TerrainBlock;
        } //solid terrain
        return ChunkMesh.BufferData.Ignore; //non solids without meshes or basemesh
    }
}
