using System.Collections.Concurrent;
using System.Collections.Generic;
using General.Networking;
using Server.TerrainGeneration;
using Welremex;

/// <summary>
/// The server's loaded chunks by position, and reading and setting blocks through them. Chunks come in through
/// ChunkQueue (from region files or the terrain generator) and leave through Unload, which saves them if dirty.
/// </summary>
[ModLoader.ModManager]
public static class World
{
	/// <summary>
	/// How far around the spawn a starting server loads the world (and so generates a new one), in blocks.
	/// </summary>
	const int SpawnLoadRange = 64;

	static readonly ConcurrentDictionary<Vector3Int, Chunk> chunks = new ConcurrentDictionary<Vector3Int, Chunk>();

	public static bool Initialized { get; set; }

	public static int ChunkCount { get { return chunks.Count; } }

	/// <summary>
	/// The loaded chunk at the position (its lowest corner), or null.
	/// </summary>
	public static Chunk GetChunk(Vector3Int chunkPosition)
	{
		Chunk chunk;
		chunks.TryGetValue(chunkPosition, out chunk);
		return chunk;
	}

	public static void RegisterChunk(Chunk chunk)
	{
		chunks[chunk.Position] = chunk;
	}

	/// <summary>
	/// Takes the chunk out of the world, queueing it to be saved into its region if it changed.
	/// </summary>
	public static void Unload(Chunk chunk)
	{
		if (!chunks.TryRemove(new KeyValuePair<Vector3Int, Chunk>(chunk.Position, chunk)))
		{
			return;
		}
		chunk.LockWriteData();
		try
		{
			chunk.DataState = Chunk.ChunkDataState.Destroyed;
		}
		finally
		{
			chunk.UnlockWriteData();
		}
		chunk.ClearAI();
		if (chunk.IsDirty && ServerManager.fileSaver != null)
		{
			ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveChunk, chunk);
		}
	}

	public static void Unload(Vector3Int chunkPosition)
	{
		Chunk chunk = GetChunk(chunkPosition);
		if (chunk != null)
		{
			Unload(chunk);
		}
	}

	/// <summary>
	/// The block at the position; false if its chunk is not loaded and complete.
	/// </summary>
	public static bool TryGetTypeAt(Vector3Int position, out ushort type)
	{
		Chunk chunk = GetChunk(position.ToChunk());
		if (chunk == null || chunk.DataState != Chunk.ChunkDataState.DataFull)
		{
			type = 0;
			return false;
		}
		type = chunk.Data[position.ToChunkLocal().Index];
		return true;
	}

	/// <summary>
	/// Sets the block and lets the blocks around it react (ItemTypesServer.UpdateNear); false if its chunk is not
	/// loaded and complete. Telling the players is the caller's part (ServerManager.SendBlockChange).
	/// </summary>
	public static bool TrySetTypeAt(Vector3Int position, ushort type)
	{
		Chunk chunk = GetChunk(position.ToChunk());
		ushort typeOld;
		if (chunk == null || !chunk.TrySetType(position.ToChunkLocal(), type, out typeOld))
		{
			return false;
		}
		if (typeOld != type)
		{
			ItemTypesServer.UpdateNear(position, typeOld, type);
		}
		return true;
	}

	public static bool TryIsSolid(Vector3Int position, out bool solid)
	{
		ushort type;
		if (!TryGetTypeAt(position, out type))
		{
			solid = false;
			return false;
		}
		solid = ItemTypes.Solids[type];
		return true;
	}

	/// <summary>
	/// Queues every changed chunk to be saved into its region; FileSaver writes the regions to disk.
	/// </summary>
	public static void SaveAll()
	{
		foreach (Chunk chunk in chunks.Values)
		{
			if (chunk.IsDirty)
			{
				ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveChunk, chunk);
			}
		}
	}

	/// <summary>
	/// The client is ready for the world (ServerMessageType.RequestWorld, with its draw distance): keeps the
	/// draw distance, within the server's maximum, and tells the client where its player is and its health.
	/// </summary>
	public static void SendData(Players.Player player, ByteReader data)
	{
		player.DrawDistance = Math.Clamp(data.ReadS32(), 0, ServerManager.ServerVariables.MaxDrawDistance);
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.PlayerPositionOverride);
			builder.Write(player.Position);
			NetworkWrapper.Send(builder.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
		}
		player.SendHealthPacket();
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterWorldLoad, "welremex.server.world.loadspawn")]
	static void LoadSpawn()
	{
		Vector3Int spawn = new Vector3Int(TerrainGenerator.UsedGenerator.GetSpawnLocation(null)).ToChunk();
		int count = 0;
		for (int x = -SpawnLoadRange; x <= SpawnLoadRange; x += 16)
		{
			for (int y = -SpawnLoadRange; y <= SpawnLoadRange; y += 16)
			{
				for (int z = -SpawnLoadRange; z <= SpawnLoadRange; z += 16)
				{
					if (spawn.y + y >= 0)
					{
						ChunkQueue.QueuePlayerSurrounding(spawn.Add(x, y, z));
						count++;
					}
				}
			}
		}
		ChunkQueue.PokeThread();
		Log.Write("[Initializing] Loading {0} chunks around the spawn at {1}", count, spawn);
	}
}
