using ChatCommands;
using General.Networking;

namespace Welremex.Chatting
{
	public enum ChatSenderType : byte
	{
		Server,
		Player
	}

	/// <summary>
	/// Chat lines: a player's line (ServerMessageType.Chat, a string) or the server window's goes to the chat commands,
	/// or else to every player as "[name]: line". A client gets each line as ClientMessageType.Chat: its ChatSenderType
	/// (byte), then the text. Lines to the server itself (the console) go to the log.
	/// </summary>
	public static class Chat
	{
		public static void Receive(Players.Player sender, ByteReader data)
		{
			string text = data.ReadString(false).Trim();
			if (text.Length > 0)
			{
				Process(sender, text, ChatSenderType.Player);
			}
		}

		/// <summary>
		/// A line typed in the server's window, said or run as the server.
		/// </summary>
		public static void ReceiveServer(string text)
		{
			text = text.Trim();
			if (text.Length > 0)
			{
				Process(Players.GetPlayer(NetworkID.Server), text, ChatSenderType.Server);
			}
		}

		public static void Send(Players.Player player, string message, ChatSenderType type = ChatSenderType.Server)
		{
			if (player == null || player.ID == NetworkID.Server)
			{
				Log.Write("[Chat] {0}", message);
				return;
			}
			NetworkWrapper.Send(GetBytes(message, type), player);
		}

		public static void SendToAll(string message, ChatSenderType type = ChatSenderType.Server)
		{
			Log.Write("[Chat] {0}", message);
			Players.SendToAll(GetBytes(message, type));
		}

		public static void SendToAllBut(Players.Player exception, string message, ChatSenderType type = ChatSenderType.Server)
		{
			Players.SendToAllBut(GetBytes(message, type), exception);
		}

		static void Process(Players.Player sender, string text, ChatSenderType type)
		{
			if (CommandManager.TryDoCommand(sender, text))
			{
				Log.Write("{0} ran [{1}]", sender, text);
				return;
			}
			if (text[0] == '/')
			{
				Send(sender, string.Format("Unknown command [{0}]", CommandManager.SplitCommand(text)[0]));
				return;
			}
			SendToAll(string.Format("[{0}]: {1}", sender, text), type);
		}

		static byte[] GetBytes(string message, ChatSenderType type)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ClientMessageType.Chat);
				builder.Write((byte)type);
				builder.Write(message);
				return builder.ToArray();
			}
		}
	}
}
