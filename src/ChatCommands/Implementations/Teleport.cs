/*
 * Moves players by sending the client a position-override message. "/teleport x y z" goes to exact
 * coordinates, and "/teleport banner" goes to the nearest banner; a player with no banner goes to
 * the terrain generator's spawn point instead. Each form needs its own permission. TeleportTo and
 * TeleportToBase are static, and Debug also calls TeleportTo.
 */
using ChatCommands;
using Math = Welremex.Math;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using Server.TerrainGeneration;
using UnityEngine;
using Welremex.Collections;

namespace ChatCommands.Implementations
{
	public class Teleport : IChatCommand
	{
		public static void TeleportToBase (Players.Player player)
		{
			Banner banner = BannerTracker.GetClosest (player, player.VoxelPosition);
			if (banner == null) {
				TeleportTo (player, TerrainGenerator.UsedGenerator.GetSpawnLocation (player));
				return;
			}
			TeleportTo (player, banner.KeyLocation.Vector);
		}

		public static void TeleportTo (Players.Player player, Vector3 position)
		{
			using (var message = ByteBuilder.Get()) {
				message.Write (General.Networking.ClientMessageType.PlayerPositionOverride);
				message.Write (position);
				NetworkWrapper.Send (message.ToArray (), player, NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public bool IsCommand (string chat)
		{
			return chat.StartsWith ("/teleport");
		}

		public bool TryDoCommand (Players.Player player, string chat)
		{
			if (player == null || player.ID == NetworkID.Server) {
				return true;
			}

			string[] splits = CommandManager.SplitCommand (chat);

			// Four tokens mean coordinates: "/teleport 10 80 -20" moves to x 10, y 80, z -20. The
			// argument shape is checked before any permission, so a wrong shape just gets the help
			// text.
			if (splits.Length == 4) {
				if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "teleport.position")) {
					return true;
				}
                
				Vector3 position;
				try {
					position.x = splits [1].ChangeType<float> ();
					position.y = splits [2].ChangeType<float> ();
					position.z = splits [3].ChangeType<float> ();
				}
				catch (System.Exception) {
					Chat.Send(player, "Failed to parse arguments as position");
					return true;
				}

				TeleportTo (player, position);
			} else if (splits.Length == 2 && splits [1] == "banner") {
				if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "teleport.banner")) {
					return true;
				}
				TeleportToBase (player);
			} else {
				SendHelp (player);
			}
            
			return true;
		}

		private void SendHelp (Players.Player player)
		{
			Chat.Send (player, "Possible commands:");
			Chat.Send (player, "[/teleport x y z] Teleport to location at x, y, z coordinates.");
			Chat.Send (player, "[/teleport banner] Teleport to banner.");
		}

	}
}
