/*
 * Runs once at startup. It reads command-line arguments to queue a server to join and applies the
 * video settings. It then initializes Steam, chunks, input and chat, and finally replaces the
 * loading screen with the main menu.
 */
using General;
using Welremex;
using Welremex.Helpers;
using Welremex.Threading;
using Welremex.UI.SettingsMenu;
using System;
using UnityEngine;

namespace ColonySurvival.Client.Scenes.LoadingScreen
{
	public class ManagementObject : MonoBehaviour
	{
		private static Action queuedAction;

		private void Start()
		{
			QualitySettings.vSyncCount = 0;
			string[] args = Environment.GetCommandLineArgs();
			// Starts at 1 because args[0] is the executable path; "+connect" also consumes the
			// value after it, while an "_ID:" argument is passed whole.
			int i = 1;
			while (i < args.Length)
			{
				if (args[i] == "+connect" && i + 1 < args.Length)
				{
					GameManager.SetQueuedServer(args[i + 1]);
					Log.Write("Command line arg to launch for joining server {0}", GameManager.QueuedServerIP);
					i += 2;
				}
				else if (args[i].StartsWith("_ID:"))
				{
					GameManager.SetQueuedServer(args[i]);
					i++;
				}
				else
				{
					Log.Write("Unhandled command line argument: [{0}]", args[i]);
					i++;
				}
			}
			SettingsVideo.Reload();
			SettingsVideo.ApplyResolution();
			LinuxFullScreenWorkaround();
			SteamManager.Initialize();
			ChunkManager.Initialize();
			InputManager.Init();
			Chat.Chat.Initialize();
			SceneManagerWrapper.ClearScenes();
			SceneManagerWrapper.LoadMainMenu();
		}

		void LinuxFullScreenWorkaround()
		{
			if (UnityEngine.Application.platform == RuntimePlatform.LinuxPlayer && Screen.fullScreen)
			{
				Log.Write("Triggered fullscreen workaround, setting to 1280x720 windowed");
				// Forces a windowed 1280x720 mode, then reapplies the saved resolution on the main
				// thread after a 0.3 delay.
				Screen.SetResolution(1280, 720, false, 240);
				ThreadManager.InvokeOnMainThread(SettingsVideo.ApplyResolution, 0.3);
			}
		}
	}
}
