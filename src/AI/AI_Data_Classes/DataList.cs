/*
 * Builds a walkable region inside one chunk by flood-filling from a start cell over a
 * TraversabilityBuffer, keeping x and z within 0..15, and records for each reached cell which
 * horizontal neighbours it steps to flat, down or up. The region's nodes live either in a small
 * inline store of up to four nodes or in a sorted, lock-guarded store. ResolveConnections later
 * finds steps that leave the chunk, which promotes a small store to the large one. Neighbour
 * resolution then turns those steps into weak links to the regions of adjacent chunks. Callers
 * read index-based data between LockReader and UnlockReader, and a region flagged by MarkDead is
 * treated as gone by regions linking to it, which then queue a neighbour update.
 */
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;

using Vector3Int = Welremex.Vector3Int;

namespace Server.AI
{
	/// <summary>
	/// One connected walkable region of a chunk. Data may be swapped for a larger store, so most
	/// readers copy it to a local first, keeping the lock and unlock on the same instance.
	/// </summary>
	public class DataList
	{
		/// <summary>
		/// Scratch collections shared by all instances and threads; the reset callback clears each
		/// one so a reused collection starts empty.
		/// </summary>
		private static ThreadedObjectPool<Queue<Vector3Byte>> dataQueuePool = new ThreadedObjectPool<Queue<Vector3Byte>>(null, 3, (Queue<Vector3Byte> queue) => {
			queue.Clear();
		}, null);

		private static ThreadedObjectPool<List<DataListNode>> dataListPool = new ThreadedObjectPool<List<DataListNode>>(null, 3, (List<DataListNode> list) => {
			list.Clear();
		}, null);

		private static ThreadedObjectPool<List<DataListConnectionLocal>> dataConnectionPool = new ThreadedObjectPool<List<DataListConnectionLocal>>(null, 3, (List<DataListConnectionLocal> list) => {
			list.Clear();
		}, null);

		/// <summary>
		/// Either store type; replaced when ResolveConnections gets a new instance back from
		/// SetConnections.
		/// </summary>
		private DataList.INodesAndConnections Data;

		private readonly Vector3Int chunkPosition;

		/// <summary>
		/// Set true once ResolveConnections has run, and cleared again by MarkDead.
		/// </summary>
		private bool hasResolvedConnections;

		/// <summary>
		/// Starts true; only MarkDead clears it.
		/// </summary>
		private bool isAlive = true;

		public bool HasResolvedConnections
		{
			get
			{
				return this.hasResolvedConnections;
			}
		}

		public Vector3Int ChunkPosition
		{
			get
			{
				return this.chunkPosition;
			}
		}

		public bool IsAlive
		{
			get
			{
				return this.isAlive;
			}
		}

