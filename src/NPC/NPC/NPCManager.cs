/*
 * Keeps the client's NPCs in two structures: a dictionary by identifier, and per-chunk sorted
 * lists, so that culling and mesh detail are decided once per chunk. Network records create or
 * update NPCs. Each frame, UpdateVisualPositions eases every body and queues any whose updates
 * have timed out; they are removed at the start of the next frame. Every change to a body's
 * selfPosition is followed by TrackingUpdate, which keeps each NPC in the chunk list matching its
 * position, and empty chunk lists go back to a pool. NPCManager only forwards calls to the
 * internal class.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using UnityEngine;

namespace NPC
{
	public static class NPCManager
	{
		public static void Release()
		{
			NPCManagerInternal.Release();
		}

		public static void UpdatePosition(ByteReader data)
		{
			NPCManagerInternal.UpdatePosition(data);
		}

		public static void UpdateVisualPositions()
		{
			NPCManagerInternal.UpdateVisualPositions();
		}

		public static void Remove(NPCIdentifier ID)
		{
			NPCManagerInternal.Remove(ID);
		}

		public static void Ragdoll(NPCIdentifier ID)
		{
			NPCManagerInternal.Ragdoll(ID);
		}

		public static bool Exists(NPCIdentifier ID)
		{
			return NPCManagerInternal.Exists(ID);
		}
	}

	internal static class NPCManagerInternal
	{
		public static void Release()
		{
			// Discards every body, then starts over with new, empty collections.
			foreach (KeyValuePair<NPCIdentifier, NPCBase> keyValuePair in NPCManagerInternal.collection)
			{
				keyValuePair.Value.OnDiscard();
			}
			NPCManagerInternal.collectionPerChunk = new Welremex.Collections.SortedList<Welremex.Vector3Int, Welremex.Collections.SortedList<NPCIdentifier, NPCBase>>(50, null);
			NPCManagerInternal.collection = new Dictionary<NPCIdentifier, NPCBase>(20);
			NPCManagerInternal.removeNextFrame = new List<NPCIdentifier>();
		}

		public static bool Exists(NPCIdentifier id)
		{
			return collection.ContainsKey(id);
		}

		public static void UpdatePosition(ByteReader data)
		{
			// Record layout: variable-length type, variable-length identifier, three floats of
			// position, four rotation bytes and a server-control flag. An unknown type drops the
			// update and requests the type table.
			Client.NPCs.NPCType type = new Client.NPCs.NPCType(data.ReadVariableUShort());
			if (!Client.NPCs.NPCType.IsReceived(type))
			{
				Client.NPCs.NPCType.RequestTypes();
				return;
			}
			NPCIdentifier npcIdentifier = (NPCIdentifier)data.ReadVariableInt();
			Vector3 position = data.ReadVector3Single();
			Quaternion rotation;
			// Each byte maps linearly onto [-1, 1]: 0 gives -1, 127 gives 0 and 254 gives 1.
			rotation.x = data.ReadU8() * 0.007874016f - 1f;
			rotation.y = data.ReadU8() * 0.007874016f - 1f;
			rotation.z = data.ReadU8() * 0.007874016f - 1f;
			rotation.w = data.ReadU8() * 0.007874016f - 1f;
			bool fullyServerControlled = data.ReadBool();
			NPCBase npcbase;
			if (NPCManagerInternal.collection.TryGetValue(npcIdentifier, out npcbase))
			{
				// The old selfPosition is captured first because Update may move or snap the body
				// into another chunk.
				Vector3 oldPosition = npcbase.body.selfPosition;
				npcbase.Update(type, position, rotation, fullyServerControlled);
				TrackingUpdate(npcbase, oldPosition, npcbase.body.selfPosition);
			}
			else
			{
				// TrackingStart keys the chunk by body.selfPosition, so it runs after Update has
				// placed the body.
				npcbase = new NPCBase(type, npcIdentifier, position, rotation);
				npcbase.Update(type, position, rotation, fullyServerControlled);
				TrackingStart(npcbase);
			}
		}

		public static void UpdateVisualPositions()
		{
			// Removals wait until the next frame because Remove edits the chunk lists that the
			// loop below walks.
			if (NPCManagerInternal.removeNextFrame.Count > 0)
			{
				for (int i = 0; i < removeNextFrame.Count; i++)
				{
					Remove(removeNextFrame[i]);
				}
				NPCManagerInternal.removeNextFrame.Clear();
			}
			Camera main = Camera.main;
			// With no main camera nothing is updated this frame, although the queued removals have
			// already run.
			if (main == null)
			{
				return;
			}
			Welremex.Math.CalculateFrustumPlanes(frustrumPlanes, main);
			NPCBody.VisualUpdateData data = default(NPCBody.VisualUpdateData);
			data.timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame;
			data.timeDelta = UnityEngine.Time.deltaTime;
			float removeTime = SavedVariables.Get.NPCUpdateTimeout;
			data.origin = FloatingOrigin.OriginFloats;
			Bounds bounds;
			bounds = default(Bounds);
			// Each chunk is tested as an 18-unit cube centred on the chunk key plus 8 on every
			// axis, in origin-shifted space. Its NPCs share its isCulled flag and its squared
			// distance to the camera.
			bounds.size = new Vector3(18f, 18f, 18f);
			Vector3 positionRealCamera = PlayerBody.PositionRealCamera;
			for (int j = 0; j < collectionPerChunk.Count; j++)
			{
				Welremex.Vector3Int chunk = collectionPerChunk.GetKeyAtIndex(j).Add(8, 8, 8);
				bounds.center = chunk.Vector - data.origin;
				data.isCulled = !GeometryUtility.TestPlanesAABB(frustrumPlanes, bounds);
				data.chunkCenterDistance = Vector3.SqrMagnitude(chunk.Vector - positionRealCamera);
				Welremex.Collections.SortedList<NPCIdentifier, NPCBase> collectionPerList = collectionPerChunk.GetValueAtIndex(j);
				for (int i = 0; i < collectionPerList.Count; i++)
				{
					try
					{
						NPCBase npcbase = collectionPerList.GetValueAtIndex(i);
						Vector3 posOld = npcbase.body.selfPosition;
						float deltaTime = npcbase.body.UpdateVisualPosition(ref data);
						// A body that has been silent for longer than NPCUpdateTimeout seconds is
						// queued for removal next frame.
						if (deltaTime > removeTime)
						{
							removeNextFrame.Add(npcbase.identifier);
						}
						TrackingUpdate(npcbase, posOld, npcbase.body.selfPosition);
					}
					catch (Exception e)
					{
						Log.WriteException("Error updating npc", e);
					}
				}
			}
		}

		/// <summary>
		/// Unknown IDs are ignored. TrackingStop runs before OnDiscard because it finds the chunk
		/// from the body's position.
		/// </summary>
		public static void Remove(NPCIdentifier ID)
		{
			NPCBase npcbase;
			if (collection.TryGetValue(ID, out npcbase))
			{
				TrackingStop(npcbase);
				npcbase.OnDiscard();
			}
		}

		public static void Ragdoll(NPCIdentifier ID)
		{
			NPCBase npcbase;
			if (collection.TryGetValue(ID, out npcbase))
			{
				TrackingStop(npcbase);
				npcbase.OnRagdoll();
			}
		}

		/// <summary>
		/// Returns null when the ID is not tracked.
		/// </summary>
		public static NPCBase GetNPCBase(NPCIdentifier id)
		{
			NPCBase result;
			NPCManagerInternal.collection.TryGetValue(id, out result);
			return result;
		}

		/// <summary>
		/// Adds the NPC to the dictionary, which throws on a duplicate ID, and to its chunk list. A
		/// new chunk takes its list from the pool.
		/// </summary>
		private static void TrackingStart(NPCBase npc)
		{
			collection.Add(npc.identifier, npc);
			Welremex.Vector3Int key = new Welremex.Vector3Int(npc.body.selfPosition).ToChunk();
			Welremex.Collections.SortedList<NPCIdentifier, NPCBase> list;
			int indexOfKey;
			if (collectionPerChunk.Contains(key, out indexOfKey))
			{
				list = collectionPerChunk.GetValueAtIndex(indexOfKey);
			}
			else
			{
				list = ChunkListPool.Get();
				collectionPerChunk.Add(key, list, indexOfKey);
			}
			list.Add(npc.identifier, npc);
		}

		/// <summary>
		/// If no list exists for the chunk key, only the dictionary entry is removed.
		/// </summary>
		private static void TrackingStop(NPCBase npc)
		{
			collection.Remove(npc.identifier);
			Welremex.Vector3Int key = new Welremex.Vector3Int(npc.body.selfPosition).ToChunk();
			int indexOfKey;
			if (collectionPerChunk.Contains(key, out indexOfKey))
			{
				Welremex.Collections.SortedList<NPCIdentifier, NPCBase> list = collectionPerChunk.GetValueAtIndex(indexOfKey);
				list.Remove(npc.identifier);
				if (list.Count == 0)
				{
					ChunkListPool.Return(list);
					collectionPerChunk.RemoveAt(indexOfKey, 1);
				}
			}
		}

		/// <summary>
		/// Nothing changes while the old and new positions share a chunk. Otherwise the NPC leaves
		/// the old list, which returns to the pool once empty, and joins the new one; Add inserts
		/// at the index that Contains reported.
		/// </summary>
		private static void TrackingUpdate(NPCBase npc, Vector3 posOld, Vector3 posNew)
		{
			Welremex.Vector3Int oldChunk = new Welremex.Vector3Int(posOld).ToChunk();
			Welremex.Vector3Int newChunk = new Welremex.Vector3Int(posNew).ToChunk();
			if (oldChunk.x == newChunk.x && oldChunk.y == newChunk.y && oldChunk.z == newChunk.z)
			{
				return;
			}
			int index;
			if (collectionPerChunk.Contains(oldChunk, out index))
			{
				Welremex.Collections.SortedList<NPCIdentifier, NPCBase> oldList = collectionPerChunk.GetValueAtIndex(index);
				oldList.Remove(npc.identifier);
				if (oldList.Count == 0)
				{
					ChunkListPool.Return(oldList);
					collectionPerChunk.RemoveAt(index, 1);
				}
			}
			Welremex.Collections.SortedList<NPCIdentifier, NPCBase> newList;
			if (collectionPerChunk.Contains(newChunk, out index))
			{
				newList = collectionPerChunk.GetValueAtIndex(index);
			}
			else
			{
				newList = ChunkListPool.Get();
				collectionPerChunk.Add(newChunk, newList, index);
			}
			newList.Add(npc.identifier, npc);
		}

		private static Dictionary<NPCIdentifier, NPCBase> collection = new Dictionary<NPCIdentifier, NPCBase>(20);
		private static Welremex.Collections.SortedList<Welremex.Vector3Int, Welremex.Collections.SortedList<NPCIdentifier, NPCBase>> collectionPerChunk = new Welremex.Collections.SortedList<Welremex.Vector3Int, Welremex.Collections.SortedList<NPCIdentifier, NPCBase>>(50, null);
		private static List<NPCIdentifier> removeNextFrame = new List<NPCIdentifier>();
		private static Plane[] frustrumPlanes = new Plane[6];
		/// <summary>
		/// Pooled chunk lists start with capacity 5 and are cleared when returned.
		/// </summary>
		private static ThreadedObjectPool<Welremex.Collections.SortedList<NPCIdentifier, NPCBase>> ChunkListPool = new ThreadedObjectPool<Welremex.Collections.SortedList<NPCIdentifier, NPCBase>>(() => new Welremex.Collections.SortedList<NPCIdentifier, NPCBase>(5, null), 10, delegate(Welremex.Collections.SortedList<NPCIdentifier, NPCBase> list)
		{
			list.Clear();
		}, null);
	}
}
