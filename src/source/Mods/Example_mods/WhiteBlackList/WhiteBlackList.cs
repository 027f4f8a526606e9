/*
 * Chat command handling /whitelist and /blacklist add and remove, given a numeric Steam ID.
 * IsCommand claims any message that starts with either word, and TryDoCommand dispatches on the
 * full prefix. All four handlers follow the same sequence: split the message, check the named
 * permission, parse the third piece as a ulong, and require a valid individual Steam account ID.
 * They then report the player's name when that player is known and update BlackAndWhitelisting.
 * Blacklisting also disconnects the target if ShouldSendData is set for them.
 */
using UnityEngine;
using Welremex;
using Welremex.Chatting;
using System;
using ChatCommands;
using Permissions;
using Steamworks;

namespace ChatCommands.Implementations
{
    public class WhiteBlackList : IChatCommand
    {
        public WhiteBlackList()
        {

        }

        public bool IsCommand(string chatItem)
        {
            // A plain prefix test with no word boundary, so any text beginning with these
            // characters is claimed here.
            return chatItem.StartsWith("/whitelist") || chatItem.StartsWith("/blacklist");
        }

        /// <summary>
        /// The four handlers return true in every branch, including permission refusals and parse
        /// errors. False is returned only for an unrecognised subcommand, after the help text is
        /// sent. Example: "/whitelist list" gets the help message and false.
        /// </summary>
        public bool TryDoCommand(Players.Player player, string chatItem)
        {
            if (chatItem.StartsWith("/whitelist add"))
            {
                return ProcessWhiteListAdd(player, chatItem);
            }

            if (chatItem.StartsWith("/whitelist remove"))
            {
                return ProcessWhiteListRemove(player, chatItem);
            }

            if (chatItem.StartsWith("/blacklist add"))
            {
                return ProcessBlackListAdd(player, chatItem);
            }

            if (chatItem.StartsWith("/blacklist remove"))
            {
                return ProcessBlackListRemove(player, chatItem);
            }

            Chat.Send(player, "Supported commands: /whitelist add, /whitelist remove, /blacklist add, /blacklist remove", ChatSenderType.Server);
            return false;
        }

