/*
 * Handles "/time add <hours>", which needs "time.add" and moves the time cycle forward by a float
 * number of hours. Any other input ends in the help text, including a missing or unparsable hours
 * value, which also gets an error line first.
 */
using ChatCommands;
using Math = Welremex.Math;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using UnityEngine;

namespace ChatCommands.Implementations
{
	public class Time : IChatCommand
	{
		public bool IsCommand (string chat)
		{ 
			return chat.StartsWith ("/time");
		}

		public bool TryDoCommand (Players.Player player, string chat)
		{
			string[] splits = CommandManager.SplitCommand (chat);
			if (splits.Length < 2) {
				SendHelp (player);
				return true;
			}

			switch (splits [1]) {
			case "add":
				if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "time.add")) {
					return true;
				}
				if (splits.Length < 3) {
					break;
				}
				float hours;
				if (float.TryParse (splits [2], out hours)) {
					TimeCycle.AddTime (hours);
				} else {
					Chat.Send (player, string.Format ("Invalid command: Could not parse [{0}] as float.", splits [2]));
					break;
				}
				// Only a successful add skips the help text below.
				return true;
			}

			SendHelp (player);
			return true;
		}

		private void SendHelp (Players.Player player)
		{
			Chat.Send (player, "Possible commands:");
			Chat.Send (player, "[add xxx] Skip time by xxx (float) hours.");
		}
	}
}
