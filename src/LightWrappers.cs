/*
 * Keeps client-side torch lights and torch sounds in step with placed blocks. Add reads a block
 * type's "torches" custom data once and caches it per type, builds one or two CustomLights,
 * registers them with AudioManager and CustomLightRenderer, and files the pair under its quarter
 * region and exact position. Remove undoes this, and drops a region once it is empty.
 * UpdateLightsCovering and CheckAudioNear visit only the quarter regions near a box or the player.
 * Release clears the cache and the index.
 */
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

[ModManager]
public static class LightWrappers
{
	/// <summary>
	/// Filled lazily by Add. Types without torch data are never stored, so they are looked up again
	/// on each Add.
	/// </summary>
	private static System.Collections.Generic.Dictionary<ushort, TorchData> TorchDatas;

	public class TorchDataOne
	{
		public float Intensity;
		public float Volume;
		public int Radius;
		public Vector4 Color;
		public Vector3 Offset;

		public TorchDataOne(JSONNode torch)
		{
			// Defaults apply per missing key: intensity 5, volume 0.5, range 16, colour white and
			// a zero offset.
			torch.TryGetAsOrDefault("intensity", out Intensity, 5f);
			torch.TryGetAsOrDefault("volume", out Volume, 0.5f);
			torch.TryGetAsOrDefault("range", out Radius, 16);
			UnityEngine.Color color;
			ColorUtility.TryParseHtmlString(torch.GetAsOrDefault("color", "#ffffff"), out color);
			torch.TryGetAsOrDefault("offsetx", out Offset.x, 0f);
			torch.TryGetAsOrDefault("offsety", out Offset.y, 0f);
			torch.TryGetAsOrDefault("offsetz", out Offset.z, 0f);
			// The parsed colour is converted to linear space and scaled by intensity. With the
			// defaults, white becomes (5,5,5,5).
			Color = color.linear * Intensity;
		}
	}

	private struct TorchData
	{
		public TorchDataOne A, B;

		public TorchData(JSONNode node) : this()
		{
			// Either light may be missing, leaving A or B null.
			if (node.TryGetChild("a", out JSONNode subnode))
				A = new TorchDataOne(subnode);
			if (node.TryGetChild("b", out subnode))
				B = new TorchDataOne(subnode);
		}
	}

	struct LightWrapper
	{
		public CustomLight lightA;
		public CustomLight lightB;

		public void CheckLightA(Bounds bounds)
		{
			if(lightA != null)
				lightA.QueueUpdateIfOverlap(bounds);
		}

		public void CheckLightB(Bounds bounds)
		{
			if (lightB != null)
				lightB.QueueUpdateIfOverlap(bounds);
		}

		public void Destroy()
		{
			if (lightA != null)
			{
				lightA.OnDestroy();
				lightA = null;
			}
			if (lightB != null)
			{
				lightB.OnDestroy();
				lightB = null;
			}
		}
	}

	//QuarterChunkPos,Pos,WrapperObject=Lights on this position
	private static SortedList<Vector3Int, SortedList<Vector3Int, LightWrapper>> wrapperList = new SortedList<Vector3Int, SortedList<Vector3Int, LightWrapper>>(50);

	public static void Release()
	{
		TorchDatas = null;
		wrapperList = new SortedList<Vector3Int, SortedList<Vector3Int, LightWrapper>>(20);
	}

	public static void UpdateNearChunk(Vector3Int chunkPos)
	{
		Bounds bounds = new Bounds();
		// A chunk spans 16 voxels on each axis from chunkPos, so the bounds run from chunkPos to
		// chunkPos+16.
		bounds.SetMinMax(chunkPos.Vector, chunkPos.Vector + new Vector3(16, 16, 16));
		UpdateLightsCovering(bounds);
	}

	public static void UpdateLightsCovering(Vector3Int posInt)
	{
		Bounds bounds = new Bounds();
		bounds.SetMinMax(posInt.Vector, posInt.Add(1, 1, 1).Vector);
		UpdateLightsCovering(bounds);
	}

	public static void CheckAudioNear(Vector3Int player, float sqrMaxRange)
	{
		// The range is rounded up to whole voxels for the region scan. A squared range of 100
		// gives 10, so regions overlapping the player ±10 are visited. Each light is then checked
		// against the exact squared distance.
		int maxRange = Math.CeilToInt(Math.Sqrt(sqrMaxRange));
		Vector3Int start = (player - (Vector3Int.one * maxRange)).ToQuarterRegion();
		Vector3Int end = (player + (Vector3Int.one * maxRange)).ToQuarterRegion();
		Vector3 position = player.Vector;
		for (int x = start.x; x <= end.x; x++)
			for (int y = start.y; y <= end.y; y++)
				for (int z = start.z; z <= end.z; z++)
				{
					Vector3Int index = new Vector3Int(x, y, z);
					if (wrapperList.TryGetValue(index, out SortedList<Vector3Int, LightWrapper> lightGroup))
						for (int i = 0; i < lightGroup.Count; i++)
						{
							LightWrapper wrapper = lightGroup.GetValueAtIndex(i);
							if(wrapper.lightA != null)
								if((wrapper.lightA.Position - position).sqrMagnitude <= sqrMaxRange)
									AudioManager.AddTorch(wrapper.lightA.Position, wrapper.lightA.Data.Volume);
							if (wrapper.lightB != null)
								if ((wrapper.lightB.Position - position).sqrMagnitude <= sqrMaxRange)
									AudioManager.AddTorch(wrapper.lightB.Position, wrapper.lightB.Data.Volume);
						}
				}
	}

