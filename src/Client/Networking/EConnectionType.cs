namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// How the connection screen connects: to a server on this machine over LAN, to the singleplayer server it starts, or over Steam.
	/// </summary>
	public enum EConnectionType
	{
		None,
		LocalHost,
		Singleplayer,
		Steam
	}
}
