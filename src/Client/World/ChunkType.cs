/// <summary>
/// How far along a client chunk is, in order: the chunk code compares states (chunkType >= ChunkType.Full).
/// Files from other versions name some states differently; those names are the same values.
/// </summary>
public enum ChunkType : byte
{
	/// <summary>Destroyed or never placed in the world.</summary>
	Empty,
	/// <summary>Placed in the world, its blocks asked of the server.</summary>
	RequestedData,
	/// <summary>Blocks received, waiting for its neighbours' blocks to make its mesh.</summary>
	Data,
	/// <summary>A neighbour's blocks can be read to mesh against (ChunkMesh.FetchNeighbour).</summary>
	MeshOnCPU = Data,
	/// <summary>Blocks and mesh done: readable by the physics, tools and lights.</summary>
	Full,
	/// <summary>PlayerBody moves by physics only in a chunk this far along.</summary>
	Physics = Full,
	/// <summary>The torch lights read the blocks of chunks this far along.</summary>
	Renderable = Full,
	/// <summary>Queued for (re)meshing on the chunk thread; its blocks stay readable.</summary>
	MakingMesh,
	/// <summary>A mesh made on the chunk thread is written to renderers once the chunk is still this far along.</summary>
	Meshing = MakingMesh,
}
