// The client's world: the chunks around the player (asked of the server, meshed by ChunkManager) and block access
// for the physics, tools, meshing and lights. Data.World holds it while ingame.
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// The client's data of the game being played; null fields outside of a game.
/// </summary>
public static class Data
{
	/// <summary>
	/// The world around the player: made when the server first tells where the player is (PlayerPositionOverride),
	/// released when the main menu loads.
	/// </summary>
	public static World World;
}

/// <summary>
/// The chunks within draw distance of the player, in a ring that follows the player: a chunk that falls out of range
/// is cleaned and reused for the chunk that came into range in its place (Chunk.Clean asks the server for its blocks).
/// </summary>
[ModLoader.ModManager]
public class World
{
	/// <summary>How far (in blocks, on any axis) the player may get from the floating origin before it moves along.</summary>
	const int ORIGIN_SHIFT_DISTANCE = 128;
	/// <summary>Chunks this far (in blocks, on any axis) from the player's chunk render as close meshes.</summary>
	const int CLOSE_MESH_RANGE = Chunk.CHUNKSIZE;
	/// <summary>At most this many chunks above and below the player's chunk are kept, whatever the draw distance.</summary>
	const int VERTICAL_RADIUS_MAX = 16;

	readonly int radius;
	readonly int radiusVertical;
	readonly int size;
	readonly int sizeVertical;
	readonly Chunk[] chunks;

	/// <summary>The chunk the ring is centered on: the player's.</summary>
	Vector3Int center;
	/// <summary>The center the close meshes were last set for.</summary>
	Vector3Int closeCenter = Vector3Int.invalidPos;

	/// <param name="realPosition">Where the player is.</param>
	/// <param name="drawDistance">How far around the player to keep chunks, in blocks.</param>
	public World(Vector3 realPosition, int drawDistance)
	{
		radius = System.Math.Max(1, drawDistance >> Chunk.CHUNKSIZE_LOG_2);
		radiusVertical = System.Math.Min(radius, VERTICAL_RADIUS_MAX);
		size = radius * 2 + 1;
		sizeVertical = radiusVertical * 2 + 1;
		chunks = new Chunk[size * size * sizeVertical];
		center = new Vector3Int(realPosition).ToChunk();

		for (int x = -radius; x <= radius; x++)
		{
			for (int y = -radiusVertical; y <= radiusVertical; y++)
			{
				for (int z = -radius; z <= radius; z++)
				{
					Vector3Int position = center.Add(x * Chunk.CHUNKSIZE, y * Chunk.CHUNKSIZE, z * Chunk.CHUNKSIZE);
					chunks[GetIndex(position)] = new Chunk(position.x, position.y, position.z);
					if (position.y >= 0)
					{
						ChunkRequests.QueueChunk(position);
					}
				}
			}
		}
		Log.Write("World: {0} chunks around {1} (draw distance {2})", chunks.Length, center, drawDistance);
	}

	int GetIndex(Vector3Int position)
	{
		int x = Modulo(position.x >> Chunk.CHUNKSIZE_LOG_2, size);
		int y = Modulo(position.y >> Chunk.CHUNKSIZE_LOG_2, sizeVertical);
		int z = Modulo(position.z >> Chunk.CHUNKSIZE_LOG_2, size);
		return (x * sizeVertical + y) * size + z;
	}

	static int Modulo(int value, int divisor)
	{
		int result = value % divisor;
		return result < 0 ? result + divisor : result;
	}

	/// <summary>
	/// The chunk at the chunk position (its lowest corner), or null if the world does not hold it.
	/// </summary>
	public Chunk GetChunk(Vector3Int chunkPosition)
	{
		chunkPosition = chunkPosition.ToChunk();
		Chunk chunk = chunks[GetIndex(chunkPosition)];
		if (chunk != null && chunk.chunkPosition == chunkPosition)
		{
			return chunk;
		}
		return null;
	}

