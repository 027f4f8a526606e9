/*
 * Holds a route as a list of world cells plus its start and goal. A follower moves along it by a
 * float index: the whole part picks a point and the fraction blends toward the next one. Instances
 * come from a shared pool whose reset callback calls Clear. Initialize sets only the start and
 * goal, and points are added through the live Positions list. IsMovable and the ValidMove
 * overloads check points against loaded chunk data, and MovePath advances the index and position
 * each step.
 */
using Welremex;
using System;
using System.Collections.Generic;

using UnityEngine;

using Math = Welremex.Math;
using Vector3Int = Welremex.Vector3Int;

namespace Server.AI
{
	public class Path
	{
		public static ThreadedObjectPool<Path> Pool;

		private Vector3Int positionFinal;

		private Vector3Int positionStart;

		private List<Vector3Int> pathPrecise;

		public Vector3Int Start
		{
			get
			{
				return this.positionStart;
			}
		}

		public Vector3Int Goal
		{
			get
			{
				return this.positionFinal;
			}
		}

		public List<Vector3Int> Positions
		{
			get
			{
				return this.pathPrecise;
			}
		}

		public bool IsEmpty
		{
			get
			{
				return this.pathPrecise.Count == 0;
			}
		}

		public int Count
		{
			get
			{
				return this.pathPrecise.Count;
			}
		}

		static Path()
		{
			Path.Pool = new ThreadedObjectPool<Path>(null, 20, (Path obj) => obj.Clear(), null);
		}

		public Path()
		{
			this.pathPrecise = new List<Vector3Int>();
		}

		/// <summary>
		/// Checks the point at the whole part of index, and also the next point unless that one is
		/// the last; an unknown answer counts as invalid. Example: on a five-point path, index 2.7
		/// checks points 2 and 3, while at 3.2 point 4 is the last and is skipped.
		/// </summary>
		public bool ValidMove(float index)
		{
			if (this.pathPrecise == null)
			{
				return false;
			}
			int step = (int)index;
			bool movable;
			if (!this.IsMovable(step, out movable) || !movable)
			{
				return false;
			}
			step = step + 1;
			if (step < this.pathPrecise.Count - 1)
			{
				if (!this.IsMovable(step, out movable) || !movable)
				{
					return false;
				}
			}
			return true;
		}

		public bool ValidMove(int index)
		{
			if (this.pathPrecise == null)
			{
				return false;
			}
			// Index 0, the start, always passes without a lookup.
			if (index == 0)
			{
				return true;
			}
			bool movable;
			if (!this.IsMovable(index, out movable) || !movable)
			{
				return false;
			}
			return true;
		}

		public void Clear()
		{
			this.positionStart = Vector3Int.invalidPos;
			this.positionFinal = Vector3Int.invalidPos;
			this.pathPrecise.Clear();
		}

		/// <summary>
		/// Example: index 2.25 gives the point a quarter of the way from point 2 to point 3. An
		/// index at or past the last point returns the last point exactly.
		/// </summary>
		public UnityEngine.Vector3 GetPosition(float index)
		{
			if (this.pathPrecise == null)
			{
				return UnityEngine.Vector3.zero;
			}
			int step = (int)index;
			step = Math.Clamp(step, 0, this.pathPrecise.Count - 1);
			if (step == this.pathPrecise.Count - 1)
			{
				return this.pathPrecise[step].Vector;
			}
			return UnityEngine.Vector3.Lerp(this.pathPrecise[(int)index].Vector, this.pathPrecise[(int)index + 1].Vector, index - (int)index);
		}

		public Vector3Int GetAt(int index)
		{
			if (this.pathPrecise == null)
			{
				return Vector3Int.invalidPos;
			}
			return this.pathPrecise[Welremex.Math.Clamp(index, 0, this.pathPrecise.Count - 1)];
		}

		public void Initialize(Vector3Int start, Vector3Int goal)
		{
			this.positionStart = start;
			this.positionFinal = goal;
		}

		/// <summary>
		/// The return value says whether an answer was possible, and result holds the answer. An
		/// index out of range gives a known false, while a missing chunk or one whose AI state is
		/// below Traversability gives no answer. Otherwise result is true when a region covers that
		/// cell.
		/// </summary>
		public bool IsMovable(int index, out bool result)
		{
			Chunk chunk = null;
			Vector3Byte vector3Byte;
			if (this.pathPrecise == null || index < 0 || index >= this.pathPrecise.Count)
			{
				result = false;
				return true;
			}
			Vector3Int position = this.pathPrecise[index];
			chunk = World.GetChunk(position.ToChunk());
			if (chunk == null || chunk.AIState < Chunk.ChunkAIState.Traversability)
			{
				result = false;
				return false;
			}
			vector3Byte = position.ToChunkLocal();
			result = chunk.GetAssociatedList(vector3Byte, null) != null;
			return true;
		}

		/// <summary>
		/// Moves index by speed toward the goal or the start and clamps it to the path. Reaching
		/// either end returns false without updating position. Example: with five points, index 3.6
		/// and speed 0.5 toward the goal gives 4.1, which is clamped to 4, so the method returns
		/// false.
		/// </summary>
		public bool MovePath(ref UnityEngine.Vector3 position, ref float index, bool towardsGoal, float speed)
		{
			if (towardsGoal)
			{
				index = index + speed;
			}
			else
			{
				index = index - speed;
			}
			index = Welremex.Math.Clamp(index, 0f, (float)(this.pathPrecise.Count - 1));
			if (towardsGoal && index >= (float)(this.pathPrecise.Count - 1))
			{
				return false;
			}
			if (!towardsGoal && index <= 0f)
			{
				return false;
			}
			position = this.GetPosition(index);
			return true;
		}
	}
}
