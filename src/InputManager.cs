/*
 * Routes keyboard and scroll-wheel input to game actions. Init binds each KeyEntries value to a
 * down or hold callback through GetKey, which lazily creates one Key per entry and adds it to the
 * gameplay list. The AllowKeyWhile calls add that same Key to the lists used in the main menu, the
 * in-game menu or while typing in chat. Update forwards the scroll direction to InputProcessor,
 * picks exactly one of those lists by state and lets each Key poll the physical key bound in
 * SavedVariables. All lists start empty, so Update polls no keys until Init or other registrations
 * have run.
 */
using System;
using System.Collections.Generic;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.Scenes.MainMenu;
using ColonySurvival.Client.UI;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.Tools;
using UnityEngine;

#pragma warning disable 1591

public static class InputManager {

	/// <summary>
	/// Set to Time.realtimeSinceStartup on every frame the FlyFast key is held (see Init), so it
	/// holds the last time that key was seen held; FlyingSpeedSlowLast does the same for FlySlow.
	/// </summary>
	public static float FlyingSpeedQuickLast;
	public static float FlyingSpeedSlowLast;

	/// <summary>
	/// One Key per entry, filled by GetKey; the lists below hold these same Key instances, so a key
	/// allowed in a menu shares its callbacks and cooldown timer with gameplay.
	/// </summary>
	private static readonly Dictionary<InputManager.KeyEntries, InputManager.Key> keysDict = new Dictionary<KeyEntries, Key>();
	/// <summary>
	/// Every registered key lands here; this list is polled only when no menu is open and chat is
	/// not being typed in.
	/// </summary>
	private static readonly List<InputManager.Key> keys = new List<InputManager.Key>();
	private static readonly List<InputManager.Key> keysWhileTyping = new List<InputManager.Key>();
	private static readonly List<InputManager.Key> keysWhileMainMenu = new List<InputManager.Key>();
	private static readonly List<InputManager.Key> keysWhileGameMenu = new List<InputManager.Key>();

	/// <summary>
	/// Scroll is forwarded in every state and InputProcessor decides whether it applies. The state
	/// checks run in priority order and only one list runs per call, so in the main menu only keys
	/// allowed there are polled, even if chat typing is also flagged.
	/// </summary>
	public static void Update() {
		if (Input.GetAxis("Mouse ScrollWheel") > 0f) {
			InputProcessor.ScrollUp();
		} else if (Input.GetAxis("Mouse ScrollWheel") < 0f) {
			InputProcessor.ScrollDown();
		}
		List<InputManager.Key> list;
		if (SceneManagerWrapper.IsMainMenu) {
			list = keysWhileMainMenu;
		} else if (SceneManagerWrapper.IsIngameMenu) {
			list = keysWhileGameMenu;
		} else if (ChatBox.IsTyping) {
			list = keysWhileTyping;
		} else {
			list = keys;
		}
		for (int i = 0; i < list.Count; i++) {
			list[i].Update();
		}
	}

	public static bool IsInMenu {
		get {
			return SceneManagerWrapper.IsMainMenu || SceneManagerWrapper.IsIngameMenu;
		}
	}

	/// <summary>
	/// Looks up the currently bound KeyCode on every call, so a rebinding in SavedVariables takes
	/// effect on the next poll without re-registering; true on each frame the key is held.
	/// </summary>
	public static bool GetKeyState(InputManager.KeyEntries entry) {
		return Input.GetKey(SavedVariables.Get.KeyBindings[entry]);
	}

	/// <summary>
	/// True only on the frame the bound key goes down.
	/// </summary>
	public static bool GetKeyDown(InputManager.KeyEntries entry) {
		return Input.GetKeyDown(SavedVariables.Get.KeyBindings[entry]);
	}

	public static KeyCode GetKeyMapped(InputManager.KeyEntries entry) {
		return SavedVariables.Get.KeyBindings[entry];
	}

	/// <summary>
	/// Overwrites any earlier down callback for the entry; an entry holds at most one down and one
	/// press callback.
	/// </summary>
	public static void RegisterKeyDown(InputManager.KeyEntries keyCode, Action action) {
		Key key = InputManager.GetKey(keyCode);
		key.SetKeyDown(action);
	}