	/// <summary>
	/// Whether the chunk position is in range of the player, as far as the other threads can tell.
	/// </summary>
	public bool ContainsRoughly(Vector3Int chunkPosition)
	{
		Vector3Int current = center;
		return System.Math.Abs((chunkPosition.x - current.x) >> Chunk.CHUNKSIZE_LOG_2) <= radius
			&& System.Math.Abs((chunkPosition.y - current.y) >> Chunk.CHUNKSIZE_LOG_2) <= radiusVertical
			&& System.Math.Abs((chunkPosition.z - current.z) >> Chunk.CHUNKSIZE_LOG_2) <= radius;
	}

	/// <summary>
	/// The block at the position; false if its chunk is not in the world or its blocks are not all there yet.
	/// </summary>
	public bool TryGetTypeAt(Vector3Int position, out ushort type)
	{
		Chunk chunk = GetChunk(position.ToChunk());
		if (chunk == null)
		{
			type = 0;
			return false;
		}
		return chunk.TryGetTypeAt(position.ToChunkLocal(), out type);
	}

	/// <summary>
	/// Whether the block at the position is solid; an unknown block counts as solid (and gives false).
	/// </summary>
	public bool TryIsSolid(Vector3Int position, out bool solid)
	{
		ushort type;
		if (TryGetTypeAt(position, out type))
		{
			solid = ItemTypes.Solids[type];
			return true;
		}
		solid = true;
		return false;
	}

	/// <summary>
	/// Sets a block (the server's change, or the player's own ahead of the server's answer). A chunk whose blocks have not
	/// come yet keeps it to apply on arrival; torches and meshed blocks follow the change.
	/// </summary>
	public void SetTypeAt(Vector3Int position, ushort type)
	{
		Chunk chunk = GetChunk(position.ToChunk());
		if (chunk == null || position.y < 0)
		{
			return;
		}
		Vector3Byte local = position.ToChunkLocal();
		chunk.LockWrite();
		try
		{
			if (chunk.chunkType < ChunkType.Data)
			{
				if (chunk.chunkType == ChunkType.RequestedData)
				{
					chunk.AddPendingUpdate(local, type);
				}
				return;
			}
		}
		finally
		{
			chunk.UnlockWrite();
		}

		ushort oldType = chunk.GetTypeAtLocalUnchecked(local.x, local.y, local.z);
		if (oldType == type)
		{
			return;
		}
		if (ItemTypesClient.RequiresSpecialAction[oldType])
		{
			ItemTypesClient.SpecialRemove(position, oldType, true);
		}
		chunk.SetTypeAt(local, type);
		if (ItemTypesClient.RequiresSpecialAction[type])
		{
			ItemTypesClient.SpecialLoad(position, type, true);
		}
	}

	/// <summary>
	/// A block next to the position changed (in another chunk): the position's chunk remakes its mesh, if it has one.
	/// </summary>
	public bool TryRefreshBlockSilent(Vector3Int position)
	{
		Chunk chunk = GetChunk(position.ToChunk());
		if (chunk == null)
		{
			return false;
		}
		chunk.RefreshMeshIfNeeded();
		return true;
	}

	/// <summary>
	/// Follows the player (fake position, as the engine has it): moves the floating origin along when the player got far
	/// from it, and moves the ring of chunks when the player entered another chunk.
	/// </summary>
	public void UpdatePosition(Vector3 positionFake)
	{
		Vector3 positionReal = FloatingOrigin.FakeToReal(positionFake);
		Vector3Int voxelFake = new Vector3Int(positionFake);
		if (voxelFake.MaxPartAbs > ORIGIN_SHIFT_DISTANCE)
		{
			FloatingOrigin.ShiftOrigin(voxelFake.ToChunk());
		}

		Vector3Int newCenter = new Vector3Int(positionReal).ToChunk();
		if (newCenter != center)
		{
			MoveCenter(newCenter);
		}
	}

