/*
 * Identifies one client-side meshed object by a fresh ID and a mesh type, and sends movement
 * messages to players near it. Instance methods move this object. The static methods send a
 * one-off eased move under a new ID each call. Each message has the MeshedObject type, a subtype
 * byte, the mesh type, the object ID, a duration, and the start and end positions.
 */
using System;
using Welremex;
using UnityEngine;
using General.Networking;
using Shared;

namespace Server.MeshedObjects{

	/// <summary>
	/// Copies of this struct share the same ID, and equality compares only that ID.
	/// </summary>
	public struct ClientMeshedObject : IEquatable<ClientMeshedObject>
	{
		MeshedObjectID objectID;

		MeshedObjectType objectType;

		public ClientMeshedObject(MeshedObjectType type)
		{
			objectID = MeshedObjectID.GetNew();
			objectType = type;
		}

		public MeshedObjectID ObjectID {
			get {
				return objectID;
			}
		}


		public MeshedObjectType ObjectType {
			get {
				return objectType;
			}
		}

		public bool Equals(ClientMeshedObject other)
		{
			return this.ObjectID.ID == other.ObjectID.ID;
		}

		public void SendMoveToInterpolated(Vector3 start, Vector3 end, float deltaTime, Server.MeshedObjects.MeshedObjectTypeSettings settings = null)
		{
			// Without explicit settings, the type's registered settings supply the radius; an
			// unregistered type makes the dictionary lookup throw KeyNotFoundException.
			if (settings == null)
			{
				settings = objectType.Settings;
			}
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write ((ushort)ClientMessageType.MeshedObject);
				bb.Write ((byte)MeshedObjectMessageSubTypes.MoveObject);
				bb.Write (objectType.type);
				bb.Write (objectID.ID);
				bb.Write (deltaTime);
				bb.Write (start);
				bb.Write (end);
				// This variant picks recipients around the end point; the others use the start
				// point.
				Players.SendToNearby (new Welremex.Vector3Int(end), bb.ToArray(), settings.sendUpdateRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public void SendMoveToInterpolatedAutoDirection(Vector3 start, Vector3 end, float deltaTime, Server.MeshedObjects.MeshedObjectTypeSettings settings = null)
		{
			if (settings == null)
			{
				settings = objectType.Settings;
			}
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.MeshedObject);
				bb.Write((byte)MeshedObjectMessageSubTypes.MoveObjectAutoDirection);
				bb.Write(objectType.type);
				bb.Write(objectID.ID);
				bb.Write(deltaTime);
				bb.Write(start);
				bb.Write(end);
				Players.SendToNearby(new Welremex.Vector3Int(start), bb.ToArray(), settings.sendUpdateRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		/// <summary>
		/// Each call takes a new ID, so every call is a separate client object. The mesh type comes
		/// from the settings' associatedType, which Register assigns.
		/// </summary>
		public static void SendMoveOnceInterpolatedPosition(Vector3 start, Vector3 end, float time, Server.MeshedObjects.MeshedObjectTypeSettings type)
		{
			MeshedObjectID objectID = MeshedObjectID.GetNew();

			using (ByteBuilder bb = ByteBuilder.Get ()) {
				bb.Write ((ushort)ClientMessageType.MeshedObject);
				bb.Write ((byte)MeshedObjectMessageSubTypes.MoveOnceObjectEase);
				bb.Write (type.associatedType.type);
				bb.Write (objectID.ID);
				bb.Write (time);
				bb.Write (start);
				bb.Write (end);
				Players.SendToNearby (new Welremex.Vector3Int(start), bb.ToArray (),type.sendUpdateRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public static void SendMoveOnceInterpolatedPositionAutoRotation(Vector3 start, Vector3 end, float time, Server.MeshedObjects.MeshedObjectTypeSettings type)
		{
			MeshedObjectID objectID = MeshedObjectID.GetNew();

			using (ByteBuilder bb = ByteBuilder.Get ()) {
				bb.Write ((ushort)ClientMessageType.MeshedObject);
				bb.Write ((byte)MeshedObjectMessageSubTypes.MoveOnceObjectEaseAutoDirection);
				bb.Write (type.associatedType.type);
				bb.Write (objectID.ID);
				bb.Write (time);
				bb.Write (start);
				bb.Write (end);
				Players.SendToNearby (new Welremex.Vector3Int(start), bb.ToArray (),type.sendUpdateRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
	}
}
