using System.Collections.Generic;
using System.Threading;
using General.Networking;
using Server.AI;
using Welremex;

/// <summary>
/// A chunk of the server's world: 16 blocks a side, named by its lowest corner. Its block data is filled from
/// a region file or by the terrain generator, then sent to the players that asked for it, saved when dirty,
/// and pre-rendered into the AI's path data.
/// Writers hold LockWriteData (reentrant); readers read Data as it is, without a lock.
/// </summary>
public class Chunk
{
	public enum ChunkDataState : byte
	{
		Empty,
		FillingData,
		DataMinusTrees,
		DataFull,
		Destroyed
	}

	/// <summary>
	/// How far the AI's data of the chunk is: Traversability once it has its node lists, Full once these are
	/// connected to all six neighbouring chunks.
	/// </summary>
	public enum ChunkAIState : byte
	{
		None,
		Traversability,
		Full
	}

	static readonly Vector3Int[] neighbourOffsets =
	{
		new Vector3Int(-16, 0, 0), new Vector3Int(16, 0, 0),
		new Vector3Int(0, -16, 0), new Vector3Int(0, 16, 0),
		new Vector3Int(0, 0, -16), new Vector3Int(0, 0, 16)
	};

	readonly Vector3Int position;
	readonly object dataLock = new object();
	readonly List<Players.Player> receivingPlayers = new List<Players.Player>();
	ChunkData data = ChunkData.Air;
	byte[] networkData;
	volatile ChunkDataState dataState = ChunkDataState.FillingData;
	volatile bool isDirty;
	volatile ChunkAIState aiState;
	volatile DataList[] aiLists = new DataList[0];

	public Chunk(Vector3Int position)
	{
		this.position = position;
	}

	public Vector3Int Position { get { return position; } }

	public BoundsInt Bounds { get { return new BoundsInt(position, position.Add(15, 15, 15)); } }

	public ChunkDataState DataState
	{
		get { return dataState; }
		set { dataState = value; }
	}

	public ChunkAIState AIState { get { return aiState; } }

	/// <summary>
	/// Changed since it was last saved; becoming dirty queues the chunk for ChunkUpdating's autosave.
	/// </summary>
	public bool IsDirty
	{
		get { return isDirty; }
		set
		{
			bool was = isDirty;
			isDirty = value;
			if (value && !was)
			{
				ChunkUpdating.AddDirty(position);
			}
		}
	}

	/// <summary>
	/// Whether an autosave may write the chunk now: only complete data is saved.
	/// </summary>
	public bool ShouldAutoSave { get { return dataState == ChunkDataState.DataFull; } }

	/// <summary>
	/// The blocks; set it (holding the write lock) after changing them through ChunkData.Set.
	/// </summary>
	public ChunkData Data
	{
		get { return data; }
		set
		{
			data = value;
			networkData = null;
		}
	}

	public void LockWriteData()
	{
		Monitor.Enter(dataLock);
	}

	public void UnlockWriteData()
	{
		Monitor.Exit(dataLock);
	}

	/// <summary>
	/// Copies the 4096 blocks (index x * 256 + y * 16 + z); the caller sets DataState.
	/// </summary>
	public void SetData(ushort[] blocks)
	{
		Data = ChunkData.FromArray(blocks);
	}

	/// <summary>
	/// Sets the blocks from their disk form (ChunkData.GetCompressedDisk); the chunk is then complete.
	/// </summary>
	public void SetData(byte[] compressedDisk)
	{
		Data = ChunkData.FromCompressedDisk(compressedDisk);
		dataState = ChunkDataState.DataFull;
	}

	/// <summary>
	/// Sets a block of a complete chunk, marks it dirty and queues its path data (and that of the neighbours it
	/// borders on) to be made again. False if the chunk is not complete.
	/// </summary>
	public bool TrySetType(Vector3Byte local, ushort type, out ushort typeOld)
	{
		LockWriteData();
		try
		{
			typeOld = data[local.Index];
			if (dataState != ChunkDataState.DataFull)
			{
				return false;
			}
			if (typeOld == type)
			{
				return true;
			}
			Data = data.Set(local, type);
			IsDirty = true;
		}
		finally
		{
			UnlockWriteData();
		}
		AIManager.QueuePreRenderChunkBatched(this);
		QueueNeighbourPreRender(local.x == 0, 0);
		QueueNeighbourPreRender(local.x == 15, 1);
		QueueNeighbourPreRender(local.y <= 1, 2);
		QueueNeighbourPreRender(local.y == 15, 3);
		QueueNeighbourPreRender(local.z == 0, 4);
		QueueNeighbourPreRender(local.z == 15, 5);
		return true;
	}

	void QueueNeighbourPreRender(bool condition, int side)
	{
		if (condition)
		{
			Chunk neighbour = World.GetChunk(position + neighbourOffsets[side]);
			if (neighbour != null && neighbour.DataState == ChunkDataState.DataFull)
			{
				AIManager.QueuePreRenderChunkBatched(neighbour);
			}
		}
	}

