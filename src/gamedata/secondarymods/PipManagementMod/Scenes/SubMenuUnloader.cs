/*
 * Gives a UI button one handler that closes the open submenu of either the main menu or the escape
 * menu, chosen by the top-level scene state; in other states it does nothing.
 */
using ColonySurvival.Client.Scenes.MainMenu.Base;
using UnityEngine;

namespace ColonySurvival.Client.Scenes
{
	public class SubMenuUnloader : MonoBehaviour
	{
		public void UnloadSubMenu()
		{
			switch (SceneManagerWrapper.GetStateGeneral())
			{
				case SceneManagerWrapper.SceneStateGeneral.MainMenu:
					ManagementObject.TryClearMainMenuSub();
					break;
				case SceneManagerWrapper.SceneStateGeneral.Ingame:
					Ingame.EscapeMenu.ManagementObject.UnloadSubMenu();
					break;
			}
		}
	}
}
