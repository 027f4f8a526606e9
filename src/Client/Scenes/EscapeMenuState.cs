namespace ColonySurvival.Client.Scenes.Ingame.EscapeMenu
{
	/// <summary>
	/// Where the escape menu is: not loaded, its buttons, or one of the main menu's sub menus opened from it.
	/// </summary>
	public enum EscapeMenuState
	{
		Unloaded,
		Base,
		Settings,
		Info
	}
}
