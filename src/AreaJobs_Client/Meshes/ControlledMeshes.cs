/*
 * Plays back meshes whose movement the server controls. ReceiveTable registers mesh type settings.
 * ReceiveUpdate decodes a MeshUpdate and queues it on the instance list for its mesh type, in a
 * min-heap keyed by mesh ID. On each late update, every list merges its queued updates, in
 * ascending ID order, with its ID-sorted instances. New IDs create instances, matching IDs get
 * updates applied, and every instance is then advanced, drawn, or removed once expired. MeshUpdate
 * and MeshInstance objects come from thread-safe pools.
 */
using static ModLoader;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;
using Shared;
using System.Collections.Generic;
using UnityEngine;

namespace Client.ControlledMeshes
{
	[ModManager]
	public static class ControlledMeshes
	{
		/// <summary>
		/// One list per mesh type index, found by linear search in GetInstanceList.
		/// </summary>
		static List<MeshTypeInstancesList> meshInstances = new List<MeshTypeInstancesList>();
		/// <summary>
		/// Pooled message holding a type, mesh type and ID. Only move types also read a delta time,
		/// a start position and an end position.
		/// </summary>
		public class MeshUpdate
		{
			public EMeshedUpdateType updateType;
			public MeshType meshType;
			public int meshID;

			public float f32_1;
			public Vector3 v3f_1;
			public Vector3 v3f_2;

			public MeshUpdate() { }

			public float DeltaTime { get { return f32_1; } }
			public Vector3 StartPosition { get { return v3f_1; } }
			public Vector3 EndPosition { get { return v3f_2; } }

			public void Initialize(ByteReader reader)
			{
				updateType = (EMeshedUpdateType)reader.ReadU8();
				meshType = new MeshType(reader.ReadU16());
				meshID = reader.ReadS32();

				switch (updateType)
				{
					case EMeshedUpdateType.MoveToInterpolatedPosition:
					case EMeshedUpdateType.MoveToInterpolatedPositionAutoRotation:
					case EMeshedUpdateType.MoveOnceInterpolatedPosition:
					case EMeshedUpdateType.MoveOnceInterpolatedPositionAutoRotation:
						f32_1 = reader.ReadF32();
						v3f_1 = reader.ReadVector3Single();
						v3f_2 = reader.ReadVector3Single();
						break;
				}
			}

			public static ThreadedObjectPool<MeshUpdate> ObjectPool = new ThreadedObjectPool<ControlledMeshes.MeshUpdate>(null, 500, null, null);
		}

		/// <summary>
		/// Reads a count, then registers that many mesh type settings from the same reader.
		/// </summary>
		public static void ReceiveTable(ByteReader reader)
		{
			int amount = reader.ReadS32();
			for(int i = 0; i < amount; i++)
			{
				MeshTypeSettings.Register(reader);
			}
		}
		
		public static void ReceiveUpdate(ByteReader reader)
		{
			// Updates that arrive before the table is loaded are dropped unread.
			if (!MeshTypeSettings.IsLoaded)
				return;
			MeshUpdate meshUpdate = MeshUpdate.ObjectPool.Get();
			meshUpdate.Initialize(reader);
			GetInstanceList(meshUpdate.meshType).AddUpdate(meshUpdate);
		}

		private static MeshTypeInstancesList GetInstanceList(MeshType type)
		{
			for (int i = 0; i < meshInstances.Count; i++)
			{
				if (meshInstances[i].UsesMeshType(type))
					return meshInstances[i];
			}
			Log.Write("New instance list of type {0}", type.Settings.meshPath);//just for the logging
			MeshTypeInstancesList newList = new MeshTypeInstancesList(type);
			meshInstances.Add(newList);
			return newList;
		}

		[ModCallback(EModCallbackType.OnLateUpdate, "welremex.client.updaterendercontrolledmeshes")]
		static void Update()
		{
			for(int i = 0; i < meshInstances.Count; i++)
			{
				meshInstances[i].Update();
			}
		}

		private class MeshTypeInstancesList
		{
			MeshType usedMeshType;
			MeshTypeSettings usedMeshSettings;
			/// <summary>
			/// Keyed by mesh ID and kept in ascending order, which the merge in Update relies on.
			/// </summary>
			Welremex.Collections.SortedList<int, MeshInstance> instances = new Welremex.Collections.SortedList<int, MeshInstance>(20, (int a, int b) => { return a - b; });
			/// <summary>
			/// Keyed by mesh ID, so repeated minimum extraction yields updates in the same order as
			/// the instances.
			/// </summary>
			BinaryHeap<int, MeshUpdate> queuedUpdates = new BinaryHeap<int, MeshUpdate>(32);

