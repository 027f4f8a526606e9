/*
 * Represents a light anchored at a voxel, whose lighting data is computed in the background and
 * then applied on the main side through a small state machine. `CheckUpdate` queues the light with
 * `CustomLightRenderer.ProcessingThread` when it is dirty. `SetUpdateToApply` hands back a
 * finished volume and colour data and marks it ready. The next `CheckUpdate` copies those colours
 * into a texture-array slice and adopts the new volume. `GetBounds` and `GetMatrix` cache render
 * values and recompute them only when `FloatingOrigin.Origin` moves or a new volume is applied.
 */
using static LightWrappers;
using Welremex;
using UnityEngine;

public class CustomLight
{
    private Welremex.Vector3Int positionVoxel;
    private Vector3 position;
    private TorchDataOne torchData;
    private VoxelVolume voxelVolume;
    private Bounds cached_RenderBounds;
    private Matrix4x4 cached_Matrix;
    public Vector4 prop_LightColor;
    public Vector4 prop_LightPositionRange;
    public Vector4 prop_LightVoxelPosition;
    public RenderState renderState;
    private bool shouldUpdate;
    private VoxelVolume updateReadyVolume;
    private CustomLightRenderer.ProcessingThread.VolumeData updateReadyData;
    /// <summary>
    /// Both cache keys start as `invalidPos`, so the first `GetBounds` or `GetMatrix` call always
    /// computes its cached values.
    /// </summary>
    private Welremex.Vector3Int lastUpdatedOrigin = Welremex.Vector3Int.invalidPos;
    private Welremex.Vector3Int lastUpdatedOriginBounds = Welremex.Vector3Int.invalidPos;

    public enum RenderState
    {
        IsDirty,
        QueuedUpdate,
        ProcessingUpdate,
        UpdateReady,
        Done,
        Destroyed
    }

    public CustomLight(Welremex.Vector3Int positionVoxel, TorchDataOne data)
    {
        this.positionVoxel = positionVoxel;
        this.position = positionVoxel.Vector + data.Offset;
        this.torchData = data;
        this.prop_LightColor = data.Color;
    }

    public int Radius
    {
        get
        {
            return torchData.Radius;
        }
    }

    public TorchDataOne Data
    {
        get
        {
            return torchData;
        }
    }

    public Welremex.Vector3Int PositionVoxel
    {
        get
        {
            return positionVoxel;
        }
    }

    public Vector3 Position
    {
        get
        {
            return position;
        }
    }

    public Bounds GetBounds()
    {
        if (voxelVolume == null)
        {
            // Until a volume has been applied, the bounds are a cube twice the radius wide,
            // centred on the light; a radius of 8 gives a 16-unit cube.
            return new Bounds(FloatingOrigin.RealToFake(position), Vector3.one * Radius * 2);
        }

        // `voxelVolume.bounds` is relative to the light's voxel. The voxel position is added and
        // converted through `RealToFake`, so the result must be redone whenever the floating
        // origin shifts.
        if (lastUpdatedOriginBounds != FloatingOrigin.Origin)
        {
            lastUpdatedOriginBounds = FloatingOrigin.Origin;
            cached_RenderBounds = voxelVolume.bounds;
            cached_RenderBounds.center += FloatingOrigin.RealToFake(positionVoxel.Vector);
        }
        return cached_RenderBounds;
        
    }

    public void GetMatrix(ref Matrix4x4 matrix)
    {
        // Besides the matrix, this refreshes the shader properties that depend on the floating
        // origin. The `w` component stores the inverse radius, so a radius of 10 gives 0.1.
        if (lastUpdatedOrigin != FloatingOrigin.Origin)
        {
            lastUpdatedOrigin = FloatingOrigin.Origin;

            Bounds b = GetBounds();
            cached_Matrix = Matrix4x4.TRS(b.center, Quaternion.identity, b.size);

            prop_LightVoxelPosition = (Vector4)FloatingOrigin.RealToFake(positionVoxel).Vector;
            prop_LightPositionRange = (Vector4)FloatingOrigin.RealToFake(position);
            prop_LightPositionRange.w = 1f / torchData.Radius;
        }
        
        matrix = cached_Matrix;
    }

