/*
 * Handles what the held item does each frame while the player looks at a block. Hovering.Update
 * raycasts from the player and passes the hit to the command tool, to the save tool's selection
 * preview, or to a rotation marker for rotatable blocks. Rotating keeps one shared facing that
 * Rotate cycles and that both GetRotatedType and the marker drawing read. SaveTool works in two
 * clicks: the first SetPosition stores a corner, and the second exports the blocks strictly
 * between the two corners as JSON and clears the corner. SetHover outlines that region while a
 * corner is stored.
 */
using BlockTypes.Builtin;
using Welremex;
using Shared;
using UnityEngine;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Welremex.JSON;
using Math = Welremex.Math;

namespace Welremex.Tools
{
	public static class Hovering
	{
		public static void Update()
		{
			//Special case for commandtool, needed to allow selection of floating blocks
			if (Inventory.GetSelectedType() == BuiltinBlocks.CommandTool)
			{
				// While a farm is being made, the ray only hits voxels. Otherwise it stops at
				// hover collisions, which lets floating blocks be picked.
				VoxelPhysics.RayCastType scanMode = ToolJobs.IsMakingFarm ? VoxelPhysics.RayCastType.Voxels : VoxelPhysics.RayCastType.HoverCollisions;
				if (PlayerBody.TryRaycast(scanMode, out VoxelRayCastHit rayCastHit))
				{
					ToolJobs.OnHover(rayCastHit.VoxelBuild, rayCastHit.voxelHit, true);
				}
				else
				{
					// On a miss, the point BuildDistance along the camera's forward direction is
					// turned into a voxel and passed as both positions, with the hit flag false.
					Vector3Int hitPos = new Vector3Int(PlayerBody.Forward * ServerProvidedSettings.Instance.BuildDistance + PlayerBody.PositionRealCamera);
					ToolJobs.OnHover(hitPos, hitPos, false);
				}
			}
			else if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.AllTypesBehindWater, out VoxelRayCastHit rayCastHit))
			{
				OnHover(Inventory.GetSelectedType(), rayCastHit);
			}
		}

		private static void OnHover(ushort type, VoxelRayCastHit hit)
		{
			if (hit.rayHitType != Shared.RayHitType.Block)
				return;
			ManagementObject.SetVoxelSelection(hit.voxelBoundsHit);

			if (type == BuiltinBlocks.SaveTool)
				SaveTool.SetHover(hit.VoxelBuild);

			// The marker is drawn only if the block below the build position could be read and the
			// type is rotatable. If the type needs a base, that block below must also be solid.
			Vector3Int posBelowFacing = hit.VoxelBuild;
			if (
				Data.World.TryIsSolid(posBelowFacing.Add(0, -1, 0), out bool belowIsSolid)
				&& ItemTypesClient.Rotatable[type]
				)
			{
				if(!ItemTypes.GetType(type).NeedsBase || belowIsSolid)
					Rotating.OnHoverRotatable(hit.VoxelBuild, UnityEngine.Color.green);
			}
		}
	}

	public static class Rotating
	{
		private enum RotationSide
		{
			XPositive,
			ZPositive,
			XNegative,
			ZNegative
		}

		/// <summary>
		/// Shared across frames and callers, so the chosen facing persists until Rotate is called
		/// again.
		/// </summary>
		private static RotationSide rotationSide = RotationSide.XPositive;
		private static Mesh markerMesh;
		private static Material markerMaterial;
		private static MaterialPropertyBlock markerProperties;

		public static void Rotate()
		{
			// Cycles XPositive, ZPositive, XNegative, ZNegative. The modulo wraps ZNegative (3 + 1
			// = 4) back to 0.
			rotationSide = (RotationSide)(((int)rotationSide + 1) % 4);
		}

		public static ushort GetRotatedType(ushort type)
		{
			ItemTypesClient.RotatableSubTypes colors = ItemTypesClient.RotatableData[type];

			switch (rotationSide)
			{
				case RotationSide.XNegative:
					return colors.typeXMinus;
				case RotationSide.XPositive:
					return colors.typeXPlus;
				case RotationSide.ZNegative:
					return colors.typeZMinus;
				case RotationSide.ZPositive:
					return colors.typeZPlus;
			}

			// Reached only if rotationSide holds a value outside the four named sides.
			return type;
		}

		public static void OnHoverRotatable(Vector3Int voxel, UnityEngine.Color color)
		{
			// All three marker resources are created together on first use, with markerMesh
			// serving as the flag.
			if (markerMesh == null)
			{
				markerMesh = GameManager.Instance.RotationMesh;
				markerProperties = new MaterialPropertyBlock();
				markerMaterial = new Material(Shader.Find("Custom/PBSSimple"));
			}

			// Cleared each call so that only the color passed this time is applied.
			markerProperties.Clear();
			markerProperties.SetColor("_SelectionAlbedo", color.gamma);

			Quaternion markerRotation;
			switch (rotationSide)
			{
				case RotationSide.XNegative:
					markerRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
					break;
				case RotationSide.XPositive:
					markerRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
					break;
				case RotationSide.ZNegative:
					markerRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
					break;
				default:
					markerRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
					break;
			}

			// Drawn on layer 9 at the voxel, after conversion to floating-origin coordinates.
			Graphics.DrawMesh(markerMesh, FloatingOrigin.RealToFake(voxel.Vector), markerRotation, markerMaterial, 9, null, 0, markerProperties);
		}
	}

	public static class SaveTool
	{
		/// <summary>
		/// invalidPos means no first corner has been chosen yet.
		/// </summary>
		private static Vector3Int savedPosition = Vector3Int.invalidPos;
		private static Mesh mesh;
		private static Material material;

		public static void SetPosition(Vector3Int position)
		{
			if (savedPosition.IsValid)
			{
				try
				{
					// Both corners' chunks must be loaded. The early return still runs the finally
					// block, so the selection is cleared.
					if (Data.World.GetChunk(position.ToChunk()) == null)
					{
						PrintText(string.Format("Ignored savetool; position {0} isn't loaded", position));
						return;
					}
					if (Data.World.GetChunk(savedPosition.ToChunk()) == null)
					{
						PrintText(string.Format("Ignored savetool; position {0} isn't loaded", savedPosition));
						return;
					}
					JSONNode jsonNode = new JSONNode(NodeType.Array);
					GetBlocks(savedPosition, position, jsonNode);
					if(jsonNode.ChildCount > 0)
					{
						// The file is named by the local time, to the second. If Serialize returns
						// false, no message is printed.
						if (Welremex.JSON.JSON.Serialize(string.Format("gamedata/structures/{0}.json", System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")), jsonNode, 2))
						{
							PrintText(string.Format("Saved structure with {0} blocks", jsonNode.ChildCount));
						}
					}
					else
					{
						PrintText("Saved 0 blocks");
					}
				}
				finally
				{
					// Runs on success, early return or exception, so the next click always starts
					// a new selection.
					Reset();
				}
			}
			else
			{
				savedPosition = position;
				PrintText("Selected first position: " + position.ToString());
			}
		}

		public static void SetHover(Vector3Int position)
		{
			if (savedPosition.IsValid)
			{
				if (mesh == null)
				{
					// The cube mesh is taken from a temporary primitive, which is then destroyed.
					GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
					mesh = obj.GetComponent<MeshFilter>().mesh;
					material = new Material(Shader.Find("Custom/PBSSimple"));
					GameObject.Destroy(obj);
				}
				Vector3Int min = Vector3Int.Min(position, savedPosition);
				Vector3Int max = Vector3Int.Max(position, savedPosition);
				// Bounds are exclusive, so the corner blocks and the planes through them are left
				// out. For example, corners at x = 0 and x = 4 cover x = 1 to 3, and corners one
				// apart cover nothing.
				for (int x = min.x + 1; x < max.x; x++)
					for (int y = min.y + 1; y < max.y; y++)
						for (int z = min.z + 1; z < max.z; z++)
						{
							if (Data.World.TryGetTypeAt(new Vector3Int(x, y, z), out ushort typeAt) && typeAt != 0)
							{
							var pos = FloatingOrigin.RealToFake(new Vector3Int(x, y, z)).Vector;
							// Scaled to 1.1 so that the drawn cube encloses the block.
							Graphics.DrawMesh(mesh,
								Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * 1.1f), material, 0);
							}
						}
			}
		}

		public static void Reset()
		{
			savedPosition = Vector3Int.invalidPos;
		}

		private static void PrintText(string text)
		{
			ChatBox.AddText(text);
		}

		private static void GetBlocks(Vector3Int a, Vector3Int b, JSONNode storage)
		{
			Vector3Int min = Vector3Int.Min(a, b);
			Vector3Int max = Vector3Int.Max(a, b);
			// The midpoint in x and z comes from a right shift, which rounds down. y is the lowest
			// included layer. For min (0,10,0) and max (4,15,6), center is (2,11,3), so block
			// (1,11,1) is saved as (-1,0,-2).
			Vector3Int center = new Vector3Int((min.x + max.x) >> 1, min.y + 1, (min.z + max.z) >> 1);
			for (int x = min.x + 1; x < max.x; x++)
				for (int y = min.y + 1; y < max.y; y++)
					for (int z = min.z + 1; z < max.z; z++)
					{
						Vector3Int index = new Vector3Int(x, y, z);
						if (Data.World.TryGetTypeAt(index, out ushort typeAt) && typeAt != 0)
							storage.AddToArray(GetNode(index - center, typeAt));
					}
		}

		private static JSONNode GetNode(Vector3Int position, ushort type)
		{
			// Each entry holds the offset from center as x, y, z and the type's name as t.
			return new JSONNode(NodeType.Object).
				SetAs("x", position.x).
				SetAs("y", position.y).
				SetAs("z", position.z).
				SetAs("t", ItemTypes.IndexLookup.GetName(type));
		}
	}
}