			public MeshTypeInstancesList(MeshType type) {
				usedMeshType = type;
				usedMeshSettings = type.Settings;
			}

			public bool UsesMeshType(MeshType type) { return usedMeshType.index == type.index; }

			public void AddUpdate(MeshUpdate update)
			{
				queuedUpdates.Add(update.meshID, update);
			}

			// A new instance from the update, with the queued updates for the same mesh after it; item moves on past them.
			MeshInstance NewInstance(ref MeshUpdate item, out int newID)
			{
				// The first update initializes the instance and each following update with the
				// same ID is applied in turn. Every consumed update goes back to the pool.
				MeshInstance newInstance = MeshInstance.ObjectPool.Get();
				newInstance.Initialize(item);
				newID = item.meshID;
				MeshUpdate.ObjectPool.Return(item);
				// Both loops rely on item being null once nothing is left to extract.
				queuedUpdates.TryExtractValueMin(out item);
				while (item != null && item.meshID == newID)
				{
					newInstance.ApplyUpdate(item);
					MeshUpdate.ObjectPool.Return(item);
					queuedUpdates.TryExtractValueMin(out item);
				}
				return newInstance;
			}

			public void Update()
			{
				MeshUpdate item = null;
				queuedUpdates.TryExtractValueMin(out item);
				for (int i = 0; i < instances.Count;)
				{
					int id;
					MeshInstance instance;
					instances.GetAtIndex(i, out id, out instance);
					// Updates with IDs below the current instance have no instance yet, so one is
					// created and inserted before index i. The i++ keeps i on the same existing
					// instance. For example, instances [5, 9] and updates [3, 5]: ID 3 is inserted
					// at 0, i becomes 1, and update 5 then applies to instance 5.
					while (item != null && id > item.meshID)
					{
						int newID;
						MeshInstance newInstance = NewInstance(ref item, out newID);
						if (newInstance.Update(ref usedMeshSettings))
						{
							instances.Add(newID, newInstance);
							i++;
						}
						else
						{
							MeshInstance.ObjectPool.Return(newInstance);
						}
					}
					// Every queued update for this ID is applied in order; the last one sets the
					// current movement.
					while (item != null && id == item.meshID)
					{
						instance.ApplyUpdate(item);
						MeshUpdate.ObjectPool.Return(item);
						queuedUpdates.TryExtractValueMin(out item);
					}
					// A false result means the instance expired. It is removed and i stays put,
					// because the next instance shifts into index i.
					if (instance.Update(ref usedMeshSettings))
					{
						i++;
					}
					else
					{
						instances.RemoveAt(i, 1);
						MeshInstance.ObjectPool.Return(instance);
					}
				}

				// Any updates left have IDs above every instance, so they are created and appended
				// after the loop.
				while (item != null)
				{
					int newID;
					MeshInstance newInstance = NewInstance(ref item, out newID);
					if (newInstance.Update(ref usedMeshSettings))
					{
						instances.Add(newID, newInstance);
					}
				}
			}
		}
	}

	public class MeshInstance
	{
		public Vector3 position;
		public Quaternion rotation;

		public Vector3 updateStartPos;
		public Vector3 updateGoalPos;
		public Quaternion updateStartRot;
		public Quaternion updateGoalRot;

		public float updateDeltaTime;
		public float timeSinceUpdate;

		public EMeshedUpdateType updateType;

		public MeshInstance() { }

		/// <summary>
		/// Starts at the update's start position, facing start-to-end for the auto-rotation types.
		/// ApplyUpdate then sets up the movement from there.
		/// </summary>
		public void Initialize(ControlledMeshes.MeshUpdate update)
		{
			switch (update.updateType)
			{
				case EMeshedUpdateType.MoveToInterpolatedPosition:
				case EMeshedUpdateType.MoveOnceInterpolatedPosition:
					position = update.StartPosition;
					rotation = Quaternion.identity;
					break;
				case EMeshedUpdateType.MoveToInterpolatedPositionAutoRotation:
				case EMeshedUpdateType.MoveOnceInterpolatedPositionAutoRotation:
					position = update.StartPosition;
					rotation = Quaternion.LookRotation(update.EndPosition - update.StartPosition, Vector3.up);
					break;
			}
			ApplyUpdate(update);
		}

