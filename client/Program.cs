using System;
using System.Runtime.InteropServices;
using ColonySurvival.Client.Scenes;
using Scenes.ConnectionScreen;
using UnityEngine;
using UnityEngine.SceneManagement;
using Pages = ColonySurvival.Client.Scenes.MainMenu.Base;
using LoadingScreen = ColonySurvival.Client.Scenes.LoadingScreen;
using EscapeMenu = ColonySurvival.Client.Scenes.Ingame.EscapeMenu;
using FirstPerson = ColonySurvival.Client.Scenes.Ingame.FirstPerson;

// The engine's part of the client program: the scenes' root scripts (scenes are not written), the first scene
// (SceneManagement), then the frame loop until Application.Quit. Ctrl-C and SIGTERM close the window as the engine
// does (OnApplicationQuit on each script).
public static class Program
{
	public static int Main(string[] args)
	{
		LoadFirstScene();
		Console.CancelKeyPress += (sender, e) =>
		{
			e.Cancel = true;
			Application.Quit();
		};
		using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
		{
			context.Cancel = true;
			Application.Quit();
		}))
		{
			EngineLoop.Run();
		}
		return 0;
	}

	/// <summary>
	/// Gives SceneManager each scene's root scripts and loads the first scene; the frames are the caller's.
	/// </summary>
	public static void LoadFirstScene()
	{
		SceneManager.SceneTable["SceneManagement"] = new[] { typeof(SceneManagerWrapper), typeof(GameManager), typeof(Welremex.UI.Localization.Locale), typeof(AudioManager), typeof(ImprovedInputModule) };
		SceneManager.SceneTable["Scenes/LoadingScreen"] = new[] { typeof(LoadingScreen.ManagementObject) };
		SceneManager.SceneTable["TempObjects"] = new[] { typeof(TempObjectsEnabler) };
		SceneManager.SceneTable["Scenes/MainMenu/Base"] = new[] { typeof(Pages.ManagementObject), typeof(Camera) };
		SceneManager.SceneTable["Scenes/MainMenu/SinglePlayer"] = new[] { typeof(SingleplayerMenu), typeof(SubMenuUnloader) };
		SceneManager.SceneTable["Scenes/MainMenu/Multiplayer"] = new[] { typeof(MultiplayerMenu), typeof(SubMenuUnloader) };
		SceneManager.SceneTable["Scenes/MainMenu/Settings"] = new[] { typeof(Welremex.UI.SettingsMenu.SettingsMenu), typeof(SubMenuUnloader) };
		SceneManager.SceneTable["Scenes/MainMenu/Info"] = new[] { typeof(InfoMenuManager), typeof(SubMenuUnloader) };
		SceneManager.SceneTable["Scenes/ConnectingScreen"] = new[] { typeof(ConnectionScreenManager), typeof(Timer) };
		SceneManager.SceneTable["Scenes/EscapeMenu"] = new[] { typeof(EscapeMenu.ManagementObject) };
		SceneManager.SceneTable["Scenes/Ingame/FirstPerson"] = new[] { typeof(FirstPerson.ManagementObject), typeof(ColonySurvival.Client.UI.Ingame.InGameMenu), typeof(PlayerController), typeof(Camera), typeof(SmoothMouseLook), typeof(CustomLightRenderer), typeof(TimeCycle), typeof(ColonySurvival.Client.UI.Ingame.FirstPersonData), typeof(ColonySurvival.Client.UI.Ingame.HealthBar) };
		SceneManager.LoadScene("SceneManagement");
	}
}
