/*
 * Fixes the client's version, decides which reported versions it will connect to, and builds a
 * search tag from it. CheckVersion registers two updaters, keyed to 0.5.0 and 0.6.0 with a fourth
 * part of -1, before handing the version file path and CurrentVersion to
 * VersionTracker.CheckVersion. The 0.6.0 updater queues the changelog by setting three menu
 * statics, and UnQueueChangelog puts those back.
 */
using System;
using System.IO;
using Welremex;
using Welremex.JSON;
using ColonySurvival.Client.Scenes.MainMenu.Base;

public static class VersionTrackerClient
{
	public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 6, 1, 3);
	public static string SteamSearchVersion = string.Format("GameVersion={0}.{1}.{2}", CurrentVersion[0], CurrentVersion[1], CurrentVersion[2]);

	public static bool IsConnectable(VersionTracker.Version v)
	{
		return v.IsSubVersionOf(CurrentVersion) || v.IsNewerThan(CurrentVersion) || v.IsSubVersionOf(0, 6, 0);
	}

	public static void CheckVersion()
	{
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 5, 0, -1), delegate(JSONNode node)
		{
			if (File.Exists("gamedata/savegames/client.json"))
			{
				File.Delete("gamedata/savegames/client.json");
				node.AddToArray(new JSONNode("Deleted gamedata/savegames/client.json"));
			}
		});

		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 6, 0, -1), delegate(JSONNode node)
		{
			QueueChangelog("0.6.0");
		});

		VersionTracker.CheckVersion("gamedata/savegames/clientversion.json", CurrentVersion);
	}

	private static void QueueChangelog(string version)
	{
		InfoMenuManager.QueuedOpen = 2;
		ChangelogMenuManager.QueuedLog = version;
		ManagementObject.QueuedSubMenu = SceneStateMainMenu.Info;
	}

	public static void UnQueueChangelog()
	{
		InfoMenuManager.QueuedOpen = -1;
		ChangelogMenuManager.QueuedLog = null;
		ManagementObject.QueuedSubMenu = SceneStateMainMenu.Base;
	}
}