		/// <summary>
		/// Movement begins at the current position, not the update's start position, so a new
		/// update continues from where the mesh is drawn. If start equals goal, the Once types
		/// become Delete and the others become Done.
		/// </summary>
		public void ApplyUpdate(ControlledMeshes.MeshUpdate update)
		{
			updateType = update.updateType;
			updateDeltaTime = update.DeltaTime;
			timeSinceUpdate = 0;
			switch (update.updateType)
			{
				case EMeshedUpdateType.MoveToInterpolatedPosition:
				case EMeshedUpdateType.MoveOnceInterpolatedPosition:
					updateStartPos = position;
					updateGoalPos = update.EndPosition;
					if (updateStartPos == updateGoalPos)
					{
						if (update.updateType == EMeshedUpdateType.MoveOnceInterpolatedPosition)
							updateType = EMeshedUpdateType.Delete;
						else
							updateType = EMeshedUpdateType.Done;
					}
					break;
				case EMeshedUpdateType.MoveToInterpolatedPositionAutoRotation:
				case EMeshedUpdateType.MoveOnceInterpolatedPositionAutoRotation:
					updateStartPos = position;
					updateGoalPos = update.EndPosition;
					updateStartRot = rotation;
					if (updateStartPos == updateGoalPos)
					{
						if (update.updateType == EMeshedUpdateType.MoveOnceInterpolatedPositionAutoRotation)
							updateType = EMeshedUpdateType.Delete;
						else
							updateType = EMeshedUpdateType.Done;
					}
					else
					{
						updateGoalRot = Quaternion.LookRotation(updateGoalPos - updateStartPos, Vector3.up);
					}
					break;
			}
		}

		public bool Update(ref MeshTypeSettings settings)
		{
			timeSinceUpdate += UnityEngine.Time.deltaTime;
			// An instance expires with no new update after twice the delta time. For example, with
			// delta 0.5 it is removed once more than 1.0 s has passed.
			if (timeSinceUpdate > updateDeltaTime * 2)
				return false;

			// Unclamped lerp: between 1 and 2 times the delta, the mesh extrapolates past the goal
			// on the same line. At 0.75 s with delta 0.5, the factor is 1.5.
			float zeroToOne = timeSinceUpdate / updateDeltaTime;
			switch (updateType)
			{
				case EMeshedUpdateType.MoveToInterpolatedPosition:
				case EMeshedUpdateType.MoveOnceInterpolatedPosition:
					position = Vector3.LerpUnclamped(updateStartPos, updateGoalPos, zeroToOne);
					break;
				case EMeshedUpdateType.MoveToInterpolatedPositionAutoRotation:
				case EMeshedUpdateType.MoveOnceInterpolatedPositionAutoRotation:
					position = Vector3.LerpUnclamped(updateStartPos, updateGoalPos, zeroToOne);
					rotation = Quaternion.LerpUnclamped(updateStartRot, updateGoalRot, zeroToOne);
					break;
				case EMeshedUpdateType.Done:
					break;
				case EMeshedUpdateType.Delete:
					return false;
			}

			// Draws in floating-origin space, at unit scale, on layer 8, using the shared meshes
			// material.
			Graphics.DrawMesh(settings.mesh, Matrix4x4.TRS(FloatingOrigin.RealToFake(position), rotation, Vector3.one), TerrainMaterial.GetMeshesMaterial(), 8);

			return true;
		}

		public void Reset()
		{

		}

		public static ThreadedObjectPool<MeshInstance> ObjectPool = new ThreadedObjectPool<MeshInstance>(null, 200, (MeshInstance a) => { a.Reset(); }, null);
	}

	/// <summary>
	/// Wraps a mesh type index; equality compares only the index, and Settings looks the settings
	/// up on every access.
	/// </summary>
	public struct MeshType : System.IEquatable<MeshType>
	{
		public ushort index;
		public MeshType(ushort index)
		{
			this.index = index;
		}

		public MeshTypeSettings Settings { get { return MeshTypeSettings.GetSettings(this); } }

		public bool Equals(MeshType other)
		{
			return index == other.index;
		}
	}
}
