using System.Collections.Generic;
using General.Networking;
using Shared;
using UnityEngine;
using UnityEngine.Rendering;
using Welremex.Selecting;
using Vector3Int = Welremex.Vector3Int;

namespace Welremex.AI.Areas
{
	/// <summary>
	/// One of the player's area jobs, from its lowest to its highest block (both inside); default: no area.
	/// </summary>
	public struct Area : System.IEquatable<Area>
	{
		public readonly Vector3Int Minimum;
		public readonly Vector3Int Maximum;
		public readonly EAreaMeshType MeshType;
		public readonly EAreaType AreaType;
		readonly bool isValid;

		public Area(Vector3Int minimum, Vector3Int maximum, EAreaMeshType meshType, EAreaType areaType)
		{
			Minimum = minimum;
			Maximum = maximum;
			MeshType = meshType;
			AreaType = areaType;
			isValid = true;
		}

		public bool IsValid { get { return isValid; } }

		/// <summary>From the lowest block's center to the highest block's center, in real positions.</summary>
		public Bounds Bounds
		{
			get
			{
				Bounds bounds = new Bounds();
				bounds.SetMinMax(Minimum.Vector, Maximum.Vector);
				return bounds;
			}
		}

		public bool Contains(Vector3Int position)
		{
			return isValid
				&& position.x >= Minimum.x && position.x <= Maximum.x
				&& position.y >= Minimum.y && position.y <= Maximum.y
				&& position.z >= Minimum.z && position.z <= Maximum.z;
		}

		public bool Equals(Area other)
		{
			return isValid == other.isValid && Minimum == other.Minimum && Maximum == other.Maximum;
		}
	}

	/// <summary>
	/// The player's area jobs, as the server sends them (raw ClientMessageType 15, AreaJobs, on RequestAreaData and after
	/// each change): their frames show while the command tool or a crate is selected; one can be highlighted (the area
	/// the area popup is about) and removed.
	/// </summary>
	[ModLoader.ModManager]
	public static class AreaTracker
	{
		const int RENDERPASS_MAX = 16;

		static readonly Color FrameColor = Color.green;
		static readonly Color HighlightColor = Color.red;

		static readonly List<Area> areas = new List<Area>();
		static readonly List<Selection> frames = new List<Selection>();
		static bool isActive;
		static Area highlighted;

		static MaterialPropertyBlock propertyBlock;
		static readonly Vector4[] passMinimums = new Vector4[RENDERPASS_MAX];
		static readonly Vector4[] passMaximums = new Vector4[RENDERPASS_MAX];
		static int prop_AreaPassCount = Shader.PropertyToID("_AreaPassCount");
		static int prop_AreaPassMinimums = Shader.PropertyToID("_AreaPassMinimums");
		static int prop_AreaPassMaximums = Shader.PropertyToID("_AreaPassMaximums");

		/// <summary>
		/// Asks the server for the player's areas.
		/// </summary>
		public static void RequestUpdate()
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.RequestAreaData);
				ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		/// <summary>
		/// ClientMessageType.AreaJobs (15): variable uint count, then per area: variable Vector3Int minimum and maximum,
		/// byte EAreaMeshType, byte EAreaType.
		/// </summary>
		public static void ReceiveAreas(ByteReader reader)
		{
			uint count = reader.ReadVariableUInt();
			areas.Clear();
			for (uint i = 0; i < count; i++)
			{
				Vector3Int minimum = new Vector3Int(reader.ReadVariableInt(), reader.ReadVariableInt(), reader.ReadVariableInt());
				Vector3Int maximum = new Vector3Int(reader.ReadVariableInt(), reader.ReadVariableInt(), reader.ReadVariableInt());
				EAreaMeshType meshType = (EAreaMeshType)reader.ReadU8();
				EAreaType areaType = (EAreaType)reader.ReadU8();
				areas.Add(new Area(minimum, maximum, meshType, areaType));
			}
			if (highlighted.IsValid && !areas.Contains(highlighted))
			{
				highlighted = default(Area);
			}
			RefreshFrames();
		}

