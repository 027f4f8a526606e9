using System;
using System.Collections.Generic;
using System.Reflection;
using Welremex;

namespace ChatCommands
{
	/// <summary>
	/// The chat commands: Initialize makes one of each IChatCommand class of this program; a chat line goes to the
	/// first command that takes it.
	/// </summary>
	public static class CommandManager
	{
		static readonly List<IChatCommand> commands = new List<IChatCommand>();

		public static void Initialize()
		{
			foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
			{
				if (type.IsClass && !type.IsAbstract && typeof(IChatCommand).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
				{
					commands.Add((IChatCommand)Activator.CreateInstance(type));
				}
			}
			Log.Write("Registered {0} chat commands", commands.Count);
		}

		/// <summary>
		/// Runs the line as the command that takes it; false if no command does.
		/// </summary>
		public static bool TryDoCommand(Players.Player player, string chat)
		{
			for (int i = 0; i < commands.Count; i++)
			{
				if (commands[i].IsCommand(chat))
				{
					try
					{
						if (commands[i].TryDoCommand(player, chat))
						{
							return true;
						}
					}
					catch (Exception e)
					{
						Log.WriteException("Exception in chat command [{0}]:", e, chat);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The words of a line, split on spaces; with maxParts, the last part keeps the rest of the line.
		/// </summary>
		public static string[] SplitCommand(string chat, int maxParts = int.MaxValue)
		{
			return chat.Split(' ', maxParts, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
	}
}
