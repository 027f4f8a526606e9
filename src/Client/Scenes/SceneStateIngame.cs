namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
	/// <summary>
	/// The in-game scenes that are loaded: the first person scene, and the escape menu on top of it.
	/// </summary>
	[System.Flags]
	public enum SceneStateIngame
	{
		FirstPerson = 1,
		EscapeMenu = 2
	}
}
