/*
 * Draws a frame mesh around an axis-aligned box selection and keeps it placed correctly when the
 * floating origin moves. New builds the GameObject with its renderer setup and registers it with
 * SelectionTracker, and OnDestroy unregisters it. Set rebuilds the mesh only when the bounds
 * change. It anchors the object at a chunk position derived from the box's minimum corner and
 * stores that real position, so UpdatePosition can convert it again after an origin shift. A
 * single static property block is cleared and refilled on every color change.
 */
using Welremex.Meshing;
using System.Collections.Generic;
using UnityEngine;

namespace Welremex.Selecting
{
    public class Selection : MonoBehaviour
    {
        /// <summary>
        /// True for flat boxes: a height under 0.1 counts as 2D, so a box of height 0.05 is 2D and
        /// one of height 1 is not.
        /// </summary>
        public bool Is2D
        {
            get
            {
                return bounds.size.y < 0.1f;
            }
        }

        /// <summary>
        /// Shared parent for every selection object, created on the first call to New.
        /// </summary>
        private static GameObject objectParent;
        private Bounds bounds;
        /// <summary>
        /// Kept in real coordinates so the displayed position can be recomputed from it whenever
        /// the origin shifts.
        /// </summary>
        private Vector3 realPosition;

        /// <summary>
        /// Also called directly by SelectionTracker.Clear, so this one path both unregisters the
        /// selection and destroys its object.
        /// </summary>
        public void OnDestroy()
        {
            SelectionTracker.Remove(this);
            Destroy(gameObject);
        }

        public void UpdatePosition()
        {
            gameObject.transform.position = FloatingOrigin.RealToFake(realPosition);
        }

        public void SetColor(Color color)
        {
            // The property block is static and shared, so it is cleared first so that only this
            // color gets applied.
            selectionPropertyBlock.Clear();
            selectionPropertyBlock.SetColor("_SelectionAlbedo", color);
            gameObject.GetComponent<Renderer>().SetPropertyBlock(selectionPropertyBlock);
        }

        public void SetTransparent(bool state)
        {
            gameObject.GetComponent<MeshRenderer>().sharedMaterial = (state ? GameManager.Instance.VoxelSelectionMaterialTransparent : GameManager.Instance.VoxelSelectionMaterial);
        }

        public void SetActive(bool state)
        {
            // Only toggles when the state actually differs.
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);
        }    

        /// <summary>
        /// Returns true when the mesh was rebuilt and false when the bounds match the current ones.
        /// Passing equal bounds with a different type therefore does not change the mesh or
        /// material.
        /// </summary>
        public bool Set(Shared.EAreaMeshType type, Bounds boundsTest)
        {
            if(bounds != boundsTest)
            {
                bounds = boundsTest;

                // The object is anchored at the chunk position that ToChunk gives for the box's
                // minimum corner, not at the corner itself.
                Vector3Int realPosTest = new Vector3Int(bounds.min).ToChunk();

                gameObject.transform.position = FloatingOrigin.RealToFake(realPosTest).Vector;
                realPosition = realPosTest.Vector;
                gameObject.SetActive(true);

                MeshFilter selectionMeshFilter = gameObject.GetComponent<MeshFilter>();
                // The previous mesh was generated for this object alone, so it is destroyed before
                // being replaced.
                if (selectionMeshFilter.sharedMesh != null)
                    Destroy(selectionMeshFilter.sharedMesh);

                MeshRenderer meshRenderer = gameObject.GetComponent<MeshRenderer>();
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // The bounds are shifted by minus the anchor, so the mesh vertices are local to
                // the object's transform. For example, with an anchor at (16,0,16), bounds
                // starting at (18,0,16) start at (2,0,0) in the mesh.
                Bounds boundsRelative = Extensions.Shift(bounds, -realPosTest.Vector);

                switch (type)
                {
                    case Shared.EAreaMeshType.ThreeD:
                        selectionMeshFilter.sharedMesh = Welremex.Meshing.MeshGenerator.Frame3D.Make(boundsRelative, 0.01f);
                        meshRenderer.sharedMaterial = GameManager.Instance.VoxelSelectionMaterial;
                        break;

                    case Shared.EAreaMeshType.ThreeDActive:
                        selectionMeshFilter.sharedMesh = Welremex.Meshing.MeshGenerator.Frame3D.Make(boundsRelative, 0.01f);
                        meshRenderer.sharedMaterial = GameManager.Instance.VoxelSelectionMaterialTransparent;
                        break;

                    case Shared.EAreaMeshType.TwoD:
                        selectionMeshFilter.sharedMesh = Welremex.Meshing.MeshGenerator.Frame2D.Make(boundsRelative, 0.1f, -0.03f);
                        meshRenderer.sharedMaterial = GameManager.Instance.VoxelSelectionMaterial;
                        break;

                    case Shared.EAreaMeshType.TwoDActive:
                        selectionMeshFilter.sharedMesh = Welremex.Meshing.MeshGenerator.Frame2D.Make(boundsRelative, 0.1f, -0.03f);
                        meshRenderer.sharedMaterial = GameManager.Instance.VoxelSelectionMaterialTransparent;
                        break;

                    // The choice depends on the box height: for example, 1.0 is above 0.5 and gets
                    // the 3D frame, while 0.5 or less falls back to the flat 2D frame.
                    case Shared.EAreaMeshType.AutoSelect:
                        if (bounds.size.y > 0.5f)
                            goto case Shared.EAreaMeshType.ThreeD;
                        goto case Shared.EAreaMeshType.TwoD;

                    case Shared.EAreaMeshType.AutoSelectActive:
                        if (bounds.size.y > 0.5f)
                            goto case Shared.EAreaMeshType.ThreeDActive;
                        goto case Shared.EAreaMeshType.TwoDActive;

                    default:
                        Log.WriteWarning("Unexpected selection type: {0}", type);
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Created lazily in New and reused by every selection for its color changes.
        /// </summary>
        static MaterialPropertyBlock selectionPropertyBlock = null;

        public static Selection New()
        {
            if (selectionPropertyBlock == null)
                selectionPropertyBlock = new MaterialPropertyBlock();

            if (objectParent == null)
                objectParent = new GameObject("SelectionParent");

            GameObject gameObject = new GameObject();
            gameObject.transform.SetParent(objectParent.transform);

            // The object is placed on layer 9.
            gameObject.layer = 9;
            gameObject.AddComponent<MeshFilter>();

            MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = GameManager.Instance.VoxelSelectionMaterial;

            selectionPropertyBlock.Clear();
            // Every new selection starts green until SetColor is called.
            selectionPropertyBlock.SetColor("_SelectionAlbedo", Color.green);
            meshRenderer.SetPropertyBlock(selectionPropertyBlock);

            meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbesAndSkybox;
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            Selection selection = gameObject.AddComponent<Selection>();
            SelectionTracker.Add(selection);

            return selection;
        }
    }
}
