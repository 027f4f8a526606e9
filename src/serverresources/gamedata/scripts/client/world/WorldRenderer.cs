/*
 * Draws world geometry in two ways. A pool of CachedRenderer GameObjects each holds one uploaded
 * mesh; released ones go inactive on a shared parent and GetRenderer reuses them. Meshed blocks
 * are kept instead as positions grouped by chunk, with one MeshedBlockListRenderer per block type,
 * created on the first AddMeshedBlock for that type. Render culls each chunk against the camera
 * frustum and draws the survivors with GPU instancing. A reader/writer spin lock guards the
 * per-type table, and each type's chunk list has its own spin lock, so adds and removes can run
 * alongside rendering. GetMeshMaterial builds four keyword variants of the terrain mesh material
 * once and hands them out by flag.
 */
using Welremex;
using Welremex.Collections;
using Welremex.JSON;
using Welremex.Threading;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3Int = Welremex.Vector3Int;

public static class WorldRenderer
{
  #region cached renderers
  /// <summary>
  /// Release pushes renderers here and GetRenderer pops them. Pooled renderers are inactive and
  /// hold no mesh or material.
  /// </summary>
  static readonly Stack<CachedRenderer> UnusedRenderers = new Stack<CachedRenderer>();
  static Transform ParentObject;

  public class CachedRenderer
  {
    readonly GameObject RootObject;
    Vector3Int position;

    /// <summary>
    /// The constructor parents to ParentObject, so GetRenderer creates that parent before
    /// constructing. Reset leaves the object inactive until Set is called.
    /// </summary>
    public CachedRenderer()
    {
      RootObject = new GameObject();
      RootObject.transform.SetParent(ParentObject);

      RootObject.AddComponent<MeshFilter>();
      MeshRenderer r = RootObject.AddComponent<MeshRenderer>();
      r.lightProbeUsage = LightProbeUsage.Off;
      r.receiveShadows = true;
      r.reflectionProbeUsage = ReflectionProbeUsage.Off;
      r.shadowCastingMode = ShadowCastingMode.On;
      r.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;

      RootObject.layer = 8;
      Reset();
    }

    public void SetLayer(int layer)
    {
      RootObject.layer = layer;
    }

    /// <summary>
    /// Destroys the mesh and clears the material before pooling, so the caller must stop using this
    /// renderer afterwards.
    /// </summary>
    public void Release()
    {
      Reset();
      UnusedRenderers.Push(this);
    }

    /// <summary>
    /// The position is kept in real coordinates so that UpdatePosition can re-place the object when
    /// the floating origin moves.
    /// </summary>
    public void Set(MeshBuffers buffers, Material material, Vector3Int realPosition, bool castShadows, int layer)
    {
      RootObject.layer = layer;

      position = realPosition;
      UpdatePosition();

      Mesh mesh = new Mesh();
      buffers.SetTo(mesh);

      // Passing true frees the CPU-side copy, so scripts can no longer read the mesh data back.
      mesh.UploadMeshData(true);

      MeshFilter filter = RootObject.GetComponent<MeshFilter>();
      filter.sharedMesh = mesh;

      MeshRenderer r = RootObject.GetComponent<MeshRenderer>();
      r.sharedMaterial = material;
      // This overrides the ShadowCastingMode.On set in the constructor: two-sided shadows when
      // castShadows is true, none otherwise.
      r.shadowCastingMode = castShadows ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;

      RootObject.SetActive(true);
    }

    public void UpdatePosition()
    {
      RootObject.transform.position = FloatingOrigin.RealToFake(position).Vector;
    }

    void Reset()
    {
      RootObject.SetActive(false);

      MeshFilter filter = RootObject.GetComponent<MeshFilter>();
      if (filter.sharedMesh != null)
      {
        GameObject.Destroy(filter.sharedMesh);
      }

      MeshRenderer r = RootObject.GetComponent<MeshRenderer>();
      r.sharedMaterial = null;
    }
  }

  public static CachedRenderer GetRenderer()
  {
    if (UnusedRenderers.Count > 0)
    {
      return UnusedRenderers.Pop();
    }

    if (ParentObject == null)
    {
      ParentObject = new GameObject("WorldRenderer Cached renderers").transform;
    }

    return new CachedRenderer();
  }

