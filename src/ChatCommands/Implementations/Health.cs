/*
 * Sets the caller's own health from "/sethealth <value>". It turns away the server and callers
 * without "health.set", parses the value as a float and requires it to lie from 0 to 100.
 */
using ChatCommands;
using Math = Welremex.Math;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;

namespace ChatCommands.Implementations
{
	public class Health : IChatCommand
	{
		public bool IsCommand (string chatItem)
		{
			return chatItem.StartsWith ("/sethealth");
		}

		public bool TryDoCommand (Players.Player player, string chatItem)
		{
			// A null caller or the server's own player is turned away silently, before any
			// permission check.
			if (player == null || player.ID == NetworkID.Server) {
				return true;
			}

			if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "health.set")) {
				return true;
			}

			string[] splits = CommandManager.SplitCommand (chatItem);

			if (splits.Length < 2) {
				Chat.Send (player, "Possible commands:");
				Chat.Send (player, "[/sethealth xxx] Sets health to xxx (between 0 and 100)");
				return true;
			}

			float val;

			if (!float.TryParse (splits [1], out val)) {
				Chat.Send (player, string.Format ("Failed to set health, couldn't parse {0} as number.", splits [1]));
				return true;
			}

			// Both ends are allowed, so "/sethealth 0" and "/sethealth 100" pass while "100.5" is
			// refused.
			if (val < 0 || val > 100) {
				Chat.Send (player, string.Format ("Couldn't set health to {0}, must be between 0 & 100.", val));
				return true;
			}
                
			Players.SetHealth (player, val, true);
			Chat.Send (player, string.Format ("Set health to {0}.", val));

			return true;
		}
	}
}
