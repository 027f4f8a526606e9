/*
 * Holds the server's version and builds Steam version strings from it. Decides whether a client or
 * mod version is compatible, and runs the save folder's version check with one migration step.
 */
using System;
using System.Collections.Generic;
using Welremex.JSON;
using JSON = Welremex.JSON.JSON;

public static class VersionTrackerServer
{
	public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 6, 1, 3);
	public static string SteamMatchmakingVersion = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D3}", CurrentVersion[0], CurrentVersion[1], CurrentVersion[2], CurrentVersion[3]);
	public static string SteamGameDataVersion = string.Format("GameVersion={0}.{1}.{2}", CurrentVersion[0], CurrentVersion[1], CurrentVersion[2]);

	public static bool IsConnectable(VersionTracker.Version version)
	{
		// Accepts versions within the current one, versions newer than it, and any version within
		// 0.6.0.
		return version.IsSubVersionOf(CurrentVersion) || version.IsNewerThan(CurrentVersion) || version.IsSubVersionOf(0, 6, 0);
	}

	/// <summary>
	/// True as soon as one listed version falls within the current version; an empty list returns
	/// false.
	/// </summary>
	public static bool IsModLoadable(List<VersionTracker.Version> versions)
	{
		for(int i = 0; i < versions.Count; i++)
		{
			if(versions[i].IsSubVersionOf(CurrentVersion))
			{
				return true;
			}
		}
		return false;
	}

	public static void CheckVersion()
	{
		// The updater is registered before CheckVersion runs on serverversion.json, so it is
		// available when the stored version is compared. It deletes the old server.json and
		// records that in the given node.
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 5, 0, -1), delegate (JSONNode node) {
			if (System.IO.File.Exists("gamedata/savegames/server.json"))
			{
				System.IO.File.Delete("gamedata/savegames/server.json");
				node.AddToArray(new JSONNode(NodeType.Object).SetAs("Deleted gamedata/savegames/server.json"));
			}
		});
		VersionTracker.CheckVersion("gamedata/savegames/serverversion.json", CurrentVersion);
	}
}