  /// <summary>
  /// Forgets the pool, the parent and all per-type renderers; the next GetRenderer creates a new
  /// parent object.
  /// </summary>
  public static void Release()
  {
    UnusedRenderers.Clear();
    ParentObject = null;
    MeshesBlocksRenderers.Clear();
  }
  #endregion

  #region meshed blocks rendering
  static readonly Welremex.Collections.SortedList<ushort, MeshedBlockListRenderer> MeshesBlocksRenderers = new Welremex.Collections.SortedList<ushort, MeshedBlockListRenderer>(40);
  static ReadWriteSpinLock MeshesBlocksLock = default(ReadWriteSpinLock);

  /// <summary>
  /// Only the lookup is held under the reader lock. A type never added is ignored.
  /// </summary>
  public static void ForceShowMeshedBlocks(ushort type, TimeSpan span)
  {
    MeshesBlocksLock.EnterReader();
    MeshedBlockListRenderer renderer;
    try
    {
      MeshesBlocksRenderers.TryGetValue(type, out renderer);
    }
    finally
    {
      MeshesBlocksLock.ExitReader();
    }

    if (renderer != null)
    {
      renderer.ForceShow(span.Ticks);
    }
  }

  /// <summary>
  /// Looks up first under the cheap reader lock. On a miss it checks again under the writer lock,
  /// because another caller may have created the renderer between the two locks.
  /// </summary>
  public static void AddMeshedBlock(Vector3Int position, ushort type)
  {
    MeshedBlockListRenderer renderer;

    MeshesBlocksLock.EnterReader();
    try
    {
      MeshesBlocksRenderers.TryGetValue(type, out renderer);
    }
    finally
    {
      MeshesBlocksLock.ExitReader();
    }

    if (renderer == null)
    {
      MeshesBlocksLock.EnterWriter();
      try
      {
        if (!MeshesBlocksRenderers.TryGetValue(type, out renderer))
        {
          renderer = new MeshedBlockListRenderer(type);
          MeshesBlocksRenderers[type] = renderer;
        }
      }
      finally
      {
        MeshesBlocksLock.ExitWriter();
      }
    }

    renderer.Add(position);
  }

  /// <summary>
  /// An unknown type returns early; the finally block still releases the reader lock.
  /// </summary>
  public static void RemoveMeshesBlock(Vector3Int position, ushort type)
  {
    MeshedBlockListRenderer renderer;
    MeshesBlocksLock.EnterReader();
    try
    {
      if (!MeshesBlocksRenderers.TryGetValue(type, out renderer))
      {
        return;
      }
    }
    finally
    {
      MeshesBlocksLock.ExitReader();
    }

    renderer.Remove(position);
  }

  /// <summary>
  /// Caches Camera.main and returns if there is none. The frustum planes are computed once and
  /// shared by every type's Render.
  /// </summary>
  public static void Render()
  {
    if (camMain == null)
    {
      camMain = Camera.main;
      if (camMain == null)
        return;
    }

    Welremex.Math.CalculateFrustumPlanes(planes, camMain);

    long ticksNow = Welremex.Time.TicksSinceStart;

    MeshesBlocksLock.EnterReader();
    try
    {
      for (int i = 0; i < MeshesBlocksRenderers.Count; i++)
      {
        MeshesBlocksRenderers.GetValueAtIndex(i).Render(planes, ticksNow);
      }
    }
    finally
    {
      MeshesBlocksLock.ExitReader();
    }
  }

  static Plane[] planes = new Plane[6];
  static Camera camMain = null;

  class MeshedBlockListRenderer
  {
    enum ERenderCondition : byte
    {
      Always,
      OnlyIfSelected
    }

    bool farShadows;
    bool useNormalMap;
    bool useHeightMap;
    ERenderCondition renderCondition = ERenderCondition.Always;
    ushort renderOnlyIfSelectedType = 0;

    Mesh mesh;
    Material material;
    /// <summary>
    /// Until this tick count, an OnlyIfSelected type draws whatever is selected.
    /// </summary>
    long forceShowUpToTicks;

    /// <summary>
    /// Maps a chunk key from ToChunk to the block positions inside that chunk, so culling tests one
    /// box per chunk rather than one per block.
    /// </summary>
    readonly Welremex.Collections.SortedList<Vector3Int, List<Vector3Int>> chunks = new Welremex.Collections.SortedList<Vector3Int, List<Vector3Int>>(200);
    SpinLock spinLock = default(SpinLock);

