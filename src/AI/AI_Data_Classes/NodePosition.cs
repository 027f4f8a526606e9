/*
 * Search node for path finding: a chunk-local cell, the node it was reached from, and its step and
 * heuristic values, all set through Initialize so the node can be reused.
 */
using Welremex;

using UnityEngine;

namespace Server.AI
{
	public class NodePosition
	{
		public NodePosition lastNode;

		public float heuristic;

		public Vector3Byte position;

		public float steps;

		public NodePosition()
		{
		}

		public void Initialize(Vector3Byte position, NodePosition nodePrevious, float steps, float heuristic)
		{
			this.position = position;
			this.lastNode = nodePrevious;
			this.heuristic = heuristic;
			this.steps = steps;
		}
	}
}
