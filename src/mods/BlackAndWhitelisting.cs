/*
 * Keeps in-memory lists of Steam IDs that may join, or are barred from joining. The lists are
 * loaded from text files under gamedata/savegames. Reload runs after item types are defined and
 * only does anything once a world name is set; it either parses the files or creates them with
 * help text. The add and remove methods update a list and rewrite its whole file. The IsAllowed
 * checks answer from memory only.
 */
using General.Settings;
using Welremex;
using Welremex.Helpers;
using System.IO;
using System.Text; //for.builder
using System.Collections.Generic;

//Text File Parsing
[ModLoader.ModManager]
public static class BlackAndWhitelisting
{

	/// <summary>
	/// Reload adds every line that parses, so a repeated ID in a file is stored twice. The Add
	/// methods skip IDs that are already present.
	/// </summary>
	static List<ulong> Whitelisted = new List<ulong>();
	static List<ulong> Blacklisted = new List<ulong>();

	/// <summary>
	/// This help text heads each file. Its lines do not parse as ulong, so Reload skips them.
	/// ulong.TryParse accepts surrounding whitespace, so " 123 " still counts as an ID.
	/// </summary>
	const string whiteListDefault = "Add steam ID's to this text file to whitelist them into the server." + "\n" +
		"If there are no ID's in this file, whitelisting is turned off." + "\n" +
		"ID's are mostly 17 numbers long; they seem to start with a 7 often.\n" +
		"You can use a tool like steamidfinder to find the ID." + "\n";
	const string blackListDefault = "Add steam ID's to this text file to blacklist from joining the server." + "\n" +
		"If there are no ID's in this file, blacklisting is turned off." + "\n" +
		"ID's are mostly 17 numbers long; they seem to start with a 7 often.\n" +
		"You can use a tool like steamidfinder to find the ID." + "\n";

	//Check if files exist, if they do load them or create them.
	[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.blackandwhitelistingreload")]
	public static void Reload()
	{
		// With no world name set, nothing is read and both lists keep whatever they held before.
		if(ServerManager.WorldName != null)
		{
			string whitelistPath = "gamedata/savegames/whitelist.txt";
			string blacklistPath = "gamedata/savegames/blacklist.txt";

			// Clearing first makes the lists match the files exactly; IDs deleted from a file are
			// dropped on reload.
			Whitelisted.Clear();
			Blacklisted.Clear();

			//Create both lists
			if (File.Exists(whitelistPath))
			{
				string[] contents = File.ReadAllLines(whitelistPath);
				for(int i = 0; i < contents.Length; i++)
				{
					ulong result;
					if (ulong.TryParse(contents[i], out result))
					{
						Whitelisted.Add(result);
					}
				}
			}
			else
			{
				IOHelper.CreateDirectoryFromFile(whitelistPath);
				File.WriteAllText(whitelistPath, whiteListDefault);
			}

			if (File.Exists(blacklistPath))
			{
				string[] contents = File.ReadAllLines(blacklistPath);
				for (int i = 0; i < contents.Length; i++)
				{
					ulong result;
					if (ulong.TryParse(contents[i], out result))
					{
						Blacklisted.Add(result);
					}
				}
			}
			else
			{
				IOHelper.CreateDirectoryFromFile(blacklistPath);
				File.WriteAllText(blacklistPath, blackListDefault);
			}
		}
	}

	/// <summary>
	/// Rebuilds the whole file as the help text followed by one ID per line. Any other text a user
	/// added to the file is lost.
	/// </summary>
	static void WriteBlackList()
	{
		var sb = new StringBuilder();
		sb.Append(blackListDefault);
		for (int i = 0; i < Blacklisted.Count; i++)
		{
			sb.AppendLine(Blacklisted[i].ToString());
		}
		IOHelper.CreateDirectoryFromFile("gamedata/savegames/blacklist.txt");
		File.WriteAllText("gamedata/savegames/blacklist.txt", sb.ToString());
	}

	static void WriteWhiteList()
	{
		var sb = new StringBuilder();
		sb.Append(whiteListDefault);
		for (int i = 0; i < Whitelisted.Count; i++)
		{
			sb.AppendLine(Whitelisted[i].ToString());
		}
		IOHelper.CreateDirectoryFromFile("gamedata/savegames/whitelist.txt");
		File.WriteAllText("gamedata/savegames/whitelist.txt", sb.ToString());
	}

	/// <summary>
	/// The file is only rewritten when the list actually changes.
	/// </summary>
	public static void AddBlackList(ulong ID)
	{
		if (!Blacklisted.Contains(ID))
		{
			Blacklisted.Add(ID);
			WriteBlackList();
		}
	}

	public static void AddWhiteList(ulong ID)
	{
		if (!Whitelisted.Contains(ID))
		{
			Whitelisted.Add(ID);
			WriteWhiteList();
		}
	}

	/// <summary>
	/// List.Remove takes out only the first match, so an ID loaded twice stays on the list after
	/// one removal.
	/// </summary>
	public static void RemoveBlackList(ulong ID)
	{
		if (Blacklisted.Remove(ID))
		{
			WriteBlackList();
		}
	}

	public static void RemoveWhiteList(ulong ID)
	{
		if (Whitelisted.Remove(ID))
		{
			WriteWhiteList();
		}
	}

	//If Whitelisted.Count == 0, we can just say true
	//If the ID doesn't exist they aren't allowed because it is a whitelist
	//If ID is in whitelist then the check passes.
	public static bool IsAllowedWhiteList(ulong ID)
	{
		if(Whitelisted.Count != 0 && !Whitelisted.Contains(ID))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Fails only for IDs on the list; an empty list lets everyone through.
	/// </summary>
	public static bool IsAllowedBlackList(ulong ID)
	{
		if (Blacklisted.Count != 0 && Blacklisted.Contains(ID))
		{
			return false;
		}
		return true;
	}
}
