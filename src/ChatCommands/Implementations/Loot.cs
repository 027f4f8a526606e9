/*
 * Adds items to stockpiles from "/loot" and "/lootall", checking the general "loot" permission and
 * then a narrower one for each form. The token count picks the form: "/lootall n" adds n of each
 * notable type to the caller, "/loot type" adds one, "/loot type n" adds n, and "/loot type n
 * name" adds n to a named player's stockpile. The item name is resolved to an index before any
 * amount is read.
 */
using ChatCommands;
using Math = Welremex.Math;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;

namespace ChatCommands.Implementations
{
	public class Loot : IChatCommand
	{

		public bool IsCommand (string chatItem)
		{
			// "/lootall" also begins with "/loot", so this one check claims both commands.
			return chatItem.StartsWith ("/loot");
		}

		public bool TryDoCommand (Players.Player id, string chatItem)
		{
			if (id == null || id.ID == NetworkID.Server) {
				return true;
			}

			if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (id, "loot")) {
				return true;
			}

			string[] splits = CommandManager.SplitCommand (chatItem);

			// The command alone, or more than four tokens, gets the usage text; two to four tokens
			// go on.
			if (splits.Length == 1 || splits.Length > 4) {
				Chat.Send (id, "Possible commands:");
				Chat.Send (id, "[/lootall xxx] Add xxx of every notable block to your stockpile");
				Chat.Send (id, "[/loot xxx] Add 1 xxx to your stockpile");
				Chat.Send (id, "[/loot xxx yyy] Add yyy of xxx to your stockpile");
				Chat.Send (id, "[/loot xxx yyy zzz] Send yyy times xxx to zzz");
				return true;
			}

			// Default amount for the two-token form, which gives no count.
			int amount = 1;
			Stockpile stockpile;

			// Only an exact first token of "/lootall" with one argument takes this branch; the
			// amount must parse and be positive before "loot.all.self" is checked.
			if (splits.Length == 2 && splits [0] == "/lootall") {
				if (int.TryParse (splits [1], out amount) && amount > 0) {
					if (global::Permissions.PermissionsManager.CheckAndWarnPermission (id, "loot.all.self")) {
						stockpile = Stockpile.GetStockPile (id);
						foreach (var item in ItemTypes.NotableTypes) {
							stockpile.Add (item.ItemIndex, amount);
						}
						Chat.Send (id, string.Format ("Added {0} of all notable items to your stockpile", amount));
					}
				} else {
					Chat.Send (id, string.Format ("Could not parse [{0}] as amount", splits [1]));
				}
				return true;
			}

			ushort index;
            
			if (!ItemTypes.IndexLookup.TryGetIndex (splits [1], out index)) {
				Chat.Send (id, string.Format ("Could not parse [{0}] as a type.", splits [1]));
				return true;
			}

			// Index 0 is refused as air.
			if (index == 0) {
				Chat.Send (id, string.Format ("Can't loot air"));
				return true;
			}

			if (splits.Length == 2) {
				if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (id, "loot.self")) {
					return true;
				}
				stockpile = Stockpile.GetStockPile (id);
				stockpile.Add (index, amount);
				Chat.Send (id, string.Format ("Added {0} to stockpile.", splits [1]));
				return true;
			}

			// Example: "/loot planks 5" has three tokens, so 5 is parsed here and added to the
			// caller's stockpile below under "loot.self".
			if (!int.TryParse (splits [2], out amount)) {
				Chat.Send (id, string.Format ("Could not parse [{0}] as amount", splits [2]));
				return true;
			}

			if (splits.Length == 3) {
				if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (id, "loot.self")) {
					return true;
				}
				stockpile = Stockpile.GetStockPile (id);
				stockpile.Add (index, amount);
				Chat.Send (id, string.Format ("Added {0} x {1} to stockpile.", splits [2], splits [1]));
				return true;
			}

			// Giving to another player needs "loot.other" as well as "loot"; when the name
			// matches, both players get a message.
			if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (id, "loot.other")) {
				return true;
			}
			Players.Player p;
			if (Players.TryMatchName (splits [3], out p)) {
				stockpile = Stockpile.GetStockPile (p);
				stockpile.Add (index, amount);
				Chat.Send (id, string.Format ("Added {0} x {1} to stockpile of {2}", splits [2], splits [1], splits [3]));
				Chat.Send (p, string.Format ("{0} added {1} x {2} to your stockpile.", id, splits [2], splits [1]));
			} else {
				Chat.Send (id, string.Format ("Failed to find player named [{0}]", splits [3]));
			}

			return true;
		}
	}
}
