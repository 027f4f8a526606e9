/*
 * Keeps the top-level scene state (loading screen, main menu, connecting screen or in game) and
 * routes loads and unloads to the Unity scene manager and to each area's ManagementObject. The
 * connecting screen only loads after ClearScenes has reset the state to None. The escape menu
 * loads and unloads only in game, and both steps notify the first-person and escape-menu managers.
 * The TempObjects scene is loaded next to this one at start and reloaded by ClearAll.
 */
using ColonySurvival.Client.Scenes.MainMenu.Base;
using UnityEngine;
using UnityEngine.SceneManagement;
using Menus = ColonySurvival.Client.Scenes.Ingame.FirstPerson;

namespace ColonySurvival.Client.Scenes
{
	public class SceneManagerWrapper : MonoBehaviour
	{
		public enum SceneStateGeneral
		{
			None,
			LoadingScreen,
			MainMenu,
			ConnectingScreen,
			Ingame
		}

		static SceneStateGeneral sceneStateGeneral = SceneStateGeneral.LoadingScreen;

		private void Start()
		{
			//These are meant to bind to this scene; that way we don't unnecessarily update the lighting and etc on each scene load and unload
			SceneManager.LoadScene("Scenes/LoadingScreen", LoadSceneMode.Additive);
			SceneManager.LoadScene("TempObjects", LoadSceneMode.Additive);
		}

		public static SceneStateGeneral GetStateGeneral()
		{
			return sceneStateGeneral;
		}

		public static SceneStateMainMenu GetSceneStateMainMenu()
		{
			return ManagementObject.GetState();
		}

		public static Menus.SceneStateIngame GetStateFirstPerson()
		{
			return Menus.ManagementObject.GetState();
		}

		public static bool IsMainMenu
		{
			get
			{
				// The loading and connecting screens count as main menu too; only Ingame and None
				// give false.
				switch (sceneStateGeneral)
				{
					case SceneStateGeneral.LoadingScreen:
					case SceneStateGeneral.MainMenu:
					case SceneStateGeneral.ConnectingScreen:
						return true;
				}
				return false;
			}
		}

		public static bool IsIngameMenu
		{
			get
			{
				return sceneStateGeneral == SceneStateGeneral.Ingame && Menus.ManagementObject.IsMenu;
			}
		}

		/// <summary>
		/// Unloads whatever the current top-level area loaded and resets the state to None, except
		/// in game.
		/// </summary>
		public static void ClearScenes()
		{
			switch (sceneStateGeneral)
			{
				case SceneStateGeneral.MainMenu:
					ManagementObject.ClearMainMenu();
					sceneStateGeneral = SceneStateGeneral.None;
					break;
				case SceneStateGeneral.LoadingScreen:
					SceneManager.UnloadSceneAsync("Scenes/LoadingScreen");
					sceneStateGeneral = SceneStateGeneral.None;
					break;
				case SceneStateGeneral.ConnectingScreen:
					SceneManager.UnloadSceneAsync("Scenes/ConnectingScreen");
					sceneStateGeneral = SceneStateGeneral.None;
					break;
				// Clears the first-person scenes but leaves the state at Ingame.
				case SceneStateGeneral.Ingame:
					Menus.ManagementObject.Clear();
					break;
				default:
					Welremex.Log.WriteError("Attempting to clear unsupported state; {0}", sceneStateGeneral);
					break;
			}
		}

		public static void ClearAll()
		{
			ClearScenes();
			/// We need to specifically reload temp objects, so they'll attach to another scene
			SceneManager.SetActiveScene(SceneManager.GetSceneByName("SceneManagement"));
			SceneManager.UnloadSceneAsync("TempObjects");
			SceneManager.LoadScene("TempObjects", LoadSceneMode.Additive);
		}

		public static void LoadConnectingScreen()
		{
			Welremex.Log.Write("SceneManager: Loading connectingscreen");
			if (sceneStateGeneral != SceneStateGeneral.None)
			{
				Welremex.Log.WriteError("Can only load connecting screen when no other scenes loaded. (current = {0})", sceneStateGeneral);
				return;
			}
			sceneStateGeneral = SceneStateGeneral.ConnectingScreen;
			SceneManager.LoadScene("Scenes/ConnectingScreen", LoadSceneMode.Additive);
		}

		public static void LoadEscapeMenu()
		{
			Welremex.Log.Write("SceneManager: Loading escape menu");
			if (sceneStateGeneral != SceneStateGeneral.Ingame)
			{
				Welremex.Log.WriteError("Must be ingame to load escape menu");
				return;
			}
			// The crosshair and inventory bar are hidden before the scene loads; OnLoad then sets
			// the escape menu to Base and unlocks the cursor.
			Menus.ManagementObject.TogglePrimaryInterface(false);
			SceneManager.LoadScene("Scenes/EscapeMenu", LoadSceneMode.Additive);
			GameManager.Instance.SetVersionToAPI();
			Ingame.EscapeMenu.ManagementObject.OnLoad();
		}

		public static void LoadFirstPersonMenu()
		{
			Welremex.Log.Write("SceneManager: Loading first person menu");
			SceneManager.LoadScene("Scenes/Ingame/FirstPerson", LoadSceneMode.Additive);
			// Loads without checking the current state and sets Ingame.
			sceneStateGeneral = SceneStateGeneral.Ingame;
		}

		public static void LoadMainMenu()
		{
			Welremex.Log.Write("SceneManager: Loading main menu");
			ManagementObject.LoadMainMenu();
			sceneStateGeneral = SceneStateGeneral.MainMenu;
			// Assets left unused by earlier scenes are released after the menu load is requested.
			Resources.UnloadUnusedAssets();
		}

		public static void UnloadEscapeMenu()
		{
			if (sceneStateGeneral != SceneStateGeneral.Ingame)
			{
				Welremex.Log.WriteError("Must be ingame to unload escape menu");
				return;
			}
			GameManager.Instance.ClearVersion();
			SceneManager.UnloadSceneAsync("Scenes/EscapeMenu");
			// OnUnloadEscape clears the escape flag and shows the interface again; OnUnload then
			// marks the escape menu unloaded and locks the cursor.
			Menus.ManagementObject.OnUnloadEscape();
			Ingame.EscapeMenu.ManagementObject.OnUnload();
		}
	}
}
