using System.IO;

/// <summary>
/// The world the singleplayer page starts: the new world's options (SingleplayerMenu) or the save picked to load
/// (LoadingMenu). GameManager.StartServer turns them into the singleplayer server's arguments.
/// </summary>
public static class WorldGenerationSettings
{
	const string SavegamesFolder = "gamedata/savegames/";
	const string DefaultName = "Colony";

	public static string Name;
	public static bool IsNewWorld;
	public static string InitialSettings = "normal";
	public static bool MonstersEnabled = true;
	public static bool MonstersDoubled;
	public static bool MonstersDayTime;

	/// <summary>
	/// The save folder's name under gamedata/savegames: the name given, without characters a folder name cannot hold.
	/// A new world gets a name no save has yet (a number is added), so that the server does not load an old save instead.
	/// </summary>
	public static string GetWorldName()
	{
		string name = Name == null ? string.Empty : Name.Trim();
		foreach (char c in Path.GetInvalidFileNameChars())
		{
			name = name.Replace(c, '_');
		}
		if (name.Length == 0 || name == "." || name == "..")
		{
			name = DefaultName;
		}
		if (IsNewWorld)
		{
			string baseName = name;
			for (int i = 2; Directory.Exists(SavegamesFolder + name); i++)
			{
				name = string.Format("{0} {1}", baseName, i);
			}
		}
		return name;
	}

	/// <summary>
	/// The seed the server generates a new world's terrain from: the page has no seed field, so each new world gets a random one.
	/// </summary>
	public static int GetSeed()
	{
		return Welremex.Random.Next(0, int.MaxValue);
	}
}
