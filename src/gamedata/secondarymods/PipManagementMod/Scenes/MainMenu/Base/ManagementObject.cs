/*
 * Tracks in static state which main-menu scenes are loaded: the base menu plus at most one
 * additive submenu (multiplayer, settings, single player or info). Static methods load and unload
 * these scenes and keep currentState in step. The live instance, kept in Instance, owns the button
 * panel, which is hidden while a submenu is open and shown again when it closes. QueuedSubMenu
 * lets other code request a submenu before the base menu is active, and Update opens it once the
 * state is Base. If a server is queued at start, networking begins instead of loading the
 * background.
 */
using Welremex;
using Welremex.Helpers;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
	public class ManagementObject : MonoBehaviour
	{
		/// <summary>
		/// Specifies which sub menu should be loaded once the base menu is active
		/// </summary>
		public static SceneStateMainMenu QueuedSubMenu = SceneStateMainMenu.Base;
		static SceneStateMainMenu currentState;
		static ManagementObject Instance;

		#region Unity Fields
		[SerializeField] RawImage BackgroundImage;
		[SerializeField] GameObject MainMenuButtons;
		[SerializeField] GameObject singlePlayerButton;
		[SerializeField] GameObject multiPlayerButton;
		[SerializeField] GameObject returnToGameButton;
		#endregion

		Texture2D BackgroundTexture;

		// Use this for initialization
		private void Start()
		{
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnMainMenuLoaded);
			// A saved VSync of 0 still gives 1, so vsync is never off in the menu.
			QualitySettings.vSyncCount = Welremex.Math.Max(SavedVariables.Get.VSync, 1);
			GameManager.Instance.SetVersionToAPI();
			Instance = this;
			CursorWrapper.Unlock();
			if (GameManager.QueuedServerIP != null || GameManager.QueuedServerID != 0)
			{
				GameManager.StartNetworking(global::Scenes.ConnectionScreen.EConnectionType.Steam);
			}
			else
			{
				Log.Write("Loading main menu background texture");
				if (File.Exists("gamedata/textures/main_bg.jpg"))
				{
					// A 1x1 placeholder; LoadImage resizes it to the JPEG's size, and OnDestroy
					// releases it.
					BackgroundTexture = new Texture2D(1, 1, TextureFormat.RGB24, false, false);
					BackgroundTexture.LoadImage(File.ReadAllBytes("gamedata/textures/main_bg.jpg"));
					BackgroundTexture.name = "gamedata/textures/main_bg.jpg";
					BackgroundImage.texture = BackgroundTexture;
					BackgroundImage.color = Color.white;
				}
				Helper.ForceGarbageCollect();
			}
		}

		private void Update()
		{
			// Only acts while no submenu is open; the queue is reset afterwards so the requested
			// submenu opens just once.
			if (QueuedSubMenu != SceneStateMainMenu.Base && currentState == SceneStateMainMenu.Base)
			{
				Log.WriteWarning("Updating");
				LoadMainMenuSub(QueuedSubMenu);
				MainMenuButtons.SetActive(false);
				QueuedSubMenu = SceneStateMainMenu.Base;
			}
		}

		void OnDestroy()
		{
			Destroy(BackgroundTexture);
		}

		public static SceneStateMainMenu GetState()
		{
			return currentState;
		}

		#region Lifecycle
		public static void LoadMainMenu()
		{
			// Refuses to load twice: the state must be Unloaded first.
			if (currentState != SceneStateMainMenu.Unloaded)
			{
				Log.WriteError("Can't load main menu base if there's already main menu loaded.");
				return;
			}
			SceneManager.LoadScene("Scenes/MainMenu/Base", LoadSceneMode.Additive);
			currentState = SceneStateMainMenu.Base;
		}

		/// <summary>
		/// Unloads any menu submenu that isn't base one
		/// 
		/// Returns true if it moved submenu to base menu
		/// </summary>
		public static bool ClearMainMenuSub()
		{
			switch (currentState)
			{
				case SceneStateMainMenu.Multiplayer:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Multiplayer");
					currentState = SceneStateMainMenu.Base;
					return true;
				case SceneStateMainMenu.Settings:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Settings");
					currentState = SceneStateMainMenu.Base;
					return true;
				case SceneStateMainMenu.Singleplayer:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/SinglePlayer");
					currentState = SceneStateMainMenu.Base;
					return true;
				case SceneStateMainMenu.Info:
					// The info menu may take the escape itself; it then stays open and false is
					// returned, so TryClearMainMenuSub leaves the buttons hidden.
					if (!InfoMenuManager.TryConsumeEscape())
					{
						SceneManager.UnloadSceneAsync("Scenes/MainMenu/Info");
						currentState = SceneStateMainMenu.Base;
						return true;
					}
					return false;
				// For the base or unloaded state an error is logged, yet true is returned.
				default:
					Log.WriteError("Can't clear main menu sub that isn't a sub: {0}", currentState);
					return true;
			}
		}

		/// <summary>
		/// Loads new menu submenu
		/// </summary>
		/// <param name="newState">SceneState that should be loaded</param>
		public static void LoadMainMenuSub(SceneStateMainMenu newState)
		{
			// A submenu can only open from Base, so at most one is open at a time.
			if (currentState != SceneStateMainMenu.Base)
			{
				Log.WriteError("Can't load sub menu {0} when in menu: {1}", newState, currentState);
				return;
			}
			switch (newState)
			{
				case SceneStateMainMenu.Multiplayer:
					SceneManager.LoadScene("Scenes/MainMenu/Multiplayer", LoadSceneMode.Additive);
					break;
				case SceneStateMainMenu.Settings:
					SceneManager.LoadScene("Scenes/MainMenu/Settings", LoadSceneMode.Additive);
					break;
				case SceneStateMainMenu.Singleplayer:
					SceneManager.LoadScene("Scenes/MainMenu/SinglePlayer", LoadSceneMode.Additive);
					break;
				case SceneStateMainMenu.Info:
					SceneManager.LoadScene("Scenes/MainMenu/Info", LoadSceneMode.Additive);
					break;
				default:
					Log.WriteError("Can't load sub menu that isn't a sub menu: {0}", newState);
					break;
			}
			currentState = newState;
		}

		public static void ClearMainMenu()
		{
			// Every state above Base counts as a submenu, and it is unloaded before the base scene
			// itself.
			if (currentState > SceneStateMainMenu.Base)
			{
				//We don't care if we've gone back to main menu base, because that's what we're clearing
				ClearMainMenuSub();
			}
			SceneManager.UnloadSceneAsync("Scenes/MainMenu/Base");
			currentState = SceneStateMainMenu.Unloaded;
		}
		#endregion

		public static void TryClearMainMenuSub()
		{
			// In Base this skips straight to reactivating the buttons.
			if (currentState > SceneStateMainMenu.Base)
			{
				if (!ClearMainMenuSub())
				{
					return;
				}
			}
			if (Instance != null)
			{
				Instance.ReactivateButtons();
			}
		}

		/// <summary>
		/// Attempts to return from submenu; doesn't do anything if state is base
		/// </summary>
		public static void OnEscape()
		{
			TryClearMainMenuSub();
		}

		public void OpenManual()
		{
			// Opens the manual through a file URL built from its absolute path, and records a
			// ManualOpened stat of 1.
			Application.OpenURL("file://" + Path.GetFullPath("gamedata/help/manual.pdf"));
			SteamManager.StatsManager.SetStat("ManualOpened", 1);
		}

		public void ReactivateButtons()
		{
			MainMenuButtons.SetActive(true);
		}

		/// <summary>
		/// Takes an int so a UI button can pass the submenu as a number; it is cast to
		/// SceneStateMainMenu before loading.
		/// </summary>
		public void LoadMenuSub(int sceneStateMainMenuEnum)
		{
			LoadMainMenuSub((SceneStateMainMenu) sceneStateMainMenuEnum);
			MainMenuButtons.SetActive(false);
		}

		/// <summary>
		/// This exits the game
		/// </summary>
		public void Quit()
		{
			General.Application.QueueKill();
		}
	}
}
