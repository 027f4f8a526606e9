/*
 * Builds temporary box colliders on the solid voxels around a set of tracked transforms.
 * GameManager.FixedUpdate calls Update, which throttles the work to one pass per 0.05 seconds.
 * Each pass rescans the voxel cube around every source that has entered a new voxel, and creates
 * or refreshes one collider per solid voxel in madeBlocks. It then destroys colliders not
 * refreshed within RagdollTracker.settingMaxTime. Blocks are keyed by real voxel coordinates,
 * while their GameObjects sit in floating-origin space and are moved by OnShift.
 */
using Welremex;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace ColonySurvival.Client.Physics
{
	[ModLoader.ModManager]
	public static class ColliderGeneration
	{
		struct ColliderSource
		{
			public ColliderSource(Transform transf, int r)
			{
				transform = transf;
				range = r;
				// Starting from invalidPos makes the first pass see a changed voxel and scan
				// around the new source.
				lastVoxel = Vector3Int.invalidPos;
			}
			public Transform transform;
			public int range;
			public Vector3Int lastVoxel;
		}
		static List<ColliderSource> trackedColliders = new List<ColliderSource>(10);

		static readonly Dictionary<Vector3Int, ColliderBlock> madeBlocks = new Dictionary<Vector3Int, ColliderBlock>(128);
		private static Transform colliderParent;

		private const double updateInterval = 0.05;
		private static double lastUpdate;
		private static double currentUpdate;
		static Stack<Vector3Int> blockDeletionBuffer = new Stack<Vector3Int>(16);

		public static void StartTracking(Transform transform, int range)
		{
			trackedColliders.Add(new ColliderSource(transform, range));
		}

		public static void Update()
		{
			if (Data.World == null) {
				return;
			}
			double currentTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			// The throttle is time-based: with calls at 1.00, 1.03 and 1.06 seconds, only 1.00 and
			// 1.06 run, since 0.03 is not above 0.05.
			if (currentTime - lastUpdate > updateInterval) {
				lastUpdate = currentTime;
				UpdateInternal();
			}
		}

		[ModLoader.ModCallback (ModLoader.EModCallbackType.OnOriginShift, "welremex.client.collidergenerationmove")]
		private static void OnShift(Vector3Int shift)
		{
			Vector3 shiftVector = shift.Vector;
			foreach (ColliderBlock block in madeBlocks.Values) {
				// A fake position is the real position minus the origin, so when the origin grows
				// by shift every collider moves back by shift. The dictionary keys are real
				// coordinates and need no change.
				block.gameObject.transform.position -= shiftVector;
			}
		}

		private static void UpdateInternal()
		{
			currentUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			int i = 0;
			while (i < trackedColliders.Count) {
				ColliderSource trans = trackedColliders[i];
				// Destroyed Unity objects compare equal to null. The entry is dropped and i is not
				// advanced, because RemoveAt moves the next entry into slot i.
				if (trans.transform == null) {
					trackedColliders.RemoveAt(i);
					continue;
				}

				Vector3Int location = new Vector3Int(FloatingOrigin.FakeToReal(trans.transform.position));

				if (trans.lastVoxel != location) {
					trans.lastVoxel = location;
					// ColliderSource is a struct, so the changed copy must be stored back. Without
					// this, lastVoxel would never change and the scan would repeat on every pass.
					trackedColliders[i] = trans;

					// Scans a cube of (2*range+1)^3 voxels, so range 2 gives 125 lookups. Blocks
					// are refreshed only when a source enters a new voxel, so the blocks around a
					// source that stays put age out.
					for (int x = -trans.range; x <= trans.range; x++) {
						for (int y = -trans.range; y <= trans.range; y++) {
							for (int z = -trans.range; z <= trans.range; z++) {
								Vector3Int next = location.Add(x, y, z);
								if (Data.World.TryIsSolid(next, out bool b) && b) {
									CreateOrMarkBlock(next);
								}
							}
						}
					}
				}
				i++;
			} //tracking

			//cleanup
			float maxAge = (float)RagdollTracker.settingMaxTime;
			// Expired keys are collected first and removed afterwards, because removing from a
			// Dictionary while enumerating it throws.
			foreach (KeyValuePair<Vector3Int, ColliderBlock> kvp in madeBlocks) {
				if (currentUpdate - kvp.Value.lastUpdate > maxAge) {
					blockDeletionBuffer.Push(kvp.Key);
				}
			}
			while (blockDeletionBuffer.Count > 0) {
				Vector3Int block = blockDeletionBuffer.Pop();
				if (madeBlocks.TryGetValue(block, out ColliderBlock cb)) {
					UnityEngine.Object.Destroy(cb.gameObject);
					madeBlocks.Remove(block);
				}
			}
		}

		private static void CreateOrMarkBlock(Vector3Int position)
		{
			if (madeBlocks.TryGetValue(position, out ColliderBlock cb)) {
				cb.lastUpdate = currentUpdate;
			} else {
				cb = new ColliderBlock(position);
			}
			// ColliderBlock is a struct, so the refreshed lastUpdate only takes effect once the
			// copy is written back here.
			madeBlocks[position] = cb;
		}

		struct ColliderBlock
		{
			public ColliderBlock(Vector3Int location)
			{
				gameObject = new GameObject();
				gameObject.AddComponent<BoxCollider>();
				// The key is a real voxel position, and RealToFake places the object in the
				// current floating-origin space.
				gameObject.transform.position = FloatingOrigin.RealToFake(location).Vector;
				// The shared parent object is created lazily, on the first block made.
				if (colliderParent == null) {
					colliderParent = new GameObject("ColliderParent").transform;
				}
				gameObject.transform.parent = colliderParent;
				gameObject.layer = 11;
				lastUpdate = currentUpdate;
			}
			public double lastUpdate;
			public GameObject gameObject;
		}
	}
}
