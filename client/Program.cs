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
using Ingame = ColonySurvival.Client.UI.Ingame;
using Settings = Welremex.UI.SettingsMenu;
using Widgets = UnityEngine.UI;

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
		// (the player's body with its camera, whose mouse look locks the cursor as it starts, before the menu, which may open a window)
		SceneManager.SceneTable["Scenes/Ingame/FirstPerson"] = new[] { typeof(FirstPerson.ManagementObject), typeof(PlayerBody), typeof(Ingame.InGameMenu), typeof(TimeCycle), typeof(TOD_Sky), typeof(Ingame.FirstPersonData), typeof(Ingame.HealthBar), typeof(AnimationManager) };
		// what the scene's objects hold beside their script: the player's body and its camera, its light, the menu's popups
		SceneManager.Components[typeof(PlayerController)] = new[] { typeof(Camera), typeof(UnityEngine.PostProcessing.PostProcessingBehaviour), typeof(SmoothMouseLook), typeof(CustomLightRenderer) };
		SceneManager.Components[typeof(PlayerBody)] = new[] { typeof(Light) };
		SceneManager.Children[typeof(PlayerBody)] = new[] { typeof(PlayerController) };
		SceneManager.Children[typeof(Ingame.InGameMenu)] = new[] { typeof(Ingame.InventoryMenu), typeof(Ingame.InventoryBar), typeof(Ingame.InventoryHover), typeof(Ingame.ChatBox), typeof(Ingame.PopupBanner), typeof(Ingame.PopupDeath), typeof(Ingame.PopupCraftingLimit), typeof(Ingame.PopupToolJob), typeof(Ingame.PopupQuickStart), typeof(Ingame.PopupAreaSelection) };
		// the in-game windows: the inventory's tabs (the stockpile and inventory, with the hand crafting; the science), the
		// death and quick start windows saved closed (they refuse to be closed otherwise), the items their lists copy
		// (stockpile and inventory slots, the tool job's blocks, recipes and researchables, limits), the labels and the
		// toggle the scripts look up in them, and a button of the tool job window
		SceneManager.Children[typeof(Ingame.InventoryMenu)] = new[] { typeof(Ingame.InventoryStockpileMenu), typeof(Client.UI.Science.ScienceManager) };
		SceneManager.ListObjects[(typeof(Ingame.InventoryMenu), "tabParents")] = new[] { typeof(Ingame.InventoryStockpileMenu), typeof(Client.UI.Science.ScienceManager) };
		SceneManager.Components[typeof(Ingame.InventoryStockpileMenu)] = new[] { typeof(RectTransform) };
		SceneManager.Components[typeof(Client.UI.Science.ScienceManager)] = new[] { typeof(RectTransform) };
		SceneManager.Children[typeof(Ingame.InventoryStockpileMenu)] = new[] { typeof(Ingame.InventoryCraftingMenu) };
		SceneManager.Inactive.Add(typeof(Ingame.PopupDeath));
		SceneManager.Inactive.Add(typeof(Ingame.PopupQuickStart));
		SceneManager.Components[typeof(Ingame.StockpileItem)] = new[] { typeof(Widgets.RawImage) };
		SceneManager.Children[typeof(Ingame.StockpileItem)] = new[] { typeof(Widgets.Text) };
		SceneManager.Components[typeof(Welremex.UI.UnityAdditions.OnHoverExtension)] = new[] { typeof(Widgets.Button), typeof(Widgets.RawImage) };
		SceneManager.Children[typeof(Welremex.UI.UnityAdditions.OnHoverExtension)] = new[] { typeof(Widgets.Text) };
		SceneManager.Children[typeof(Widgets.RawImage)] = new[] { typeof(Widgets.Text) };
		SceneManager.Children[typeof(Widgets.Image)] = new[] { typeof(Widgets.Text) };
		SceneManager.Children[typeof(Ingame.PopupQuickStart)] = new[] { typeof(Widgets.Toggle) };
		SceneManager.Children[typeof(Ingame.PopupToolJob)] = new[] { typeof(Ingame.PopupToolJobHover) };
		SceneManager.Components[typeof(Ingame.PopupToolJobHover)] = new[] { typeof(Widgets.Button) };
		SceneManager.ListObjects[(typeof(Ingame.InventoryStockpileMenu), "inventorySlots")] = Array.ConvertAll(new int[Inventory.SIZE], slot => typeof(Ingame.StockpileItem));
		SceneManager.ListObjects[(typeof(Ingame.InventoryBar), "itemSlots")] = Array.ConvertAll(new int[Inventory.SIZE], slot => typeof(Widgets.RawImage));
		SceneManager.ListObjects[(typeof(Ingame.InventoryBar), "itemAmounts")] = Array.ConvertAll(new int[Inventory.SIZE], slot => typeof(Widgets.Text));
		SceneManager.Prototypes[(typeof(Ingame.InventoryStockpileMenu), "stockpilePrototype")] = typeof(Ingame.StockpileItem);
		SceneManager.FieldValues[(typeof(Ingame.InventoryStockpileMenu), "stockpilePrototype", "Type")] = Ingame.StockpileItem.StockPileItemType.Stockpile;
		SceneManager.Prototypes[(typeof(Ingame.PopupToolJob), "ItemSelectorPrototype")] = typeof(Ingame.StockpileItem);
		SceneManager.FieldValues[(typeof(Ingame.PopupToolJob), "ItemSelectorPrototype", "Type")] = Ingame.StockpileItem.StockPileItemType.CommandToolItemSelection;
		SceneManager.Prototypes[(typeof(Ingame.InventoryCraftingMenu), "prototype")] = typeof(Welremex.UI.UnityAdditions.OnHoverExtension);
		SceneManager.Prototypes[(typeof(Client.UI.Science.ScienceManager), "itemPrototype")] = typeof(Welremex.UI.UnityAdditions.OnHoverExtension);
		SceneManager.Prototypes[(typeof(Ingame.PopupCraftingLimit), "ItemPrototype")] = typeof(Ingame.PopupCraftingLimitItem);
		// the main menu pages' widgets that their scripts look up: the list rows, the multiplayer tabs and sort headers, the
		// video options, the language page's translated labels, and the info page's credits and changelog panels
		SceneManager.Components[typeof(LoadingMenuItem)] = new[] { typeof(Widgets.Button), typeof(Widgets.Image) };
		SceneManager.Inactive.Add(typeof(LoadingMenu)); // the singleplayer page opens on its new world tab
		SceneManager.Components[typeof(ServerMenuItem)] = new[] { typeof(Widgets.Image) };
		SceneManager.Components[typeof(NetworkTypeSelector)] = new[] { typeof(Widgets.RawImage) };
		SceneManager.Components[typeof(HeaderButton)] = new[] { typeof(Widgets.RawImage) };
		SceneManager.Children[typeof(MultiplayerMenu)] = new[] { typeof(NetworkTypeSelector), typeof(NetworkTypeSelector), typeof(NetworkTypeSelector), typeof(NetworkTypeSelector), typeof(HeaderButton), typeof(HeaderButton), typeof(HeaderButton), typeof(HeaderButton) };
		SceneManager.Children[typeof(Settings.SettingsVideo)] = new[] { typeof(Settings.VideoPreset), typeof(Settings.VideoResolution), typeof(Settings.VideoFullscreen), typeof(Settings.VideoVSync), typeof(Settings.VideoFieldOfView), typeof(Settings.VideoDrawDistance), typeof(Settings.VideoShaderQuality), typeof(Settings.VideoSunShadowQuality), typeof(Settings.VideoSunShadowDistance), typeof(Settings.VideoAmbientOcclusion), typeof(Settings.VideoAmbientReflections), typeof(Settings.VideoAnisotropicFiltering), typeof(Settings.VideoAntiAliasing), typeof(Settings.VideoBloom), typeof(Settings.VideoDepthOfField), typeof(Settings.VideoEyeAdaptation), typeof(Settings.VideoLightScattering), typeof(Settings.VideoRagdoll) };
		foreach (Type toggle in new[] { typeof(Settings.VideoFullscreen), typeof(Settings.VideoAmbientOcclusion), typeof(Settings.VideoAnisotropicFiltering), typeof(Settings.VideoBloom), typeof(Settings.VideoDepthOfField), typeof(Settings.VideoEyeAdaptation), typeof(Settings.VideoLightScattering) })
		{
			SceneManager.Components[toggle] = new[] { typeof(Widgets.Toggle) };
		}
		foreach (Type dropdown in new[] { typeof(Settings.VideoPreset), typeof(Settings.VideoResolution), typeof(Settings.VideoVSync), typeof(Settings.VideoDrawDistance), typeof(Settings.VideoShaderQuality), typeof(Settings.VideoSunShadowQuality), typeof(Settings.VideoSunShadowDistance), typeof(Settings.VideoAmbientReflections), typeof(Settings.VideoAntiAliasing), typeof(Settings.VideoRagdoll) })
		{
			SceneManager.Components[dropdown] = new[] { typeof(Widgets.Dropdown) };
		}
		SceneManager.Components[typeof(Settings.VideoFieldOfView)] = new[] { typeof(Widgets.Slider) };
		SceneManager.Children[typeof(Settings.SettingsLanguage)] = new[] { typeof(Welremex.UI.Localization.LocalizedText), typeof(Welremex.UI.Localization.LocalizedDropdown) };
		SceneManager.FieldObjects[(typeof(InfoMenuManager), "CreditsMenu")] = typeof(CreditsMenuManager);
		SceneManager.FieldObjects[(typeof(InfoMenuManager), "ChangelogMenu")] = typeof(ChangelogMenuManager);
		// the prefabs' parts that the code looks up: the bodies of npcs and players (a mesh and its material, the collider that
		// projectiles hit), the name over a player's body, the model whose animations AnimationManager bakes (its mesh, its
		// animator on the hips and the bones) and the ragdoll (the hips first, the bones, its mesh)
		(string, Type[])[] bones = { ("Hips/Middle/Torso/Head", Type.EmptyTypes), ("Hips/Middle/Torso/UpperArmL/LowerArmL/HandL", Type.EmptyTypes), ("Hips/Middle/Torso/UpperArmR/LowerArmR/HandR", Type.EmptyTypes), ("Hips/UpperLegL/LowerLegL/FootL", Type.EmptyTypes), ("Hips/UpperLegR/LowerLegR/FootR", Type.EmptyTypes) };
		Resources.Prefabs["GenericBodyCollider"] = [("", [typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider)])];
		Resources.Prefabs["NetworkBodyNamePrefab"] = [("", [typeof(NetworkBodyName)]), ("Name", [typeof(Widgets.Text)])];
		Resources.Prefabs["Harry"] = [("Hips", [typeof(Animator)]), ("Body", [typeof(SkinnedMeshRenderer)]), .. bones];
		Resources.Prefabs["HarryRagdoll"] = [("Hips", Type.EmptyTypes), ("Body", [typeof(SkinnedMeshRenderer)]), .. bones];
		SceneManager.FieldPrefabs[(typeof(AnimationManager), "HarryPrefab")] = "Harry";
		SceneManager.LoadScene("SceneManagement");
	}
}
