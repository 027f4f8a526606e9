/*
 * Handles the permission and group chat commands. TryDoCommand picks a handler by prefix and
 * returns true whenever a prefix matches. Each handler takes the permission or group name from the
 * second token and an optional player name from the third. It checks a caller permission built
 * from the action and, for most actions, that name, then resolves the target through GetSubject
 * and applies the change through PermissionsManager. Reloading takes no arguments.
 */
using ChatCommands;
using Welremex;
using Welremex.Chatting;
using Welremex.JSON;
using Permissions;

namespace ChatCommands.Implementations
{
	public class Permissions : IChatCommand
	{
		public bool IsCommand (string chatItem)
		{
			return chatItem.StartsWith ("/addpermission") || chatItem.StartsWith ("/removepermission") || chatItem.StartsWith ("/addgroup") || chatItem.StartsWith ("/setgroup") || chatItem.StartsWith ("/removegroup") || chatItem.StartsWith ("/reloadpermissions");
		}

		public bool TryDoCommand (Players.Player player, string chatItem)
		{
			// No prefix here begins another, so the order of these tests does not change which
			// handler runs.
			if (chatItem.StartsWith ("/addpermission")) {
				AddPermission (player, chatItem);
				return true;
			}

			if (chatItem.StartsWith ("/addgroup")) {
				AddGroup (player, chatItem);
				return true;
			}

			if (chatItem.StartsWith ("/setgroup")) {
				SetGroup (player, chatItem);
				return true;
			}

			if (chatItem.StartsWith ("/removegroup")) {
				RemoveGroup (player, chatItem);
				return true;
			}

			if (chatItem.StartsWith ("/removepermission")) {
				RemovePermission (player, chatItem);
				return true;
			}

			if (chatItem.StartsWith ("/reloadpermissions")) {
				ReloadPermissions (player);
				return true;
			}

			return false;
		}

		public void AddPermission (Players.Player player, string chatItem)
		{
			// Example: "/addpermission loot.self <name>" gives splits[1] "loot.self", so the
			// caller needs "permissions.addpermission.loot.self"; loot.self then goes to the named
			// player, or to the caller when no name follows.
			string[] splits = CommandManager.SplitCommand (chatItem, 3);

			// A command with no name to grant returns without any message.
			if (splits.Length < 2) { return; }
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.addpermission." + splits [1])) {
				return;
			}
            
			Players.Player subject = GetSubject(player, splits);
			if (subject != null) {
				PermissionsManager.AddPermissionToUser (player, subject, splits [1]);
			}
		}

		public void RemovePermission (Players.Player player, string chatItem)
		{
			string[] splits = CommandManager.SplitCommand(chatItem, 3);

			if (splits.Length < 2) { return; }
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.removepermission." + splits[1])) {
				return;
			}
                
            
			// Same steps as AddPermission, with the check built from
			// "permissions.removepermission." plus the name.
			Players.Player subject = GetSubject(player, splits);
			if (subject != null) {
				PermissionsManager.RemovePermissionOfUser (player, subject, splits[1]);
			}
		}

		public void AddGroup (Players.Player player, string chatItem)
		{
			string[] splits = CommandManager.SplitCommand(chatItem, 3);
			if (splits.Length < 2) { return; }
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.addgroup." + splits [1])) {
				return;
			}
                
			Players.Player subject = GetSubject(player, splits);
			if (subject != null) {
				PermissionsManager.AddGroupToUser (player, subject, splits[1]);
			}
		}

		public void SetGroup (Players.Player player, string chatItem)
		{
			string[] splits = CommandManager.SplitCommand (chatItem, 3);

			if (splits.Length < 2) { return; }
			// Unlike the other group actions, this check leaves out the group name, so the single
			// "permissions.setgroup" covers every group.
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.setgroup")) {
				return;
			}
            
			Players.Player subject = GetSubject(player, splits);
			if (subject != null) {
				PermissionsManager.SetGroupOfUser (player, subject, splits [1]);
			}
		}

		public void RemoveGroup (Players.Player player, string chatItem)
		{
			string[] splits = CommandManager.SplitCommand (chatItem, 3);

			if (splits.Length < 2) { return; }
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.removegroup." + splits [1])) {
				return;
			}
                
            
			Players.Player subject = GetSubject (player, splits);
			if (subject != null) {
				PermissionsManager.RemoveGroupOfUser (player, subject, splits[1]);
			}
		}

		public void ReloadPermissions (Players.Player player)
		{
			if (!PermissionsManager.CheckAndWarnPermission (player, "permissions.reload")) {
				return;
			}
			PermissionsManager.Reload ();
		}

		/// <summary>
		/// Returns the caller when there is no third token, or the matched player; otherwise it
		/// tells the caller no match was found and returns null, and each handler then skips the
		/// change.
		/// </summary>
		private static Players.Player GetSubject (Players.Player self, string[] splits)
		{
			if (splits.Length < 3) {
				return self;
			}

			Players.Player subject;
			if (Players.TryMatchName (splits [2], out subject)) {
				return subject;
			}
                
			Chat.Send (self, string.Format ("Failed to find player named [{0}]", splits [2]));
			return null;
		}
	}
}
