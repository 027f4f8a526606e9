/*
 * Turns one 16×16×16 chunk into render data: FillAll copies the chunk's block kinds into a flat
 * byte buffer, pulls the touching face of each of the six neighbouring chunks, marks the faces of
 * terrain and water blocks that a neighbour hides, and hands the buffer to the mesher, which fills
 * pooled MeshBuffers lists for terrain and water. WriteMesh must run afterwards to turn those
 * lists into cached renderers and give the buffers back. Clean and ReturnBuffers free whatever is
 * still held. MeshBuffers holds the vertex, UV, triangle and color lists of one mesh and recycles
 * instances through a locked static stack.
 */
using System.Collections.Generic;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public class ChunkMesh
{
	/// <summary>
	/// The low two bits give the block kind and the upper six bits are per-face occlusion flags set
	/// by FillAll. IsNotSimple has the same value 0x02 as WaterBlock, so BlockState is 0x03, and
	/// masking with it strips every occlusion bit, leaving 0, 1, 2 or 3.
	/// </summary>
	[System.Flags]
	public enum BufferData : byte
	{
		//needs to start at 0 so buffers automatically default to ignore
		Ignore = 0,
		TerrainBlock = 1,
		WaterBlock = 2,

		//when a bit is on, the block is not rendered
		OccludedByXPos = 0x04,
		OccludedByXNeg = 0x08,
		OccludedByYPos = 0x10,
		OccludedByYNeg = 0x20,
		OccludedByZPos = 0x40,
		OccludedByZNeg = 0x80,

		BlockState = IsNotSimple | TerrainBlock,
		OccludedAny = OccludedByXNeg | OccludedByXPos | OccludedByYNeg | OccludedByYPos | OccludedByZNeg | OccludedByZPos,

		IsNotSimple = 0x02
	}

	/// <summary>
	/// A block at (x, y, z) lives at index x*256 + y*16 + z, so one step along an axis adds that
	/// axis's step, e.g. (1, 2, 3) gives 256 + 32 + 3 = 291.
	/// </summary>
	public const int bufferSize = 16 * 16 * 16;
	public const int xStep = 256;
	public const int yStep = 16;
	public const int zStep = 1;

	/// <summary>
	/// Scratch space for one meshing pass: the chunk's own 4096 cells plus one 16×16 face from each
	/// neighbour. A face array is only read while its valid flag is true.
	/// </summary>
	public class BufferDataCollection
	{
		public BufferData[] selfBuffer;

		public BufferData[] chunkXP;
		public BufferData[] chunkXM;
		public BufferData[] chunkYP;
		public BufferData[] chunkYM;
		public BufferData[] chunkZP;
		public BufferData[] chunkZM;

		public bool validXP;
		public bool validXM;
		public bool validYP;
		public bool validYM;
		public bool validZP;
		public bool validZM;

		public BufferDataCollection ()
		{
			this.selfBuffer = new BufferData[bufferSize];
			// Each neighbour face holds 16*16 = 256 cells; yStep is used here because it equals
			// 16.
			this.chunkXP = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
			this.chunkXM = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
			this.chunkYP = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
			this.chunkYM = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
			this.chunkZP = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
			this.chunkZM = new BufferData[ChunkMesh.yStep * ChunkMesh.yStep];
		}
	}

	/// <summary>
	/// The reset delegate only empties the list; the MeshBuffers inside are returned to their own
	/// stack separately, as ReturnBuffers and the Write methods do before handing the list back.
	/// </summary>
	static public ThreadedObjectPool<List<MeshBuffers> > MeshBufferListPool = new ThreadedObjectPool<List<MeshBuffers> >(null, 10, delegate(List<MeshBuffers> l) {
		l.Clear();
	});

	/// <summary>
	/// Resetting a renderer list also releases every renderer in it, so handing Renderers back to
	/// this pool is how a chunk's renderers are freed.
	/// </summary>
	static public ThreadedObjectPool<List<WorldRenderer.CachedRenderer> > RendererListPool = new ThreadedObjectPool<List<WorldRenderer.CachedRenderer> >(null, 10, delegate(List<WorldRenderer.CachedRenderer> l) {
		for (int i = 0; i < l.Count; i++) {
			l [i].Release();
		}
		l.Clear();
	});

	/// <summary>
	/// Filled by FillAll and set to null once WriteMesh or ReturnBuffers has consumed them; null
	/// means no pending mesh.
	/// </summary>
	List<MeshBuffers> meshesTerrain;
	List<MeshBuffers> meshesWater;
	/// <summary>
	/// Renderers currently showing this chunk, null when there are none.
	/// </summary>
	List<WorldRenderer.CachedRenderer> Renderers;

	/// <summary>
	/// Chooses the render layer: 13 when true, 8 otherwise.
	/// </summary>
	bool isCloseMesh;

	public ChunkMesh (Vector3Int chunkPosition)
	{
		this.isCloseMesh = Data.World.IsCloseMesh (chunkPosition);
	}

	/// <summary>
	/// Pending buffers are returned first, then the live renderers are released.
	/// </summary>
	public void Clean ()
	{
		ReturnBuffers ();
		if (this.Renderers != null) {
			RendererListPool.Return (this.Renderers);
			this.Renderers = null;
		}
	}

	/// <summary>
	/// Hands each pending MeshBuffers back to the shared stack and each list back to its pool
	/// without building renderers.
	/// </summary>
	public void ReturnBuffers ()
	{
		if (this.meshesTerrain != null) {
			for (int i = 0; i < this.meshesTerrain.Count; i++) {
				this.meshesTerrain [i].ReturnBuffer();
			}
			MeshBufferListPool.Return (this.meshesTerrain);
			this.meshesTerrain = null;
		}
		if (this.meshesWater != null) {
			for (int i = 0; i < this.meshesWater.Count; i++) {
				this.meshesWater [i].ReturnBuffer();
			}
			MeshBufferListPool.Return (this.meshesWater);
			this.meshesWater = null;
		}
	}

	public void SetCloseMesh (bool state)
	{
		this.isCloseMesh = state;
		// Existing renderers move to the new layer at once; renderers created later read it from
		// isCloseMesh.
		if (this.Renderers != null) {
			for (int i = 0; i < this.Renderers.Count; i++) {
				this.Renderers [i].SetLayer (state ? 13 : 8);
			}
		}
	}

	/// <summary>
	/// Must run before WriteMesh, since its results are left in meshesTerrain and meshesWater.
	/// Every array in the collection is refilled or guarded by a valid flag, so one collection can
	/// be reused across chunks.
	/// </summary>
	public void FillAll (Chunk parent, BufferDataCollection buffer)
	{
		parent.MeshingFillBuffer (buffer.selfBuffer);

		Vector3Int neighbour = parent.chunkPosition;
		// The index tells the neighbour which face to copy; 0 to 5 follow the order +X, -X, +Y,
		// -Y, +Z, -Z. Chunk positions are in blocks, hence the steps of 16.
		buffer.validXP = FetchNeighbour (neighbour.Add (16, 0, 0), 0, buffer.chunkXP);
		buffer.validXM = FetchNeighbour (neighbour.Add (-16, 0, 0), 1, buffer.chunkXM);
		buffer.validYP = FetchNeighbour (neighbour.Add (0, 16, 0), 2, buffer.chunkYP);
		buffer.validYM = FetchNeighbour (neighbour.Add (0, -16, 0), 3, buffer.chunkYM);
		buffer.validZP = FetchNeighbour (neighbour.Add (0, 0, 16), 4, buffer.chunkZP);
		buffer.validZM = FetchNeighbour (neighbour.Add (0, 0, -16), 5, buffer.chunkZM);

		// i tracks the flat index of (x, y, z) because z is the innermost loop, matching zStep =
		// 1.
		int i = 0;
		BufferData[] selfBuffer = buffer.selfBuffer;
		for (int x = 0; x < 16; x++)
			for (int y = 0; y < 16; y++)
				for (int z = 0; z < 16; z++, i++) {
					BufferData self = selfBuffer [i];
					// Masking drops occlusion bits so only the block kind picks the case; 0 and
					// the combined value 3 fall to default and are left unchanged.
					switch ((BufferData)((byte)self & (byte)BufferData.BlockState)) {
					case BufferData.Ignore:
					default:
						continue; //don't write IGNOREPLS
					// A terrain face is hidden only when the block on that side is terrain; water
					// or empty cells leave it visible. Inside the chunk the neighbour is read
					// through the step offset; on an edge the matching neighbour face is read,
					// indexed by the other two coordinates, and an unfetched face counts as open,
					// so the face is drawn.
					case BufferData.TerrainBlock:
						// occlude all non-visibile sides. Holy control flow batman.
						if (x < 15) {
							if ((selfBuffer [i + xStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByXPos;
							}
						} else if (buffer.validXP && buffer.chunkXP [y * 16 + z] == BufferData.TerrainBlock) {
							// Reached on the x = 15 edge when the +X face holds terrain at index
							// y*16 + z; face cells are compared unmasked, unlike in-chunk cells.
							self |= BufferData.OccludedByXPos;
						}

						if (x > 0) {
							if ((selfBuffer [i - xStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByXNeg;
							}
						} else if (buffer.validXM && buffer.chunkXM [y * 16 + z] == BufferData.TerrainBlock) {
							self |= BufferData.OccludedByXNeg;
						}

						if (y < 15) {
							if ((selfBuffer [i + yStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByYPos;
							}
						} else if (buffer.validYP && buffer.chunkYP [x * 16 + z] == BufferData.TerrainBlock) {
							self |= BufferData.OccludedByYPos;
						}

						if (y > 0) {
							if ((selfBuffer [i - yStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByYNeg;
							}
						} else if (buffer.validYM && buffer.chunkYM [x * 16 + z] == BufferData.TerrainBlock) {
							self |= BufferData.OccludedByYNeg;
						}

						if (z < 15) {
							if ((selfBuffer [i + zStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByZPos;
							}
						} else if (buffer.validZP && buffer.chunkZP [x * 16 + y] == BufferData.TerrainBlock) {
							// Z faces are indexed x*16 + y, e.g. x = 2, y = 5 gives 37.
							self |= BufferData.OccludedByZPos;
						}

						if (z > 0) {
							if ((selfBuffer [i - zStep] & BufferData.BlockState) == BufferData.TerrainBlock) {
								self |= BufferData.OccludedByZNeg;
							}
						} else if (buffer.validZM && buffer.chunkZM [x * 16 + y] == BufferData.TerrainBlock) {
							self |= BufferData.OccludedByZNeg;
						}
					
						// Only block cells are written back; Ignore cells stay 0.
						selfBuffer [i] = self;
						continue;
					// Water is hidden by any non-empty cell, terrain or water, so faces between
					// touching water blocks and against terrain are dropped; only faces toward
					// empty cells or unfetched chunks stay.
					case BufferData.WaterBlock:
						//identical, but for Waterblocks instead of terrain
						if (x < 15) {
							if ((selfBuffer [i + xStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByXPos;
							}
						} else if (buffer.validXP && buffer.chunkXP [y * 16 + z] != BufferData.Ignore) {
							self |= BufferData.OccludedByXPos;
						}

						if (x > 0) {
							if ((selfBuffer [i - xStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByXNeg;
							}
						} else if (buffer.validXM && buffer.chunkXM [y * 16 + z] != BufferData.Ignore) {
							self |= BufferData.OccludedByXNeg;
						}

						if (y < 15) {
							if ((selfBuffer [i + yStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByYPos;
							}
						} else if (buffer.validYP && buffer.chunkYP [x * 16 + z] != BufferData.Ignore) {
							self |= BufferData.OccludedByYPos;
						}

						if (y > 0) {
							if ((selfBuffer [i - yStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByYNeg;
							}
						} else if (buffer.validYM && buffer.chunkYM [x * 16 + z] != BufferData.Ignore) {
							self |= BufferData.OccludedByYNeg;
						}

						if (z < 15) {
							if ((selfBuffer [i + zStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByZPos;
							}
						} else if (buffer.validZP && buffer.chunkZP [x * 16 + y] != BufferData.Ignore) {
							self |= BufferData.OccludedByZPos;
						}

						if (z > 0) {
							if ((selfBuffer [i - zStep] & BufferData.BlockState) != BufferData.Ignore) {
								self |= BufferData.OccludedByZNeg;
							}
						} else if (buffer.validZM && buffer.chunkZM [x * 16 + y] != BufferData.Ignore) {
							self |= BufferData.OccludedByZNeg;
						}
						
						selfBuffer [i] = self; //update with occlusion info

						continue;
					}
				}
		
		// Terrain and water are meshed from the same occlusion-marked buffer, and the mesher fills
		// the list through ref; water meshing is skipped for chunks without water.
		Rendering.MakeChunkMesh (false, selfBuffer, parent, ref this.meshesTerrain);

		if (parent.HasWater) {
			Rendering.MakeChunkMesh (true, selfBuffer, parent, ref this.meshesWater);
		}
	}

	/// <summary>
	/// Copies the neighbour's face that touches this chunk into buffer and reports whether it did.
	/// Below y = 0 there is no chunk, so the face is filled with terrain, which hides the bottom
	/// faces of the lowest chunks. An absent neighbour or one below MeshOnCPU gives false, and
	/// buffer keeps old contents that FillAll skips through the valid flag.
	/// </summary>
	bool FetchNeighbour (Vector3Int neighbourPosition, int index, BufferData[] buffer)
	{
		if (neighbourPosition.y < 0) {
			for (int i = 0; i < 256; i++) {
				buffer [i] = BufferData.TerrainBlock;
			}
			return true;
		}

		Chunk neighbour = Data.World.GetChunk (neighbourPosition);
		if (neighbour != null) {
			neighbour.LockRead ();

			// The read lock is released in finally, both on the early return and if the copy
			// throws.
			try {
				if (neighbour.chunkType >= ChunkType.MeshOnCPU) {
					neighbour.FillMeshBufferSide (index, buffer);
					return true;
				}
			} finally {
				neighbour.UnlockRead ();
			}
		}

		return false;
	}

	/// <summary>
	/// Repositions every live renderer after the world origin moves; pending buffers are untouched.
	/// </summary>
	public void OnNewOrigin ()
	{
		if (this.Renderers != null) {
			for (int i = 0; i < this.Renderers.Count; i++) {
				this.Renderers [i].UpdatePosition ();
			}
		}
	}

	/// <summary>
	/// Renderers from an earlier write are released first, so a remesh replaces them rather than
	/// adding to them. A mesh list that is empty is not written and stays pending until
	/// ReturnBuffers.
	/// </summary>
	public void WriteMesh (Vector3Int chunkPosition)
	{
		//this happens if the mesh is re-updated
		if (this.Renderers != null) {
			RendererListPool.Return (this.Renderers);
			this.Renderers = null;
		}

		if (this.meshesTerrain != null && this.meshesTerrain.Count > 0) {
			WriteTerrainMeshes (chunkPosition);
		}

		if (this.meshesWater != null && this.meshesWater.Count > 0) {
			WriteWaterMeshes (chunkPosition);
		}
	}

	/// <summary>
	/// One cached renderer per MeshBuffers, all with the terrain material and the layer from
	/// isCloseMesh; the renderer list is taken from the pool only when the first renderer is added.
	/// Afterwards the buffers and their list are returned and meshesTerrain is nulled.
	/// </summary>
	void WriteTerrainMeshes (Vector3Int chunkPosition)
	{
		for (int j = 0; j < this.meshesTerrain.Count; j++) {
			WorldRenderer.CachedRenderer renderer = WorldRenderer.GetRenderer();
			renderer.Set (this.meshesTerrain [j], TerrainMaterial.Get (), chunkPosition, true,
				isCloseMesh ? 13 : 8);
			if (this.Renderers == null) {
				this.Renderers = RendererListPool.Get ();
			}
			this.Renderers.Add (renderer);
		}

		for (int i = 0; i < this.meshesTerrain.Count; i++) {
			this.meshesTerrain [i].ReturnBuffer ();
		}
		MeshBufferListPool.Return (this.meshesTerrain);
		this.meshesTerrain = null;
	}

	/// <summary>
	/// Same steps as the terrain path, with the water material and false as the fourth Set
	/// argument.
	/// </summary>
	void WriteWaterMeshes (Vector3Int chunkPosition)
	{
		for (int j = 0; j < this.meshesWater.Count; j++) {
			WorldRenderer.CachedRenderer renderer = WorldRenderer.GetRenderer();
			renderer.Set (this.meshesWater [j], WaterMaterial.Get (), chunkPosition, false, 
				isCloseMesh ? 13 : 8);
			if (this.Renderers == null) {
				this.Renderers = RendererListPool.Get ();
			}
			this.Renderers.Add (renderer);
		}
		for (int i = 0; i < this.meshesWater.Count; i++) {
			this.meshesWater [i].ReturnBuffer ();
		}

		MeshBufferListPool.Return (this.meshesWater);
		this.meshesWater = null;
	}
}




/// <summary>
/// Vertex data for one mesh, recycled through a static stack by GetBuffer and ReturnBuffer.
/// </summary>
public class MeshBuffers
{
	public readonly List<Vector3> Vertices;
	public readonly List<Vector3> UV1;
	public readonly List<int> Triangles;
	public readonly List<Color32> Colors;

	public MeshBuffers(int bufferSize)
	{
		this.Vertices = new List<Vector3>(bufferSize);
		this.UV1 = new List<Vector3>(bufferSize);
		this.Triangles = new List<int>(bufferSize);
		this.Colors = new List<Color32>(bufferSize);
	}

	/// <summary>
	/// UVs go to channel 0 as Vector3 and all triangles to submesh 0.
	/// </summary>
	public void SetTo(Mesh mesh)
	{
		mesh.SetVertices(this.Vertices);
		mesh.SetUVs(0, this.UV1);
		mesh.SetTriangles(this.Triangles, 0);
		mesh.SetColors(this.Colors);
	}

	/// <summary>
	/// Pushes without clearing; the lists are cleared when GetBuffer hands the instance out again,
	/// so the caller must stop using it after this.
	/// </summary>
	public void ReturnBuffer()
	{
		//and back to the pool
		lock (MeshBuffers.PooledBuffers) {
			MeshBuffers.PooledBuffers.Push (this);
		}
	}

	void Clear ()
	{
		this.Vertices.DirtyClear ();
		this.UV1.DirtyClear ();
		this.Colors.DirtyClear ();
		this.Triangles.DirtyClear ();
	}

	/// <summary>
	/// Shared across threads, so every push and pop happens under its lock.
	/// </summary>
	static readonly Stack<MeshBuffers> PooledBuffers    = new Stack<MeshBuffers>();
	/// <summary>
	/// Counts instances ever created; this class never removes pooled ones.
	/// </summary>
	static int CreatedBufferCount = 0;

	//for avoiding garbage collection
	static public MeshBuffers GetBuffer ()
	{
		lock (MeshBuffers.PooledBuffers) {
			if (MeshBuffers.PooledBuffers.Count > 0) {
				MeshBuffers buf = MeshBuffers.PooledBuffers.Pop ();
				buf.Clear ();
				return buf;
			}
			CreatedBufferCount++;
			// A new buffer reserves ushort.MaxValue (65535) entries per list up front.
			return new MeshBuffers (ushort.MaxValue);
		}
	}

	static public int SpareBuffers {
		get { return PooledBuffers.Count; }
	}
	static public int AliveBufferCount {
		get { return CreatedBufferCount; }
	}
}
