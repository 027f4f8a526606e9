using ColonySurvival.Client.UI.Ingame;
using Welremex;
using UnityEngine;
using Menus = ColonySurvival.Client.Scenes.Ingame.EscapeMenu;

namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
	public class ManagementObject : MonoBehaviour
	{
		static SceneStateIngame currentState = SceneStateIngame.FirstPerson;
		static ManagementObject Instance;
		[SerializeField] InventoryBar inventoryBar;
		[SerializeField] Canvas crosshairs;
		[SerializeField] Transform voxelSelectionTransform;
		[SerializeField] MeshRenderer voxelSelectionRenderer;
		BoundsPip voxelSelectionBounds;
		double voxelSelectionLastTrigger;
		/// <summary>
		/// A value of -1 never equals frameCount, so nothing is shown before the first
		/// SetVoxelSelection.
		/// </summary>
		int voxelSelectionFrame = -1;

		private void Start()
		{
			Instance = this;
			GameManager.Instance.ClearVersion();
		}

		private void LateUpdate()
		{
			/// We use time for this, since something like mining will trigger the indicator multiple times per frame.
			/// The indicator is deferred until the end of the frame, for performance reasons.
			if (Welremex.Time.SecondsSinceStartDoubleThisFrame - voxelSelectionLastTrigger < SavedVariables.Get.VoxelSelectionShowTime)
			{
				// The box is drawn only inside the show window after the last trigger, and only on
				// frames when SetVoxelSelection was called in this same frame.
				voxelSelectionRenderer.enabled = voxelSelectionFrame == UnityEngine.Time.frameCount;
				// The bounds are in real coordinates and pass through FloatingOrigin before being
				// used as a local position.
				voxelSelectionTransform.localPosition = FloatingOrigin.RealToFake(voxelSelectionBounds.Center);
				voxelSelectionTransform.localScale = voxelSelectionBounds.Size;
			}
			else
			{
				voxelSelectionRenderer.enabled = false;
			}
		}

		public static bool IsMenu
		{
			get
			{
				// A missing Instance counts as a menu, so input is treated as menu input until the
				// first person scene has started.
				return Instance == null								||
						(currentState & SceneStateIngame.EscapeMenu)	!= 0	||
						InGameMenu.Instance.IsMenu;
			}
		}

		public static void Clear()
		{
			if ((currentState & SceneStateIngame.EscapeMenu) != 0)
			{
				Menus.ManagementObject.Clear();
				currentState &= ~SceneStateIngame.EscapeMenu;
			}
			if ((currentState & SceneStateIngame.FirstPerson) != 0)
			{
				UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("Scenes/Ingame/FirstPerson");
				// Resets to FirstPerson, the same value the field starts with, so the next session
				// begins without the escape flag.
				currentState = SceneStateIngame.FirstPerson;
			}
		}

		/// <summary>
		/// Toggles current state of menu between FirstPerson and EscapeMenu
		/// </summary>
		public static void OnEscape()
		{
			// The in-game menu gets the first chance at Escape, and if it handles it nothing else
			// happens.
			if (InGameMenu.Instance.OnEscape())
				return;
			if ((currentState & SceneStateIngame.EscapeMenu) != 0)
			{
				if (Menus.ManagementObject.OnEscape())
					SceneManagerWrapper.UnloadEscapeMenu();
			}
			else if (currentState == SceneStateIngame.FirstPerson)
			{
				SceneManagerWrapper.LoadEscapeMenu();
				currentState |= SceneStateIngame.EscapeMenu;
			}
		}

		public static void OnUnloadEscape()
		{
			// This is reached from SceneManagerWrapper.UnloadEscapeMenu and shows the crosshair
			// and inventory bar again, which LoadEscapeMenu hid.
			currentState &= ~SceneStateIngame.EscapeMenu;
			TogglePrimaryInterface(true);
		}

		public static InventoryBar GetInventoryBar()
		{
			return Instance == null ? null : Instance.inventoryBar;
		}

		public static SceneStateIngame GetState()
		{
			return currentState;
		}

		public static void ActivatePopup(string name)
		{
			InGameMenu.Instance.ActivatePopup(name);
		}

		public static void ClosePopup()
		{
			InGameMenu.Instance.TryClosePopups();
		}

		public static void ShowSelectionSize(bool state)
		{
			InGameMenu.Instance.ShowSelectionSize(state);
		}

		public static void SetSelectionText(string text)
		{
			InGameMenu.Instance.SetSelectionText(text);
		}

		public static void SetInventoryBarDescription(string text)
		{
			InGameMenu.Instance.SetInventoryBarDescription(text);
		}

		public static void ToggleInventory()
		{
			// The inventory toggles only in plain first person, never while the escape menu flag
			// is set.
			if (currentState == SceneStateIngame.FirstPerson)
				InGameMenu.Instance.ToggleInventory();
		}

		public static void ToggleDevMenu()
		{
			if (Instance != null)
				InGameMenu.Instance.ToggleDevMenu();
		}

		public static void OpenChat()
		{
			if (Instance != null)
				InGameMenu.Instance.ActivatePopup("ChatBox");
		}

		//Toggles whether or not the crosshair and item selector is currently being shown
		public static void TogglePrimaryInterface()
		{
			// Flips relative to the inventory bar's active state; the crosshair follows the same
			// value.
			if (Instance != null)
				TogglePrimaryInterface(!Instance.inventoryBar.gameObject.activeSelf);
		}

		/// <param name="state">true if you wish to display crosshair and item selector, false if you wish to hide them again</param>
		public static void TogglePrimaryInterface(bool state)
		{
			if (Instance != null)
			{
				Instance.inventoryBar.gameObject.SetActive(state);
				Instance.crosshairs.enabled = state;
			}
		}

		/// <summary>
		/// Called when using a tool and the tool is something other than empty voxel; the given bounds are the voxel center and size
		/// </summary>
		public static void SetVoxelSelection(BoundsPip v)
		{
			if (Instance != null)
			{
				Instance.voxelSelectionBounds = v;
				// Recording the frame makes LateUpdate show the box only for frames in which this
				// was called.
				Instance.voxelSelectionFrame = UnityEngine.Time.frameCount;
			}
		}

		/// <summary>
		/// Called when attempting to select or otherwise interact with voxel, so the brief indicator is shown only on voxel trigger, not on every frame.
		/// </summary>
		public static void TriggerVoxelSelection()
		{
			if (Instance != null)
				Instance.voxelSelectionLastTrigger = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		}
	}
}