    public MeshedBlockListRenderer(ushort usedType)
    {
      // Options come from the item type's custom JSON data. Having renderOnlyIfSelected switches
      // the condition and stores the index of the item that must be selected.
      JSONNode customSettings = ItemTypes.GetType(usedType).CustomDataNode;
      if (customSettings != null)
      {
        customSettings.TryGetAsOrDefault("farShadows", out farShadows, false);
        customSettings.TryGetAsOrDefault("useNormalMap", out useNormalMap, false);
        customSettings.TryGetAsOrDefault("useHeightMap", out useHeightMap, false);
        if (customSettings.TryGetAs("renderOnlyIfSelected", out string selectedItem))
        {
          renderOnlyIfSelectedType = ItemTypes.IndexLookup.GetIndex(selectedItem);
          renderCondition = ERenderCondition.OnlyIfSelected;
        }
      }
      else
      {
        farShadows = false;
        useHeightMap = false;
        useNormalMap = false;
      }

      Rendering.TryGetMesh(usedType, out mesh);
    }

    public void ForceShow(long extraTicks)
    {
      // Keeps the later deadline, so a short request never cuts an earlier one. For example, now =
      // 100 with extra 200 gives 300, which loses to an existing 500.
      forceShowUpToTicks = Welremex.Math.Max(Welremex.Time.TicksSinceStart + extraTicks, forceShowUpToTicks);
    }

    /* Instanced drawing settings */
    static Matrix4x4[] instancedMatrices = null;
    static int instancedMatricesLength = 0;
    const int MAX_DRAW_COUNT = 1000;


    public void Add(Vector3Int position)
    {
      Vector3Int key = position.ToChunk();

      spinLock.Enter();
      try
      {
        if (chunks.Contains(key, out int index))
        {
          chunks.GetValueAtIndex(index).Add(position);
        }
        else
        {
          List<Vector3Int> l = new List<Vector3Int>(3);
          l.Add(position);
          chunks.Add(key, l, index);
        }
      }
      finally
      {
        spinLock.Exit();
      }
    }

    public void Remove(Vector3Int position)
    {
      Vector3Int key = position.ToChunk();

      spinLock.Enter();
      try
      {
        if (chunks.Contains(key, out int index))
        {
          List<Vector3Int> l = chunks.GetValueAtIndex(index);
          l.Remove(position);

          // Empty chunk lists are dropped so Render does not test or loop over them.
          if (l.Count == 0)
          {
            chunks.RemoveAt(index, 1);
          }
        }
      }
      finally
      {
        spinLock.Exit();
      }
    }