	void MoveCenter(Vector3Int newCenter)
	{
		Vector3Int oldCenter = center;
		center = newCenter;
		for (int x = -radius; x <= radius; x++)
		{
			for (int y = -radiusVertical; y <= radiusVertical; y++)
			{
				for (int z = -radius; z <= radius; z++)
				{
					Vector3Int position = newCenter.Add(x * Chunk.CHUNKSIZE, y * Chunk.CHUNKSIZE, z * Chunk.CHUNKSIZE);
					Chunk chunk = chunks[GetIndex(position)];
					if (chunk.chunkPosition != position)
					{
						chunk.Clean(position);
					}
				}
			}
		}

		if ((newCenter - oldCenter).MaxPartAbs > Chunk.CHUNKSIZE)
		{
			ChunkRequests.TriggerOnWorldMovedALot();
		}
		else
		{
			ChunkRequests.TriggerOnWorldMoved();
		}
	}

	/// <summary>
	/// Whether a chunk's mesh renders as a close mesh (its own layer, for the close reflections).
	/// </summary>
	public bool IsCloseMesh(Vector3Int chunkPosition)
	{
		return (chunkPosition - center).MaxPartAbs <= CLOSE_MESH_RANGE;
	}

	/// <summary>
	/// Once the player entered another chunk: the chunks that came close or went away switch their meshes' layer.
	/// </summary>
	public void UpdateCloseMeshes()
	{
		if (closeCenter == center)
		{
			return;
		}
		Vector3Int oldCenter = closeCenter;
		closeCenter = center;
		if (oldCenter.IsValid)
		{
			SetCloseMeshStates(oldCenter);
		}
		SetCloseMeshStates(closeCenter);
	}

	void SetCloseMeshStates(Vector3Int around)
	{
		for (int x = -CLOSE_MESH_RANGE; x <= CLOSE_MESH_RANGE; x += Chunk.CHUNKSIZE)
		{
			for (int y = -CLOSE_MESH_RANGE; y <= CLOSE_MESH_RANGE; y += Chunk.CHUNKSIZE)
			{
				for (int z = -CLOSE_MESH_RANGE; z <= CLOSE_MESH_RANGE; z += Chunk.CHUNKSIZE)
				{
					Vector3Int position = around.Add(x, y, z);
					Chunk chunk = GetChunk(position);
					if (chunk != null)
					{
						chunk.SetCloseMeshState(IsCloseMesh(position));
					}
				}
			}
		}
	}

	/// <summary>
	/// The floating origin moved: the chunks' renderers move along.
	/// </summary>
	public void OnNewOrigin()
	{
		for (int i = 0; i < chunks.Length; i++)
		{
			chunks[i].OnNewOrigin();
		}
	}

	/// <summary>
	/// Leaving the game: every chunk lets go of its blocks and meshes.
	/// </summary>
	public void Release()
	{
		for (int i = 0; i < chunks.Length; i++)
		{
			chunks[i].Destroy();
		}
		Log.Write("World: released {0} chunks", chunks.Length);
	}

	#region messages

	static bool hasPendingPosition;
	static Vector3 pendingPosition;

	/// <summary>
	/// ClientMessageType.PlayerPositionOverride: where the player is (on joining, respawning or teleporting). The first one
	/// of a game makes the world around it and sets up the tools (both go when the main menu loads: GameManager); the
	/// player body takes the position as soon as it exists.
	/// </summary>
	public static void ReceivePlayerPosition(ByteReader reader)
	{
		Vector3 position = reader.ReadVector3Single();
		if (Data.World == null)
		{
			FloatingOrigin.SetOriginTo(position);
			Data.World = new World(position, SavedVariables.Get.DrawDistance);
			ToolActionManager.InitializeTools();
		}
		if (PlayerBody.Exists)
		{
			hasPendingPosition = false;
			PlayerBody.SetPosition(position);
		}
		else
		{
			hasPendingPosition = true;
			pendingPosition = position;
		}
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.client.world.pendingplayerposition")]
	static void ApplyPendingPosition()
	{
		if (hasPendingPosition && PlayerBody.Exists && Data.World != null)
		{
			hasPendingPosition = false;
			PlayerBody.SetPosition(pendingPosition);
		}
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.world.clearpendingposition")]
	static void ClearPendingPosition()
	{
		hasPendingPosition = false;
	}

	#endregion
}
