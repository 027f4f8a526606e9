using General;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ColonySurvival.Client.Scenes.Ingame.EscapeMenu
{
	public class ManagementObject : MonoBehaviour
	{
		/// <summary>
		/// Specifies whether or not player is in escape menu
		/// </summary>
		static EscapeMenuState		state = 0;
		static ManagementObject		instance;
		[SerializeField] GameObject buttonsParent;

		public void Awake()
		{
			instance = this;
		}

		/// <summary>
		/// Clears state to unloaded
		/// </summary>
		public static void Clear()
		{
			// An open sub-menu is unloaded first, which drops the state to Base so the check below
			// also unloads the escape menu scene. An Unloaded state does nothing.
			switch (state)
			{
				case EscapeMenuState.Settings:
				case EscapeMenuState.Info:
					UnloadSubMenu();
					break;
			}
			if (state == EscapeMenuState.Base)
			{
				SceneManager.UnloadSceneAsync("Scenes/EscapeMenu");
				state = EscapeMenuState.Unloaded;
			}
		}

		public static void UnloadSubMenu()
		{
			switch (state)
			{
				case EscapeMenuState.Settings:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Settings");
					// instance is set in Awake, so this requires the escape menu scene to be
					// loaded.
					instance.buttonsParent.SetActive(true);
					state = EscapeMenuState.Base;
					break;
				case EscapeMenuState.Info:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Info");
					instance.buttonsParent.SetActive(true);
					state = EscapeMenuState.Base;
					break;
			}
		}

		/// <summary>
		/// Clears state back to base state; also properly unloads submenus, when applicable
		/// </summary>
		/// <returns> True if we're moving from base state to unloaded state, else returns false </returns>
		public static bool OnEscape()
		{
			// True tells the caller to close the escape menu. From a sub-menu, Escape only returns
			// to Base, and an Unloaded state also returns true.
			switch (state)
			{
				case EscapeMenuState.Base:
					return true;
				case EscapeMenuState.Settings:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Settings");
					instance.buttonsParent.SetActive(true);
					state = EscapeMenuState.Base;
					return false;
				case EscapeMenuState.Info:
					SceneManager.UnloadSceneAsync("Scenes/MainMenu/Info");
					instance.buttonsParent.SetActive(true);
					state = EscapeMenuState.Base;
					return false;
			}
			return true;
		}

		/// <summary>
		/// Called when escape menu is loaded so it can set its state correctly
		/// </summary>
		public static void OnLoad()
		{
			// OnLoad and OnUnload pair the cursor unlock and lock with the menu state.
			state = EscapeMenuState.Base;
			CursorWrapper.Unlock();
		}

		public static void OnUnload()
		{
			state = EscapeMenuState.Unloaded;
			CursorWrapper.Lock();
		}

		public void OnButtonSettings()
		{
			buttonsParent.SetActive(false);
			// The state is set before the scene load, so a Clear issued meanwhile still unloads
			// the sub-menu.
			state = EscapeMenuState.Settings;
			SceneManager.LoadScene("Scenes/MainMenu/Settings", LoadSceneMode.Additive);
		}

		public void OnButtonInfo()
		{
			buttonsParent.SetActive(false);
			state = EscapeMenuState.Info;
			SceneManager.LoadScene("Scenes/MainMenu/Info", LoadSceneMode.Additive);
		}

		public void OnButtonReturnToGame()
		{
			SceneManagerWrapper.UnloadEscapeMenu();
		}

		public void OnButtonReturnToMainMenu()
		{
			GameManager.ReloadToMainMenu();
		}

		public void OnButtonQuitToDesktop()
		{
			General.Application.QueueKill();
		}
	}
}
