using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace Shared
{
	/// <summary>
	/// A player's click: what was aimed at, what is held and what the click was used for.
	/// The client's tools fill it in; the server reads it from the click and block change messages.
	/// </summary>
	public struct PlayerClickedData
	{
		public enum ClickType : byte
		{
			Left,
			Right
		}

		public enum ConsumedType : byte
		{
			None,
			UsedAsTool,
			ChangedBlock,
			TriggeredUI,
			InvalidBuild,
			UsedByMod
		}

		public ClickType clickType;
		public ConsumedType consumedType;
		public VoxelRayCastHit rayCastHit;
		public ushort typeSelected;
		public ushort typeToBuild;
		public ushort typeHit;
		public Vector3 PlayerEyePosition;
		public Vector3 PlayerAimDirection;

		// client side only: the button is held since the last frame; a build is within its cooldown
		public bool isHolding;
		public bool onBuildCooldown;

		public bool IsConsumed { get { return consumedType != ConsumedType.None; } }

		public Vector3Int VoxelHit { get { return rayCastHit.voxelHit; } }

		public Vector3Int VoxelBuild { get { return rayCastHit.VoxelBuild; } }

		public void ClickToBytes(ByteBuilder builder, ClickType type)
		{
			builder.Write((byte)type);
			builder.Write((byte)consumedType);
			builder.Write(typeSelected);
			builder.Write(typeToBuild);
			builder.Write(typeHit);
			builder.Write(PlayerEyePosition);
			builder.Write(PlayerAimDirection);
			builder.Write((byte)rayCastHit.rayHitType);
			builder.Write(rayCastHit.voxelHit);
			builder.Write((byte)rayCastHit.voxelSideHit);
			builder.Write(rayCastHit.distanceToHit);
			builder.WriteVariable(rayCastHit.hitNPCID);
		}

		public static PlayerClickedData FromByte(ByteReader reader)
		{
			PlayerClickedData data = new PlayerClickedData();
			data.clickType = (ClickType)reader.ReadU8();
			data.consumedType = (ConsumedType)reader.ReadU8();
			data.typeSelected = reader.ReadU16();
			data.typeToBuild = reader.ReadU16();
			data.typeHit = reader.ReadU16();
			data.PlayerEyePosition = reader.ReadVector3Single();
			data.PlayerAimDirection = reader.ReadVector3Single();
			data.rayCastHit.rayHitType = (RayHitType)reader.ReadU8();
			data.rayCastHit.voxelHit = reader.ReadVector3Int();
			data.rayCastHit.voxelSideHit = (VoxelSide)reader.ReadU8();
			data.rayCastHit.distanceToHit = reader.ReadF32();
			data.rayCastHit.hitNPCID = reader.ReadVariableInt();
			return data;
		}
	}
}