	#region sending

	public void AddReceivingPlayer(Players.Player player)
	{
		lock (dataLock)
		{
			if (!receivingPlayers.Contains(player))
			{
				receivingPlayers.Add(player);
			}
		}
	}

	/// <summary>
	/// Adds the player (if not null) to those receiving the chunk, and sends it to them all if it is complete.
	/// </summary>
	public void SendToReceivingPlayers(Players.Player player)
	{
		lock (dataLock)
		{
			if (player != null)
			{
				AddReceivingPlayer(player);
			}
			SendToReceivingPlayersDataLocked();
		}
	}

	/// <summary>
	/// Sends the complete chunk to the players waiting for it; the caller holds the write lock.
	/// </summary>
	public void SendToReceivingPlayersDataLocked()
	{
		if (receivingPlayers.Count == 0 || dataState != ChunkDataState.DataFull)
		{
			return;
		}
		if (networkData == null)
		{
			networkData = data.ToNetwork(position);
		}
		for (int i = 0; i < receivingPlayers.Count; i++)
		{
			NetworkWrapper.Send(networkData, receivingPlayers[i], NetworkMessageReliability.ReliableWithBuffering);
		}
		receivingPlayers.Clear();
	}

	#endregion

	#region AI

	/// <summary>
	/// The node list holding the walkable position, or null if there is none (yet).
	/// </summary>
	public DataList GetAssociatedList(Vector3Byte local, DataList requester)
	{
		DataList[] lists = aiLists;
		for (int i = 0; i < lists.Length; i++)
		{
			if (lists[i].Contains(local))
			{
				return lists[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Remakes the chunk's path data on the AI thread: which positions block pathing and which can be stood on,
	/// the node lists of the connected walkable positions, and their connections to the neighbouring chunks.
	/// Flags as DataList reads them: IsProcessed marks a position taken by a list, IsTraversable a position to
	/// stand on, FitsPlayer a position with room for a body (itself and the one above free).
	/// Blocks of chunks not loaded count as blocking, until such a neighbour marks itself ready.
	/// </summary>
	public void PreRender(TraversabilityBuffer buffer)
	{
		ChunkData blocks = data;
		buffer.mainChunk = this;
		for (int i = 0; i < 4096; i++)
		{
			buffer.bufferMain[i] = BlocksPathing(blocks[i]) ? TraversabilityBuffer.EFlags.BlocksPathing : TraversabilityBuffer.EFlags.None;
		}
		for (int a = 0; a < 16; a++)
		{
			for (int b = 0; b < 16; b++)
			{
				buffer.Set(a, -1, b, BlocksPathingFlag(a, -1, b));
				buffer.Set(a, 16, b, BlocksPathingFlag(a, 16, b));
				buffer.Set(-1, a, b, BlocksPathingFlag(-1, a, b));
				buffer.Set(16, a, b, BlocksPathingFlag(16, a, b));
				buffer.Set(a, b, -1, BlocksPathingFlag(a, b, -1));
				buffer.Set(a, b, 16, BlocksPathingFlag(a, b, 16));
				if (buffer[a, 16, b] == TraversabilityBuffer.EFlags.None && BlocksPathingFlag(a, 17, b) == TraversabilityBuffer.EFlags.None)
				{
					buffer[a, 16, b] = TraversabilityBuffer.EFlags.FitsPlayer;
				}
			}
		}
		for (int i = 0; i < 4096; i++)
		{
			Vector3Byte node = new Vector3Byte(i);
			if (buffer.bufferMain[i] == TraversabilityBuffer.EFlags.None && (buffer[node.x, node.y + 1, node.z] & TraversabilityBuffer.EFlags.BlocksPathing) == 0)
			{
				buffer.bufferMain[i] = TraversabilityBuffer.EFlags.FitsPlayer;
				if ((buffer[node.x, node.y - 1, node.z] & TraversabilityBuffer.EFlags.BlocksPathing) != 0)
				{
					buffer.bufferMain[i] |= TraversabilityBuffer.EFlags.IsTraversable;
				}
			}
		}

		List<DataList> lists = new List<DataList>();
		for (int i = 0; i < 4096; i++)
		{
			TraversabilityBuffer.EFlags flags = buffer.bufferMain[i];
			if ((flags & TraversabilityBuffer.EFlags.IsTraversable) != 0 && (flags & TraversabilityBuffer.EFlags.IsProcessed) == 0)
			{
				lists.Add(new DataList(position, buffer, new Vector3Byte(i)));
			}
		}
		DataList[] old = aiLists;
		aiLists = lists.ToArray();
		for (int i = 0; i < old.Length; i++)
		{
			old[i].MarkDead();
		}
		aiState = ChunkAIState.Traversability;
		for (int i = 0; i < lists.Count; i++)
		{
			lists[i].ResolveConnections(ref buffer);
		}
		bool neighboursReady = true;
		for (int i = 0; i < neighbourOffsets.Length; i++)
		{
			Chunk neighbour = World.GetChunk(position + neighbourOffsets[i]);
			neighboursReady &= neighbour != null && neighbour.DataState == ChunkDataState.DataFull;
		}
		if (neighboursReady && dataState == ChunkDataState.DataFull)
		{
			aiState = ChunkAIState.Full;
		}
	}

	/// <summary>
	/// The chunk's data is complete: queues its path data, and with spread that of its complete neighbours,
	/// whose edges depend on it.
	/// </summary>
	public void MarkReadyToNeighbours(bool spread)
	{
		AIManager.QueuePreRenderChunkBatched(this);
		if (spread)
		{
			for (int i = 0; i < neighbourOffsets.Length; i++)
			{
				QueueNeighbourPreRender(true, i);
			}
		}
	}

	/// <summary>
	/// Drops the path data of an unloaded chunk: its lists die so that their neighbours let go of them, and
	/// the complete neighbours remake theirs without it.
	/// </summary>
	public void ClearAI()
	{
		DataList[] old = aiLists;
		aiLists = new DataList[0];
		aiState = ChunkAIState.None;
		for (int i = 0; i < old.Length; i++)
		{
			old[i].MarkDead();
		}
		for (int i = 0; i < neighbourOffsets.Length; i++)
		{
			QueueNeighbourPreRender(true, i);
		}
	}

	static bool BlocksPathing(ushort type)
	{
		return ItemTypes.GetType(type).BlocksPathing;
	}

	TraversabilityBuffer.EFlags BlocksPathingFlag(int x, int y, int z)
	{
		ushort type;
		bool blocks = !World.TryGetTypeAt(position.Add(x, y, z), out type) || BlocksPathing(type);
		return blocks ? TraversabilityBuffer.EFlags.BlocksPathing : TraversabilityBuffer.EFlags.None;
	}

	#endregion

	/// <summary>
	/// The 4096 blocks of a chunk, index x * 256 + y * 16 + z; a chunk of one type holds no array.
	/// Set changes the blocks in place where it can and returns the data to keep.
	/// </summary>
	public sealed class ChunkData
	{
		public static readonly ChunkData Air = new ChunkData(null, 0);

		readonly ushort[] blocks;
		readonly ushort uniform;

		ChunkData(ushort[] blocks, ushort uniform)
		{
			this.blocks = blocks;
			this.uniform = uniform;
		}

		public ushort this[int index]
		{
			get { return blocks == null ? uniform : blocks[index]; }
		}

		public ChunkData Set(Vector3Byte local, ushort type)
		{
			if (blocks != null)
			{
				blocks[local.Index] = type;
				return this;
			}
			if (type == uniform)
			{
				return this;
			}
			ushort[] array = new ushort[4096];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = uniform;
			}
			array[local.Index] = type;
			return new ChunkData(array, 0);
		}

		/// <summary>
		/// A copy of the blocks, or no array if they are all one type.
		/// </summary>
		public static ChunkData FromArray(ushort[] raw)
		{
			ushort first = raw[0];
			for (int i = 1; i < 4096; i++)
			{
				if (raw[i] != first)
				{
					ushort[] copy = new ushort[4096];
					System.Array.Copy(raw, copy, 4096);
					return new ChunkData(copy, 0);
				}
			}
			return first == 0 ? Air : new ChunkData(null, first);
		}

		public static ChunkData FromCompressedDisk(byte[] compressed)
		{
			ushort[] raw = new ushort[4096];
			FileSaver.FileCompression.DecompressRLEToRaw(compressed, raw);
			return FromArray(raw);
		}

		/// <summary>
		/// The form stored in region files: runs of (count, type) as ushorts.
		/// </summary>
		public byte[] GetCompressedDisk()
		{
			if (blocks != null)
			{
				return FileSaver.FileCompression.CompressRawToRLE(blocks);
			}
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write((ushort)4096);
				builder.Write(uniform);
				return builder.ToArray();
			}
		}

		/// <summary>
		/// The chunk message to clients: ReceiveChunkAir, ReceiveChunkUniform with the type, or
		/// ReceiveChunkCompressed with runs of (type, count).
		/// </summary>
		public byte[] ToNetwork(Vector3Int chunkPosition)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				if (blocks == null)
				{
					builder.Write(uniform == 0 ? ClientMessageType.ReceiveChunkAir : ClientMessageType.ReceiveChunkUniform);
					builder.WriteChunkPosition(chunkPosition);
					if (uniform != 0)
					{
						builder.WriteVariable(uniform);
					}
					return builder.ToArray();
				}
				builder.Write(ClientMessageType.ReceiveChunkCompressed);
				using (ByteBuilder runs = ByteBuilder.Get())
				{
					runs.WriteChunkPosition(chunkPosition);
					int start = 0;
					for (int i = 1; i <= 4096; i++)
					{
						if (i == 4096 || blocks[i] != blocks[start])
						{
							runs.WriteVariable(blocks[start]);
							runs.WriteVariable((uint)(i - start));
							start = i;
						}
					}
					builder.WriteCompressed(runs);
				}
				return builder.ToArray();
			}
		}
	}
}
