/*
 * Builds client-side lookup tables for item types as the mod loader registers each one. The tables
 * are keyed by item index and hold tint colours, per-side UVs, meshes, rotation variants, light
 * actions and NPC standing heights. SpecialLoad and SpecialRemove consult these tables when blocks
 * of a type are added to or removed from the world. They run each type's action either inline or
 * queued to the main thread. Clear resets every table and the renderer's item data, so types can
 * be registered again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Welremex;
using BlockTypes.Builtin;
using Client.FileTable;
using Welremex.Threading;

[ModLoader.ModManager]
public static class ItemTypesClient
{
    public static void Clear()
    {
        // Each BitArray has ushort.MaxValue bits, one per item index from 0 to 65534.
        RequiresSpecialAction = new BitArray(ushort.MaxValue, false);
        RotatableData = new Dictionary<ushort, RotatableSubTypes>();
        HasCustomMesh = new BitArray(ushort.MaxValue, false);
        Rotatable = new BitArray(ushort.MaxValue, false);
        ActionTable = new Dictionary<ushort, ItemAction>();
        NPCHeightOffsets = new Dictionary<ushort, float>();
        Rendering.ClearItemTypes();
    }

    public struct RotatableSubTypes
    {
        public ushort typeXPlus;
        public ushort typeXMinus;
        public ushort typeZPlus;
        public ushort typeZMinus;
    }

    public static BitArray RequiresSpecialAction = new BitArray(ushort.MaxValue, false);
    public static BitArray HasCustomMesh = new BitArray(ushort.MaxValue, false);
    public static BitArray Rotatable = new BitArray(ushort.MaxValue, false);
    public static Dictionary<ushort, RotatableSubTypes> RotatableData = new Dictionary<ushort, RotatableSubTypes>();
    static Dictionary<ushort, float> NPCHeightOffsets = new Dictionary<ushort, float>();
    static Dictionary<ushort, ItemAction> ActionTable = new Dictionary<ushort, ItemAction>();

    /// <summary>
    /// Pairs the add and remove callbacks of one item type with flags that say whether each must
    /// run on the main thread.
    /// </summary>
    class ItemAction
    {

        Action<Vector3Int, ushort> OnAdd = null;
        Action<Vector3Int, ushort> OnRemove = null;
        bool OnAddNeedsMainThread;
        bool OnRemoveNeedsMainthread;

        public ItemAction(Action<Vector3Int, ushort> onAdd, bool onAddMainThreadOnly, Action<Vector3Int, ushort> onRemove, bool onRemoveMainThreadOnly)
        {
            OnAdd = onAdd;
            OnRemove = onRemove;
            OnAddNeedsMainThread = onAddMainThreadOnly;
            OnRemoveNeedsMainthread = onRemoveMainThreadOnly;
        }

        public void InvokeAdd(Vector3Int position, ushort type, bool isMainThread)
        {
            if (OnAdd != null)
            {
                // The callback runs at once when it may run on any thread or the caller is already
                // on the main thread. Otherwise a closure that captures position and type is
                // queued to the main thread.
                if (!OnAddNeedsMainThread || isMainThread)
                    OnAdd(position, type);
                else //queue on main thread
                    ThreadManager.InvokeOnMainThread(() => { OnAdd(position, type); });
            }
        }

        public void InvokeRemove(Vector3Int position, ushort type, bool isMainThread)
        {
            if (OnRemove != null)
            {
                if (!OnRemoveNeedsMainthread || isMainThread)
                    OnRemove(position, type);
                else //queue on main thread
                    ThreadManager.InvokeOnMainThread(() => { OnRemove(position, type); });
            }
        }
    }

    /// <summary>
    /// Called once for each registered item type and fills the tables from that type's definition.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnItemTypeRegistered, "welremex.client.processitemtype")]
    static void ProcessType(ItemTypes.ItemType rawType)
    {
        // Only non-white colours are registered as a tint. A white colour, whatever its alpha,
        // adds nothing.
        UnityEngine.Color32 color = rawType.Color;
        if (color.r != 255 || color.g != 255 || color.b != 255)
        {
            Rendering.AddColor(rawType.ItemIndex, color);
        }

        if (rawType.SideAll != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.All, TerrainMaterial.GetUVs(rawType.SideAll));
        }
        if (rawType.SideXPlus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.XPlus, TerrainMaterial.GetUVs(rawType.SideXPlus));
        }
        if (rawType.SideXMinus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.XMinus, TerrainMaterial.GetUVs(rawType.SideXMinus));
        }
        if (rawType.SideYPlus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.YPlus, TerrainMaterial.GetUVs(rawType.SideYPlus));
        }
        if (rawType.SideYMinus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.YMinus, TerrainMaterial.GetUVs(rawType.SideYMinus));
        }
        if (rawType.SideZPlus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.ZPlus, TerrainMaterial.GetUVs(rawType.SideZPlus));
        }
        if (rawType.SideZMinus != null)
        {
            Rendering.AddUV(rawType.ItemIndex, Rendering.BlockSide.ZMinus, TerrainMaterial.GetUVs(rawType.SideZMinus));
        }

        // Rotation names left null keep the default index 0 in RotatableSubTypes.
        if (rawType.IsRotatable)
        {
            Rotatable[rawType.ItemIndex] = true;

            RotatableSubTypes subtypes = new RotatableSubTypes();

            if (rawType.RotatedXPlus != null)
                subtypes.typeXPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXPlus);
            if (rawType.RotatedXMinus != null)
                subtypes.typeXMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXMinus);
            if (rawType.RotatedZPlus != null)
                subtypes.typeZPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZPlus);
            if (rawType.RotatedZMinus != null)
                subtypes.typeZMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZMinus);

            // Dictionary.Add throws if the same index is registered twice without a Clear in
            // between.
            RotatableData.Add(rawType.ItemIndex, subtypes);
        }

        // The custom data node is optional. With a mesh but no node, LoadMesh gets a null colour
        // node.
        Welremex.JSON.JSONNode rawNode = rawType.CustomDataNode;
        if (rawType.Mesh != null)
        {
            Welremex.JSON.JSONNode colorNode = null;
            if (rawNode != null)
                rawNode.TryGetChild("colors", out colorNode);

            Rendering.LoadMesh(rawType.ItemIndex, rawType.Mesh, colorNode);
        }

        // Any "torches" child, whatever its content, attaches the light add and remove callbacks,
        // both on the main thread only.
        if (rawNode != null && rawNode.HasChild("torches"))
        {
            ActionTable[rawType.ItemIndex] = new ItemAction(LightWrappers.Add, true, LightWrappers.Remove, true);
            RequiresSpecialAction[rawType.ItemIndex] = true;
        }

        if (rawType.CollidePlayer && rawType.BoxColliders != null)
        {
            // A ray is cast from y = 0.5 straight down through each collider, with each box
            // widened by 0.25 in x and z. The nearest hit gives the surface height. For example, a
            // top face at y = 0.3 is hit at 0.2, so the offset is 1 - 0.2 = 0.8. If no box is hit,
            // shortest stays 1 and the offset is 0.
            float shortest = 1f;
            for (int i = 0; i < rawType.BoxColliders.Count; i++)
            {
                UnityEngine.Bounds bounds = new UnityEngine.Bounds();
                bounds.SetMinMax(rawType.BoxColliders[i].Min, rawType.BoxColliders[i].Max);
                bounds.size += new UnityEngine.Vector3(0.25f, 0f, 0.25f);
                float hit = 0f;
                if (bounds.IntersectRay(new UnityEngine.Ray(UnityEngine.Vector3.up / 2, UnityEngine.Vector3.down), out hit))
                    shortest = Welremex.Math.Min(shortest, hit);
            }
            NPCHeightOffsets[rawType.ItemIndex] = 1f - shortest;
        }
    }

    /// <summary>
    /// Types without a stored offset, including types that don't collide with players, return 0.
    /// </summary>
    public static float GetNPCHeightOffset(ushort type)
    {
        float toReturn;
        if (NPCHeightOffsets.TryGetValue(type, out toReturn))
            return toReturn;
        return 0f;
    }

    /// <summary>
    /// Index 0 has no icon. An unknown type, or a type without an icon, falls back to the
    /// ErrorMissing block's icon.
    /// </summary>
    public static UnityEngine.Texture2D GetIconByType(ushort type)
    {
        if (type == 0)
        {
            return null;
        }

        ItemTypes.ItemType itemType;
        string path;
        if (ItemTypes.TryGetType(type, out itemType))
        {
            if (itemType.Icon == null)
            {
                path = ItemTypes.GetType(BuiltinBlocks.ErrorMissing).Icon;
            }
            else
            {
                path = itemType.Icon;
            }
        }
        else
        {
            path = ItemTypes.GetType(BuiltinBlocks.ErrorMissing).Icon;
        }

        return GetIconByPath(path);
    }

    /// <summary>
    /// Falls back to the shared error icon after logging a warning, and returns null only if that
    /// icon is missing too.
    /// </summary>
    public static UnityEngine.Texture2D GetIconByPath(string path)
    {
        UnityEngine.Texture2D toReturn;
        if (FileTable.TryGetByPath(path, out toReturn))
        {
            return toReturn;
        }

        Log.WriteWarning("Icon {0} not found", path);
        if (FileTable.TryGetByPath("gamedata/textures/icons/error.png", out toReturn))
        {
            return toReturn;
        }
        return null;
    }

    /// <summary>
    /// The removal sound plays first. A destructible type then goes through GameAction.MakeBlock.
    /// Any other type instead rolls each of its drops independently.
    /// </summary>
    public static void OnDestroy(ref Shared.PlayerClickedData data)
    {
        if (ItemTypes.GetType(data.typeHit).OnRemoveAudio != null)
            AudioManager.Play(data.VoxelHit.Vector, ItemTypes.GetType(data.typeHit).OnRemoveAudio, 1f);
        
        if (ItemTypes.GetType(data.typeHit).IsDestructible)
        {
            GameAction.MakeBlock(ref data, true);
        }
        else
        {
            var drops = ItemTypes.GetType(data.typeHit).OnRemoveItems;
            if (drops != null)
            {
                for (int i = 0; i < drops.Count; i++)
                {
                    // NextDouble is below 1, so a chance of 1 or more always drops the item and a
                    // chance of 0 almost never does.
                    if (Welremex.Random.NextDouble() <= drops[i].chance)
                    {
                        InventoryItem toAdd = drops[i].item;
                        // toAdd is passed by ref, so Stockpile receives whatever value it holds
                        // after the failed inventory add.
                        if (!Inventory.Add(ref toAdd))
                        {
                            Stockpile.Add(toAdd);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registers the mesh and fires the add action for a block of this type at the position.
    /// isMainThread decides whether a main-thread-only action runs now or is queued.
    /// </summary>
    public static void SpecialLoad(Vector3Int position, ushort type, bool isMainThread)
    {
        if (HasCustomMesh[type])
        {
            WorldRenderer.AddMeshedBlock(position, type);
        }

        ItemAction found;
        if (ActionTable.TryGetValue(type, out found))
        {
            found.InvokeAdd(position, type, isMainThread);
        }
    }

    /// <summary>
    /// position does not need to be in the chunk
    /// </summary>
    public static void SpecialRemove(Vector3Int position, ushort type, bool isMainThread)
    {
        if (HasCustomMesh[type])
        {
            WorldRenderer.RemoveMeshesBlock(position, type);
        }

        ItemAction found;
        if (ActionTable.TryGetValue(type, out found))
        {
            found.InvokeRemove(position, type, isMainThread);
        }
    }
}