		/// <summary>
		/// The area holding the block, if any.
		/// </summary>
		public static bool TryGetAreaAt(Vector3Int position, out Area area)
		{
			for (int i = 0; i < areas.Count; i++)
			{
				if (areas[i].Contains(position))
				{
					area = areas[i];
					return true;
				}
			}
			area = default(Area);
			return false;
		}

		/// <summary>
		/// Shows or hides the areas' frames (the command tool or a crate is selected).
		/// </summary>
		public static void SetActive(bool state)
		{
			isActive = state;
			for (int i = 0; i < frames.Count; i++)
			{
				if (frames[i] != null)
				{
					frames[i].SetActive(state);
				}
			}
		}

		public static void HighlightArea(Area area)
		{
			highlighted = area;
			RefreshFrames();
		}

		/// <summary>
		/// The area is no longer highlighted (if it was).
		/// </summary>
		public static void ResetHighlightArea(Area area)
		{
			if (highlighted.IsValid && highlighted.Equals(area))
			{
				highlighted = default(Area);
				RefreshFrames();
			}
		}

		/// <summary>
		/// Asks the server to remove the area; it answers with the areas left.
		/// </summary>
		public static void RemoveArea(Area area)
		{
			ResetHighlightArea(area);
			if (!area.IsValid)
			{
				return;
			}
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.SelectionMade);
				builder.Write((ushort)SelectionType.AreaDeletion);
				builder.Write(area.Minimum);
				ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		static void RefreshFrames()
		{
			while (frames.Count > areas.Count)
			{
				Selection last = frames[frames.Count - 1];
				frames.RemoveAt(frames.Count - 1);
				if (last != null)
				{
					last.OnDestroy();
				}
			}
			for (int i = 0; i < areas.Count; i++)
			{
				if (i == frames.Count)
				{
					frames.Add(Selection.New());
				}
				else if (frames[i] == null)
				{
					frames[i] = Selection.New();
				}
				Selection frame = frames[i];
				frame.Set(areas[i].MeshType, areas[i].Bounds);
				frame.SetColor(highlighted.Equals(areas[i]) ? HighlightColor : FrameColor);
				frame.SetActive(isActive);
			}
		}

		/// <summary>
		/// The lights' pass (CustomLightRenderer): while the frames show, lights up the areas in view (up to 16).
		/// </summary>
		public static void RenderPass(Plane[] frustum, CommandBuffer buffer, Vector3 playerPos)
		{
			if (!isActive || areas.Count == 0 || GameManager.Instance == null || GameManager.Instance.AreaHighlightMaterial == null)
			{
				return;
			}
			if (propertyBlock == null)
			{
				propertyBlock = new MaterialPropertyBlock();
			}
			else
			{
				propertyBlock.Clear();
			}

			int passCount = 0;
			for (int i = 0; i < areas.Count && passCount < RENDERPASS_MAX; i++)
			{
				Vector3 minimum = FloatingOrigin.RealToFake(areas[i].Minimum).Vector - new Vector3(0.5f, 0.5f, 0.5f);
				Vector3 maximum = FloatingOrigin.RealToFake(areas[i].Maximum).Vector + new Vector3(0.5f, 0.5f, 0.5f);
				Bounds bounds = new Bounds();
				bounds.SetMinMax(minimum, maximum);
				if (GeometryUtility.TestPlanesAABB(frustum, bounds))
				{
					passMinimums[passCount] = minimum;
					passMaximums[passCount] = maximum;
					passCount++;
				}
			}
			if (passCount == 0)
			{
				return;
			}

			propertyBlock.SetFloat(prop_AreaPassCount, passCount);
			propertyBlock.SetVectorArray(prop_AreaPassMinimums, passMinimums);
			propertyBlock.SetVectorArray(prop_AreaPassMaximums, passMaximums);
			buffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, 10f * Vector3.one),
				GameManager.Instance.AreaHighlightMaterial, 0, 0, propertyBlock);
		}

		/// <summary>
		/// Leaving the game: the areas and their frames go.
		/// </summary>
		public static void Release()
		{
			areas.Clear();
			for (int i = 0; i < frames.Count; i++)
			{
				if (frames[i] != null)
				{
					frames[i].OnDestroy();
				}
			}
			frames.Clear();
			isActive = false;
			highlighted = default(Area);
		}
	}
}
