/*
 * Turns input events into game actions after checking the current scene state. Scroll and
 * number-key handlers change the inventory selection. The click handlers build a PlayerClickedData
 * from the eye position, aim direction, selected type and a voxel raycast, then pass it to
 * ToolActionManager; the secondary click also carries a build-cooldown flag. Escape and
 * quick-start are routed to the logic of the active scene or menu.
 */
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex.Tools;
using Shared;
using ColonySurvival.Client.Scenes.MainMenu;
using ColonySurvival.Client.UI.Ingame;
using BlockTypes.Builtin;
using UnityEngine;
using Welremex;
using Welremex.AI.Areas;

#pragma warning disable 1591

public static class InputProcessor {


	public static void ScrollUp () {
		// Scrolling acts only in first-person in-game play with no menu open; in any other state
		// the wheel is ignored.
		if (SceneManagerWrapper.GetStateGeneral () == SceneManagerWrapper.SceneStateGeneral.Ingame && SceneManagerWrapper.GetStateFirstPerson () == SceneStateIngame.FirstPerson && !ManagementObject.IsMenu) {
			Inventory.ScrollUp ();
		}
	}

	public static void ScrollDown () {
		if (SceneManagerWrapper.GetStateGeneral () == SceneManagerWrapper.SceneStateGeneral.Ingame && SceneManagerWrapper.GetStateFirstPerson () == SceneStateIngame.FirstPerson && !ManagementObject.IsMenu) {
			Inventory.ScrollDown ();
		}
	}

	/// <summary>
	/// Unlike scrolling, this does not check for an open menu. The bar index is set here and again
	/// inside Inventory.Select.
	/// </summary>
	public static void OnAlpha (int index) {
		if (SceneManagerWrapper.GetStateGeneral () == SceneManagerWrapper.SceneStateGeneral.Ingame && SceneManagerWrapper.GetStateFirstPerson () == SceneStateIngame.FirstPerson) {
			Inventory.Select (index);
			ManagementObject.GetInventoryBar ().SetIndex (index);
		}
	}

	public static void OnSecondaryClick () {
		if (SceneManagerWrapper.GetStateGeneral () != SceneManagerWrapper.SceneStateGeneral.Ingame || SceneManagerWrapper.GetStateFirstPerson () != SceneStateIngame.FirstPerson || Data.World == null) {
			return;
		}

		// spam protection		
		bool onCooldown = false;
		// A call on the frame right after the previous one means the button is still held. Without
		// auto-build a held button is always on cooldown. With it, builds are spaced by
		// AutoBuildCooldown seconds, measured from the last click that was not on cooldown; e.g.
		// cooldown 0.25 and last at 5.0: a held click at 5.1 is on cooldown, while one at 5.3 is
		// not and becomes the new reference. A fresh press after a released frame is never on
		// cooldown.
		if (LastClickSecondaryFrame == UnityEngine.Time.frameCount - 1) { 
			if (!ServerProvidedSettings.Instance.AutoBuildEnabled) {
				onCooldown = true;
			} else {
				double dist = Welremex.Time.SecondsSinceStartDoubleThisFrame - LastClickSecondary;
				if (dist < ServerProvidedSettings.Instance.AutoBuildCooldown) {
					// no more than 1 per cooldown
					onCooldown = true;
				}
			}
		}
		LastClickSecondaryFrame = UnityEngine.Time.frameCount;
		if (!onCooldown) {
			LastClickSecondary = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		}


		// build data
		PlayerClickedData data = new PlayerClickedData ();
		data.PlayerEyePosition = PlayerBody.PositionRealCamera;
		data.PlayerAimDirection = PlayerBody.Forward;
		// The click is still processed while on cooldown; ToolActionManager receives the flag and
		// decides what to do.
		data.onBuildCooldown = onCooldown;
		data.typeSelected = Inventory.GetSelectedType ();
		data.typeToBuild = data.typeSelected;
		VoxelRayCastHit hit;
		if (PlayerBody.TryRaycast (VoxelPhysics.RayCastType.Complete, out hit)) {
			data.rayCastHit = hit;
			// typeHit is looked up only when the ray hit a block.
			if (data.rayCastHit.rayHitType == RayHitType.Block) {
				Data.World.TryGetTypeAt (hit.voxelHit, out data.typeHit);
			}
		}
		// do build
		ToolActionManager.ProcessBlockBuild (ref data);
	}

	public static void OnPrimaryClick () {
		// Requires only a locked cursor and a loaded world, not the first-person scene check the
		// secondary click uses, and has no throttle, so it runs on every held frame.
		if (!CursorWrapper.IsLocked || Data.World == null) {
			return;
		}
		// no spam protection

		// build data
		PlayerClickedData data = new PlayerClickedData ();
		data.PlayerEyePosition = PlayerBody.PositionRealCamera;
		data.PlayerAimDirection = PlayerBody.Forward;
		data.typeSelected = Inventory.GetSelectedType ();
		data.typeToBuild = data.typeSelected;
		VoxelRayCastHit hit;
		if (PlayerBody.TryRaycast (VoxelPhysics.RayCastType.Complete, out hit)) {
			data.rayCastHit = hit;
			if (data.rayCastHit.rayHitType == RayHitType.Block) {
				Data.World.TryGetTypeAt (hit.voxelHit, out data.typeHit);
			}
		}
		// do destroy
		ToolActionManager.ProcessBlockHit (ref data);
	}

	public static void OnEscape () {
		// Escape is ignored in every other scene state.
		switch (SceneManagerWrapper.GetStateGeneral ()) {
		case SceneManagerWrapper.SceneStateGeneral.MainMenu:
			ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject.OnEscape ();
			break;
		case SceneManagerWrapper.SceneStateGeneral.Ingame:
			ManagementObject.OnEscape ();
			break;
		default:
			break;
		}
	}

	public static void OnToggleQuickStart () {
		if (InGameMenu.Instance != null) {
			if (InGameMenu.Instance.IsActivePopup ("QuickStart")) {
				// The flag is true only for the duration of TryClosePopups, so code run inside
				// that call can tell the close came from this handler.
				CurrentEventIsF1 = true;
				InGameMenu.Instance.TryClosePopups ();
				CurrentEventIsF1 = false;
				return;
			}
			// Opening is skipped while a menu is shown; closing is not.
			if (!ManagementObject.IsMenu) {
				InGameMenu.Instance.ActivatePopup ("QuickStart");
			}
		}
	}

	private static double LastClickSecondary;
	private static double LastClickPrimary;
	private static int LastClickPrimaryFrame;
	private static int LastClickSecondaryFrame;
	public static bool CurrentEventIsF1;

}