    public void Render(Plane[] planes, long ticksNow)
    {
      switch (renderCondition)
      {
        case ERenderCondition.OnlyIfSelected:
        {
          ushort selectedType = Inventory.GetSelectedType();

          // Skips drawing unless the required item is selected. Selecting a Crate also shows
          // blocks tied to CommandTool, and any force-show deadline still ahead overrides the
          // check.
          if (selectedType != renderOnlyIfSelectedType &&
            (renderOnlyIfSelectedType != BlockTypes.Builtin.BuiltinBlocks.CommandTool || selectedType != BlockTypes.Builtin.BuiltinBlocks.Crate) &&
            ticksNow > forceShowUpToTicks)
          {
            return;
          }
          break;
        }
      }

      // The matrices start as identity, and only their translation column is written later, so
      // rotation and scale stay at identity.
      if (instancedMatrices == null)
      {
        instancedMatrices = new Matrix4x4[MAX_DRAW_COUNT];
        for (int i = 0; i < instancedMatrices.Length; i++)
        {
          instancedMatrices[i] = Matrix4x4.identity;
        }
      }

      if (material == null)
      {
        material = GetMeshMaterial(useNormalMap, useHeightMap);
      }

      Bounds bounds = new Bounds();
      // Each chunk box is centred at the key plus 8 on each axis, shifted by the origin, and is 22
      // wide, reaching 11 from that centre.
      bounds.size = new Vector3(22, 22, 22);

      ShadowCastingMode currentShadowSetting = farShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
      ShadowCastingMode lastShadowSetting = currentShadowSetting;

      Vector3Int origin = FloatingOrigin.Origin;
      // The offset folds the +8 and the floating-origin shift into one vector, putting box centres
      // in the same space as the camera planes.
      Vector3 offset = (Vector3.one * 8) - FloatingOrigin.OriginFloats;
      Vector3 before = Vector3.zero;

      Vector3 playerPos = PlayerBody.PositionFake;
      Vector3 fromPlayerToValue = Vector3.zero;

      spinLock.Enter();
      try
      {
        for (int i = 0; i < chunks.Count; i++)
        {
          Vector3Int key = chunks.GetKeyAtIndex(i);

          before.x = key.x + offset.x;
          before.y = key.y + offset.y;
          before.z = key.z + offset.z;

          bounds.center = before;

          if (GeometryUtility.TestPlanesAABB(planes, bounds))
          {
            // Without farShadows, chunks whose centre is over 48 units from the player (squared
            // distance 2304) draw without shadows. A batch has a single shadow mode, so a change
            // flushes the pending instances with the old mode.
            if (!farShadows)
            {
              fromPlayerToValue.x = playerPos.x - before.x;
              fromPlayerToValue.y = playerPos.y - before.y;
              fromPlayerToValue.z = playerPos.z - before.z;

              float distance2 = fromPlayerToValue.x * fromPlayerToValue.x + fromPlayerToValue.y * fromPlayerToValue.y + fromPlayerToValue.z * fromPlayerToValue.z;

              currentShadowSetting = distance2 > 2304 ? ShadowCastingMode.Off : ShadowCastingMode.On; // 48*48
              if (currentShadowSetting != lastShadowSetting)
              {
                if (instancedMatricesLength > 0)
                {
                  Graphics.DrawMeshInstanced(mesh, 0, material, instancedMatrices, instancedMatricesLength, null, lastShadowSetting, true, 8);
                  instancedMatricesLength = 0;
                }
                lastShadowSetting = currentShadowSetting;
              }
            }

            List<Vector3Int> l = chunks.GetValueAtIndex(i);
            for (int j = 0; j < l.Count; j++)
            {
              Vector3Int pos = l[j];

              // The translation is written relative to the integer origin, matching the rendered
              // space used for culling.
              instancedMatrices[instancedMatricesLength].m03 = pos.x - origin.x;
              instancedMatrices[instancedMatricesLength].m13 = pos.y - origin.y;
              instancedMatrices[instancedMatricesLength].m23 = pos.z - origin.z;

              // A batch is drawn as soon as it holds MAX_DRAW_COUNT instances.
              if (++instancedMatricesLength == MAX_DRAW_COUNT)
              {
                Graphics.DrawMeshInstanced(mesh, 0, material, instancedMatrices, instancedMatricesLength, null, currentShadowSetting, true, 8);
                instancedMatricesLength = 0;
              }
            }
          }
        }

        // Draws any remainder with the last chunk's shadow mode.
        if (instancedMatricesLength > 0)
        {
          Graphics.DrawMeshInstanced(mesh, 0, material, instancedMatrices, instancedMatricesLength, null, currentShadowSetting, true, 8);
          instancedMatricesLength = 0;
        }
      }
      finally
      {
        spinLock.Exit();
      }
    }
  }

  static Material matHeightNormal;
  static Material matHeight;
  static Material matNormal;
  static Material mat;

  /// <summary>
  /// The first call builds all four variants from the terrain mesh material: plain, height map,
  /// normal map, and both.
  /// </summary>
  public static Material GetMeshMaterial(bool useNormalMap, bool useHeightMap)
  {
    if (mat == null)
    {
      mat = TerrainMaterial.GetMeshesMaterial();
      matHeight = GameObject.Instantiate(mat);
      matHeight.EnableKeyword("PIP_MESH_HEIGHTMAP");
      matHeightNormal = GameObject.Instantiate(mat);
      matHeightNormal.EnableKeyword("PIP_MESH_HEIGHTMAP");
      matHeightNormal.EnableKeyword("PIP_MESH_NORMALMAP");
      matNormal = GameObject.Instantiate(mat);
      matNormal.EnableKeyword("PIP_MESH_NORMALMAP");
    }

    // For example, normal map only returns matNormal, and neither flag returns the base material.
    if (useNormalMap)
    {
      return useHeightMap ? matHeightNormal : matNormal;
    }
    else
    {
      return useHeightMap ? matHeight : mat;
    }
  }

  #endregion
}