        private bool ProcessWhiteListAdd(Players.Player player, string chatItem)
        {
            // The ID is expected as the third piece, after the command word and the subcommand.
            // Length is checked before indexing arguments[2], and the permission check runs before
            // parsing, so a player without permission gets no parse feedback.
            string[] arguments = CommandManager.SplitCommand(chatItem, 3);
            if (arguments.Length > 2)
            {
                if (!PermissionsManager.CheckAndWarnPermission(player, "whitelist.add"))
                {
                    return true;
                }

                ulong tempid;

                // ulong.TryParse rejects signs, non-digit text and values above
                // 18446744073709551615. The rejected text is echoed back in brackets.
                if (!ulong.TryParse(arguments[2], out tempid))
                {
                    Chat.Send(player, string.Format("Failed to parse [{0}] as ID", arguments[2]), ChatSenderType.Server);
                    return true;
                }

                NetworkID networkId = new NetworkID(new CSteamID(tempid));
                // Steam IDs carry their account type in the high bits, so a number that parses can
                // still be refused here, for example a group or game server ID. The message prints
                // m_SteamID, which holds the same value as tempid.
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(player, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }

                Players.Player otherplayer;

                // The lookup only chooses the wording of the reply. The whitelist is updated
                // whether or not the player has connected before.
                if (Players.TryGetPlayer(networkId, out otherplayer))
                {
                    Chat.Send(player, string.Format("Whitelisting {0} (named {1})", tempid, otherplayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(player, string.Format("Whitelisting {0} (not connected before)", tempid), ChatSenderType.Server);
                }

                // The confirmation is sent before the list changes, so it appears even though the
                // change happens after it.
                BlackAndWhitelisting.AddWhiteList(tempid);
            }
            else
            {
                // This same format message is shared by all four handlers.
                Chat.Send(player, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }

        private bool ProcessWhiteListRemove(Players.Player player, string chatItem)
        {
            string[] arguments = CommandManager.SplitCommand(chatItem, 3);

            if (arguments.Length > 2)
            {
                if (!PermissionsManager.CheckAndWarnPermission(player, "whitelist.remove"))
                {
                    return true;
                }

                ulong tempid;

                if (!ulong.TryParse(arguments[2], out tempid))
                {
                    Chat.Send(player, string.Format("Failed to parse [{0}] as ID", arguments[2]), ChatSenderType.Server);
                    return true;
                }

                // This follows the same validation as the add handler, under the whitelist.remove
                // permission.
                NetworkID networkId = new NetworkID(new CSteamID(tempid));
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(player, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }

                Players.Player otherplayer;

                if (Players.TryGetPlayer(networkId, out otherplayer))
                {
                    Chat.Send(player, string.Format("Removing {0} (named {1}) from the whitelist", tempid, otherplayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(player, string.Format("Removing {0} (not connected before) from the whitelist", tempid), ChatSenderType.Server);
                }

                BlackAndWhitelisting.RemoveWhiteList(tempid);
            }
            else
            {
                Chat.Send(player, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }

        private bool ProcessBlackListAdd(Players.Player player, string chatItem)
        {
            string[] arguments = CommandManager.SplitCommand(chatItem, 3);
            if (arguments.Length > 2)
            {
                if (!PermissionsManager.CheckAndWarnPermission(player, "blacklist.add"))
                {
                    return true;
                }

                ulong tempid;

                if (!ulong.TryParse(arguments[2], out tempid))
                {
                    Chat.Send(player, string.Format("Failed to parse [{0}] as ID", arguments[2]), ChatSenderType.Server);
                    return true;
                }

                NetworkID networkId = new NetworkID(new CSteamID(tempid));
                // The same individual-account rule applies here, so non-user IDs cannot be
                // blacklisted through this command.
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(player, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }

                Players.Player otherplayer;

                if (Players.TryGetPlayer(networkId, out otherplayer))
                {
                    Chat.Send(player, string.Format("Blacklisting {0} (named {1})", tempid, otherplayer.Name), ChatSenderType.Server);
                    // Only a connected player the server is sending data to is disconnected.
                    // Disconnection happens before the ID is added to the blacklist.
                    if(otherplayer.ShouldSendData)
                    {
                        ServerManager.Disconnect(otherplayer);
                    }
                }
                else
                {
                    Chat.Send(player, string.Format("Blacklisting {0} (not connected before)", tempid), ChatSenderType.Server);
                }

                // An ID that has never connected is still blacklisted, so it applies on that
                // account's first join.
                BlackAndWhitelisting.AddBlackList(tempid);
            }
            else
            {
                Chat.Send(player, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }


            return true;
        }

        private bool ProcessBlackListRemove(Players.Player player, string chatItem)
        {
            // This mirrors ProcessWhiteListRemove, except for the blacklist.remove permission and
            // the call to RemoveBlackList.
            string[] arguments = CommandManager.SplitCommand(chatItem, 3);

            if (arguments.Length > 2)
            {
                if (!PermissionsManager.CheckAndWarnPermission(player, "blacklist.remove"))
                {
                    return true;
                }

                ulong tempid;

                if (!ulong.TryParse(arguments[2], out tempid))
                {
                    Chat.Send(player, string.Format("Failed to parse [{0}] as ID", arguments[2]), ChatSenderType.Server);
                    return true;
                }

                NetworkID networkId = new NetworkID(new CSteamID(tempid));
                if (!networkId.steamID.IsValid() || networkId.steamID.GetEAccountType() != EAccountType.k_EAccountTypeIndividual)
                {
                    Chat.Send(player, string.Format("ID {0} was not a valid user account ID", networkId.steamID.m_SteamID), ChatSenderType.Server);
                    return true;
                }

                Players.Player otherplayer;

                if (Players.TryGetPlayer(networkId, out otherplayer))
                {
                    Chat.Send(player, string.Format("Removing {0} (named {1}) from the blacklist", tempid, otherplayer.Name), ChatSenderType.Server);
                }
                else
                {
                    Chat.Send(player, string.Format("Removing {0} (not connected before) from the blacklist", tempid), ChatSenderType.Server);
                }

                // No reconnect or other action follows, and only the stored list entry is removed.
                BlackAndWhitelisting.RemoveBlackList(tempid);
            }
            else
            {
                Chat.Send(player, "Expected format: /list add/remove id, missed ID", ChatSenderType.Server);
            }
            return true;
        }
    }
}
