/*
 * Builds chunk face geometry by greedy merging and keeps the per-block-type colour, texture and
 * custom-mesh registries that meshing reads. MakeChunkMesh scans a 16x16x16 per-cell state buffer.
 * For each cell of the wanted kind (water or terrain) with an unmarked face, it calls the
 * GatherPatch method for that axis. That method grows a rectangle of matching cells, marks their
 * face bits in the same buffer so later cells skip them, and passes the rectangle to
 * MakeSidePatch. MakeSidePatch appends one quad through GetMeshDataPatch to the open MeshBuffers
 * and moves full buffers into the caller's list. Quads take colour and packed texture-layer
 * indices from BlockUVs, which AddColor and AddUV fill before meshing.
 */
using System.Collections.Generic;
using BlockTypes;
using Client.FileTable;
using static ModLoader;
using Welremex;
using Welremex.JSON;
using UnityEngine;

public static class Rendering
{
    /// <summary>
    /// Per-type look: indices holds one packed texture-layer pair per face, indexed by BlockSide 0
    /// to 5, and color is written to every vertex of the type's quads. Equals compares the indices
    /// array by reference, not by content, and ignores the colour's alpha.
    /// </summary>
    public struct TypeTextures : System.IEquatable<TypeTextures>
    {
        public Vector2[] indices;
        public Color32 color;

        public bool Equals(TypeTextures other)
        {
            return this.indices == other.indices && this.color.r == other.color.r && this.color.g == other.color.g && this.color.b == other.color.b;
        }
    }

    /// <summary>
    /// Values 0 to 5 index both the verts table and TypeTextures.indices, so their order must match
    /// those arrays; All is handled only by AddUV, which writes it to all six entries.
    /// </summary>
    public enum BlockSide
    {
        XPlus = 0,
        XMinus = 1,
        YPlus = 2,
        YMinus = 3,
        ZPlus = 4,
        ZMinus = 5,
        All = 6,
    }

    /// <summary>
    /// Steps of rectangle growth in the GatherPatch methods: the Switching states alternate between
    /// growing A and B, the Only states keep growing one axis after the other has stopped, and
    /// SwitchHelper is only reached through goto and never stored in the state variable.
    /// </summary>
    private enum PatchMakingState
    {
        ExpandASwitching = 0,
        ExpandBSwitching = 1,
        ExpandOnlyA = 2,
        ExpandOnlyB = 3,
        SwitchHelper = 4,
    }

    /// <summary>
    /// Colour and per-face texture indices per block type, filled by AddColor and AddUV and read by
    /// GetUV; types not present fall back to defaultUV.
    /// </summary>
    private static Dictionary<ushort, TypeTextures> BlockUVs = new Dictionary<ushort, TypeTextures>();
    /// <summary>
    /// Imported custom meshes per block type; ClearItemTypes destroys them.
    /// </summary>
    private static Dictionary<ushort, Mesh> MeshedBlocks = new Dictionary<ushort, Mesh>();

