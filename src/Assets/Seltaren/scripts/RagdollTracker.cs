/*
 * Limits how many ragdolls exist and how long they live, with caps picked from the ragdoll quality
 * setting on every update. Items are scored by the squared distance from their start voxel to the
 * player plus an age term, lower being better, and sorting puts the worst last. ShouldRagdoll
 * accepts a new ragdoll while there is room, or when it would beat the current worst.
 * StartTracking then adds it, or overwrites the entry at the cap after destroying that entry's
 * object. Update expires destroyed or old entries, and settingMaxTime also sets
 * ColliderGeneration's block lifetime.
 */
using System.Collections.Generic;
using UnityEngine;
using Welremex;

namespace ColonySurvival.Client
{
	[ModLoader.ModManager]
	public static class RagdollTracker
	{
		private static List<RagdollItem> trackedTransforms = new List<RagdollItem>();
		private static RagdollSorter ragdollSorter = new RagdollSorter();
		/// <summary>
		/// Frame stamps that let ShouldRagdoll sort, and sample the player position, at most once
		/// per frame.
		/// </summary>
		private static int frameLastSort, frameLastPlayerUpdate;
		private static double timeNow;
		/// <summary>
		/// Shared with RagdollSorter, which measures distances from it.
		/// </summary>
		private static Vector3Int playerLocation;

		public static int settingMaxActive;
		public static double settingMaxTime;

		public static void StartTracking(Transform transform)
		{
			RagdollItem ri = new RagdollItem(transform, timeNow);
			if (trackedTransforms.Count < settingMaxActive) {
				trackedTransforms.Add(ri);
			} else {
				// When the list is full, the entry at settingMaxActive - 1 has its parent object
				// destroyed and is replaced by the new item.
				Object.Destroy(trackedTransforms[settingMaxActive - 1].transform.parent.gameObject);
				trackedTransforms[settingMaxActive - 1] = ri;
			}

			// -1 never equals a frame count, so the next ShouldRagdoll call re-sorts with the new
			// entry included.
			frameLastSort = -1;
		}

		public static bool ShouldRagdoll(Vector3 location)
		{
			if (settingMaxActive == 0) {
				return false;
			}
			if (trackedTransforms.Count < settingMaxActive) {
				return true;
			}
			int framecount = UnityEngine.Time.frameCount;
			if (frameLastPlayerUpdate != framecount) {
				frameLastPlayerUpdate = framecount;
				playerLocation = new Vector3Int(PlayerBody.PositionRealCamera);
			}
			if (frameLastSort != framecount) {
				frameLastSort = framecount;
				trackedTransforms.Sort(ragdollSorter);
			}
			// After the ascending sort, the last entry has the highest score and is the worst
			// ragdoll.
			RagdollItem ri = trackedTransforms[trackedTransforms.Count - 1];

			// A candidate made now gets an age term of 0. For example, a worst entry 10 voxels
			// away and 8 s old scores 100 + 18 = 118, so a candidate 10 voxels away, scoring 100,
			// is accepted.
			return ragdollSorter.Compare(ri.startPosition, ri.creationTime, new Vector3Int(location), timeNow) > 0;
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.client.ragdollupdate")]
		static void Update()
		{
			// Caps are refreshed on every update; values outside the listed cases keep the
			// previous caps.
			switch ((Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll)SavedVariables.Get.Ragdoll) {
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.VeryHigh:
					settingMaxActive = 64;
					settingMaxTime = 15;
					break;
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.High:
					settingMaxActive = 32;
					settingMaxTime = 12;
					break;
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Medium:
					settingMaxActive = 16;
					settingMaxTime = 10;
					break;
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Low:
					settingMaxActive = 8;
					settingMaxTime = 10;
					break;
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.VeryLow:
					settingMaxActive = 4;
					settingMaxTime = 10;
					break;
				case Welremex.UI.SettingsMenu.SettingsVideo.ERagdoll.Minimum:
					settingMaxActive = 2;
					settingMaxTime = 10;
					break;
			}
			// timeNow also stamps new items in StartTracking and feeds the sort heuristic.
			timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame;

			int i = 0;
			while (i < trackedTransforms.Count) {
				RagdollItem ri = trackedTransforms[i];
				if (ri.transform == null) {
					trackedTransforms.RemoveAt(i);
				} else if (timeNow - ri.creationTime > settingMaxTime) {
					// Destroying the tracked transform's parent GameObject removes its children
					// too.
					Object.Destroy(ri.transform.parent.gameObject);
					trackedTransforms.RemoveAt(i);
				} else {
					i++;
				}
			}
		}

		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.ragdollmove")]
		static void OnShift(Vector3Int shift)
		{
			Vector3 shiftVector = shift.Vector;
			int i = 0;
			while (i < trackedTransforms.Count) {
				RagdollItem ri = trackedTransforms[i];
				if (ri.transform == null) {
					trackedTransforms.RemoveAt(i);
				} else {
					// startPosition is in real coordinates and stays as it is; only the scene
					// transform moves back by the shift.
					ri.transform.position -= shiftVector;
					i++;
				}
			}
		}

		class RagdollSorter : IComparer<RagdollItem>
		{
			public int Compare(RagdollItem x, RagdollItem y)
			{
				return Compare(x.startPosition, x.creationTime, y.startPosition, y.creationTime);
			}

			public int Compare(Vector3Int posA, double timeA, Vector3Int posB, double timeB)
			{
				float nearness = (posA - playerLocation).SqrMagnitudeFloat + TimeToHeuristic(timeA);
				float farness = (posB - playerLocation).SqrMagnitudeFloat + TimeToHeuristic(timeB);

				return nearness.CompareTo(farness);
			}

			private static float TimeToHeuristic(double time)
			{
				float delta = (float)(timeNow - time);
				// The age is 0 only for items stamped this update, such as a candidate. Under 2 s
				// gives a fixed -100 bonus, 2 to 5 s a shrinking bonus (3 s gives -4), and beyond
				// 5 s a growing penalty (8 s gives +18).
				if (delta == 0) {
					return delta;
				} else if (delta < 2) {
					return -100f;
				} else if (delta < 5) {
					delta = 5f - delta;
					return -1f * delta * delta;
				} else {
					delta -= 5f;
					return 2f * delta * delta;
				}
			}
		}

		struct RagdollItem
		{
			public Transform transform;
			public double creationTime;
			public Vector3Int startPosition;

			public RagdollItem(Transform transform, double creationTime)
			{
				startPosition = new Vector3Int(FloatingOrigin.FakeToReal(transform.position));
				this.transform = transform;
				this.creationTime = creationTime;
			}
		}
	}
}
