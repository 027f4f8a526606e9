/*
 * Keeps a per-player flight flag and pushes it to the client. "/setflight true|false" stores or
 * clears the flag in the player's temporary values under one key and sends the new state at once.
 * Mod callbacks write the flag into the player's saved JSON, restore it on load and send it again
 * when the player connects. Only a true flag is ever stored, so a missing key means flight is off.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using Welremex;
using Welremex.Chatting;
using Welremex.Collections;
using Welremex.JSON;
using Server.NPCs;

namespace ChatCommands.Implementations
{
	[ModLoader.ModManager]
	public class SetFlight : IChatCommand
	{
		/// <summary>
		/// Used both as the temp-values key and as the field name in the saved player JSON.
		/// </summary>
		private const string TEMP_VALUES_KEY = "welremex.setflight";

		public bool IsCommand (string chatItem)
		{
			return chatItem.StartsWith ("/setflight");
		}

		public bool TryDoCommand (Players.Player player, string chatItem)
		{
			if (player == null || player.ID == NetworkID.Server) {
				return true;
			}

			string[] splits = CommandManager.SplitCommand (chatItem);

			if (splits.Length < 2) {
				Chat.Send (player, "Possible commands:");
				Chat.Send (player, "[/setflight x] Enable/disable flight, where x is true or false");
				return true;
			}

			bool val;

			if (!bool.TryParse (splits [1], out val)) {
				Chat.Send (player, string.Format ("Couldn't read [{0}] as true or false.", splits [1]));
				return true;
			}
            
			// Only enabling needs "setflight"; any caller may turn flight off.
			if (val && !global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "setflight")) {
				return true;
			}

			if (val) {
				player.GetTempValues (true).Set (TEMP_VALUES_KEY, val);
			} else {
				BoxedDictionary tempValues = player.GetTempValues ();
				// When removing the key leaves the temp values empty, they are reset to the
				// default instead of keeping an empty dictionary.
				if (tempValues.Remove (TEMP_VALUES_KEY) && tempValues.Count == 0) {
					player.SetTempValues (default(BoxedDictionary));
				}
			}

			SendFlightState (player, val);

			return true;
		}

		[ModCallback (EModCallbackType.OnSavingPlayer, "welremex.server.savesetflight")]
		private static void SavePlayer (JSONNode playerNode, Players.Player player)
		{
			// Nothing is written while the flag is off, which matches LoadPlayer reading a missing
			// field as false.
			if (player.GetTempValues ().GetOrDefault (TEMP_VALUES_KEY, false)) {
				playerNode.SetAs (TEMP_VALUES_KEY, true);
			}
		}

		[ModCallback (EModCallbackType.OnLoadingPlayer, "welremex.server.loadsetflight")]
		private static void LoadPlayer (JSONNode playerNode, Players.Player player)
		{
			if (playerNode.GetAsOrDefault (TEMP_VALUES_KEY, false)) {
				player.GetTempValues (true).Set (TEMP_VALUES_KEY, true);
			}
		}

		[ModCallback (EModCallbackType.OnPlayerConnectedLate, "welremex.server.sendsetflight")]
		private static void OnPlayerSendFlight (Players.Player player)
		{
			if (player.GetTempValues ().GetOrDefault (TEMP_VALUES_KEY, false)) {
				SendFlightState (player, true);
			}
		}

		private static void SendFlightState (Players.Player player, bool state)
		{
			using (var message = ByteBuilder.Get()) {
				message.Write (General.Networking.ClientMessageType.ForceFlightState);

				message.Write (state);
				NetworkWrapper.Send (message.ToArray (), player, NetworkMessageReliability.ReliableWithBuffering);
			}
		}
	}
}
