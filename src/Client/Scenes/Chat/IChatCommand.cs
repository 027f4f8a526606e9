namespace Chat
{
	/// <summary>
	/// A chat command the client handles itself (Chat.RegisterCommand): it answers true when it took the chat line.
	/// </summary>
	public interface IChatCommand
	{
		/// <summary>
		/// Recognising and handling are one call: true means the line was both this command's and
		/// handled.
		/// </summary>
		bool TryIfCommand(string chatItem);
	}
}
