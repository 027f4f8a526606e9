using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using General.Networking;
using Shared;
using UnityEngine;
using Welremex.AI.Areas;
using Welremex.JSON;
using Welremex.Selecting;
using Vector3Int = Welremex.Vector3Int;

namespace Welremex.Tools
{
	/// <summary>
	/// The command tool: makes area jobs. The job popup ("ToolJob") picks the kind of area (SetAreaType) and for builders
	/// and diggers the block (SelectedItem); a right click sets the first corner, the next one the second corner and
	/// sends the area (ServerMessageType.SelectionMade; the area job is named "welremex." and the lower-case EAreaType).
	/// A left click cancels an area being made, else shows the area pointed at ("AreaSelection") or the job popup.
	/// Farms (every kind but builder and digger areas) are flat, one block high, on top of the blocks.
	/// </summary>
	public static class ToolJobs
	{
		static bool hasAreaType;
		static EAreaType areaType;
		static Vector3Int firstCorner = Vector3Int.invalidPos;
		static Selection preview;

		/// <summary>
		/// The block a builder area builds with or a digger area digs out; none: an area without it.
		/// </summary>
		public static InventoryItem SelectedItem;

		/// <summary>
		/// Whether the kind of area being made is a flat farm, lined up on the block grid (VoxelPhysics.RayCastType.Voxels).
		/// </summary>
		public static bool IsMakingFarm { get { return hasAreaType && IsFlat(areaType); } }

		static bool IsFlat(EAreaType type)
		{
			return type != EAreaType.BuilderArea && type != EAreaType.DiggerSpecial;
		}

		public static void SetAreaType(EAreaType type)
		{
			hasAreaType = true;
			areaType = type;
			SelectedItem = InventoryItem.Empty;
			ClearSelection();
		}

		public static void OnLeftClick(ref PlayerClickedData data)
		{
			data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
			if (firstCorner.IsValid)
			{
				ClearSelection();
				return;
			}
			Area area;
			if (data.rayCastHit.rayHitType == RayHitType.Block
				&& (AreaTracker.TryGetAreaAt(data.VoxelHit, out area) || AreaTracker.TryGetAreaAt(data.VoxelBuild, out area)))
			{
				data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
				AreaTracker.HighlightArea(area);
				PopupAreaSelection.SetArea(area);
				ManagementObject.ActivatePopup("AreaSelection");
				return;
			}
			data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
			ManagementObject.ActivatePopup("ToolJob");
		}

		public static void OnRightClick(Vector3Int buildPos, Vector3Int hitPos, ref PlayerClickedData data)
		{
			if (data.isHolding)
			{
				return; // one corner a click, however long the button is held
			}
			if (!hasAreaType)
			{
				ManagementObject.ActivatePopup("ToolJob");
				return;
			}
			Vector3Int corner = GetCorner(buildPos, hitPos);
			if (!firstCorner.IsValid)
			{
				firstCorner = corner;
				ShowPreview(corner);
				return;
			}
			SendArea(firstCorner, corner);
			ClearSelection();
		}

		/// <summary>
		/// Where the player points (hitSomething: at a block, else at a spot in the air): the area being made follows.
		/// </summary>
		public static void OnHover(Vector3Int buildPos, Vector3Int hitPos, bool hitSomething)
		{
			if (firstCorner.IsValid)
			{
				ShowPreview(GetCorner(buildPos, hitPos));
			}
		}

		/// <summary>
		/// Stops making an area (another item got selected, or cancelled).
		/// </summary>
		public static void ClearSelection()
		{
			firstCorner = Vector3Int.invalidPos;
			if (preview != null)
			{
				preview.SetActive(false);
			}
			if (InGameMenu.Instance != null)
			{
				ManagementObject.ShowSelectionSize(false);
			}
		}

		/// <summary>
		/// A new connection: no kind of area picked.
		/// </summary>
		public static void Reset()
		{
			hasAreaType = false;
			SelectedItem = InventoryItem.Empty;
			firstCorner = Vector3Int.invalidPos;
			preview = null;
		}

		static Vector3Int GetCorner(Vector3Int buildPos, Vector3Int hitPos)
		{
			// diggers dig out the blocks pointed at; builders and farms take the places in front of them
			return hasAreaType && areaType == EAreaType.DiggerSpecial ? hitPos : buildPos;
		}

		static void GetMinMax(Vector3Int a, Vector3Int b, out Vector3Int min, out Vector3Int max)
		{
			min = Vector3Int.Min(a, b);
			max = Vector3Int.Max(a, b);
			if (IsFlat(areaType))
			{
				min.y = firstCorner.y;
				max.y = firstCorner.y;
			}
		}

		static void ShowPreview(Vector3Int corner)
		{
			Vector3Int min, max;
			GetMinMax(firstCorner, corner, out min, out max);
			if (preview == null)
			{
				preview = Selection.New();
			}
			Bounds bounds = new Bounds();
			bounds.SetMinMax(min.Vector, max.Vector);
			preview.Set(IsFlat(areaType) ? EAreaMeshType.TwoDActive : EAreaMeshType.ThreeDActive, bounds);
			preview.SetActive(true);

			if (InGameMenu.Instance != null)
			{
				Vector3Int size = max - min + Vector3Int.one;
				ManagementObject.ShowSelectionSize(true);
				ManagementObject.SetSelectionText(string.Format("{0} x {1} x {2}", size.x, size.y, size.z));
			}
		}

		static void SendArea(Vector3Int a, Vector3Int b)
		{
			Vector3Int min, max;
			GetMinMax(a, b, out min, out max);
			string identifier = "welremex." + areaType.ToString().ToLowerInvariant();
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.SelectionMade);
				if (SelectedItem.Type != 0)
				{
					builder.Write((ushort)SelectionType.MakeAreaWithSubArgument);
					builder.Write(identifier);
					builder.Write(new JSONNode(NodeType.Object).SetAs("type", ItemTypes.IndexLookup.GetName(SelectedItem.Type)));
				}
				else
				{
					builder.Write((ushort)SelectionType.MakeArea);
					builder.Write(identifier);
				}
				builder.Write(min);
				builder.Write(max);
				ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
			Log.Write("Command tool: asked for a {0} area from {1} to {2}", identifier, min, max);
		}
	}
}
