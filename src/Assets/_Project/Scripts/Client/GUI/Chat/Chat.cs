/*
 * Sends chat lines to registered commands in registration order, and the first command that
 * accepts the line handles it. A command matches by header prefix; a null header disables it.
 */
using System;
using System.Collections.Generic;

namespace Chat
{
    public static class Chat
    {
        static List<IChatCommand> registeredCommands = new List<IChatCommand>();

        public static void RegisterCommand(IChatCommand command)
        {
            registeredCommands.Add(command);
        }

        public static void Initialize()
        {
        }

        public static bool TryIfCommand(string chatItem)
        {
            // Only the exact text "/cheats on" in single player records the cheat stat, and the
            // line still goes on to the commands.
            if (chatItem == "/cheats on" && ClientWrapper.GetManager() is NetworkSinglePlayer)
            {
                SteamManager.StatsManager.SetStat("EnabledCheats", 1);
            }

            foreach (IChatCommand command in registeredCommands)
                if (command.TryIfCommand(chatItem))
                    return true;
            return false;
        }
    }
    public class ChatCommand : IChatCommand
    {
        public virtual string Header => null;

        /// <summary>
        /// A match only needs the line to start with the header, so a header "/tp" also accepts
        /// "/tpx".
        /// </summary>
        public virtual bool TryIfCommand(string chatItem)
        {
            string header = Header;
            if (header == null) return false;
            if (chatItem.StartsWith(header))
            {
                ProcessCommand(chatItem);
                return true;
            }
            return false;
        }

        public virtual void ProcessCommand(string chatItem) { }
    }
}
