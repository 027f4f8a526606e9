/*
 * Computes shadow volumes for point lights on a background thread and draws the lit voxels through
 * a camera command buffer. Lights enter ProcessingThread through Queue. The thread waits until
 * each light is due, copies solid and non-solid voxel data from the surrounding chunks into a
 * pooled 32×32×32 buffer, marks shadowed voxels using ray tables built once at thread start, and
 * hands the result to the light through SetUpdateToApply. The MonoBehaviour groups lights into
 * LightList blocks of up to 64, each owning a texture array with one layer per slot. Every
 * LateUpdate it re-records the command buffer: lights are culled against the frustum, those whose
 * bounds contain the camera go to a shared close pass, the rest go to an instanced far pass, and
 * banner and area passes follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;
using static ModLoader;
using Client.Rendering;
using Welremex.AI.Areas;
using Vector3Int = Welremex.Vector3Int;
using Math = Welremex.Math;

/// <summary>
/// Runs in the editor too. The static Add, Remove and Clear forward to the instance set in
/// OnEnable, and do nothing while no instance is enabled.
/// </summary>
[ExecuteInEditMode]
public class CustomLightRenderer : MonoBehaviour
{
    /// <summary>
    /// Static worker made of one thread, a time-keyed heap of pending lights and a small pool of
    /// scratch buffers. Start must run before Queue, because Queue uses the heap, timer and event
    /// that Start creates.
    /// </summary>
    [ModManager]
    public static class ProcessingThread
    {
        private static Thread processingThread;
        /// <summary>
        /// Created signalled, so the first WaitOne returns at once. Queue and PokeThread set it to
        /// wake the thread.
        /// </summary>
        private static AutoResetEvent resetEvent;
        /// <summary>
        /// Holds the free scratch buffers. The number created in Start caps how many updates can be
        /// in flight, and when the pool is empty the thread stops extracting and sleeps.
        /// </summary>
        public static ThreadedQueue<VolumeData> volumeDataPool = new ThreadedQueue<VolumeData>(5);
        public static ThreadedObjectPool<CustomLight.VoxelVolume> voxelVolumePool = new ThreadedObjectPool<CustomLight.VoxelVolume>(null, 5);
        /// <summary>
        /// Pending lights keyed by the timer second at which they become due; the minimum key is
        /// the next light to process.
        /// </summary>
        private static ThreadedBinaryHeap<double, CustomLight> queuedUpdates;
        private static Stopwatch updateTimer;

        /// <summary>
        /// Flat list of endpoint entries, sliced per voxel by OccludedIndices. Slot 0 is left
        /// unused, so an indexer payload of 0 means the voxel has no entries.
        /// </summary>
        private static OccludedBlock[] OccludedBlocks;
        /// <summary>
        /// Per-voxel state in the 32-cube lightBuffer, where 0 means solid and unshadowed. Either
        /// shadow flag stops a voxel from equalling IsNonSolid, so the colour pass in TraceShadows
        /// leaves it dark. Only IsShadowedFully also stops it casting further shadow.
        /// </summary>
        [Flags]
        public enum BufferFlags : byte
        {
            IsNonSolid = 0x01,
            IsShadowedPartially = 0x02,
            IsShadowedFully = 0x04
        }
        /// <summary>
        /// One packed slice per voxel index (x + 32y + 1024z), naming the endpoints whose rays pass
        /// through that voxel.
        /// </summary>
        private static OccludedIndexer[] OccludedIndices;
        /// <summary>
        /// Voxel indices that have entries in OccludedIndices, read from a heap keyed by Manhattan
        /// distance from the centre. TraceShadows visits them in this array's order.
        /// </summary>
        private static ushort[] DistanceOrderedIndices;
        /// <summary>
        /// Packs a voxel index into the low 15 bits and a fully-occluded mark into bit 15, so
        /// indices must stay below 32768. For example, index 16914 marked occluded becomes 49682.
        /// </summary>
        private struct OccludedBlock
        {
            public ushort payload;
            public OccludedBlock(ushort index, bool isOccluded)
            {
                payload = index;
                if (isOccluded)
                    payload += 32768;
            }
        }
        /// <summary>
        /// Packs a start position in OccludedBlocks above bit 12 and a count into the low 12 bits,
        /// so a count must not exceed 4095. For example, start 5 with length 3 gives 5&lt;&lt;12 |
        /// 3 = 20483.
        /// </summary>
        private struct OccludedIndexer
        {
            public int payload;
            public const int LENGTH_MASK = 4095;
            public const int INDEX_MASK = -4096;
            public const int INDEX_SHIFT = 12;
            public OccludedIndexer(int index, int length)
            {
                payload = (index << INDEX_SHIFT) | length;
            }
        }

        public static void Start()
        {
            // After the first call this check makes Start a no-op, so re-enabling the renderer
            // never creates a second thread or refills the pool.
            if (processingThread == null)
            {
                // Creates one buffer set per allowed in-flight update: colours and flags for the
                // 32×32×32 voxels around the light, plus a 16×16×16 copy of one chunk's solids.
                for (int i = 0; i < SavedVariables.Get.TorchUpdatesPerFrameMax; i++)
                {
                    volumeDataPool.Enqueue(new VolumeData()
                    {
                        colors = new Color32[32 * 32 * 32],
                        lightBuffer = new BufferFlags[32 * 32 * 32],
                        chunkSolidsBuffer = new byte[4096]
                    });
                }
                updateTimer = Stopwatch.StartNew();
                queuedUpdates = new ThreadedBinaryHeap<double, CustomLight>(30);
                resetEvent = new AutoResetEvent(true);
                processingThread = new Thread(ThreadLoop);
                processingThread.Start();
            }
        }
        public static void Queue(CustomLight light)
        {
            // The key is the current timer time, so the light is due immediately. The event is set
            // in case the thread is waiting.
            queuedUpdates.Add(updateTimer.Elapsed.TotalSeconds, light);
            resetEvent.Set();
        }

        /// <summary>
        /// Scratch buffers for one update. FindSolids fills lightBuffer, TraceShadows adds shadow
        /// flags and fills colors, and both arrays go to the light together.
        /// </summary>
        public class VolumeData
        {
            public Color32[] colors;
            public BufferFlags[] lightBuffer;
            public byte[] chunkSolidsBuffer;
        }
        /// <summary>
        /// Builds the ray tables first, on this thread, before any update is traced. Each outer
        /// pass waits for a signal, then keeps draining due lights until the heap is empty. When
        /// nothing is due or no buffer is free, it sleeps until the next key and re-reads the
        /// count.
        /// </summary>
        static void ThreadLoop()
        {
            DebugStats.StartGraph(DebugStats.GraphType.LightUpdater);
            PrecalculateRays();
            while (!General.Application.IsQuiting)
            {
                try
                {
                    DebugStats.SetStat(DebugStats.NumberType.QueuedLightUpdates, 0);
                    DebugStats.StopGraph(DebugStats.GraphType.LightUpdater);
                    // Blocks until Queue or PokeThread sets the event, or passes at once because
                    // of the initial signalled state. The quit flag is checked after every
                    // wake-up.
                    resetEvent.WaitOne();
                    DebugStats.StartGraph(DebugStats.GraphType.LightUpdater);
                    int queueCount = queuedUpdates.Count;

                    while (!General.Application.IsQuiting && queueCount > 0)
                    {
                        double updateKey;
                        // Takes only lights whose key has already passed. A light requeued with
                        // +0.5 stays in the heap until that time arrives.
                        while (queuedUpdates.TryPeekMinKey(out updateKey) && updateKey < updateTimer.Elapsed.TotalSeconds)
                        {
                            DebugStats.SetStat(DebugStats.NumberType.QueuedLightUpdates, queueCount);
                            CustomLight output;
                            VolumeData data;
                            // With no free buffer the batch ends. The light stays queued, and the
                            // sleep below waits before trying again.
                            if (volumeDataPool.TryDequeue(out data))
                            {
                                // An entry whose light is no longer in QueuedUpdate state is
                                // dropped, and its buffer goes straight back to the pool.
                                // Otherwise the state is set to ProcessingUpdate before any work
                                // starts.
                                if (queuedUpdates.TryExtractKeyValueMin(out updateKey, out output) && output.renderState == CustomLight.RenderState.QueuedUpdate)
                                {
                                    output.renderState = CustomLight.RenderState.ProcessingUpdate;
                                    bool applied = false;
                                    try
                                    {
                                        // FindSolids returns false when a chunk in range is
                                        // missing or not yet Renderable. In that case the finally
                                        // block retries the light half a second later.
                                        if (FindSolids(data, output.PositionVoxel, output.Radius))
                                        {
                                            CustomLight.VoxelVolume volume = voxelVolumePool.Get();
                                            TraceShadows(volume, data, output.Radius);
                                            output.SetUpdateToApply(volume, data);
                                            applied = true;
                                        }
                                    }
                                    finally
                                    {
                                        if (!applied) // nothing to trace yet, or it failed: the data goes back and the light tries again
                                        {
                                            volumeDataPool.Enqueue(data);
                                            output.renderState = CustomLight.RenderState.QueuedUpdate;
                                            // An exception from FindSolids or TraceShadows also
                                            // reaches this block, so the buffer is returned and
                                            // the light requeued first. The exception then
                                            // propagates to the outer catch, which abandons the
                                            // rest of the batch until the event is next set.
                                            queuedUpdates.Add(updateTimer.Elapsed.TotalSeconds + 0.5, output);
                                        }
                                    }
                                }
                                else
                                    volumeDataPool.Enqueue(data);
                            }
                            else
                                break;
                        }
                        DebugStats.StopGraph(DebugStats.GraphType.LightUpdater);
                        DebugStats.SetStat(DebugStats.NumberType.QueuedLightUpdates, queueCount);
                        // Sleeps until the next key is due, clamped to 0.01–0.5 s. A key 0.2 s
                        // ahead sleeps 0.2 s, an overdue key (buffers ran out) sleeps 0.01 s, and
                        // a key 3 s ahead sleeps 0.5 s before the loop runs again.
                        if (queuedUpdates.TryPeekMinKey(out updateKey))
                            Thread.Sleep(TimeSpan.FromSeconds(Math.Clamp(updateKey - updateTimer.Elapsed.TotalSeconds, 0.01, 0.5)));
                        DebugStats.StartGraph(DebugStats.GraphType.LightUpdater);
                        // Re-reading the count lets lights queued in the meantime keep this inner
                        // loop running. At zero, the thread returns to waiting on the event.
                        queueCount = queuedUpdates.Count;
                        DebugStats.SetStat(DebugStats.NumberType.QueuedLightUpdates, queueCount);
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged only while a world exists.
                    if (Data.World != null)
                        Log.WriteException("Error in torch light processing thread:", e);
                }
            }
            Log.Write("Torch light processing thread stopped");
            DebugStats.StopGraph(DebugStats.GraphType.LightUpdater);
        }

        /// <summary>
        /// Called on quit to wake a waiting thread, so it re-checks IsQuiting and exits.
        /// </summary>
        [ModCallback(EModCallbackType.OnQuit, "welremex.client.quittorchthread")]
        static void PokeThread()
        {
            if (resetEvent != null)
                resetEvent.Set();
        }
        /// <summary>
        /// Fills lightBuffer for the 32-cube whose corner lies 16 voxels below the light on each
        /// axis. Voxels whose chunk byte is 0 are marked IsNonSolid, and every other voxel stays 0
        /// (solid). Only voxels within radius per axis are copied, and the indices stay inside the
        /// cube only while radius is at most 16. Returns false as soon as a chunk in range is
        /// missing or below Renderable, which leaves the buffer partly filled.
        /// </summary>
        static bool FindSolids(VolumeData data, Vector3Int centerVoxel, int radius)
        {
            Vector3Int basisVoxel = centerVoxel.Add(-16, -16, -16), lowerBoundVoxel =  centerVoxel.Add(-radius, -radius, -radius), upperBoundVoxel =  centerVoxel.Add(radius, radius, radius);
            // Clearing first makes voxels left over from an earlier light read as solid.
            Array.Clear(data.lightBuffer, 0, data.lightBuffer.Length);

            Vector3Int lowerBoundChunk = lowerBoundVoxel.ToChunk(), upperBoundChunk = upperBoundVoxel.ToChunk();
            // The loop treats chunk coordinates as voxel origins 16 apart, covering each chunk
            // that the box between lowerBoundVoxel and upperBoundVoxel touches.
            for (int xc = lowerBoundChunk.x; xc <= upperBoundChunk.x; xc += 16)
                for (int yc = lowerBoundChunk.y; yc <= upperBoundChunk.y; yc += 16)
                    for (int zc = lowerBoundChunk.z; zc <= upperBoundChunk.z; zc += 16)
                    {
                        Vector3Int newChunk = new Vector3Int(xc, yc, zc);
                        Chunk chunk = Data.World.GetChunk(newChunk);
                        // Clips the radius box to this chunk in chunk-local coordinates (0–16).
                        // The max is exclusive in the loops below.
                        Vector3Int cBoundMin = Vector3Int.Max(lowerBoundVoxel, newChunk) - newChunk;
                        Vector3Int cBoundMax = Vector3Int.Min(upperBoundVoxel, newChunk.Add(16, 16, 16)) - newChunk;
                        // Adding this offset to chunk-local coordinates gives cube coordinates.
                        // For example, a light at (100,40,-5) has basis (84,24,-21), so its own
                        // voxel lands at cube (16,16,16), index 16 + 16·32 + 16·1024 = 16912.
                        Vector3Int l2cOffset = newChunk - basisVoxel;
                        if (chunk != null && chunk.chunkType >= ChunkType.Renderable)
                            chunk.FillLightBuffer(data.chunkSolidsBuffer);
                        else
                            return false;
                        for (int z = cBoundMin.z; z < cBoundMax.z; z++)
                        {
                            int zOffset = (z + l2cOffset.z) << 10;
                            for (int y = cBoundMin.y; y < cBoundMax.y; y++)
                            {
                                int yOffset = (y + l2cOffset.y) << 5;
                                for (int x = cBoundMin.x; x < cBoundMax.x; x++)
                                {
                                    // chunkSolidsBuffer is x-major (x·256 + y·16 + z), while
                                    // lightBuffer uses x + 32y + 1024z, so the two indices are
                                    // built differently.
                                    if (data.chunkSolidsBuffer[x * 16 * 16 + y * 16 + z] == 0)
                                        data.lightBuffer[(zOffset + yOffset + (x + l2cOffset.x))] = BufferFlags.IsNonSolid;
                                }
                            }
                        }
                    }
            return true;
        }

        /// <summary>
        /// First marks shadows, then writes white into colors for every unshadowed non-solid voxel
        /// within radius of the centre and stores their bounding box in volume. It needs
        /// PrecalculateRays to have built the tables and FindSolids to have filled lightBuffer.
        /// </summary>
        static void TraceShadows(CustomLight.VoxelVolume volume, VolumeData data, int radius)
        {
            Array.Clear(data.colors, 0, data.colors.Length);


            for (int i = 0; i < DistanceOrderedIndices.Length; i++)
            {
                int index = DistanceOrderedIndices[i];
                // Only solid voxels that are not fully shadowed cast shadow. Empty voxels cast
                // nothing, and a fully shadowed voxel would mark only endpoints that its occluder
                // already marked.
                if ((data.lightBuffer[index] & (BufferFlags.IsNonSolid | BufferFlags.IsShadowedFully)) != 0)
                    continue;
                var indexer = OccludedIndices[index];
                // Unpacks the slice: the start comes from the bits above 12, and the end is the
                // start plus the low 12 bits.
                int startIndex = (indexer.payload & OccludedIndexer.INDEX_MASK) >> OccludedIndexer.INDEX_SHIFT, endIndex = startIndex + (indexer.payload & OccludedIndexer.LENGTH_MASK);

                for (int iB = startIndex; iB < endIndex; iB++)
                {
                    var block = OccludedBlocks[iB];
                    // Bit 15 chooses the flag, and the low 15 bits give the shadowed voxel's
                    // index. The flags are ORed, so a voxel can collect both.
                    BufferFlags shadow = block.payload >= 32768 ? BufferFlags.IsShadowedFully : BufferFlags.IsShadowedPartially;
                    data.lightBuffer[block.payload & 32767] |= shadow;
                }
            }



            Color32 white = new Color32(255, 255, 255, 255);

            const int
                basisXYZoffset = 16,
                offx = 16,
                row = 32, slice = 32 * 32;
            // Index of the cube centre, 16 + 16·32 + 16·1024 = 16912. The light's own voxel is
            // always lit, and the bounds start there.
            int offsetA = offx + basisXYZoffset * row + basisXYZoffset * slice;


            data.colors[offsetA] = white;

            Vector3Int minbound = new Vector3Int(offx, basisXYZoffset, basisXYZoffset), maxbound = new Vector3Int(offx, basisXYZoffset, basisXYZoffset);
            int radiuseSquared = radius * radius;
            // Subtracting 768 matches rs below. Per axis, x(x−32) = (x−16)² − 256, so rs is the
            // squared distance from the centre minus 768, and rs <= r² − 768 means the voxel is
            // within radius. For example, with r = 10 the voxel (20,16,16) gives rs = −240 − 256 −
            // 256 = −752, which is at most −668, so it is lit.
            radiuseSquared -= 768;
            // i_voxel advances with x fastest, matching the x + 32y + 1024z layout of lightBuffer.
            ushort i_voxel = 0;
            for (int z = 0; z < row; z++)
            {
                for (int y = 0; y < row; y++)
                {
                    for (int x = 0; x < row; x++)
                    {
                        // Exact equality excludes solid voxels as well as voxels carrying either
                        // shadow flag.
                        if (data.lightBuffer[i_voxel] == BufferFlags.IsNonSolid)
                        {
                            int rs = (x * (x - row) + y * (y - row)) + (z * (z - row));
                            if (rs <= radiuseSquared)
                            {
                                minbound.x = x < minbound.x ? x : minbound.x;
                                maxbound.x = x > maxbound.x ? x : maxbound.x;
                                minbound.y = y < minbound.y ? y : minbound.y;
                                maxbound.y = y > maxbound.y ? y : maxbound.y;
                                minbound.z = z < minbound.z ? z : minbound.z;
                                maxbound.z = z > maxbound.z ? z : maxbound.z;
                                // colors uses a different layout, z + 32x + 1024y; the centre
                                // still maps to 16912.
                                data.colors[x * row + y * slice + z] = white;
                            }
                        }
                        i_voxel++;
                    }
                }
            }
            volume.boundsMax = maxbound;
            volume.boundsMin = minbound;
            // Widens the box by half a voxel so it covers whole voxel cells. Shift then gets −16
            // per axis, which is the centre's position in the cube.
            volume.bounds.SetMinMax(minbound.Vector - new Vector3(0.5f, 0.5f, 0.5f), maxbound.Vector + new Vector3(0.5f, 0.5f, 0.5f));
            volume.bounds = volume.bounds.Shift(new Vector3(-basisXYZoffset, -basisXYZoffset, -basisXYZoffset));
        }

        /// <summary>
        /// Walks a voxel ray from the centre (16,16,16) to every other voxel within distance 16.
        /// For each voxel strictly between start and end, it records which endpoints that ray
        /// reaches. These sets become the OccludedIndices and OccludedBlocks tables and the visit
        /// order in DistanceOrderedIndices.
        /// </summary>
        public static void PrecalculateRays()
        {
            // Maps an interior voxel index to the set of ray endpoints whose path crosses it.
            Dictionary<ushort, HashSet<ushort>> SolidNeighbouringIndices = new Dictionary<ushort, HashSet<ushort>>(18000);
            List<ushort> Voxels = new List<ushort>();

            {
                for (int z = 0; z < 32; z++)
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 32; x++)
                        {
                            // Each bracket is (c − 16)², so this is the squared distance from the
                            // centre. Voxels beyond 16 are skipped, and so is the centre itself.
                            int radiuseSquared = ((x * x) - 32 * x + 256) + ((y * y) - 32 * y + 256) + ((z * z) - 32 * z + 256);
                            if (radiuseSquared > 256)
                                continue;
                            if (x == 16 & y == 16 & z == 16)
                                continue;

                            Vector3Byte
                                currentVoxelPosition = new Vector3Byte(16, 16, 16),
                                newVoxelPosition = currentVoxelPosition;

                            // Gives the step direction per axis. An axis with a zero ray component
                            // gets +1 but never steps, because its 1/|ray| is set to 10000000.
                            Vector3Int positive = new Vector3Int(x < 16 ? -1 : 1, y < 16 ? -1 : 1, z < 16 ? -1 : 1);
                            Vector3 ray = new Vector3(x - 16, y - 16, z - 16);
                            Vector3 absOverRay = new Vector3(ray.x != 0 ? 1.0f / (ray.x >= 0 ? ray.x : -ray.x) : 10000000, ray.y != 0 ? 1.0f / (ray.y >= 0 ? ray.y : -ray.y) : 10000000, ray.z != 0 ? 1.0f / (ray.z >= 0 ? ray.z : -ray.z) : 10000000);
                            // Holds the distance, in units of the full ray's length, to the next
                            // boundary on each axis; it starts at half a voxel from the centre of
                            // the start voxel. Each step moves along the axis with the smallest
                            // value and adds that axis's 1/|ray|. For target (18,16,16) the deltas
                            // start at (0.25, 5e6, 5e6), so x steps to 17 and then 18, and the
                            // path is centre, (17,16,16), target.
                            Vector3 currentDelta = absOverRay * 0.5f;
                            Voxels.Clear();

                            for (; ; )
                            {
                                Voxels.Add((ushort)(newVoxelPosition.x + newVoxelPosition.y * 32 + newVoxelPosition.z * 1024));
                                if (newVoxelPosition.x == x & newVoxelPosition.y == y & newVoxelPosition.z == z)
                                    break;
                                // Ties go to the later axis. When x equals y, the y/z branch runs;
                                // when x is below y but not below z, z steps.
                                if (currentDelta.x < currentDelta.y)
                                {
                                    if (currentDelta.x < currentDelta.z)
                                    {
                                        newVoxelPosition = currentVoxelPosition.Add(positive.x, 0, 0);
                                        currentDelta.x += absOverRay.x;
                                    }
                                    else
                                    {
                                        newVoxelPosition = currentVoxelPosition.Add(0, 0, positive.z);
                                        currentDelta.z += absOverRay.z;
                                    }
                                }
                                else
                                {
                                    if (currentDelta.y < currentDelta.z)
                                    {
                                        newVoxelPosition = currentVoxelPosition.Add(0, positive.y, 0);
                                        currentDelta.y += absOverRay.y;
                                    }
                                    else
                                    {
                                        newVoxelPosition = currentVoxelPosition.Add(0, 0, positive.z);
                                        currentDelta.z += absOverRay.z;
                                    }
                                }
                                currentVoxelPosition = newVoxelPosition;
                            }
                            // Skips the first entry (the light's voxel) and the last (the
                            // endpoint), so only voxels strictly between get the endpoint. In the
                            // example above, (17,16,16), index 16913, gets endpoint 16914.
                            for (int i = 1; i + 1 < Voxels.Count; i++)
                            {
                                if (!SolidNeighbouringIndices.TryGetValue(Voxels[i], out HashSet<ushort> l))
                                {
                                    l = new HashSet<ushort>();
                                    SolidNeighbouringIndices.Add(Voxels[i], l);
                                }
                                l.Add(Voxels[Voxels.Count - 1]);
                            }
                        }
            }
            int distinctCount = 0;
            foreach (var p in SolidNeighbouringIndices)
                distinctCount += p.Value.Count;
            // Holds one entry per (voxel, endpoint) pair plus the unused slot 0, so each stored
            // start is at least 1 and a payload of 0 stays free to mean "no entry".
            OccludedBlocks = new OccludedBlock[distinctCount + 1];
            OccludedIndices = new OccludedIndexer[31411];
            int iB = 1;
            foreach (var p in SolidNeighbouringIndices)
            {
                OccludedIndices[p.Key] = new OccludedIndexer(iB, p.Value.Count);
                foreach (var i in p.Value)
                {
                    // An endpoint is marked fully occluded by this voxel when every endpoint
                    // behind it is also behind this voxel. Its own casting would then add nothing,
                    // so TraceShadows skips it.
                    bool isOccluded = SolidNeighbouringIndices.TryGetValue(i, out HashSet<ushort> solidNeighbours) && solidNeighbours.IsSubsetOf(p.Value);
                    OccludedBlocks[iB++] = new OccludedBlock(i, isOccluded);
                }
            }

            BinaryHeap<ushort, ushort> iOrder = new BinaryHeap<ushort, ushort>(18000);
            {
                for (int z = 0; z < 32; z++)
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 32; x++)
                        {
                            // Same sphere test as above in expanded form: x²+y²+z² − 32(x+y+z) is
                            // the squared distance minus 768, so a value above −512 means farther
                            // than 16.
                            int radiuseSquared = ((x * x) + (y * y) + (z * z)) - (32 * (x + y + z));
                            if (radiuseSquared > -512)
                                continue;
                            if (x == 16 & y == 16 & z == 16)
                                continue;
                            ushort i = (ushort)(z * 32 * 32 + y * 32 + x);
                            // Only voxels that lie inside some ray can cast, so all other voxels
                            // are left out of the order.
                            if (i >= OccludedIndices.Length || OccludedIndices[i].payload == 0)
                                continue;
                            // The heap key is the Manhattan distance from the centre; for example,
                            // (18,17,16) gets 3.
                            ushort manhattan = (ushort)(Math.Abs(z - 16) + Math.Abs(y - 16) + Math.Abs(x - 16));
                            iOrder.Add(manhattan, i);
                        }
            }
            DistanceOrderedIndices = new ushort[iOrder.Count];
            // Entries are read through PeekAtIndex in heap index order; they are not extracted.
            for (int i = 0; i < iOrder.Count; i++)
            {
                ushort _key;
                ushort v;
                iOrder.PeekAtIndex(i, out _key, out v);
                DistanceOrderedIndices[i] = v;
            }
        }
    }
    /// <summary>
    /// A block of up to 64 lights. A light's slot index is also its layer in texArray and the index
    /// given to the shader in the far pass. The static arrays are shared by every list and sized in
    /// OnEnable, and closepass_count accumulates across lists until DrawClosePass flushes it.
    /// </summary>
    public class LightList : IDisposable
    {
        public static UnityEngine.Matrix4x4[] farpass_matrices;
        public static float[] farpass_pipLightIndices;
        public static Vector4[] farpass_pipLightVoxelPositions;
        public static Vector4[] farpass_pipLightColors;
        public static Vector4[] farpass_pipLightPositionRanges;
        public static MaterialPropertyBlock farpass_propblock;

        public static bool closepass_enabled;
        public static Texture2DArray closepass_textures;
        public static MaterialPropertyBlock closepass_propblock;
        public static UnityEngine.Matrix4x4[] closepass_matrices;
        public static Vector4[] closepass_voxelpos;
        public static float[] closepass_indices;
        public static Vector4[] closepass_colors;
        public static Vector4[] closepass_positionranges;
        /// <summary>
        /// Number of close-pass lights per draw, taken from settings. Reaching it in Render forces
        /// a flush.
        /// </summary>
        public static int closepass_max;
        static int closepass_count;

        private static int prop_PipLightColor = 0;
        private static int prop_PipLightPositionRange;
        private static int prop_PipLightVoxel;
        private static int prop_PipLightIndex;
        private static int prop_PipLightShadowTexture;
        private static int prop_PipLightCount;



        public CustomLight[] Lights;
        public Texture2DArray texArray;
        /// <summary>
        /// Number of non-null slots. Add and Remove keep it in step, and the renderer disposes the
        /// list when it reaches 0.
        /// </summary>
        public int Occupied;

        public LightList()
        {
            prop_PipLightShadowTexture = Shader.PropertyToID("_PipLightShadowTexture");
            prop_PipLightColor = Shader.PropertyToID("_PipLightColor");
            prop_PipLightPositionRange = Shader.PropertyToID("_PipLightPositionRange");
            prop_PipLightVoxel = Shader.PropertyToID("_PipLightVoxel");
            prop_PipLightIndex = Shader.PropertyToID("_PipLightIndex");
            prop_PipLightCount = Shader.PropertyToID("_PipLightCount");

            Lights = new CustomLight[PER_LIST_MAX];
            // Creates 64 layers of 1024×32 single-channel texels, one per slot; Dispose destroys
            // it.
            texArray = new Texture2DArray(32 * 32, 16*2, PER_LIST_MAX, TextureFormat.Alpha8, false) { name = "LightList", hideFlags = HideFlags.DontSave, filterMode = FilterMode.Bilinear, anisoLevel = 1 };
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(texArray);
        }
        /// <summary>
        /// Fills the first empty slot, so slots freed by Remove are reused. Returns false when all
        /// slots are taken.
        /// </summary>
        public bool Add(CustomLight light)
        {
            if (Occupied == Lights.Length)
                return false;
            for (int i = 0; i < Lights.Length; i++)
            {
                if (Lights[i] == null)
                {
                    Lights[i] = light;
                    Occupied++;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Matches by reference and clears only the first match. Returns false when the light is
        /// not in this list.
        /// </summary>
        public bool Remove(CustomLight light)
        {
            for (int i = 0; i < Lights.Length; i++)
            {
                if (Lights[i] == light)
                {
                    Lights[i] = null;
                    Occupied--;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// For each occupied slot, lets the light update its texture layer, culls it against the
        /// frustum, then sorts it into a pass. A light whose grown bounds contain the camera has
        /// its data added to the shared close-pass arrays and its layer copied into
        /// closepass_textures. The remaining lights fill the 64-entry far-pass arrays for one
        /// instanced draw.
        /// </summary>
        public void Render(Plane[] planes, CommandBuffer cameraBuffer, Vector3 playerPos, Mesh lightMesh, Material lightMaterial)
        {
            int pipLightCount = 0;
            bool recompileShadowMap = false;
            for (int i = 0; i < Lights.Length; i++)
            {
                CustomLight light = Lights[i];
                if (light == null)
                    continue;
                // CheckUpdate gets the slot index as its layer and may set recompileShadowMap when
                // it changed texture data.
                light.CheckUpdate(texArray, i, ref recompileShadowMap);
                var bounds = light.GetBounds();
                if (!GeometryUtility.TestPlanesAABB(planes, bounds))
                    continue;
                // Expand grows the size by 1.5, so a camera up to 0.75 outside any face still
                // takes the close pass.
                bounds.Expand(1.5f);
                if (bounds.Contains(playerPos))
                {
                    light.GetMatrix(ref LightList.closepass_matrices[LightList.closepass_count]);
                    LightList.closepass_colors[closepass_count] = (light.prop_LightColor);
                    LightList.closepass_positionranges[closepass_count] = (light.prop_LightPositionRange);
                    LightList.closepass_voxelpos[closepass_count] = (light.prop_LightVoxelPosition);
                    LightList.closepass_indices[closepass_count]=(closepass_count);
                
                    // The copy is only recorded here; it runs when the camera renders, after the
                    // Apply at the end of this method.
                    cameraBuffer.CopyTexture(texArray, i, 0, closepass_textures, closepass_count, 0);

                    LightList.closepass_count++;
                    // At the limit, the accumulated close lights are drawn and the counter is
                    // reset before more are added.
                    if (LightList.closepass_count == LightList.closepass_max)
                        DrawClosePass(cameraBuffer, lightMaterial, playerPos);
                }
                else
                {
                    light.GetMatrix(ref LightList.farpass_matrices[pipLightCount]);
                    LightList.farpass_pipLightColors[pipLightCount] = (light.prop_LightColor);
                    LightList.farpass_pipLightPositionRanges[pipLightCount] = (light.prop_LightPositionRange);
                    LightList.farpass_pipLightVoxelPositions[pipLightCount] = (light.prop_LightVoxelPosition);
                    // The far pass stores the slot index, which points into this list's texArray.
                    // The close pass instead stores its own position in closepass_textures.
                    LightList.farpass_pipLightIndices[pipLightCount]=(i);
                    pipLightCount++;
                }
            }
            if (pipLightCount > 0)
            {
                farpass_propblock.SetVectorArray(prop_PipLightColor, farpass_pipLightColors);
                farpass_propblock.SetVectorArray(prop_PipLightPositionRange, farpass_pipLightPositionRanges);
                farpass_propblock.SetVectorArray(prop_PipLightVoxel, farpass_pipLightVoxelPositions);
                farpass_propblock.SetFloatArray(prop_PipLightIndex, farpass_pipLightIndices);
                farpass_propblock.SetTexture(prop_PipLightShadowTexture, texArray);


                // Uses shader pass 1 for the far pass; DrawClosePass uses pass 0.
                cameraBuffer.DrawMeshInstanced(lightMesh, 0, lightMaterial, 1, farpass_matrices, pipLightCount, farpass_propblock);
            }
                // Apply uploads the texture layers once per list per frame, and only when some
                // light reported a change.
                if (recompileShadowMap)
                    texArray.Apply();
        }
        /// <summary>
        /// Draws all accumulated close lights with one cube of scale 67 centred on the camera,
        /// passing their count to the shader, then resets closepass_count. With nothing accumulated
        /// it does nothing. LateUpdate calls it after all lists so that a partial batch is still
        /// drawn.
        /// </summary>
        public static void DrawClosePass(CommandBuffer cameraBuffer, Material lightMaterial, Vector3 playerPos)
        {
            if (closepass_count > 0)
            {
                closepass_propblock.SetVectorArray(prop_PipLightColor, closepass_colors);
                closepass_propblock.SetVectorArray(prop_PipLightPositionRange, closepass_positionranges);
                closepass_propblock.SetVectorArray(prop_PipLightVoxel, closepass_voxelpos);
                closepass_propblock.SetFloatArray(prop_PipLightIndex, closepass_indices);
                closepass_propblock.SetFloat(prop_PipLightCount, closepass_count);
                closepass_propblock.SetTexture(prop_PipLightShadowTexture, closepass_textures);

              cameraBuffer.DrawMesh(GameManager.Instance.UnityCube, UnityEngine.Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67), lightMaterial, 0, 0, closepass_propblock);
               closepass_count = 0;
            }
        }
    }

    /// <summary>
    /// Lights per LightList; also the layer count of each texArray and the size of the far-pass
    /// arrays.
    /// </summary>
    private const int PER_LIST_MAX = 64;

    [SerializeField]
    private Shader lightShader;
    [SerializeField]
    private Mesh lightMesh;

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable; the static entry points go through it.
    /// </summary>
    private static CustomLightRenderer instance;
    private Material lightMaterial;
    private Camera thisCamera;
    private CommandBuffer thisBuffer;
    private List<LightList> lightLists = new List<LightList>();
    public static void Add(CustomLight o)
    {
        if (instance != null)
            instance.Instance_Add(o);
    }
    public static void Clear()
    {
        if (instance != null)
            instance.Instance_Clear();
    }
    public static void Remove(CustomLight o)
    {
        if (instance != null)
            instance.Instance_Remove(o);
    }

    /// <summary>
    /// Detaches the command buffer and destroys the material. The static close-pass arrays and the
    /// worker thread remain.
    /// </summary>
    void OnDisable()
    {
        if (thisCamera != null && thisBuffer != null)
            thisCamera.RemoveCommandBuffer(CameraEvent.AfterLighting, thisBuffer);
        thisBuffer = null;
        instance = null;
        DestroyImmediate(lightMaterial);
    }
    /// <summary>
    /// Starts the worker (a no-op after the first time), registers this component as the instance
    /// and builds an instancing material. The shared pass arrays are reallocated only on first use
    /// or when the close-pass count setting changes, and the old close texture array is destroyed
    /// first.
    /// </summary>
    void OnEnable()
    {
        // Thread start
        ProcessingThread.Start();

        thisCamera = GetComponent<Camera>();
        instance = this;
        lightMaterial = new Material(lightShader) { enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
        LightList.closepass_max = SavedVariables.Get.TorchClosePassOptimizationCount;
        // Short-circuit evaluation keeps closepass_matrices from being read before its first
        // allocation.
        if (LightList.closepass_textures == null || LightList.closepass_matrices.Length != LightList.closepass_max)
        {
            if (LightList.closepass_textures != null)
                DestroyImmediate(LightList.closepass_textures);
            LightList.farpass_propblock = new MaterialPropertyBlock();
            LightList.farpass_matrices = new UnityEngine.Matrix4x4[PER_LIST_MAX];
            LightList.farpass_pipLightColors = new Vector4[PER_LIST_MAX];
            LightList.farpass_pipLightIndices = new float[PER_LIST_MAX];
            LightList.farpass_pipLightPositionRanges = new Vector4[PER_LIST_MAX];
            LightList.farpass_pipLightVoxelPositions = new Vector4[PER_LIST_MAX];
            LightList.closepass_textures = new Texture2DArray(32 * 32, 16 * 2, LightList.closepass_max, TextureFormat.Alpha8, false) { name = "LightListClose", hideFlags = HideFlags.DontSave, filterMode = FilterMode.Bilinear, anisoLevel = 1 };
            LightList.closepass_propblock = new MaterialPropertyBlock();
            LightList.closepass_matrices = new UnityEngine.Matrix4x4[LightList.closepass_max];
            LightList.closepass_voxelpos = new Vector4[LightList.closepass_max];
            LightList.closepass_indices = new float[LightList.closepass_max];
            LightList.closepass_colors = new Vector4[LightList.closepass_max];
            LightList.closepass_positionranges = new Vector4[LightList.closepass_max];
        }
    }
    /// <summary>
    /// With no lights and no banner, the buffer is detached and dropped so the camera runs no empty
    /// pass. Otherwise the buffer is created and attached on first need, then cleared and
    /// re-recorded every frame. The order is each list's passes, the final close-pass flush, then
    /// banners and areas.
    /// </summary>
    void LateUpdate()
    {
        if (lightLists.Count == 0 && !BannerRenderer.HasBanner)
        {
            if (thisCamera != null && thisBuffer != null)
            {
                thisCamera.RemoveCommandBuffer(CameraEvent.AfterLighting, thisBuffer);
                thisBuffer.Clear();
                thisBuffer = null;
            }
            return;
        }
        if (thisCamera != null)
        {
            if (thisBuffer != null)
                thisBuffer.Clear();
            else
            {
                thisBuffer = new CommandBuffer() { name = "Deferred custom lights" };
                thisCamera.AddCommandBuffer(CameraEvent.AfterLighting, thisBuffer);
            }
            thisBuffer.BeginSample("Custom lights");
            var planes = GeometryUtility.CalculateFrustumPlanes(thisCamera);
            var playerPos = thisCamera.transform.position;
            for (int i = 0; i < lightLists.Count; i++)
            {
                lightLists[i].Render(planes, thisBuffer, playerPos, lightMesh, lightMaterial);
            }
            LightList.DrawClosePass(thisBuffer, lightMaterial, playerPos);
            BannerRenderer.RenderPass(planes, thisBuffer, playerPos);
            AreaTracker.RenderPass(planes, thisBuffer, playerPos);
            thisBuffer.EndSample("Custom lights");
        }
    }

    /// <summary>
    /// Removing first means an already registered light is moved rather than duplicated. The light
    /// then takes the first list with a free slot, or a new list if none has room.
    /// </summary>
    private void Instance_Add(CustomLight o)
    {
        Instance_Remove(o);
        for (int i = 0; i < lightLists.Count; i++)
        {
            if (lightLists[i].Add(o))
                return;
        }
        LightList newList = new LightList();
        newList.Add(o);
        lightLists.Add(newList);
    }
    /// <summary>
    /// Stops at the first list that becomes empty, disposing and removing it. A removal that leaves
    /// its list non-empty does not stop the scan.
    /// </summary>
    private void Instance_Remove(CustomLight o)
    {
        for (int i = 0; i < lightLists.Count; i++)
        {
            if (lightLists[i].Remove(o) && lightLists[i].Occupied == 0)
            {
                lightLists[i].Dispose();
                lightLists.RemoveAt(i);
                return;
            }
        }
    }
    /// <summary>
    /// Disposes every list's texture array, then forgets all lights.
    /// </summary>
    private void Instance_Clear()
    {
        for (int i = 0; i < lightLists.Count; i++)
            lightLists[i].Dispose();
        lightLists.Clear();

    }
}