	/// <summary>
	/// The cooldown is in seconds and only takes effect with KeyPressType.Cooldown; this overwrites
	/// any earlier press callback for the entry.
	/// </summary>
	public static void RegisterKeyPress(InputManager.KeyEntries keyCode, InputManager.KeyPressType keyType, Action action, float cooldown = 0f) {
		Key key = InputManager.GetKey(keyCode);
		key.SetKeyPress(keyType, action, cooldown);
	}

	/// <summary>
	/// GetKey registers the entry first if needed, so it is polled during gameplay too; calling
	/// this twice for one entry adds the Key twice, and its callbacks then run twice per frame
	/// while typing.
	/// </summary>
	public static void AllowKeyWhileTyping(InputManager.KeyEntries keyCode) {
		InputManager.keysWhileTyping.Add(InputManager.GetKey(keyCode));
	}

	public static void AllowKeyWhileMainMenu(InputManager.KeyEntries keyCode) {
		InputManager.keysWhileMainMenu.Add(InputManager.GetKey(keyCode));
	}

	public static void AllowKeyWhileGameMenu(InputManager.KeyEntries keyCode) {
		InputManager.keysWhileGameMenu.Add(InputManager.GetKey(keyCode));
	}

	/// <summary>
	/// Lazily creates and indexes the Key; the first lookup of an entry, even from an Allow call,
	/// also adds it to the gameplay list.
	/// </summary>
	private static InputManager.Key GetKey(InputManager.KeyEntries keyCode) {
		InputManager.Key key;
		if (!keysDict.TryGetValue(keyCode, out key)) {
			key = new InputManager.Key(keyCode);
			keysDict.Add(keyCode, key);
			keys.Add(key);
		}

		return key;
	}

	/// <summary>
	/// None and Always both run the press callback on every held frame; only Cooldown throttles it.
	/// </summary>
	public enum KeyPressType {
		None,
		Cooldown,
		Always
	}

	/// <summary>
	/// Per-entry binding state: at most one down callback, one press callback and the timing for
	/// the press throttle.
	/// </summary>
	private class Key {
		public Key(InputManager.KeyEntries keyCode) {
			this.keyCode = keyCode;
		}

		public void SetKeyDown(Action action) {
			onDown = action;
		}

		public void SetKeyPress(InputManager.KeyPressType type, Action action, float cooldown) {
			onPress = action;
			onPressType = type;
			this.cooldown = cooldown;
		}

		/// <summary>
		/// Both callbacks can fire in the same frame: on the first frame of a press GetKeyDown and
		/// GetKey are both true, so onDown runs and then onPress.
		/// </summary>
		public void Update() {
			if (this.onDown != null && InputManager.GetKeyDown(keyCode)) {
				onDown();
			}
			if (onPress != null && InputManager.GetKeyState(keyCode)) {
				OnPressing();
			}
		}

		/// <summary>
		/// With Cooldown the callback runs only after at least cooldown seconds of real time since
		/// its last run; e.g. cooldown 0.5, last run at 10.0: a hold at 10.3 is skipped, at 10.6 it
		/// runs and lastPress becomes 10.6. lastPress starts at 0, so the first press passes once
		/// time since startup reaches the cooldown.
		/// </summary>
		public void OnPressing() {
			if (onPressType == InputManager.KeyPressType.Cooldown) {
				if (UnityEngine.Time.realtimeSinceStartup - lastPress < cooldown) {
					return;
				}
				lastPress = UnityEngine.Time.realtimeSinceStartup;
			}
			onPress();
		}

		private InputManager.KeyEntries keyCode;
		private Action onDown;
		private Action onPress;
		private InputManager.KeyPressType onPressType;
		private float cooldown;
		private float lastPress;
	}

	/// <summary>
	/// Equality and hash both come from the entry's underlying int value.
	/// </summary>
	public struct KeyEntriesComparer : IEqualityComparer<InputManager.KeyEntries> {
		public bool Equals(InputManager.KeyEntries x, InputManager.KeyEntries y) {
			return x == y;
		}

		public int GetHashCode(InputManager.KeyEntries obj) {
			return ((int)obj).GetHashCode();
		}
	}