    public void SetUpdateToApply(VoxelVolume volume, CustomLightRenderer.ProcessingThread.VolumeData data)
    {
        updateReadyData = data;
        updateReadyVolume = volume;
        renderState = RenderState.UpdateReady;
    }

    public void QueueUpdateIfOverlap(Bounds bounds)
    {
        // A light with no volume yet responds to any bounds; otherwise it only responds when a
        // 33-unit cube around its voxel intersects the changed region.
        if (voxelVolume == null || new Bounds(positionVoxel.Vector, 33 * Vector3.one).Intersects(bounds))
        {
            switch (renderState)
            {
                // Here a rerun is only flagged through `shouldUpdate`, because a pending result
                // must first be applied. `IsDirty` and `QueuedUpdate` will already produce fresh
                // data.
                case RenderState.ProcessingUpdate:
                case RenderState.Done:
                case RenderState.UpdateReady:
                    shouldUpdate = true;
                    break;
                case RenderState.IsDirty:
                case RenderState.QueuedUpdate:
                    break;
            }
        }
    }

    public void CheckUpdate(Texture2DArray array, int index, ref bool arrayDirty)
    {
        switch (renderState)
        {
            case RenderState.Done:
                // A finished light is requeued only if an overlap flagged it; it then reuses the
                // `IsDirty` path.
                if (!shouldUpdate)
                    break;
                goto case RenderState.IsDirty;
            case RenderState.IsDirty:
                shouldUpdate = false;
                renderState = RenderState.QueuedUpdate;
                CustomLightRenderer.ProcessingThread.Queue(this);
                break;
            case RenderState.QueuedUpdate:
                break;
            case RenderState.ProcessingUpdate:
                break;
            case RenderState.UpdateReady:
                // The colours go into array slice `index`, and `arrayDirty` tells the caller the
                // array has changed.
                array.SetPixels32(updateReadyData.colors, index);
                arrayDirty = true;

                // After the swap, `updateReadyVolume` holds the previous volume, which is what
                // goes back to the pool.
                Welremex.Helpers.Helper.Swap(ref updateReadyVolume, ref voxelVolume);
                CustomLightRenderer.ProcessingThread.voxelVolumePool.Return(updateReadyVolume);
                CustomLightRenderer.ProcessingThread.volumeDataPool.Enqueue(updateReadyData);

                updateReadyData = null;
                updateReadyVolume = null;
                // Invalidating both cache keys makes the next `GetBounds` and `GetMatrix` calls
                // use the new volume's bounds.
                lastUpdatedOriginBounds = Welremex.Vector3Int.invalidPos;
                lastUpdatedOrigin = Welremex.Vector3Int.invalidPos;
                renderState = RenderState.Done;
                break;
        }
    }

    public void OnDestroy()
    {
        renderState = RenderState.Destroyed;
        CustomLightRenderer.Remove(this);
        voxelVolume = null;
        // Any result still waiting to be applied is returned to its pool instead of being dropped.
        if (updateReadyVolume != null)
        {
            CustomLightRenderer.ProcessingThread.voxelVolumePool.Return(updateReadyVolume);
        }
        if (updateReadyData != null)
        {
            CustomLightRenderer.ProcessingThread.volumeDataPool.Enqueue(updateReadyData);
        }
    }

    /// <summary>
    /// Holds a light's computed extent as integer corners plus a Unity `Bounds` relative to the
    /// light's voxel.
    /// </summary>
    public class VoxelVolume
    {
        public Welremex.Vector3Int boundsMin;
        public Welremex.Vector3Int boundsMax;
        public Bounds bounds;
    }
}
