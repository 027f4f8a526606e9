/*
 * Contract for a chat command that recognizes a chat line and tries to run it for a player.
 */
using General.Networking;
using Welremex;

namespace ChatCommands
{
	public interface IChatCommand
	{
		bool IsCommand(string chat);
		bool TryDoCommand(Players.Player player, string chat);
	}
}