	/// <summary>
	/// Each entry is looked up in SavedVariables.Get.KeyBindings to find the KeyCode it is bound
	/// to.
	/// </summary>
	public enum KeyEntries : int {
		PrimaryAction,
		SecondaryAction,
		RotateObject,
		Escape,
		ToggleInventory,
		ToggleChat,
		ToggleLight,
		MoveForward,
		MoveLeft,
		MoveBack,
		MoveRight,
		Jump,
		Sprint,
		Crouch,
		Inventory1,
		Inventory2,
		Inventory3,
		Inventory4,
		Inventory5,
		Inventory6,
		Inventory7,
		Inventory8,
		Inventory9,
		Inventory0,
		StackCrafting,
		QuickHireModifier,
		PlaceMultipleAreas,
		ToggleQuickStartPopup,
		TakeScreenshot,
		ToggleFlight,
		FlyFast,
		FlySlow,
		FlyUp,
		FlyDown,
		ToggleInterface,
		ToggleStats,
		ToggleDevMenu,
		IncreaseFieldOfView,
		DecreaseFieldOfView,
		ResetFieldOfView,
		DumpHeapMemory,
		ToggleAutoFocus,
		ToggleExtraSmoothMouse,
		ToggleFocusPoint

	}

	/// <summary>
	/// An exception from any registration skips every registration after it and is logged instead
	/// of propagating to the caller.
	/// </summary>
	public static void Init() {
		try {
			InputManager.RegisterKeyDown(KeyEntries.RotateObject, Rotating.Rotate);
			// ToggleStats is also polled while typing and in the in-game menu, but not in the main
			// menu.
			InputManager.RegisterKeyDown(KeyEntries.ToggleStats, DebugStats.Toggle);
			InputManager.AllowKeyWhileTyping(KeyEntries.ToggleStats);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.ToggleStats);
			InputManager.RegisterKeyDown(KeyEntries.ToggleExtraSmoothMouse, SmoothMouseLook.ToggleSpecialSmoothing);
			InputManager.RegisterKeyDown(KeyEntries.Escape, InputProcessor.OnEscape);
			InputManager.AllowKeyWhileTyping(KeyEntries.Escape);
			InputManager.AllowKeyWhileMainMenu(KeyEntries.Escape);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.Escape);
			InputManager.RegisterKeyDown(KeyEntries.ToggleLight, PlayerController.ToggleTorch);
			InputManager.RegisterKeyDown(KeyEntries.ToggleFlight, PlayerController.ToggleFly);
			// Movement, flight and click actions use Always, so they run on every frame the key is
			// held rather than once per press.
			InputManager.RegisterKeyPress(KeyEntries.FlyUp, KeyPressType.Always, PlayerController.FlyUp);
			InputManager.RegisterKeyPress(KeyEntries.FlyDown, KeyPressType.Always, PlayerController.FlyDown);
			// These two only record the time the key was last held instead of acting directly.
			InputManager.RegisterKeyPress(KeyEntries.FlySlow, KeyPressType.Always, delegate
			{
				InputManager.FlyingSpeedSlowLast = UnityEngine.Time.realtimeSinceStartup;
			});
			InputManager.RegisterKeyPress(KeyEntries.FlyFast, KeyPressType.Always, delegate
			{
				InputManager.FlyingSpeedQuickLast = UnityEngine.Time.realtimeSinceStartup;
			});
			// Inventory1 and Inventory2 select the tool pseudo-slots -2 and -1; Inventory3 through
			// Inventory0 map to storage slots 0 to 7.
			InputManager.RegisterKeyDown(KeyEntries.Inventory1, delegate
			{
				InputProcessor.OnAlpha(-2);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory2, delegate
			{
				InputProcessor.OnAlpha(-1);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory3, delegate
			{
				InputProcessor.OnAlpha(0);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory4, delegate
			{
				InputProcessor.OnAlpha(1);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory5, delegate
			{
				InputProcessor.OnAlpha(2);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory6, delegate
			{
				InputProcessor.OnAlpha(3);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory7, delegate
			{
				InputProcessor.OnAlpha(4);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory8, delegate
			{
				InputProcessor.OnAlpha(5);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory9, delegate
			{
				InputProcessor.OnAlpha(6);
			});
			InputManager.RegisterKeyDown(KeyEntries.Inventory0, delegate
			{
				InputProcessor.OnAlpha(7);
			});
			InputManager.RegisterKeyPress(KeyEntries.Jump, KeyPressType.Always, PlayerController.Jump);
			InputManager.RegisterKeyPress(KeyEntries.MoveLeft, KeyPressType.Always, PlayerController.MoveLeft);
			InputManager.RegisterKeyPress(KeyEntries.MoveRight, KeyPressType.Always, PlayerController.MoveRight);
			InputManager.RegisterKeyPress(KeyEntries.MoveForward, KeyPressType.Always, PlayerController.MoveForward);
			InputManager.RegisterKeyPress(KeyEntries.MoveBack, KeyPressType.Always, PlayerController.MoveBack);
			// Both clicks run on every held frame; InputProcessor throttles only the secondary
			// action.
			InputManager.RegisterKeyPress(KeyEntries.PrimaryAction, KeyPressType.Always, InputProcessor.OnPrimaryClick);
			InputManager.RegisterKeyPress(KeyEntries.SecondaryAction, KeyPressType.Always, InputProcessor.OnSecondaryClick);
			// Only sets GameManager.TakeScreenShot; this handler captures nothing itself. The key
			// is polled in every state.
			InputManager.RegisterKeyDown(KeyEntries.TakeScreenshot, delegate
			{
				GameManager.TakeScreenShot = true;
			});
			InputManager.AllowKeyWhileTyping(KeyEntries.TakeScreenshot);
			InputManager.AllowKeyWhileMainMenu(KeyEntries.TakeScreenshot);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.TakeScreenshot);
			// Field of view moves by one degree per press with no clamp here; each handler does
			// nothing when no camera is tagged as the main camera.
			InputManager.RegisterKeyDown(KeyEntries.IncreaseFieldOfView, delegate
			{
				if (Camera.main != null) {
					Camera.main.fieldOfView += 1f;
				}
			});
			InputManager.RegisterKeyDown(KeyEntries.DecreaseFieldOfView, delegate
			{
				if (Camera.main != null) {
					Camera.main.fieldOfView -= 1f;
				}
			});
			InputManager.RegisterKeyDown(KeyEntries.ResetFieldOfView, delegate
			{
				if (Camera.main != null) {
					Camera.main.fieldOfView = 60f;
				}
			});
			InputManager.RegisterKeyDown(KeyEntries.ToggleAutoFocus, PlayerController.ToggleAutofocus);
			InputManager.RegisterKeyDown(KeyEntries.ToggleFocusPoint, SmoothMouseLook.ToggleFocusPoint);
			// ToggleInventory is also polled in the in-game menu, but not while typing or in the
			// main menu.
			InputManager.RegisterKeyDown(KeyEntries.ToggleInventory, ManagementObject.ToggleInventory);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.ToggleInventory);
			InputManager.RegisterKeyDown(KeyEntries.ToggleInterface, delegate
			{
				ToggleInterface();
			});
			InputManager.AllowKeyWhileTyping(KeyEntries.ToggleInterface);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.ToggleInterface);
			InputManager.RegisterKeyDown(KeyEntries.ToggleChat, ManagementObject.OpenChat);
			InputManager.RegisterKeyDown(KeyEntries.ToggleDevMenu, ManagementObject.ToggleDevMenu);
			InputManager.AllowKeyWhileTyping(KeyEntries.ToggleDevMenu);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.ToggleDevMenu);
			// The heap dump key is polled in all four states.
			InputManager.RegisterKeyDown(KeyEntries.DumpHeapMemory, UnityHeapDump.Create);
			InputManager.AllowKeyWhileTyping(KeyEntries.DumpHeapMemory);
			InputManager.AllowKeyWhileMainMenu(KeyEntries.DumpHeapMemory);
			InputManager.AllowKeyWhileGameMenu(KeyEntries.DumpHeapMemory);
			InputManager.RegisterKeyDown(KeyEntries.ToggleQuickStartPopup, delegate
			{
				InputProcessor.OnToggleQuickStart();
			});
			InputManager.AllowKeyWhileGameMenu(KeyEntries.ToggleQuickStartPopup);
		} catch (Exception ex) {
			Log.WriteException("Failed to initialize input manager;", ex);
		}
	}

	/// <summary>
	/// Flips the in-game menu object's active state and does nothing when there is no instance. It
	/// reads activeInHierarchy, so if a parent is inactive the object is set active yet still stays
	/// hidden.
	/// </summary>
	private static void ToggleInterface() {
		InGameMenu instance = InGameMenu.Instance;
		if (instance != null) {
			instance.gameObject.SetActive(!instance.gameObject.activeInHierarchy);
		}
	}
}
