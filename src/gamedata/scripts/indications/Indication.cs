/*
 * Builds indicator messages and sends them to one player or to players near a point. Every message
 * starts with the Indicator message type, an effect or indicator type byte, and a link byte. Link
 * 0 is followed by a variable-length npc ID; link 1 is followed by a world position. The payload
 * comes last: time and health percentage for health changes, the state's own data for icons, and
 * nothing for removal. Health and removal messages use a fixed radius of 180; icon broadcasts use
 * NearbyRadius.
 */
using Welremex;
using Shared;
using UnityEngine;
using General.Networking;

namespace Server
{
	public class Indicator
	{
		/// <summary>
		/// Only the icon broadcasts use this radius.
		/// </summary>
		public static int NearbyRadius = 75;

		/// <summary>
		/// Broadcast around the given block position, not the npc's own position.
		/// </summary>
		public static void SendHealthToAllNear(int npcID, float timeToShow, float healthPercentage, Welremex.Vector3Int near)
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)EffectType.HealthChange);
				bb.Write((byte)0);
				bb.WriteVariable(npcID);
				bb.Write(timeToShow);
				bb.Write(healthPercentage);
				Players.SendToNearby(near, bb.ToArray(), 180, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public static void SendHealthToAllNear(Vector3 indicatorLocation, float timeToShow, float healthPercentage)
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)EffectType.HealthChange);
				bb.Write((byte)1);
				bb.Write(indicatorLocation);
				bb.Write(timeToShow);
				bb.Write(healthPercentage);
				// The float position is converted to a block position to pick nearby players.
				Players.SendToNearby(new Welremex.Vector3Int(indicatorLocation), bb.ToArray(), 180, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public static void SendIconIndicatorToPlayer(int npcID, IndicatorState state, Players.Player player)
		{
			// Nothing is built or sent when the player should not receive data.
			if (player.ShouldSendData)
			{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)state.IndicatorType);
				bb.Write((byte)0); //linked to npc
				bb.WriteVariable(npcID);
				// The state appends its own payload after the shared header.
				state.WriteTo(bb);
				NetworkWrapper.Send(bb.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
		}

		public static void SendIconIndicatorToPlayer(Vector3 location, IndicatorState state, Players.Player player)
		{
			if (player.ShouldSendData)
			{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)state.IndicatorType);
				bb.Write((byte)1); //linked to position
				bb.Write(location);
				state.WriteTo(bb);
				NetworkWrapper.Send(bb.ToArray(), player, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
		}

		public static void SendIconIndicatorNear(Welremex.Vector3Int near, int npcID, IndicatorState state)
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)state.IndicatorType);
				bb.Write((byte)0); //linked to npc
				bb.WriteVariable(npcID);
				state.WriteTo(bb);
				Players.SendToNearby(near, bb.ToArray(), Indicator.NearbyRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public static void SendIconIndicatorNear(Vector3 location, IndicatorState state)
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)state.IndicatorType);
				bb.Write((byte)1); //linked to position
				bb.Write(location);
				state.WriteTo(bb);
				Players.SendToNearby(new Welremex.Vector3Int(location), bb.ToArray(), Indicator.NearbyRadius, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		/// <summary>
		/// Removes an npc-linked indicator; there is no position-linked form here.
		/// </summary>
		public static void CancelIndicatorNear(int npcID, Welremex.Vector3Int near)
		{
			using (ByteBuilder bb = ByteBuilder.Get())
			{
				bb.Write((ushort)ClientMessageType.Indicator);
				bb.Write((byte)EffectType.Remove);
				bb.Write((byte)0);
				bb.WriteVariable(npcID);
				Players.SendToNearby(near, bb.ToArray(), 180, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
	}
}