	public static void UpdateLightsCovering(Bounds bounds)
	{
		int reach = MaxReach();
		// The box is widened by the largest torch reach so that lights centred outside it whose
		// radius reaches in are still queued. CheckLightA and CheckLightB leave the final overlap
		// test to each light.
		Vector3Int start = (new Vector3Int(bounds.min) - (Vector3Int.one * reach)).ToQuarterRegion();
		Vector3Int end = (new Vector3Int(bounds.max) + (Vector3Int.one * reach)).ToQuarterRegion();
		for (int x = start.x; x <= end.x; x++)
			for (int y = start.y; y <= end.y; y++)
				for (int z = start.z; z <= end.z; z++)
				{
					Vector3Int index = new Vector3Int(x, y, z);
					if (wrapperList.TryGetValue(index, out SortedList<Vector3Int, LightWrapper> lightGroup))
						for (int i = 0; i < lightGroup.Count; i++)
						{
							LightWrapper wrapper = lightGroup.GetValueAtIndex(i);
							wrapper.CheckLightA(bounds);
							wrapper.CheckLightB(bounds);
						}
				}
	}

	private static int MaxReach()
	{
		// Reach is a radius plus its offset length rounded up. Range 16 with offset (0,1.5,0)
		// gives 18. With nothing cached, the reach is 0.
		int reach = 0;
		if (TorchDatas != null)
			foreach (TorchData data in TorchDatas.Values)
			{
				if (data.A != null) reach = Mathf.Max(reach, data.A.Radius + Mathf.CeilToInt(data.A.Offset.magnitude));
				if (data.B != null) reach = Mathf.Max(reach, data.B.Radius + Mathf.CeilToInt(data.B.Offset.magnitude));
			}
		return reach;
	}

	public static void Remove(Vector3Int position, ushort type)
	{
		Vector3Int qRegion = position.ToQuarterRegion();
		if (wrapperList.TryGetValue(qRegion, out SortedList<Vector3Int, LightWrapper> lightGroup) && lightGroup.Contains(position, out int lightIndex))
		{
			LightWrapper current = lightGroup.GetValueAtIndex(lightIndex);
			AudioManager.RemoveTorch(current.lightA.Position);
			if (current.lightB != null) AudioManager.RemoveTorch(current.lightB.Position);
			current.Destroy();
			// Empty groups are removed so later scans don't visit regions that have no lights.
			lightGroup.RemoveAt(lightIndex, 1);
			if (lightGroup.Count == 0)
				wrapperList.Remove(qRegion);
		}
	}

	public static void Add(Vector3Int position, ushort type)
	{
		if (TorchDatas == null)
			TorchDatas = new System.Collections.Generic.Dictionary<ushort, TorchData>();
		if (!TorchDatas.TryGetValue(type, out TorchData data))
		{
			JSONNode cusDat = ItemTypes.GetType(type).CustomDataNode;
			// Types without custom data or without a "torches" child get no light and no sound.
			if (cusDat == null || !cusDat.TryGetChild("torches", out cusDat))
				return;
			data = new TorchData(cusDat);
			TorchDatas[type] = data;
		}

		LightWrapper wrap = new LightWrapper()
		{
			lightA = new CustomLight(position, data.A)
		};
		AudioManager.AddTorch(wrap.lightA.Position, wrap.lightA.Data.Volume);
		CustomLightRenderer.Add(wrap.lightA);
		if (data.B != null)
		{
			wrap.lightB = new CustomLight(position, data.B);
			AudioManager.AddTorch(wrap.lightB.Position, wrap.lightB.Data.Volume);
			CustomLightRenderer.Add(wrap.lightB);
		}

		Vector3Int qRegion = position.ToQuarterRegion();
		SortedList<Vector3Int, LightWrapper> lightGroup;
		int lightGroupIndex;
		// On a miss, the index from Contains is passed to Add to insert the new group.
		if (wrapperList.Contains(qRegion, out lightGroupIndex))
			lightGroup = wrapperList.GetValueAtIndex(lightGroupIndex);
		else
		{
			lightGroup = new SortedList<Vector3Int, LightWrapper>(10);
			wrapperList.Add(qRegion, lightGroup, lightGroupIndex);
		}
		lightGroup.Add(position, wrap);
	}
}