		/// <summary>
		/// Breadth-first flood fill: the start cell is flagged IsProcessed before it is queued, and
		/// TryAddDirections flags each new cell the same way, so each cell is queued at most once
		/// and becomes exactly one node. These flags are written into the caller's buffer and stay
		/// there.
		/// </summary>
		public DataList(Vector3Int position, TraversabilityBuffer buffer, Vector3Byte startPosition)
		{
			List<DataList.DataListNode> list = DataList.dataListPool.Get();
			Queue<Vector3Byte> toProcess = DataList.dataQueuePool.Get();
			this.chunkPosition = position;
			toProcess.Enqueue(startPosition);
			buffer.bufferMain[startPosition.Index] |= TraversabilityBuffer.EFlags.IsProcessed;
			while (toProcess.Count > 0)
			{
				Vector3Byte node = toProcess.Dequeue();
				DataList.DataListNode dataListNode = new DataList.DataListNode(node);
				// Upward steps are allowed only when the cell above the node has room for the
				// player; this is checked once per node and shared by all four directions.
				bool canGoUp = (buffer[node.x, node.y + 1, node.z] & TraversabilityBuffer.EFlags.FitsPlayer) != TraversabilityBuffer.EFlags.None;
				// The bounds checks keep the fill inside the chunk horizontally; steps out of the
				// chunk are found later by ResolveConnections. Each direction's result is shifted
				// into its own slot of the flags: 0 for -x, 2 for +x, 4 for +z and 6 for -z.
				if (node.x > 0)
				{
					dataListNode.connections = dataListNode.connections | (EDataListNodeConnection)(((byte)DataList.TryAddDirections(buffer, canGoUp, node, -1, 0, toProcess)) << 0);
				}
				if (node.x < 15)
				{
					dataListNode.connections = dataListNode.connections | (EDataListNodeConnection)(((byte)DataList.TryAddDirections(buffer, canGoUp, node, 1, 0, toProcess)) << 2);
				}
				if (node.z > 0)
				{
					dataListNode.connections = dataListNode.connections | (EDataListNodeConnection)(((byte)DataList.TryAddDirections(buffer, canGoUp, node, 0, -1, toProcess)) << 6);
				}
				if (node.z < 15)
				{
					dataListNode.connections = dataListNode.connections | (EDataListNodeConnection)(((byte)DataList.TryAddDirections(buffer, canGoUp, node, 0, 1, toProcess)) << 4);
				}
				list.Add(dataListNode);
			}
			DataList.dataQueuePool.Return(toProcess);
			// More than four nodes need the sorted store. Both stores copy the nodes, so the
			// pooled list can be returned right afterwards.
			if (list.Count > 4)
			{
				this.Data = new DataList.LargeNodesAndConnections(list);
			}
			else
			{
				this.Data = new DataList.SimpleNodesAndConnections(list);
			}
			DataList.dataListPool.Return(list);
		}
        public bool Contains(Vector3Int v)
        {
            // Converts the world cell into coordinates local to this region's chunk before the
            // lookup.
            return this.Data.ContainsNode(v.ToChunkLocal(this.chunkPosition));
        }
        public bool Contains(Vector3Byte v)
        {
            return this.Data.ContainsNode(v);
        }
		/// <summary>
		/// Returns the world position of the node at index 0, which in the small store is the start
		/// cell. The constructor always adds the start cell, so index 0 exists.
		/// </summary>
		public Vector3Int GetAvg()
		{
			DataList.INodesAndConnections data = this.Data;
			data.LockReader();
			try
			{
				DataList.DataListNode nodeAt = data.GetNodeAt(0);
				return nodeAt.position.ToWorld(this.chunkPosition);
			}
			finally
			{
				data.UnlockReader();
			}
		}
		/// <summary>
		/// The small store ignores this call.
		/// </summary>
		public void ResolveNeighbours(bool spread)
		{
			this.Data.CalculateNeighbours(this, this.chunkPosition, spread);
		}
		/// <summary>
		/// Collects steps that leave the chunk. Nodes on an x or z border try a flat, up or down
		/// step into the adjacent chunk through TryMoveJumpable. Nodes at y 0 or 15 try the four
		/// diagonal steps down or up across the vertical boundary through TryMove. A corner node
		/// tries both of its horizontal borders.
		/// </summary>
		public void ResolveConnections(ref TraversabilityBuffer buffer)
		{
			List<DataListConnectionLocal> dataListConnectionLocals = DataList.dataConnectionPool.Get();
			this.Data.LockReader();
			try
			{
				for (int i = 0; i < this.Data.NodeCount; i++)
				{
					Vector3Byte vector3Byte = this.Data.GetNodeAt(i).position;
					if (vector3Byte.x == 0)
					{
						this.TryMoveJumpable(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(-1, 0, 0));
					}
					else if (vector3Byte.x == 15)
					{
						this.TryMoveJumpable(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(1, 0, 0));
					}
					if (vector3Byte.z == 0)
					{
						this.TryMoveJumpable(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, 0, -1));
					}
					else if (vector3Byte.z == 15)
					{
						this.TryMoveJumpable(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, 0, 1));
					}
					if (vector3Byte.y == 0)
					{
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(-1, -1, 0));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(1, -1, 0));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, -1, -1));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, -1, 1));
					}
					else if (vector3Byte.y == 15)
					{
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(-1, 1, 0));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(1, 1, 0));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, 1, -1));
						this.TryMove(dataListConnectionLocals, ref buffer, vector3Byte, vector3Byte.Add(0, 1, 1));
					}
				}
			}
			finally
			{
				this.Data.UnlockReader();
			}
			// Only a non-empty result replaces the stored connections. SetConnections may return a
			// new store, so Data is reassigned. It runs after the reader lock is released because
			// the large store takes the writer lock inside. Neighbours are then recalculated with
			// spread set, which queues the linked regions for updates too.
			if (dataListConnectionLocals.Count > 0)
			{
				this.Data = this.Data.SetConnections(dataListConnectionLocals);
				this.ResolveNeighbours(true);
			}
			DataList.dataConnectionPool.Return(dataListConnectionLocals);
			// Set even when no step was found, so the flag means the scan ran, not that steps
			// exist.
			this.hasResolvedConnections = true;
		}
		/// <summary>
		/// Accepts a step that changes level by one across the top or bottom of the chunk. Going up
		/// needs free space two above the current cell, and going down needs free space two above
		/// the goal. The goal must then have a blocking cell under it and two free cells at and
		/// above it. A false from TryBlocksPathing rejects the step. Example: moving from y 15 to
		/// (x-1, 16, z) needs y 17 free at the start, y 15 blocking at the goal, and y 16 and 17
		/// free at the goal.
		/// </summary>
		private void TryMove(List<DataListConnectionLocal> resolvedConnections, ref TraversabilityBuffer buffer, Vector3Byte localNode, Vector3Byte goalNode)
		{
			bool blocks;
			if (goalNode.y > localNode.y)
			{
				if (!buffer.TryBlocksPathing(localNode.x, localNode.y + 2, localNode.z, out blocks) || blocks)
				{
					return;
				}
			}
			else if (goalNode.y < localNode.y && (!buffer.TryBlocksPathing(goalNode.x, goalNode.y + 2, goalNode.z, out blocks) || blocks))
			{
				return;
			}
			if (!buffer.TryBlocksPathing(goalNode.x, goalNode.y - 1, goalNode.z, out blocks) || !blocks)
			{
				return;
			}
			if (!buffer.TryBlocksPathing(goalNode.x, goalNode.y, goalNode.z, out blocks) || blocks)
			{
				return;
			}
			if (!buffer.TryBlocksPathing(goalNode.x, goalNode.y + 1, goalNode.z, out blocks) || blocks)
			{
				return;
			}
			resolvedConnections.Add(new DataListConnectionLocal(localNode, goalNode));
		}
		/// <summary>
		/// Works from the traversability of the adjacent cell. Up needs room two above the current
		/// cell and raises the end by one, Down lowers it by one, Straight keeps it, and any other
		/// value adds nothing. newNode is a copy, so changing y affects only the stored end.
		/// </summary>
		private void TryMoveJumpable(List<DataListConnectionLocal> resolvedConnections, ref TraversabilityBuffer buffer, Vector3Byte currentNode, Vector3Byte newNode)
		{
			Traversability straight = buffer.GetTraversability(newNode);
			if (straight == Traversability.Up)
			{
				bool blocks;
				if (!buffer.TryBlocksPathing(currentNode.x, currentNode.y + 2, currentNode.z, out blocks) || blocks)
				{
					return;
				}
				newNode.y++;
			}
			else if (straight == Traversability.Down)
			{
				newNode.y--;
			}
			else if (straight != Traversability.Straight)
			{
				return;
			}
			resolvedConnections.Add(new DataListConnectionLocal(currentNode, newNode));
		}
		/// <summary>
		/// Picks out this region's border steps whose end lies in the neighbour's chunk and inside
		/// one of its nodes. Ends are in this region's local coordinates, so they are converted to
		/// world first. Results are appended and the list is not cleared.
		/// </summary>
		public void GetNeighbourConnections(DataList neighbour, List<DataListConnectionLocal> possibleConnections)
		{
			DataList.INodesAndConnections data = this.Data;
			data.LockReader();
			try
			{
				for (int i = 0; i < data.ConnectionCount; i++)
				{
					DataListConnectionLocal connectionAt = data.GetConnectionAt(i);
					Vector3Int end = connectionAt.end.ToWorld(this.chunkPosition);
					if (neighbour.chunkPosition == end.ToChunk() && neighbour.Contains(end))
					{
						possibleConnections.Add(connectionAt);
					}
				}
			}
			finally
			{
				data.UnlockReader();
			}
		}
		/// <summary>
		/// Tries three steps in order and the first match wins: a flat step onto the traversable
		/// cell beside the node; a step down when the cell beside has room for the player and the
		/// cell beneath it is traversable; and a step up when canGoUp holds and the cell
		/// above-beside is traversable. It returns the Left value of that kind for the caller to
		/// shift into place. A reached cell is queued only if not yet IsProcessed, but the step is
		/// reported either way, so links to visited cells are kept.
		/// </summary>
		private static EDataListNodeConnection TryAddDirections(TraversabilityBuffer buffer, bool canGoUp, Vector3Byte pos, int offsetX, int offsetZ, Queue<Vector3Byte> toProcess)
		{
			TraversabilityBuffer.EFlags eFlag = buffer.bufferMain[pos.Add(offsetX, 0, offsetZ).Index];
			if ((eFlag & TraversabilityBuffer.EFlags.IsTraversable) != TraversabilityBuffer.EFlags.None)
			{
				if ((eFlag & TraversabilityBuffer.EFlags.IsProcessed) == TraversabilityBuffer.EFlags.None)
				{
					Vector3Byte vector3Byte = pos.Add(offsetX, 0, offsetZ);
					buffer.bufferMain[vector3Byte.Index] = eFlag | TraversabilityBuffer.EFlags.IsProcessed;
					toProcess.Enqueue(vector3Byte);
				}
				return EDataListNodeConnection.LeftForward;
			}
			if ((eFlag & TraversabilityBuffer.EFlags.FitsPlayer) != TraversabilityBuffer.EFlags.None)
			{
				TraversabilityBuffer.EFlags below = buffer[pos.x + offsetX, pos.y - 1, pos.z + offsetZ];
				if ((below & TraversabilityBuffer.EFlags.IsTraversable) != TraversabilityBuffer.EFlags.None)
				{
					if ((below & TraversabilityBuffer.EFlags.IsProcessed) == TraversabilityBuffer.EFlags.None)
					{
						Vector3Byte belowPos = pos.Add(offsetX, -1, offsetZ);
						buffer.bufferMain[belowPos.Index] = below | TraversabilityBuffer.EFlags.IsProcessed;
						toProcess.Enqueue(belowPos);
					}
					return EDataListNodeConnection.LeftDown;
				}
			}
			if (canGoUp)
			{
				TraversabilityBuffer.EFlags above = buffer[pos.x + offsetX, pos.y + 1, pos.z + offsetZ];
				if ((above & TraversabilityBuffer.EFlags.IsTraversable) != TraversabilityBuffer.EFlags.None)
				{
					if ((above & TraversabilityBuffer.EFlags.IsProcessed) == TraversabilityBuffer.EFlags.None)
					{
						Vector3Byte abovePos = pos.Add(offsetX, 1, offsetZ);
						buffer.bufferMain[abovePos.Index] = above | TraversabilityBuffer.EFlags.IsProcessed;
						toProcess.Enqueue(abovePos);
					}
					return EDataListNodeConnection.LeftUp;
				}
			}
			return EDataListNodeConnection.None;
		}
		/// <summary>
		/// Fills the list with the linked regions. At the first one that was collected or marked
		/// dead, it queues this region for a neighbour update and returns false, leaving the list
		/// partly filled. A small store has no neighbours, so it returns true with an empty list.
		/// </summary>
		public bool TryGetNeighbours(List<DataList> neighbours)
		{
			if (neighbours.Count > 0)
			{
				neighbours.Clear();
			}
			DataList.INodesAndConnections data = this.Data;
			data.LockReader();
			try
			{
				for (int i = 0; i < data.NeighbourCount; i++)
				{
					DataList dataList;
					if (!data.GetNeighbourAt(i).TryGetValue(out dataList) || !dataList.isAlive)
					{
						AIManager.QueueUpdateNeighbours(this);
						return false;
					}
					else
					{
						neighbours.Add(dataList);
					}
				}
			}
			finally
			{
				data.UnlockReader();
			}
			return true;
		}
		public EDataListNodeConnection GetNodeConnections(Vector3Byte v)
		{
			return this.Data.GetNodeConnectionsAt(v);
		}
		/// <summary>
		/// Regions linking here see IsAlive as false in TryGetNeighbours or CalculateNeighbours and
		/// drop or recompute the link.
		/// </summary>
		public void MarkDead()
		{
			this.isAlive = false;
			this.hasResolvedConnections = false;
		}
		/// <summary>
		/// Calls to this method are removed at compile time, together with their argument
		/// evaluation, unless UNITY_EDITOR is defined.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void DebugNested(int depth, HashSet<DataList> printedLists = null)
		{
			if (printedLists == null)
			{
				printedLists = new HashSet<DataList>();
			}
			// HashSet.Add returns false for a region already seen in this pass.
			if (printedLists.Add(this))
			{
				// Green means resolved, yellow means alive but unresolved, and red means dead.
				Color color = (this.IsAlive ? (this.HasResolvedConnections ? Color.green : Color.yellow) : Color.red);
			}
			if (depth > 0)
			{
				List<DataList> dataLists = new List<DataList>();
				this.TryGetNeighbours(dataLists);
				for (int i = 0; i < dataLists.Count; i++)
				{
				}
			}
		}
		[Conditional("UNITY_EDITOR")]
		public void DebugNodes(Color color)
		{
			this.Data.LockReader();
			try
			{
				for (int i = 0; i < this.Data.NodeCount; i++)
				{
					DataList.DataListNode nodeAt = this.Data.GetNodeAt(i);
					Vector3 vector = nodeAt.position.ToWorld(this.chunkPosition).Vector;
					Vector3 single = Vector3.one * 0.1f;
				}
			}
			finally
			{
				this.Data.UnlockReader();
			}
		}
		[Conditional("UNITY_EDITOR")]
		public void DebugConnections(Color color)
		{
			this.Data.LockReader();
			try
			{
				for (int i = 0; i < this.Data.ConnectionCount; i++)
				{
					DataListConnectionWorld world = this.Data.GetConnectionAt(i).ToWorld(this.chunkPosition);
					Vector3 vector = world.start.Vector;
					Vector3 vector1 = world.end.Vector;
					Vector3 vector2 = vector1 - vector;
					// Shifts the start sideways by 0.3 across the step direction: to +z for +x
					// steps, -z for -x steps, -x for +z steps and +x for -z steps. This draws two
					// opposite steps between the same cells apart. The point then moves half way
					// along the step.
					if (vector2.x > 0.9f)
					{
						vector.z += 0.3f;
					}
					else if (vector2.x < -0.9f)
					{
						vector.z -= 0.3f;
					}
					if (vector2.z > 0.9f)
					{
						vector.x -= 0.3f;
					}
					else if (vector2.z < -0.9f)
					{
						vector.x += 0.3f;
					}
					vector = vector + (vector2 * 0.5f);
				}
			}
			finally
			{
				this.Data.UnlockReader();
			}
		}
		/// <summary>
		/// Storage behind a region. The index-based getters do not lock, so callers wrap their
		/// loops in LockReader and UnlockReader. SetConnections may return a different instance,
		/// which the caller must keep in place of the old one.
		/// </summary>
		private interface INodesAndConnections
		{
			int NodeCount
			{
				get;
			}

			int ConnectionCount
			{
				get;
			}

			int NeighbourCount
			{
				get;
			}

			void CalculateNeighbours(DataList parentList, Vector3Int parentChunkPosition, bool spread);

			bool ContainsNode(Vector3Byte node);

			DataListConnectionLocal GetConnectionAt(int index);

			DataList.DataListNode GetNodeAt(int index);

			EDataListNodeConnection GetNodeConnectionsAt(Vector3Byte pos);

			Welremex.WeakReference<DataList> GetNeighbourAt(int index);

			void LockReader();

			void LockWriter();

			DataList.INodesAndConnections SetConnections(List<DataListConnectionLocal> list);

			void UnlockReader();

			void UnlockWriter();
		}

		/// <summary>
		/// Keeps nodes keyed by cell Index in a sorted list, border steps in an array, and
		/// neighbour regions as weak references, all guarded by one reader/writer spin lock. The
		/// arrays are null until first set, which the count properties report as zero.
		/// </summary>
		private class LargeNodesAndConnections : DataList.INodesAndConnections
		{
			private readonly Welremex.Collections.SortedList<ushort, DataList.DataListNode> nodes;

			private DataListConnectionLocal[] connections;

			private Welremex.WeakReference<DataList>[] neighbours;

			private ReadWriteSpinLock spinLock;

			/// <summary>
			/// Scratch list used by CalculateNeighbours while gathering regions.
			/// </summary>
			private static ThreadedObjectPool<List<DataList>> refListPool = new ThreadedObjectPool<List<DataList>>(null, 3, (List<DataList> arr) => {
				arr.Clear();
			}, null);

			public int ConnectionCount
			{
				get
				{
					return (this.connections == null ? 0 : this.connections.Length);
				}
			}

			public int NeighbourCount
			{
				get
				{
					return (this.neighbours == null ? 0 : this.neighbours.Length);
				}
			}

			public int NodeCount
			{
				get
				{
					return this.nodes.Count;
				}
			}

			/// <summary>
			/// Keys are the cell Index cast to ushort. The flood fill yields each cell once, so no
			/// key repeats. The store starts with no connections or neighbours.
			/// </summary>
			public LargeNodesAndConnections(List<DataList.DataListNode> list)
			{
				this.nodes = new Welremex.Collections.SortedList<ushort, DataList.DataListNode>(list.Count, (ushort a, ushort b) => {
					return a.CompareTo(b);
				});
				for (int i = 0; i < list.Count; i++)
				{
					Welremex.Collections.SortedList<ushort, DataList.DataListNode> vector3BytePositions = this.nodes;
					DataList.DataListNode vector3Byte = list[i];
					vector3BytePositions.Add((ushort)vector3Byte.position.Index, list[i]);
				}
			}

			/// <summary>
			/// Promotes a small store: copies its nodes and a copy of the new connections.
			/// Neighbours stay null until CalculateNeighbours runs.
			/// </summary>
			public LargeNodesAndConnections(DataList.SimpleNodesAndConnections simpleNodeClass, List<DataListConnectionLocal> newConnections)
			{
				this.nodes = new Welremex.Collections.SortedList<ushort, DataList.DataListNode>(simpleNodeClass.NodeCount, (ushort a, ushort b) => {
					return a.CompareTo(b);
				});
				for (int i = 0; i < simpleNodeClass.NodeCount; i++)
				{
					DataList.DataListNode nodeAt = simpleNodeClass.GetNodeAt(i);
					this.nodes.Add((ushort)nodeAt.position.Index, nodeAt);
				}
				this.connections = newConnections.ToArray();
			}

			/// <summary>
			/// Reads under the reader lock and writes under the writer lock. Keeps earlier
			/// neighbours that are still alive, then adds the region found at each connection's end
			/// in the adjacent chunk. With spread set, each newly found region is queued to
			/// recalculate its own links.
			/// </summary>
			public void CalculateNeighbours(DataList parentList, Vector3Int parentChunkPosition, bool spread)
			{
				List<DataList> dataLists = LargeNodesAndConnections.refListPool.Get();
				Welremex.WeakReference<DataList>[] weakReferences = null;
				this.spinLock.EnterReader();
				try
				{
					if (this.neighbours != null)
					{
						for (int i = 0; i < this.neighbours.Length; i++)
						{
							DataList dataList;
							if (this.neighbours[i].TryGetValue(out dataList) && dataList.IsAlive)
							{
								dataLists.Add(dataList);
							}
						}
					}
					if (this.ConnectionCount > 0)
					{
						// Caches the last chunk looked up, so consecutive connections ending in
						// the same chunk skip World.GetChunk. A connection whose chunk is missing
						// is skipped.
						Chunk chunk = null;
						for (int j = 0; j < this.connections.Length; j++)
						{
							Vector3Int world = this.connections[j].end.ToWorld(parentChunkPosition);
							Vector3Int endChunk = world.ToChunk();
							if (chunk == null || endChunk != chunk.Position)
							{
								chunk = World.GetChunk(endChunk);
							}
							if (chunk != null)
							{
								Vector3Byte vector3Byte = world.ToChunkLocal();
								DataList associatedList = chunk.GetAssociatedList(vector3Byte, parentList);
								if (associatedList != null && !dataLists.Contains(associatedList))
								{
									dataLists.Add(associatedList);
									if (spread)
									{
										AIManager.QueueUpdateNeighbours(associatedList);
									}
								}
							}
						}
						// Weak references are built only when there are connections. Otherwise
						// weakReferences stays null and the region ends with no neighbours,
						// including those kept above.
						weakReferences = new Welremex.WeakReference<DataList>[dataLists.Count];
						for (int k = 0; k < dataLists.Count; k++)
						{
							weakReferences[k] = new Welremex.WeakReference<DataList>(dataLists[k]);
						}
					}
				}
				finally
				{
					this.spinLock.ExitReader();
				}
				LargeNodesAndConnections.refListPool.Return(dataLists);
				this.spinLock.EnterWriter();
				try
				{
					// The old weak references are disposed and the array is swapped only under the
					// writer lock, so a reader iterating the neighbours never meets a disposed one
					// mid-loop.
					if (this.neighbours != null)
					{
						for (int l = 0; l < this.neighbours.Length; l++)
						{
							this.neighbours[l].Dispose();
						}
					}
					this.neighbours = weakReferences;
				}
				finally
				{
					this.spinLock.ExitWriter();
				}
			}

			/// <summary>
			/// Unlike the index-based getters, this method takes the reader lock itself, as does
			/// GetNodeConnectionsAt.
			/// </summary>
			public bool ContainsNode(Vector3Byte position)
			{
				ushort index = (ushort)position.Index;
				this.spinLock.EnterReader();
				try
				{
					return this.nodes.Contains(index);
				}
				finally
				{
					this.spinLock.ExitReader();
				}
			}

			public DataListConnectionLocal GetConnectionAt(int index)
			{
				return this.connections[index];
			}

			public Welremex.WeakReference<DataList> GetNeighbourAt(int index)
			{
				return this.neighbours[index];
			}

			public DataList.DataListNode GetNodeAt(int index)
			{
				return this.nodes.GetValueAtIndex(index);
			}

			public EDataListNodeConnection GetNodeConnectionsAt(Vector3Byte pos)
			{
				this.spinLock.EnterReader();
				EDataListNodeConnection eDataListNodeConnection;
				try
				{
					DataList.DataListNode value = this.nodes.GetValue((ushort)pos.Index);
					eDataListNodeConnection = value.connections;
				}
				finally
				{
					this.spinLock.ExitReader();
				}
				return eDataListNodeConnection;
			}

			public void LockReader()
			{
				this.spinLock.EnterReader();
			}

			public void LockWriter()
			{
				this.spinLock.EnterWriter();
			}

			/// <summary>
			/// Replaces the array with a copy of list under the writer lock and returns this same
			/// store. Because of the copy, the caller may return list to its pool.
			/// </summary>
			public DataList.INodesAndConnections SetConnections(List<DataListConnectionLocal> list)
			{
				this.spinLock.EnterWriter();
				DataList.LargeNodesAndConnections largeNodesAndConnection;
				try
				{
					this.connections = list.ToArray();
					largeNodesAndConnection = this;
				}
				finally
				{
					this.spinLock.ExitWriter();
				}
				return largeNodesAndConnection;
			}

			public void UnlockReader()
			{
				this.spinLock.ExitReader();
			}

			public void UnlockWriter()
			{
				this.spinLock.ExitWriter();
			}
		}

		/// <summary>
		/// One cell of the region plus its per-direction step flags. Equality and hash use only the
		/// position, so nodes with different flags still compare equal.
		/// </summary>
		private struct DataListNode
		{
			public Vector3Byte position;

			public EDataListNodeConnection connections;

			/// <summary>
			/// Marks an empty slot in the small store, placed at Vector3Byte.minimum.
			/// </summary>
			public static DataList.DataListNode Invalid;

			static DataListNode()
			{
				DataList.DataListNode.Invalid = new DataList.DataListNode(Vector3Byte.minimum);
			}

			public DataListNode(Vector3Byte pos)
			{
				this.position = pos;
				this.connections = EDataListNodeConnection.None;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is DataList.DataListNode))
				{
					return false;
				}
				return this.Equals((DataList.DataListNode)obj);
			}

			public bool Equals(DataList.DataListNode other)
			{
				return this == other;
			}

			public override int GetHashCode()
			{
				return this.position.GetHashCode();
			}

			public static bool operator ==(DataList.DataListNode a, DataList.DataListNode b)
			{
				return a.position == b.position;
			}

			public static bool operator !=(DataList.DataListNode a, DataList.DataListNode b)
			{
				return a.position != b.position;
			}
		}

		/// <summary>
		/// Holds up to four nodes inline, with no connections or neighbours. Its fields never
		/// change after construction, so the lock methods do nothing, and SetConnections builds a
		/// large store instead of changing this one.
		/// </summary>
		private class SimpleNodesAndConnections : DataList.INodesAndConnections
		{
			private DataList.DataListNode pos1;

			private DataList.DataListNode pos2;

			private DataList.DataListNode pos3;

			private DataList.DataListNode pos4;

			public int ConnectionCount
			{
				get
				{
					return 0;
				}
			}

			public int NeighbourCount
			{
				get
				{
					return 0;
				}
			}

			public int NodeCount
			{
				get
				{
					// Counts the slots that are not Invalid. The constructor fills slots in order,
					// so this equals the size of the list it was built from.
					return ((this.pos1 == DataList.DataListNode.Invalid ? 0 : 1) + (this.pos2 == DataList.DataListNode.Invalid ? 0 : 1) + (this.pos3 == DataList.DataListNode.Invalid ? 0 : 1) + (this.pos4 == DataList.DataListNode.Invalid ? 0 : 1));
				}
			}

			public SimpleNodesAndConnections(List<DataList.DataListNode> list)
			{
				this.pos1 = (list.Count >= 1 ? list[0] : DataList.DataListNode.Invalid);
				this.pos2 = (list.Count >= 2 ? list[1] : DataList.DataListNode.Invalid);
				this.pos3 = (list.Count >= 3 ? list[2] : DataList.DataListNode.Invalid);
				this.pos4 = (list.Count >= 4 ? list[3] : DataList.DataListNode.Invalid);
			}

			public void CalculateNeighbours(DataList parentList, Vector3Int parentChunkPosition, bool spread)
			{
			}

			public bool ContainsNode(Vector3Byte position)
			{
				return (this.pos1.position == position || this.pos2.position == position || this.pos3.position == position ? true : this.pos4.position == position);
			}

			public DataListConnectionLocal GetConnectionAt(int index)
			{
				throw new InvalidOperationException("Won't ever have connections.");
			}

			public DataList.DataListNode GetNodeAt(int index)
			{
				switch (index)
				{
					case 0:
					{
						return this.pos1;
					}
					case 1:
					{
						return this.pos2;
					}
					case 2:
					{
						return this.pos3;
					}
					case 3:
					{
						return this.pos4;
					}
				}
				throw new InvalidOperationException(string.Concat("Simple node list only has 4 nodes max, index was ", index));
			}

			/// <summary>
			/// Returns None when no slot has that position.
			/// </summary>
			public EDataListNodeConnection GetNodeConnectionsAt(Vector3Byte pos)
			{
				if (this.pos1.position == pos)
				{
					return this.pos1.connections;
				}
				if (this.pos2.position == pos)
				{
					return this.pos2.connections;
				}
				if (this.pos3.position == pos)
				{
					return this.pos3.connections;
				}
				if (this.pos4.position != pos)
				{
					return EDataListNodeConnection.None;
				}
				return this.pos4.connections;
			}

			public Welremex.WeakReference<DataList> GetNeighbourAt(int index)
			{
				throw new InvalidOperationException();
			}

			public void LockReader()
			{
			}

			public void LockWriter()
			{
			}

			public DataList.INodesAndConnections SetConnections(List<DataListConnectionLocal> list)
			{
				return new DataList.LargeNodesAndConnections(this, list);
			}

			public void UnlockReader()
			{
			}

			public void UnlockWriter()
			{
			}
		}
	}

	/// <summary>
	/// A step from start to end, both in the chunk-local coordinates of the region that owns it.
	/// The end may lie in the adjacent chunk, so both ends are converted with the same chunk
	/// position.
	/// </summary>
	public struct DataListConnectionLocal
	{
		public Vector3Byte start;

		public Vector3Byte end;

		public DataListConnectionLocal(Vector3Byte startNode, Vector3Byte endNode)
		{
			this.start = startNode;
			this.end = endNode;
		}

		public DataListConnectionWorld ToWorld(Vector3Int chunkPosition)
		{
			return new DataListConnectionWorld(this.start.ToWorld(chunkPosition), this.end.ToWorld(chunkPosition));
		}
	}

	public struct DataListConnectionWorld
	{
		public Vector3Int start;

		public Vector3Int end;

		/// <summary>
		/// False when either end is the zero vector or invalidPos, so a connection touching the
		/// world origin also counts as invalid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (this.start == Vector3Int.zero)
				{
					return false;
				}
				if (this.start == Vector3Int.invalidPos)
				{
					return false;
				}
				if (this.end == Vector3Int.zero)
				{
					return false;
				}
				return this.end != Vector3Int.invalidPos;
			}
		}

		public DataListConnectionWorld(Vector3Int startNode, Vector3Int endNode)
		{
			this.start = startNode;
			this.end = endNode;
		}

		/// <summary>
		/// Converts both ends into the local space of the given chunk; for the same chunk this
		/// reverses ToWorld.
		/// </summary>
		public DataListConnectionLocal ToChunk(Vector3Int chunkPosition)
		{
			return new DataListConnectionLocal(this.start.ToChunkLocal(chunkPosition), this.end.ToChunkLocal(chunkPosition));
		}
	}
}
