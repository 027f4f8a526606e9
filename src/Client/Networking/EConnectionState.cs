namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Where the connection screen (ConnectionScreenManager.Update) is: connecting, asking the password, loading the file table,
	/// done, or going back to the main menu.
	/// </summary>
	public enum EConnectionState
	{
		None,
		TriggerReload,
		TriggerTimeOut,
		WaitingOnReloadToMenu,
		WaitingForPasswordInput,
		SentPassword,
		ConnectionAccepted,
		RequestedFileTable,
		FillingFileTable,
		FinalFrame,
		Done
	}
}