    /// <summary>
    /// Appends quads for one 16x16x16 chunk to buffers, taking a list from
    /// ChunkMesh.MeshBufferListPool only when a buffer has to be stored, so buffers may stay null.
    /// buffer holds one state byte per cell: the low two bits give the cell kind, compared with
    /// WaterBlock or TerrainBlock, and bits 4 to 128 are per-face flags. The array is modified,
    /// because the GatherPatch calls set face flags on the cells they merge.
    /// </summary>
    public static void MakeChunkMesh(bool isWater, ChunkMesh.BufferData[] buffer, Chunk parent, ref List<MeshBuffers> buffers)
    {
        MeshBuffers meshBuffer = null;
        ChunkMesh.BufferData desiredBlockState = isWater ? ChunkMesh.BufferData.WaterBlock : ChunkMesh.BufferData.TerrainBlock;
        int index = 0;
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    // index follows the x, y, z loop order, giving x*256 + y*16 + z, the same
                    // layout the GatherPatch methods compute.
                    ChunkMesh.BufferData state = buffer[index++];
                    if (((byte)state & 3) != (byte)desiredBlockState)
                        continue;

                    // A clear bit means the face is neither flagged in the incoming data nor
                    // already covered by an earlier patch. The literal bit tested must equal the
                    // flag passed with it, because GatherPatch marks cells by OR-ing that flag in.
                    if (((byte)state & 4) == 0)
                        GatherPatchX(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByXPos);
                    if (((byte)state & 8) == 0)
                        GatherPatchX(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByXNeg);

                    if (((byte)state & 16) == 0)
                        GatherPatchY(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByYPos);
                    if (((byte)state & 32) == 0)
                        GatherPatchY(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByYNeg);

                    if (((byte)state & 64) == 0)
                        GatherPatchZ(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByZPos);
                    if (((byte)state & 128) == 0)
                        GatherPatchZ(x, y, z, parent, desiredBlockState, buffer, ref buffers, ref meshBuffer, ChunkMesh.BufferData.OccludedByZNeg);
                }
            }
        }
        // Stores the last, partly filled buffer; MakeSidePatch only stores buffers that passed its
        // size threshold.
        if (meshBuffer != null)
        {
            if (buffers == null)
                buffers = ChunkMesh.MeshBufferListPool.Get();

            buffers.Add(meshBuffer);meshBuffer = null;
        }
    }

    /// <summary>
    /// Merges +X or -X faces into one rectangle starting at (x, y, z), with A growing along y and B
    /// along z. The start cell is not rechecked, since the caller has already tested its kind and
    /// flag. A row is added only when every cell in it has the start cell's type, the wanted kind
    /// in the low two bits and the bufferSide flag still clear. Each size stops at 7 (the check
    /// sizeA &lt;= 6 runs before the increment) and at the chunk edge, so a patch spans at most 8
    /// by 8 cells.
    /// </summary>
    private static void GatherPatchX(int x, int y, int z, Chunk parent, ChunkMesh.BufferData desiredBlockState, ChunkMesh.BufferData[] buffer, ref List<MeshBuffers> meshBuffers, ref MeshBuffers meshBuffer, ChunkMesh.BufferData bufferSide)
    {
        int sizeA = 0;
        int sizeB = 0; 
        ushort patchType = parent.GetTypeAtLocalUnchecked(x, y, z);

        // Example: if y can grow once and z twice, A grows (sizeA 1) and switches to B; B grows
        // (sizeB 1) and switches back; A fails, so the helper sees ExpandASwitching and picks
        // ExpandOnlyB; B grows to 2, then fails, and the helper, seeing an Only state, ends with a
        // 2 by 3 rectangle.
        PatchMakingState state = PatchMakingState.ExpandASwitching;

        bool statecomplete = false;

        while (!statecomplete)
            switch (state)
            {
                // Reached only by goto, so state still names the case that failed: a failure
                // during alternation moves on to growing the other axis alone, and a failure in an
                // Only state finishes.
                case PatchMakingState.SwitchHelper:
                    if (state == PatchMakingState.ExpandASwitching)
                        state = PatchMakingState.ExpandOnlyB;
                    else if (state == PatchMakingState.ExpandBSwitching)
                        state = PatchMakingState.ExpandOnlyA;
                    else
                        statecomplete = true;
                    break;

                case PatchMakingState.ExpandASwitching:
                case PatchMakingState.ExpandOnlyA:
                    // Edge check: with y = 14, y + sizeA + 1 is 15 for sizeA 0, which allows one
                    // step; after that it is 16 and growth stops.
                    if (y + sizeA + 1 < 16 &&
                        sizeA <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeB; j++)//b
                        {
                            // Masking with bufferSide | 3 keeps the kind bits and this face's
                            // flag. Equality with desiredBlockState therefore requires the right
                            // kind and a clear flag, while other faces' flags are ignored.
                            if (parent.GetTypeAtLocalUnchecked(x, y + sizeA + 1, z + j) != patchType ||
                                (byte)((byte)buffer[x * (16 * 16) + (y + sizeA + 1) * 16 + (z + j)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeA++;
                            if (state == PatchMakingState.ExpandASwitching)
                                state = PatchMakingState.ExpandBSwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;

                case PatchMakingState.ExpandBSwitching:
                case PatchMakingState.ExpandOnlyB:
                    if (z + sizeB + 1 < 16 &&
                        sizeB <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeA; j++)
                        {
                            if (parent.GetTypeAtLocalUnchecked(x, y + j, z + sizeB + 1) != patchType ||
                                (byte)((byte)buffer[x * (16 * 16) + (y + j) * 16 + (z + sizeB + 1)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeB++;
                            if (state == PatchMakingState.ExpandBSwitching)
                                state = PatchMakingState.ExpandASwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;
            }

        // Marks each merged cell's face as done, so MakeChunkMesh skips it at those cells and no
        // face is emitted twice.
        for (int fixA = 0; fixA <= sizeA; fixA++)
        {
            for (int fixB = 0; fixB <= sizeB; fixB++)
            {
                int pos = x * (16 * 16) + (y + fixA) * 16 + (z + fixB);
                buffer[pos] = (ChunkMesh.BufferData)(byte)((byte)buffer[pos] | (byte)bufferSide);
            }
        }

        // Only OccludedByXPos maps to XPlus; any other flag produces an XMinus quad.
        MakeSidePatch(bufferSide == ChunkMesh.BufferData.OccludedByXPos ? BlockSide.XPlus : BlockSide.XMinus, ref meshBuffer, patchType, x, y, z, ref meshBuffers, sizeA, sizeB);
    }

    /// <summary>
    /// Same growth rules as GatherPatchX, applied to ±Y faces, with A along x and B along z.
    /// </summary>
    private static void GatherPatchY(int x, int y, int z, Chunk parent, ChunkMesh.BufferData desiredBlockState, ChunkMesh.BufferData[] buffer, ref List<MeshBuffers> meshBuffers, ref MeshBuffers meshBuffer, ChunkMesh.BufferData bufferSide)
    {
        int sizeA = 0;
        int sizeB = 0;
        ushort patchType = parent.GetTypeAtLocalUnchecked(x, y, z);

        PatchMakingState state = PatchMakingState.ExpandASwitching;

        bool statecomplete = false;

        while (!statecomplete)
            switch (state)
            {
                case PatchMakingState.SwitchHelper:
                    if (state == PatchMakingState.ExpandASwitching)
                        state = PatchMakingState.ExpandOnlyB;
                    else if (state == PatchMakingState.ExpandBSwitching)
                        state = PatchMakingState.ExpandOnlyA;
                    else
                        statecomplete = true;
                    break;

                case PatchMakingState.ExpandASwitching:
                case PatchMakingState.ExpandOnlyA:
                    if (x + sizeA + 1 < 16 &&
                        sizeA <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeB; j++)//b
                        {
                            if (parent.GetTypeAtLocalUnchecked(x + sizeA + 1, y, z + j) != patchType ||
                                (byte)((byte)buffer[(x + sizeA + 1) * (16 * 16) + (y) * 16 + (z + j)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeA++;
                            if (state == PatchMakingState.ExpandASwitching)
                                state = PatchMakingState.ExpandBSwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;

                case PatchMakingState.ExpandBSwitching:
                case PatchMakingState.ExpandOnlyB:
                    if (z + sizeB + 1 < 16 &&
                        sizeB <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeA; j++)
                        {
                            if (parent.GetTypeAtLocalUnchecked(x + j, y, z + sizeB + 1) != patchType ||
                                (byte)((byte)buffer[(x + j) * (16 * 16) + (y) * 16 + (z + sizeB + 1)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeB++;
                            if (state == PatchMakingState.ExpandBSwitching)
                                state = PatchMakingState.ExpandASwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;
            }

        for (int fixA = 0; fixA <= sizeA; fixA++)
        {
            for (int fixB = 0; fixB <= sizeB; fixB++)
            {
                int pos = (x + fixA) * (16 * 16) + (y) * 16 + (z + fixB);
                buffer[pos] = (ChunkMesh.BufferData)(byte)((byte)buffer[pos] | (byte)bufferSide);
            }
        }

        MakeSidePatch(bufferSide == ChunkMesh.BufferData.OccludedByYPos ? BlockSide.YPlus : BlockSide.YMinus, ref meshBuffer, patchType, x, y, z, ref meshBuffers, sizeA, sizeB);
    }

    /// <summary>
    /// Same growth rules as GatherPatchX, applied to ±Z faces, with A along x and B along y.
    /// </summary>
    private static void GatherPatchZ(int x, int y, int z, Chunk parent, ChunkMesh.BufferData desiredBlockState, ChunkMesh.BufferData[] buffer, ref List<MeshBuffers> meshBuffers, ref MeshBuffers meshBuffer, ChunkMesh.BufferData bufferSide)
    {
        int sizeA = 0;
        int sizeB = 0;
        ushort patchType = parent.GetTypeAtLocalUnchecked(x, y, z);

        PatchMakingState state = PatchMakingState.ExpandASwitching;

        bool statecomplete = false;

        while (!statecomplete)
            switch (state)
            {
                case PatchMakingState.SwitchHelper:
                    if (state == PatchMakingState.ExpandASwitching)
                        state = PatchMakingState.ExpandOnlyB;
                    else if (state == PatchMakingState.ExpandBSwitching)
                        state = PatchMakingState.ExpandOnlyA;
                    else
                        statecomplete = true;
                    break;

                case PatchMakingState.ExpandASwitching:
                case PatchMakingState.ExpandOnlyA:
                    if (x + sizeA + 1 < 16 &&
                       sizeA <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeB; j++)
                        {
                            if (parent.GetTypeAtLocalUnchecked(x + sizeA + 1, y + j, z) != patchType ||
                                (byte)((byte)buffer[(x + sizeA + 1) * (16 * 16) + (y + j) * 16 + (z)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeA++;
                            if (state == PatchMakingState.ExpandASwitching)
                                state = PatchMakingState.ExpandBSwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;

                case PatchMakingState.ExpandBSwitching:
                case PatchMakingState.ExpandOnlyB:
                    if (y + sizeB + 1 < 16 &&
                        sizeB <= 6)
                    {
                        bool correct = true;
                        for (int j = 0; j <= sizeA; j++)
                        {
                            if (parent.GetTypeAtLocalUnchecked(x + j, y + sizeB + 1, z) != patchType ||
                                (byte)((byte)buffer[(x + j) * (16 * 16) + (y + sizeB + 1) * 16 + (z)] & (byte)((byte)bufferSide | 3)) !=
                                    (byte)desiredBlockState)
                            {
                                correct = false;
                                break;
                            }
                        }
                        if (correct)
                        {
                            sizeB++;
                            if (state == PatchMakingState.ExpandBSwitching)
                                state = PatchMakingState.ExpandASwitching;
                        }
                        else
                            goto case PatchMakingState.SwitchHelper;
                    }
                    else
                        goto case PatchMakingState.SwitchHelper;
                    break;
            }

        for (int fixA = 0; fixA <= sizeA; fixA++)
        {
            for (int fixB = 0; fixB <= sizeB; fixB++)
            {
                int pos = (x + fixA) * (16 * 16) + (y + fixB) * 16 + (z);
                buffer[pos] = (ChunkMesh.BufferData)(byte)((byte)buffer[pos] | (byte)bufferSide);
            }
        }

        MakeSidePatch(bufferSide == ChunkMesh.BufferData.OccludedByZPos ? BlockSide.ZPlus : BlockSide.ZMinus, ref meshBuffer, patchType, x, y, z, ref meshBuffers, sizeA, sizeB);
    }

    /// <summary>
    /// Adds one quad for a merged patch, taking a MeshBuffers from MeshBuffers.GetBuffer when none
    /// is open. sizeA and sizeB count the cells beyond the first, so a 2 by 3 patch arrives as 1
    /// and 2.
    /// </summary>
    private static void MakeSidePatch(BlockSide side, ref MeshBuffers meshBuffer, ushort patchType, int x, int y, int z, ref List<MeshBuffers> buffers, int sizeA, int sizeB)
    {
        if (meshBuffer == null)
            meshBuffer = MeshBuffers.GetBuffer();

        Vector3 patchSize = Vector3.zero;
        Vector2 uv = Vector2.one;

        // patchSize places the two sizes on the face's in-plane axes, with 0 on the normal axis.
        // uv is the cell count along each texture direction, so the texture repeats once per cell.
        // For X faces the pair is swapped: uv.x follows z (B) and uv.y follows y (A).
        switch (side)
        {
            case BlockSide.XPlus:
            case BlockSide.XMinus:
                patchSize = new Vector3(0, sizeA, sizeB);
                uv = new Vector2(sizeB + 1, sizeA + 1);
                break;
            case BlockSide.YPlus:
            case BlockSide.YMinus:
                patchSize = new Vector3(sizeA, 0, sizeB);
                uv = new Vector2(sizeA + 1, sizeB + 1);
                break;
            case BlockSide.ZPlus:
            case BlockSide.ZMinus:
                patchSize = new Vector3(sizeA, sizeB, 0);
                uv = new Vector2(sizeA + 1, sizeB + 1);
                break;
        }

        GetMeshDataPatch(patchType, new Vector3(x, y, z), patchSize, side, meshBuffer, uv);

        // Each quad adds 6 indices and 4 vertices, so the buffer is stored after 10001 quads,
        // holding 60006 indices and 40004 vertices. That is below the 65535 vertices a 16-bit
        // Unity index buffer can address. Setting meshBuffer to null makes the next call start a
        // new buffer.
        if (meshBuffer.Triangles.Count > 60000)
        {
            if (buffers == null)
                buffers = ChunkMesh.MeshBufferListPool.Get();

            buffers.Add(meshBuffer);meshBuffer = null;
        }
    }

    /// <summary>
    /// Pushes each corner outward along the face's two in-plane axes, so neighbouring quads overlap
    /// by 0.002 units.
    /// </summary>
    const float OFFSET = .001f;
    /// <summary>
    /// Unit-cube corners of each face, indexed by BlockSide 0 to 5. The four corners of a face
    /// share ±.5 on its normal axis, and their order matches the triangles and UV corners written
    /// in GetMeshDataPatch.
    /// </summary>
    static readonly Vector3[][] verts =
        {
            new[]
                {
                    new Vector3(.5f, .5f + OFFSET, .5f + OFFSET),
                    new Vector3(.5f, -.5f - OFFSET, .5f + OFFSET),
                    new Vector3(.5f, -.5f - OFFSET, -.5f - OFFSET),
                    new Vector3(.5f, .5f + OFFSET, -.5f - OFFSET)
                },
            new[]
                {
                    new Vector3(-.5f, .5f + OFFSET, -.5f - OFFSET),
                    new Vector3(-.5f, -.5f - OFFSET, -.5f - OFFSET),
                    new Vector3(-.5f, -.5f - OFFSET, .5f + OFFSET),
                    new Vector3(-.5f, .5f + OFFSET, .5f + OFFSET)
                },
            new[]
                {
                    new Vector3(.5f + OFFSET, .5f, .5f + OFFSET),
                    new Vector3(.5f + OFFSET, .5f, -.5f - OFFSET),
                    new Vector3(-.5f - OFFSET, .5f, -.5f - OFFSET),
                    new Vector3(-.5f - OFFSET, .5f, .5f + OFFSET)
                },
            new[]
                {
                    new Vector3(.5f + OFFSET, -.5f, -.5f - OFFSET),
                    new Vector3(.5f + OFFSET, -.5f, .5f + OFFSET),
                    new Vector3(-.5f - OFFSET, -.5f, .5f + OFFSET),
                    new Vector3(-.5f - OFFSET, -.5f, -.5f - OFFSET),
                },
            new[]
                {
                    new Vector3(-.5f - OFFSET, .5f + OFFSET, .5f),
                    new Vector3(-.5f - OFFSET, -.5f - OFFSET, .5f),
                    new Vector3(.5f + OFFSET, -.5f - OFFSET, .5f),
                    new Vector3(.5f + OFFSET, .5f + OFFSET, .5f)
                },
            new[]
                {
                    new Vector3(.5f + OFFSET, .5f + OFFSET, -.5f),
                    new Vector3(.5f + OFFSET, -.5f - OFFSET, -.5f),
                    new Vector3(-.5f - OFFSET, -.5f - OFFSET, -.5f),
                    new Vector3(-.5f - OFFSET, .5f + OFFSET, -.5f)
                }
        };

    /// <summary>
    /// Appends one quad: two triangles (0,1,2) and (2,3,0) offset by the current vertex count, four
    /// corners from verts stretched by AdjustVertex, the type's colour four times, and four UV1
    /// entries. side must be 0 to 5, because it indexes six-entry arrays.
    /// </summary>
    public static void GetMeshDataPatch(ushort type, Vector3 posBase, Vector3 size, BlockSide side, MeshBuffers buffers, Vector2 uv)
    {
        var vert = buffers.Vertices;
        var tris = buffers.Triangles;
        var uv1s = buffers.UV1;
        var cols = buffers.Colors;

        int count = vert.Count;

        tris.Add(count);
        tris.Add(count + 1);
        tris.Add(count + 2);
        tris.Add(count + 2);
        tris.Add(count + 3);
        tris.Add(count);

        Vector3[] sideVerts = verts[(int) side];

        vert.Add(AdjustVertex(sideVerts[0], ref posBase, ref size));
        vert.Add(AdjustVertex(sideVerts[1], ref posBase, ref size));
        vert.Add(AdjustVertex(sideVerts[2], ref posBase, ref size));
        vert.Add(AdjustVertex(sideVerts[3], ref posBase, ref size));

        TypeTextures iBlockUV = GetUV(type);

        cols.Add(iBlockUV.color);
        cols.Add(iBlockUV.color);
        cols.Add(iBlockUV.color);
        cols.Add(iBlockUV.color);

        // Each UV1 holds the corner's packed repeat coordinate in x and this face's packed layer
        // indices in y and z. The corners get (uv.x, uv.y), (uv.x, 0), (0, 0) and (0, uv.y); for
        // example, a uv of (3, 2) gives 12290, 12288, 0 and 2.
        Vector2 UV = iBlockUV.indices[(int) side];

        uv1s.Add(new Vector3(CompressUV(uv.x, uv.y), UV.x, UV.y));
        uv1s.Add(new Vector3(CompressUV(uv.x, 0), UV.x, UV.y));
        uv1s.Add(new Vector3(CompressUV(0, 0), UV.x, UV.y));
        uv1s.Add(new Vector3(CompressUV(0f, uv.y), UV.x, UV.y));
    }

    public static float CompressUV(Vector2 uv)
    {
        return CompressUV(uv.x, uv.y);
    }
    /// <summary>
    /// Packs two values into one float as x*4096 + y, so (5, 7) gives 20487. The halves can be
    /// separated only for whole numbers with y from 0 to 4095, and the result stays exact in a
    /// float while it is below 2^24, that is, while x is below 4096.
    /// </summary>
    public static float CompressUV(float x, float y)
    {
        return x * 4096 + y;
    }
    /// <summary>
    /// Packs a four-component value pairwise: (x, y) goes into the result's x and (z, w) into its
    /// y.
    /// </summary>
    public static Vector2 CompressUV(Vector4 uv)
    {
        return new Vector2(CompressUV(uv.x, uv.y), CompressUV(uv.z, uv.w));
    }

    /// <summary>
    /// Moves a unit-cube corner to the block position and stretches it over the patch: a corner on
    /// the positive side of an axis gets that axis's patch size added. Example: XPlus corner (.5,
    /// .501, .501) at block (3, 4, 5) with patchSize (0, 2, 1) becomes (3.5, 6.501, 6.501). The
    /// face plane stays put because patchSize is 0 on the normal axis.
    /// </summary>
    private static Vector3 AdjustVertex(Vector3 sideVert, ref Vector3 blockPos, ref Vector3 patchSize)
    {
        sideVert.x += blockPos.x + (sideVert.x >= 0 ? patchSize.x : 0);
        sideVert.y += blockPos.y + (sideVert.y >= 0 ? patchSize.y : 0);
        sideVert.z += blockPos.z + (sideVert.z >= 0 ? patchSize.z : 0);
        return sideVert;
    }

    /// <summary>
    /// Sets a type's vertex colour and creates an entry with six zero index pairs if the type is
    /// new. The struct returned by TryGetValue is a copy, so the new colour must be written back.
    /// </summary>
    public static void AddColor(ushort type, Color32 color)
    {
        TypeTextures texture;
        if (!BlockUVs.TryGetValue(type, out texture))
        {
            texture.indices = new Vector2[6];
            texture.color = color;
            BlockUVs.Add(type, texture);
        }
        else
        {
            texture.color = color;
            BlockUVs[type] = texture;
        }
    }

    /// <summary>
    /// Stores packed layer indices for one face, or for all six when side is All, creating a white
    /// entry for a new type. Existing entries are changed without a write-back, because the copied
    /// struct shares its indices array with the stored entry.
    /// </summary>
    public static void AddUV(ushort type, BlockSide side, Vector4 indices)
    {
        Vector2 packedIndices = CompressUV(indices);

        TypeTextures texture;
        if (!BlockUVs.TryGetValue(type, out texture))
        {
            texture.indices = new Vector2[6];
            texture.color = Color.white;
            BlockUVs.Add(type, texture);
        }

        if (side == BlockSide.All)
            for (int i = 0; i < 6; i++)
                texture.indices[i] = packedIndices;
        else
            texture.indices[(int)side] = packedIndices;
    }

    /// <summary>
    /// Fallback for types without a BlockUVs entry; its indices stay null until the first miss
    /// builds it.
    /// </summary>
    private static TypeTextures defaultUV;
    private static TypeTextures GetUV(ushort type)
    {
        TypeTextures uv;
        if (BlockUVs.TryGetValue(type, out uv))
            return uv;

        if (defaultUV.indices == null)
            SetDefaultUV();

        return defaultUV;
    }

    /// <summary>
    /// Uses only the x and y components of the "error" lookup for all six faces, with white as the
    /// colour. If TerrainMaterial has no "error" entry, GetUVs logs an error and this gets a zero
    /// vector.
    /// </summary>
    private static void SetDefaultUV()
    {
        Vector4 temp = TerrainMaterial.GetUVs("error");
        defaultUV.indices = new[]
                       {
                               (Vector2)temp,
                               (Vector2)temp,
                               (Vector2)temp,
                               (Vector2)temp,
                               (Vector2)temp,
                               (Vector2)temp
                       };
        defaultUV.color = Color.white;
    }

    /// <summary>
    /// Drops all colours and texture indices, destroys each registered custom mesh, then replaces
    /// the mesh table.
    /// </summary>
    public static void ClearItemTypes()
    {
        BlockUVs = new Dictionary<ushort, TypeTextures>();

        foreach (Mesh mesh in MeshedBlocks.Values)
            Object.Destroy(mesh);

        MeshedBlocks = new Dictionary<ushort, Mesh>();
    }

    /// <summary>
    /// Imports a custom mesh once per type: an existing entry returns early, and a path missing
    /// from FileTable registers nothing. The importer receives the type's XPlus-face packed
    /// indices, or the fallback, as they stand at this call, so indices added later do not reach
    /// the mesh.
    /// </summary>
    public static void LoadMesh(ushort type, string meshPath, JSONNode colors)
    {
        if (MeshedBlocks.ContainsKey(type))
            return;

        byte[] meshData;
        if (FileTable.TryGetByPath(meshPath, out meshData))
            RegisterMesh(type, MeshImporter.ImportFile(meshPath, meshData, GetUV(type).indices[0], colors));
    }

    /// <summary>
    /// Sets the type's entries in ItemTypesClient's HasCustomMesh and RequiresSpecialAction tables,
    /// indexed by type id, and stores or replaces its mesh. Unlike LoadMesh, it does not skip types
    /// that are already registered.
    /// </summary>
    public static void RegisterMesh(ushort type, Mesh mesh)
    {
        ItemTypesClient.HasCustomMesh[type] = true;
        ItemTypesClient.RequiresSpecialAction[type] = true;
        MeshedBlocks[type] = mesh;
    }

    public static bool TryGetMesh(ushort type, out Mesh mesh)
    {
        return MeshedBlocks.TryGetValue(type, out mesh);
    }
}
