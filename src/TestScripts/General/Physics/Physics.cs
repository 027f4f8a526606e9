/*
 * Checks line of sight on the block grid. It walks a ray from block to block toward the goal and
 * stops at the first solid block, or at a block whose solidity cannot be read. It returns true if
 * the goal block is reached, or if the walked length passes the goal distance.
 */
using System;
using UnityEngine;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Vector3Int = Welremex.Vector3Int;

namespace General.Physics {
	public static class Physics {

		/// <summary>
		/// Casts a ray from point <paramref name="source"/> towards <paramref name="goal"/>.<br/>
		/// Returns <c>true</c> if this ray reaches <paramref name="goal"/>.
		/// </summary>
		public static bool CanSee(Vector3 source, Vector3 goal) {
			// The direction is not normalized; its squared length serves as the distance budget
			// for the walk.
			Vector3 direction = goal-source;
			return CanSee(source, direction, new Vector3Int(goal), direction.sqrMagnitude);
		}

		/// <summary>
		/// Casts a ray from point <paramref name="source"/> in the direction <paramref name="direction"/>.<br/>
		/// Returns <c>true</c> if the ray reaches the <paramref name="goal"/> with a squared length equal to <paramref name="sqLength"/>.
		/// </summary>
		public static bool CanSee(Vector3 source, Vector3 direction, Vector3Int goal, float sqLength) {
			Vector3Int currentBlock = new Vector3Int(source);
			Vector3 absDir = MathHelper.Abs(direction);
			// A zero component gets step +1, but its deltaNext of 1e7 keeps that axis from being
			// chosen.
			Vector3Int step = new Vector3Int(
				direction.x >= 0 ? 1 : -1,
				direction.y >= 0 ? 1 : -1,
				direction.z >= 0 ? 1 : -1
			);
			// Ray parameter needed to cross one whole block on each axis, e.g. direction.x = 2
			// gives 0.5.
			Vector3 deltaNext = new Vector3(
				direction.x != 0 ? 1/Welremex.Math.Abs(direction.x) : 1e7f,
				direction.y != 0 ? 1/Welremex.Math.Abs(direction.y) : 1e7f,
				direction.z != 0 ? 1/Welremex.Math.Abs(direction.z) : 1e7f
			);
			// Parameter to the first boundary, with each block reaching half a unit either side of
			// its integer coordinate; e.g. source.x 0.2 past the block, step +1 and deltaNext.x
			// 0.5 give (0.5 − 0.2)·0.5 = 0.15.
			Vector3 next = new Vector3(
				(0.5f -(source.x - currentBlock.x)*step.x)*deltaNext.x,
				(0.5f -(source.y - currentBlock.y)*step.y)*deltaNext.y,
				(0.5f -(source.z - currentBlock.z)*step.z)*deltaNext.z
			);
			// Holds the latest length term per axis, so their sum measures how far the ray has
			// gone.
			Vector3 coveredDeltaLengths = new Vector3();
			float deltaLength;
			bool solid;

			while((goal.x != currentBlock.x || goal.y != currentBlock.y || goal.z != currentBlock.z) && World.TryIsSolid(currentBlock, out solid) && !solid) {
				// Steps along the axis whose boundary comes first; on ties the y or z branch wins.
				if(next.x < next.y) {
					if(next.x < next.z) {
						deltaLength = next.x*next.x*absDir.x;
						// Passing the budget before hitting a solid block means nothing blocks the
						// way to the goal.
						if(deltaLength+coveredDeltaLengths.y+coveredDeltaLengths.z > sqLength) return true;
						coveredDeltaLengths.x = deltaLength;

						currentBlock.x += step.x;
						next.x += deltaNext.x;
					} else {
						deltaLength = next.z*next.z*absDir.z;
						if(coveredDeltaLengths.x+coveredDeltaLengths.y+deltaLength > sqLength)  return true;
						coveredDeltaLengths.z = deltaLength;

						currentBlock.z += step.z;
						next.z += deltaNext.z;
					}
				} else {
					if(next.y < next.z) {
						deltaLength = next.y*next.y*absDir.y;
						if(coveredDeltaLengths.y+deltaLength+coveredDeltaLengths.z > sqLength)  return true;
						coveredDeltaLengths.y = deltaLength;

						currentBlock.y += step.y;
						next.y += deltaNext.y;
					} else {
						deltaLength = next.z*next.z*absDir.z;
						if(coveredDeltaLengths.x+coveredDeltaLengths.y+deltaLength > sqLength)  return true;
						coveredDeltaLengths.z = deltaLength;

						currentBlock.z += step.z;
						next.z += deltaNext.z;
					}
				}
			}

			// Reaching the goal block also counts as seen; a loop that stopped on a solid block
			// under budget gives false.
			return goal.x == currentBlock.x && goal.y == currentBlock.y && goal.z == currentBlock.z || coveredDeltaLengths.x+coveredDeltaLengths.y+coveredDeltaLengths.z > sqLength;
		}

	}
}
