/*
 * Handles two chat commands behind permission checks: "/cheats on" grants a permission to the
 * caller, and "/deus vult [name]" kills every zombie going for a player. TryDoCommand routes by
 * prefix to ProcessCheats or ProcessDeus. Both return true once a prefix matches, so the chat line
 * counts as handled even when a check fails. ProcessDeus resolves its target through GetSubject
 * before it picks which permission to check.
 */
using System;
using Welremex;
using Welremex.Chatting;

namespace ChatCommands.Implementations
{
    public class Cheats : IChatCommand
    {
        public bool IsCommand (string chatItem)
        {
            return chatItem.StartsWith("/cheats") || chatItem.StartsWith("/deus");
        }

        public bool TryDoCommand (Players.Player id, string chatItem)
        {
            if (chatItem.StartsWith("/cheats")) {
                return ProcessCheats (id, chatItem);
            }

            if (chatItem.StartsWith("/deus")) {
                return ProcessDeus (id, chatItem);
            }

            // Reached only when neither prefix matches, which IsCommand already rules out for
            // lines it accepted.
            return false;
        }

        private bool ProcessDeus (Players.Player player, string chatItem)
        {
            string[] splits = CommandManager.SplitCommand (chatItem, 3);

            // Any word after "/deus" that does not start with "vult" does nothing, yet the command
            // still counts as handled; "/deus vult" alone targets the caller.
            if (splits.Length > 1 && splits [1].StartsWith("vult")) {
                Players.Player subject = GetSubject (player, splits);
                if (subject == null) {
                    return true;
                }
                // The permission depends on the target: "deusvult.self" when the caller names
                // nobody or names themselves, "deusvult.other" otherwise.
                if (subject == player) {
                    if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "deusvult.self")) {
                        return true;
                    }
                } else {
                    if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "deusvult.other")) {
                        return true;
                    }
                }
                Server.Monsters.MonsterTracker.KillAllZombies (subject);
                Chat.Send (player, string.Format ("Killed all zombies going for [{0}]", subject.Name));
            }

            return true;
        }

        private bool ProcessCheats (Players.Player player, string chatItem)
        {
            if (!global::Permissions.PermissionsManager.CheckAndWarnPermission (player, "cheats.enable")) {
                return true;
            }

            string[] splits = CommandManager.SplitCommand (chatItem);

            // "on" is matched ignoring case, so "/cheats ON" also works; any other argument, or
            // none, shows the usage text instead.
            if (splits.Length < 2 || !string.Equals ("on", splits [1], StringComparison.InvariantCultureIgnoreCase)) {
                Chat.Send (player, "Possible commands:");
                Chat.Send (player, "[/cheats on] Enables cheats permanently.");
                return true;
            }

            // The server's own player is passed as the granting side instead of the caller.
            global::Permissions.PermissionsManager.AddPermissionToUser (Players.GetPlayer (NetworkID.Server), player, string.Empty);
            return true;
        }

        /// <summary>
        /// Returns the caller when no third token names a player, or the matched player; otherwise
        /// it tells the caller no match was found and returns null.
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
