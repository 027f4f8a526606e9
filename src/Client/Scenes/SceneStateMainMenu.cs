namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
	/// <summary>
	/// Which part of the main menu is loaded: none, the base scene alone, or the base scene with one sub menu scene.
	/// Every sub menu comes after Base (the code tests "state > Base"); the scene's buttons pass these values as ints to ManagementObject.LoadMenuSub.
	/// </summary>
	public enum SceneStateMainMenu
	{
		Unloaded,
		Base,
		Singleplayer,
		Multiplayer,
		Settings,
		Info
	}
}
