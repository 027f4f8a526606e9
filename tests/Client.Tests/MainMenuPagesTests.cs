using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex.UI.Localization;
using Welremex.UI.SettingsMenu;
using Xunit;

// The tests of this project share the client's gamedata/savegames (client.json, server.json, the worlds): ClientStartTests
// deletes and rewrites client.json, these tests read it back, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The main menu's pages in the client of this process: each page is a scene the main menu's buttons load
// (ManagementObject.LoadMenuSub) and close (SubMenuUnloader); the tests call the handlers the pages' buttons and fields
// call, and read the widgets the scene gives the page's scripts (named after their fields).
[Collection("client")]
public class MainMenuPagesTests
{
	readonly ClientFixture client;

	public MainMenuPagesTests(ClientFixture client)
	{
		this.client = client;
	}

	static string SaveGames => Path.Combine(ClientFixture.Output, "gamedata", "savegames");

	// A new world: the page's name and monster options go to the server program it launches from the client's folder;
	// the client joins it and quits to the menu (the server saves the world with them and exits); the world is then in
	// the list and loads again, as saved.
	[Fact]
	public void NewWorldIsMadeJoinedLeftAndLoadedAgainFromTheList()
	{
		// A new name on every run, so no earlier save is reused; the "pages" prefix marks the
		// test's worlds.
		string world = "pages" + Guid.NewGuid().ToString("N").Substring(0, 8);
		// Snapshot of the folder, so the cleanup removes only what this test adds.
		string[] savesBefore = Directory.GetFileSystemEntries(SaveGames);
		string serverSettings = Path.Combine(SaveGames, "server.json");
		// Null when there was no server.json; a server.json the run creates is then a new entry,
		// and the cleanup deletes it.
		byte[] serverSettingsBefore = File.Exists(serverSettings) ? File.ReadAllBytes(serverSettings) : null;
		using (ClientLog log = new ClientLog())
		{
			try
			{
				// A new entry unless it was there already, so the cleanup takes it away again.
				File.WriteAllText(Path.Combine(SaveGames, "donotshowquickstart"), ""); // ticked once before
				SingleplayerMenu page = OpenPage<SingleplayerMenu>(SceneStateMainMenu.Singleplayer);
				page.SetColonyName(world);
				page.SetZombiesEnabled(false);
				page.SetMonstersDaytime(true);
				page.SetMonstersDoubled(true);
				page.MakeWorld();
				// The long limit covers launching the server and generating a world from scratch.
				client.RunUntil(() => log.Text.Contains("Received player position"), 90);
				Assert.Equal(SceneManagerWrapper.SceneStateGeneral.Ingame, SceneManagerWrapper.GetStateGeneral());
				string args = log.Line("Args: ");
				// The entries ending in a space check only that the option is passed, because its
				// value changes from run to run; the parent process id is also what
				// SingleplayerServers matches on.
				foreach (string arg in new[] { "+server.world \"" + world + "\"", "+server.networktype Singleplayer", "+server.clientspport ", "+parentprocess " + Environment.ProcessId, "+server.monsterson False", "+server.monstersday True", "+server.monstersdouble True", "+server.seed " })
				{
					Assert.Contains(arg, args);
				}
				// Exactly one server is launched for this process.
				Assert.Single(SingleplayerServers());
				client.RunUntil(() => PlayerBody.IsLoaded);
				ushort original;
				// The removed block is the change the reloaded world has to keep.
				Welremex.Vector3Int removed = JoinTests.RemoveBlockAhead(client, out original); // played: a block removed
				// Gives the removal time to reach the server before the client quits.
				client.RunFor(0.5);

				GameManager.ReloadToMainMenu(); // the escape menu's quit
				// The server exits after saving, so once its process is gone, settings.json holds
				// the world as saved.
				client.RunUntil(() => SingleplayerServers().Length == 0, 60);
				Welremex.JSON.JSONNode saved = Welremex.JSON.JSON.Deserialize(Path.Combine(SaveGames, world, "settings.json"));
				int seed = saved.GetAs<int>("SeedA");
				// int.Parse reads the rest of the Args line, so +server.seed has to be the last
				// argument there: "... +server.seed 12345" gives 12345.
				Assert.True(seed >= int.Parse(args.Substring(args.IndexOf("+server.seed ") + "+server.seed ".Length).Trim()));
				Assert.False(saved.GetAs<bool>("ZombiesEnabled"));
				Assert.True(saved.GetAs<bool>("MonstersDayTime") && saved.GetAs<bool>("MonstersDoubled"));

				page = OpenPage<SingleplayerMenu>(SceneStateMainMenu.Singleplayer);
				page.SetSubMenuIndex(1); // the saved worlds tab
				// A row click selects the world that LoadWorld then loads.
				Click(Rows().Single(row => Label(row, "worldName").text == world).GetComponent<Button>());
				// The log so far, so that the first run's "Received player position" and Args
				// lines are not matched again.
				int before = log.Text.Length;
				UnityEngine.Object.FindObjectOfType<LoadingMenu>().LoadWorld();
				client.RunUntil(() => log.Text.IndexOf("Received player position", before) >= 0, 90);
				args = log.Line("Args: ", before);
				Assert.Contains("+server.world \"" + world + "\"", args);
				// A saved world is launched without a seed; its seed comes from its settings.json.
				Assert.DoesNotContain("+server.seed", args);
				Assert.Equal(SceneManagerWrapper.SceneStateGeneral.Ingame, SceneManagerWrapper.GetStateGeneral());
				// The block is read only once its chunk has reached Full.
				client.RunUntil(() => Data.World != null && Data.World.GetChunk(removed.ToChunk()) != null && Data.World.GetChunk(removed.ToChunk()).chunkType >= ChunkType.Full);
				Assert.Equal(0, JoinTests.TypeAt(removed)); // with its changes

				GameManager.ReloadToMainMenu();
				client.RunUntil(() => SingleplayerServers().Length == 0, 60);
				// Saving the world again leaves its seed as it was.
				Assert.Equal(seed, Welremex.JSON.JSON.Deserialize(Path.Combine(SaveGames, world, "settings.json")).GetAs<int>("SeedA"));
			}
			finally
			{
				// Lets go of any key the test input still holds if a step failed.
				Input.Reset();
				BackToMainMenu();
				// Servers still running because a step failed are killed, and waited for, so their
				// world folder can be deleted.
				foreach (Process server in SingleplayerServers())
				{
					server.Kill();
					server.WaitForExit(10000);
				}
				// The new world, the quickstart flag, and a server.json that was not there before.
				foreach (string added in Directory.GetFileSystemEntries(SaveGames).Except(savesBefore))
				{
					if (Directory.Exists(added))
					{
						Directory.Delete(added, true);
					}
					else
					{
						File.Delete(added);
					}
				}
				if (serverSettingsBefore != null)
				{
					File.WriteAllBytes(serverSettings, serverSettingsBefore);
				}
			}
		}
	}

	// The saved worlds list: the folders under gamedata/savegames with a settings.json, newest first, sorted by date or
	// name either way; a world is deleted on the third click of delete (a click on another world starts the count
	// again); load and delete with nothing selected do nothing.
	[Fact]
	public void SavedWorldsAreListedSortedAndDeletedFromTheList()
	{
		// With the A and B prefixes, the alphabetical order is the older world first; the shared
		// "pages" prefix lets order() ignore other saves.
		string older = "pagesA" + Guid.NewGuid().ToString("N").Substring(0, 8), newer = "pagesB" + Guid.NewGuid().ToString("N").Substring(0, 8);
		string notAWorld = "pagesC" + Guid.NewGuid().ToString("N").Substring(0, 8);
		try
		{
			foreach (string world in new[] { older, newer })
			{
				Directory.CreateDirectory(Path.Combine(SaveGames, world));
				// An empty settings.json is enough for the folder to be listed.
				File.WriteAllText(Path.Combine(SaveGames, world, "settings.json"), "{}");
			}
			// Two days back, so the date order cannot depend on when the two files were written.
			File.SetLastWriteTime(Path.Combine(SaveGames, older, "settings.json"), DateTime.Now.AddDays(-2));
			// No settings.json, so it must not be listed; its name starts with "pages", so the
			// order checks below would fail if it were.
			Directory.CreateDirectory(Path.Combine(SaveGames, notAWorld));
			SingleplayerMenu page = OpenPage<SingleplayerMenu>(SceneStateMainMenu.Singleplayer);
			page.SetSubMenuIndex(1);
			LoadingMenu list = UnityEngine.Object.FindObjectOfType<LoadingMenu>();
			Func<string> order = () => string.Join(",", Rows().Select(row => Label(row, "worldName").text).Where(name => name.StartsWith("pages")));
			Assert.Equal(newer + "," + older, order());
			// The first date sort gives oldest first; each alphabet sort turns the name order
			// round: ascending first, then descending.
			list.SortDate();
			Assert.Equal(older + "," + newer, order());
			list.SortAlphabet();
			Assert.Equal(older + "," + newer, order());
			list.SortAlphabet();
			Assert.Equal(newer + "," + older, order());
			Assert.Equal(DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"), Label(Rows().Single(row => Label(row, "worldName").text == older), "worldDate").text.Substring(0, 10));

			// Nothing is selected yet: both calls must leave the page open and delete nothing.
			list.LoadWorld();
			list.DeleteWorld();
			client.RunFor(0.1);
			Assert.Equal(SceneStateMainMenu.Singleplayer, SceneManagerWrapper.GetSceneStateMainMenu());
			Func<string, Button> row = name => Rows().Single(r => Label(r, "worldName").text == name).GetComponent<Button>();
			// Two deletes on newer, then a click on older starts the count again, and one delete
			// there; reselecting newer starts it again, so only the third delete after that
			// removes newer.
			Click(row(newer));
			list.DeleteWorld();
			list.DeleteWorld();
			Click(row(older));
			list.DeleteWorld();
			Click(row(newer));
			list.DeleteWorld();
			list.DeleteWorld();
			Assert.True(Directory.Exists(Path.Combine(SaveGames, newer)) && Directory.Exists(Path.Combine(SaveGames, older)));
			list.DeleteWorld();
			Assert.False(Directory.Exists(Path.Combine(SaveGames, newer)));
			// The list is rebuilt without the deleted world.
			Assert.Equal(older, order());
			Assert.True(Directory.Exists(Path.Combine(SaveGames, older)));
		}
		finally
		{
			BackToMainMenu();
			foreach (string world in new[] { older, newer, notAWorld })
			{
				if (Directory.Exists(Path.Combine(SaveGames, world)))
				{
					Directory.Delete(Path.Combine(SaveGames, world), true);
				}
			}
		}
	}

	// The new world's folder name, from the colony name field: an empty name makes "Colony", characters a folder name
	// cannot hold become _, and a name a save already has gets a number; a world loaded keeps its name.
	[Fact]
	public void NewWorldNamesFollowTheColonyNameField()
	{
		string taken = "pages" + Guid.NewGuid().ToString("N").Substring(0, 8);
		try
		{
			Directory.CreateDirectory(Path.Combine(SaveGames, taken));
			SingleplayerMenu page = OpenPage<SingleplayerMenu>(SceneStateMainMenu.Singleplayer);
			WorldGenerationSettings.IsNewWorld = true; // as MakeWorld sets it before StartServer reads the name
			Assert.Equal("Colony", WorldGenerationSettings.GetWorldName()); // the field left as the page opens
			page.SetColonyName("   ");
			Assert.Equal("Colony", WorldGenerationSettings.GetWorldName());
			page.SetColonyName("North/South");
			Assert.Equal("North_South", WorldGenerationSettings.GetWorldName());
			page.SetColonyName(taken);
			// A name already taken as a save folder gets a space and the next number.
			Assert.Equal(taken + " 2", WorldGenerationSettings.GetWorldName());
			// A loaded world keeps the field's text, even though its folder exists.
			WorldGenerationSettings.IsNewWorld = false;
			Assert.Equal(taken, WorldGenerationSettings.GetWorldName());
		}
		finally
		{
			BackToMainMenu();
			Directory.Delete(Path.Combine(SaveGames, taken), true);
		}
	}

	// While a server of this install holds gamedata/savegames/serverlock (it may still be quitting), StartServer
	// launches none and answers false (the connection screen then waits and tries again).
	[Fact]
	public void NoSecondServerIsLaunchedWhileOneHoldsTheLock()
	{
		// FileShare.None holds the lock as a running server does; OpenOrCreate makes the file if
		// there is none.
		using (FileStream held = File.Open(Path.Combine(SaveGames, "serverlock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
		{
			try
			{
				Assert.False(GameManager.StartServer());
				Assert.Empty(SingleplayerServers());
			}
			finally
			{
				// Should a server start in spite of the lock, it is killed so it cannot hold the
				// lock in later tests.
				foreach (Process server in SingleplayerServers())
				{
					server.Kill();
					server.WaitForExit(10000);
				}
			}
		}
	}

	// Without Steam the internet, LAN, friends and history lists come back empty whatever the filters and sorts; the
	// tabs show the one chosen; connect with no server chosen does nothing.
	[Fact]
	public void MultiplayerListsComeBackEmptyWithoutSteam()
	{
		using (ClientLog log = new ClientLog())
		{
			try
			{
				MultiplayerMenu page = OpenPage<MultiplayerMenu>(SceneStateMainMenu.Multiplayer);
				// The tabs are paired with the lists by their order among the page's children:
				// internet, LAN, friends, history.
				NetworkTypeSelector[] tabs = page.GetComponentsInChildren<NetworkTypeSelector>(true);
				Action[] lists = { page.SetInternet, page.SetLAN, page.SetFriends, page.SetHistory };
				for (int i = 0; i < lists.Length; i++)
				{
					tabs[i].OnPointerClick(null); // the tab's click runs its OnClick, which the scene wires to the list
					lists[i]();
					client.RunFor(0.05);
					Assert.Equal("Servers (0/0)", Widget<Text>("ServerCountHeader").text);
					// Only the chosen tab has its colour, which is the highlight of the tab shown.
					Assert.Single(tabs, tab => tab.GetComponent<RawImage>().color.Equals(tabs[i].GetComponent<RawImage>().color));
				}
				page.SetShowFull(false);
				page.SetShowEmpty(false);
				page.SetShowPassworded(false);
				page.SetShowModded(false);
				page.SetShowIncompatible(true);
				HeaderButton[] headers = page.GetComponentsInChildren<HeaderButton>(true);
				// The headers are paired with the sorts by order in the same way; each sort is run
				// in both directions.
				Action<bool>[] sorts = { page.SetSortName, page.SetSortPlayers, page.SetSortPing, page.SetSortVeresion };
				for (int i = 0; i < sorts.Length; i++)
				{
					headers[i].OnPointerClick(null); // the header's click runs its OnSort, which the scene wires to the sort
					sorts[i](false);
					sorts[i](true);
				}
				// Without Steam, refreshing must only leave the lists empty; the log check below
				// catches exceptions thrown on the way.
				page.StartRefresh();
				page.StartRefreshQuick();
				page.StopRefresh();
				page.ConnectSelected();
				client.RunFor(0.2);
				Assert.Null(page.GetSelected());
				Assert.Equal(SceneStateMainMenu.Multiplayer, SceneManagerWrapper.GetSceneStateMainMenu());
				Assert.Equal("Servers (0/0)", Widget<Text>("ServerCountHeader").text);
				Assert.DoesNotContain("Exception", log.Text);
			}
			finally
			{
				BackToMainMenu();
			}
		}
	}

	// Every video option, audio volumes and the mouse: applied, saved to gamedata/savegames/client.json and read again
	// as the next start reads it; the audio page's reset saves its defaults.
	[Fact]
	public void VideoAudioAndMouseSettingsAreThereAtTheNextStart()
	{
		string settings = Path.Combine(SaveGames, "client.json");
		// Snapshot of client.json, written back in the finally block.
		byte[] before = File.ReadAllBytes(settings);
		using (ClientLog log = new ClientLog())
		{
			try
			{
				SettingsMenu page = OpenPage<SettingsMenu>(SceneStateMainMenu.Settings);
				page.SetSubMenuIndex(0);
				Option<VideoPreset>().Set(5); // Low
				Dropdown resolutions = Option<VideoResolution>().GetComponent<Dropdown>();
				// Relies on 1280x720 being among the offered resolutions.
				Option<VideoResolution>().SetIndex(resolutions.options.FindIndex(option => option.text == "1280x720"));
				Option<VideoFullscreen>().Set(false);
				Option<VideoVSync>().Set(0);
				Option<VideoFieldOfView>().Set(80f);
				Option<VideoDrawDistance>().Set(1);
				Option<VideoShaderQuality>().Set(2);
				Option<VideoSunShadowQuality>().Set(5);
				Option<VideoSunShadowDistance>().Set(6);
				Option<VideoAmbientOcclusion>().Set(true);
				Option<VideoAmbientReflections>().Set(8);
				Option<VideoAnisotropicFiltering>().Set(false);
				Option<VideoAntiAliasing>().Set(4);
				Option<VideoBloom>().Set(false);
				Option<VideoDepthOfField>().Set(true);
				Option<VideoEyeAdaptation>().Set(true); // the stand-in has no compute shaders: the option turns it off again
				Option<VideoLightScattering>().Set(true);
				Option<VideoRagdoll>().Set(5);
				// Lets the options' changes take effect before the video page applies them.
				client.RunFor(0.05);
				UnityEngine.Object.FindObjectOfType<SettingsVideo>().InstanceApply();
				Assert.Equal(80f, Camera.main.fieldOfView);

				page.SetSubMenuIndex(1);
				SettingsAudio audio = UnityEngine.Object.FindObjectOfType<SettingsAudio>();
				audio.SetMasterVolume(0.25f);
				audio.SetEffectsVolume(1f);
				audio.SetAmbientVolume(0f);
				audio.SetTorchVolume(0.25f);
				audio.SetMenuVolume(0.25f);
				audio.InstanceApply();

				page.SetSubMenuIndex(2);
				SettingsGameplayMouse mouse = UnityEngine.Object.FindObjectOfType<SettingsGameplayMouse>();
				mouse.SetMouseSensitivityLockAxes(false);
				mouse.SetMouseSensitivityX(0.8f);
				mouse.SetMouseSensitivityY(0.6f);
				mouse.SetMouseInvertY(true);
				mouse.SetMouseSmoothingOn(false);
				mouse.SetMouseSmoothingLockAxes(false);
				mouse.SetMouseSmoothingX(0.1f);
				mouse.SetMouseSmoothingY(0.2f);
				mouse.Apply();
				ClosePage();

				SavedVariables.Variables next = new SavedVariables.Variables(); // what the next start reads
				// The saved values come from the option indexes: draw distance 1 is stored as 512.
				Assert.Equal((1280, 720, false, 0, 80), (next.ResolutionX, next.ResolutionY, next.FullScreen, next.VSync, next.FieldOfView));
				Assert.Equal((512, 2, 5, 6, 5), (next.DrawDistance, next.ShaderQuality, next.SunShadowQuality, next.SunShadowDistance, next.Ragdoll));
				// Ambient reflections 8 is saved as TerrainConstant, and anti-aliasing 4 as TAA.
				Assert.Equal((SettingsVideo.EAmbientReflectionType.TerrainConstant, SettingsVideo.EAntiAliasingType.TAA), (next.AmbientReflections, next.AntiAliasing));
				Assert.Equal((true, false, false, true, false, true), (next.AmbientOcclusion, next.AnisotropicFiltering, next.Bloom, next.DepthOfField, next.EyeAdaptation, next.LightScattering));
				// Volumes are saved as -80 to 0: 0 gives -80, 0.25 gives -40, 1 gives 0.
				Assert.Equal((-40f, 0f, -80f, -40f, -40f), (next.MasterVolume, next.EffectsVolume, next.AmbientVolume, next.TorchVolume, next.MenuVolume));
				// Sensitivity is saved squared, and negated for an inverted Y: 0.8 gives 0.64, and
				// 0.6 gives -0.36. Rounding absorbs the float error.
				Assert.Equal((0.64, -0.36, false, false, false), (Math.Round(next.MouseSensitivityX, 4), Math.Round(next.MouseSensitivityY, 4), next.MouseSensitivityLockAxes, next.MouseSmoothingOn, next.MouseSmoothingLockAxes));
				Assert.Equal((0.1f, 0.2f), (next.MouseSmoothingX, next.MouseSmoothingY));

				page = OpenPage<SettingsMenu>(SceneStateMainMenu.Settings);
				page.SetSubMenuIndex(1);
				// Reset saves the defaults straight away, read back after the page closes.
				UnityEngine.Object.FindObjectOfType<SettingsAudio>().Reset();
				ClosePage();
				next = new SavedVariables.Variables();
				Assert.Equal((0f, 0f, 0f, 0f, 0f), (next.MasterVolume, next.EffectsVolume, next.AmbientVolume, next.TorchVolume, next.MenuVolume));
				Assert.DoesNotContain("Exception", log.Text);
			}
			finally
			{
				BackToMainMenu();
				// Later tests and the next start must see the file as it was.
				RestoreSettings(before);
			}
		}
	}

	// A key rebound on the key mapping page (the next key pressed) is what InputManager reads: in the main menu the
	// escape binding closes the page; it is saved when the page closes, and its reset brings the default back.
	[Fact]
	public void AReboundKeyIsWhatInputManagerReads()
	{
		byte[] before = File.ReadAllBytes(Path.Combine(SaveGames, "client.json"));
		try
		{
			OpenKeyMapping();
			// The active row whose description reads Escape; the description is trimmed before the
			// compare.
			SettingsGameplayKey escape = GameObject.Find("uiListParent").GetComponentsInChildren<SettingsGameplayKey>(false).Single(row => Label(row, "uiKeyDescription").text.Trim() == "Escape");
			// After this the row takes the next key pressed.
			escape.OnSetButton();
			Assert.Equal("Push a button", Label(escape, "uiKeySetText").text);
			Input.SetKey(KeyCode.Q, true);
			client.RunFor(0.05);
			Input.SetKey(KeyCode.Q, false);
			Assert.Equal("Q", Label(escape, "uiKeySetText").text);
			Assert.Equal(KeyCode.Q, InputManager.GetKeyMapped(InputManager.KeyEntries.Escape));

			// Escape is no longer bound, so the page stays open; Q closes it, and closing saves
			// the binding.
			Press(KeyCode.Escape);
			Assert.Equal(SceneStateMainMenu.Settings, SceneManagerWrapper.GetSceneStateMainMenu());
			Press(KeyCode.Q);
			Assert.Equal(SceneStateMainMenu.Base, SceneManagerWrapper.GetSceneStateMainMenu());
			Assert.Equal(KeyCode.Q, new SavedVariables.Variables().KeyBindings[InputManager.KeyEntries.Escape]);

			OpenKeyMapping();
			// After the reset, Escape closes the page again, which saves the default.
			UnityEngine.Object.FindObjectOfType<SettingsGameplayKeyMapping>().OnResetButton();
			Press(KeyCode.Escape);
			Assert.Equal(SceneStateMainMenu.Base, SceneManagerWrapper.GetSceneStateMainMenu());
			Assert.Equal(KeyCode.Escape, new SavedVariables.Variables().KeyBindings[InputManager.KeyEntries.Escape]);
		}
		finally
		{
			// Lets go of any key the test input still holds if a step failed.
			Input.Reset();
			BackToMainMenu();
			RestoreSettings(before);
		}
	}

	// Another language from the list of gamedata/localization: the texts are reloaded from its file (the page's
	// coverage line, the translated labels), it is saved for the next start, and reset brings en-US back.
	[Fact]
	public void ALanguageChangeReloadsTheTexts()
	{
		byte[] before = File.ReadAllBytes(Path.Combine(SaveGames, "client.json"));
		try
		{
			SettingsMenu page = OpenPage<SettingsMenu>(SceneStateMainMenu.Settings);
			page.SetSubMenuIndex(3);
			SettingsLanguage language = UnityEngine.Object.FindObjectOfType<SettingsLanguage>();
			// Whichever localized label is found first, the phrase set on it makes the check
			// independent of it.
			LocalizedText label = UnityEngine.Object.FindObjectOfType<LocalizedText>();
			label.SetPhrase("settingsmenu.qualityhigh");
			Assert.Equal("High", label.GetComponent<Text>().text);
			Assert.StartsWith("Translation coverage", Widget<Text>("coverageText").text);

			// Relies on de-DE being in the list of gamedata/localization.
			language.SetIndex(Widget<Dropdown>("languages").options.FindIndex(option => option.text == "de-DE"));
			language.InstanceApply();
			client.RunFor(0.05);
			Assert.Equal("Hoch", label.GetComponent<Text>().text);
			Assert.StartsWith("Übersetzt", Widget<Text>("coverageText").text);
			// Applying saves the language before the page closes.
			Assert.Equal("de-DE", new SavedVariables.Variables().Localization);

			language.ResetButton();
			client.RunFor(0.05);
			Assert.Equal("High", label.GetComponent<Text>().text);
			Assert.Equal("en-US", new SavedVariables.Variables().Localization);
		}
		finally
		{
			BackToMainMenu();
			RestoreSettings(before);
		}
	}

	// The info page's credits (gamedata/textures/credits.png) and changelog (gamedata/changelogs, newest first, stepping
	// through the versions); escape leaves the credits or changelog for the info page's buttons, then closes the page.
	[Fact]
	public void InfoPagesShowTheCreditsAndTheChangelog()
	{
		string changelogs = Path.Combine(ClientFixture.Output, "gamedata", "changelogs");
		try
		{
			InfoMenuManager info = OpenPage<InfoMenuManager>(SceneStateMainMenu.Info);
			// Index 1 is the credits, index 2 the changelog.
			info.SetIndex(1);
			client.RunFor(0.05);
			RawImage credits = Widget<RawImage>("image");
			Assert.True(credits.texture != null && credits.texture.width > 0, "no credits shown");

			info.SetIndex(2);
			client.RunFor(0.05);
			// Leaving the credits frees their texture.
			Assert.True(credits.texture == null, "the credits stay loaded");
			ChangelogMenuManager changelog = UnityEngine.Object.FindObjectOfType<ChangelogMenuManager>();
			Text text = Widget<Text>("changelogText");
			// The newest changelog comes first.
			Assert.Equal(File.ReadAllText(Path.Combine(changelogs, "0.6.1.txt")), text.text);
			changelog.DecreaseIndex();
			Assert.Equal(File.ReadAllText(Path.Combine(changelogs, "0.6.0.txt")), text.text);
			// At the oldest changelog, stepping back stays where it is.
			changelog.DecreaseIndex();
			Assert.Equal(File.ReadAllText(Path.Combine(changelogs, "0.6.0.txt")), text.text);
			changelog.IncreaseIndex();
			Assert.Equal(File.ReadAllText(Path.Combine(changelogs, "0.6.1.txt")), text.text);

			// The first close leaves the changelog for the info page's buttons; the page itself
			// stays open.
			UnityEngine.Object.FindObjectOfType<SubMenuUnloader>().UnloadSubMenu();
			client.RunFor(0.05);
			Assert.Equal(SceneStateMainMenu.Info, SceneManagerWrapper.GetSceneStateMainMenu());
			Assert.Null(UnityEngine.Object.FindObjectOfType<ChangelogMenuManager>());
			ClosePage();
		}
		finally
		{
			BackToMainMenu();
		}
	}

	// A client updated from before 0.6.0 (gamedata/savegames/clientversion.json) opens the info page at the 0.6.0
	// changelog when it reaches the main menu.
	[Fact]
	public void AfterAnUpdateTheMenuOpensTheChangelogOfThatVersion()
	{
		string versionFile = Path.Combine(SaveGames, "clientversion.json");
		byte[] before = File.ReadAllBytes(versionFile);
		try
		{
			// A version older than the changelog's version, so the check queues that changelog.
			File.WriteAllText(versionFile, "{ \"version\": \"0.5.2.0\" }");
			VersionTrackerClient.CheckVersion(); // as GameManager checks it at the start
			client.RunUntil(() => SceneManagerWrapper.GetSceneStateMainMenu() == SceneStateMainMenu.Info, 5);
			client.RunFor(0.05);
			Assert.Equal(File.ReadAllText(Path.Combine(ClientFixture.Output, "gamedata", "changelogs", "0.6.0.txt")), Widget<Text>("changelogText").text);
		}
		finally
		{
			// Takes the changelog off the queue in case the page never opened it.
			VersionTrackerClient.UnQueueChangelog();
			BackToMainMenu();
			File.WriteAllBytes(versionFile, before);
		}
	}

	void OpenKeyMapping()
	{
		// Settings page 2 is the gameplay page that holds the key mapping.
		OpenPage<SettingsMenu>(SceneStateMainMenu.Settings).SetSubMenuIndex(2);
		UnityEngine.Object.FindObjectOfType<SettingsGameplay>().SetKeyMappingSettings();
	}

	// A key pressed and let go, over a few frames.
	void Press(KeyCode key)
	{
		Input.SetKey(key, true);
		client.RunFor(0.05);
		Input.SetKey(key, false);
		client.RunFor(0.05);
	}

	/// <summary>
	/// Each option script is in the scene once, so the first one found is the one on the page.
	/// </summary>
	static T Option<T>() where T : UnityEngine.Object
	{
		return UnityEngine.Object.FindObjectOfType<T>();
	}

	// The client's settings file as it was, and read again.
	static void RestoreSettings(byte[] before)
	{
		File.WriteAllBytes(Path.Combine(SaveGames, "client.json"), before);
		// The settings in memory, the video settings and the texts are read again, so later tests
		// see the restored file rather than this test's values.
		SavedVariables.Get.ReloadSettings();
		SettingsVideo.Reload();
		Locale.RefreshLocaleFromDisk();
	}

	// The page's close button.
	void ClosePage()
	{
		UnityEngine.Object.FindObjectOfType<SubMenuUnloader>().UnloadSubMenu();
		client.RunFor(0.05);
		Assert.Equal(SceneStateMainMenu.Base, SceneManagerWrapper.GetSceneStateMainMenu());
	}

	// The client's runs of the server program: the processes started with this process as +parentprocess.
	static Process[] SingleplayerServers()
	{
		List<Process> found = new List<Process>();
		// /proc is read, so this works on Linux only.
		foreach (string dir in Directory.GetDirectories("/proc"))
		{
			int pid;
			if (!int.TryParse(Path.GetFileName(dir), out pid))
			{
				continue;
			}
			try
			{
				// cmdline ends every argument with a NUL, so after the replace each one ends with
				// a space: "+parentprocess 12 " does not match a process started with
				// "+parentprocess 123".
				string commandLine = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
				if (commandLine.Contains("+server.networktype Singleplayer") && commandLine.Contains("+parentprocess " + Environment.ProcessId + " "))
				{
					found.Add(Process.GetProcessById(pid));
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				// gone meanwhile
			}
		}
		return found.ToArray();
	}

	// The rows of the saved worlds list, in their order on the page.
	static LoadingMenuItem[] Rows()
	{
		// Rows that are not active are left out.
		return GameObject.Find("ItemContainer").GetComponentsInChildren<LoadingMenuItem>(false);
	}

	// The main menu's button for the page, once the menu is shown (its first frame ran).
	T OpenPage<T>(SceneStateMainMenu page) where T : UnityEngine.Object
	{
		// One pass of frames first, so the menu's first frame has run before its button is used.
		client.RunFor(0.05);
		UnityEngine.Object.FindObjectOfType<ManagementObject>().LoadMenuSub((int)page);
		// Loading the page's scene takes a few frames.
		client.RunFor(0.1);
		Assert.Equal(page, SceneManagerWrapper.GetSceneStateMainMenu());
		return UnityEngine.Object.FindObjectOfType<T>();
	}

	// Back to the main menu with no page open, whatever a test left.
	void BackToMainMenu()
	{
		if (SceneManagerWrapper.GetStateGeneral() != SceneManagerWrapper.SceneStateGeneral.MainMenu)
		{
			GameManager.ReloadToMainMenu();
			client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu);
		}
		// Each clear closes one level; pages stand above Base in the enum, so the loop ends once
		// no page is open.
		while (SceneManagerWrapper.GetSceneStateMainMenu() > SceneStateMainMenu.Base)
		{
			ManagementObject.TryClearMainMenuSub();
			client.RunFor(0.05);
		}
	}

	// The widget the scene gives a script's field (the object is named after the field).
	static T Widget<T>(string field) where T : class
	{
		// GameObject.Find returns only an active object, the first one with that name.
		return GameObject.Find(field).GetComponent<T>();
	}

	// A label of a row copied from a prototype: the copy holds its own widgets, named after the prototype's fields.
	static Text Label(Component row, string field)
	{
		// Exactly one label of that name is expected, inactive ones included.
		return row.GetComponentsInChildren<Text>(true).Single(text => text.name == field);
	}

	static void Click(Button button)
	{
		// Button reacts to the left button only.
		button.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
	}

	// The client's log (standard output) while a test runs; it still goes to the output too.
	sealed class ClientLog : IDisposable
	{
		/// <summary>
		/// Taken before Console.Out is replaced, so Dispose can put it back.
		/// </summary>
		readonly TextWriter original = Console.Out;
		readonly Tee tee;

		public ClientLog()
		{
			tee = new Tee(original);
			Console.SetOut(tee);
		}

		public string Text
		{
			get
			{
				// Locks the same object as the writes, since log lines can come from other
				// threads.
				lock (tee.Copy)
				{
					return tee.Copy.ToString();
				}
			}
		}

		// The rest of the first line after from that holds start, from that start on.
		public string Line(string start, int from = 0)
		{
			string text = Text;
			int at = text.IndexOf(start, from, StringComparison.Ordinal);
			Assert.True(at >= 0, "the log has no line with " + start);
			int end = text.IndexOf('\n', at);
			// The last line may have no newline.
			return end < 0 ? text.Substring(at) : text.Substring(at, end - at);
		}

		public void Dispose()
		{
			Console.SetOut(original);
		}

		sealed class Tee : TextWriter
		{
			readonly TextWriter first;
			public readonly StringBuilder Copy = new StringBuilder();

			public Tee(TextWriter first)
			{
				this.first = first;
			}

			public override Encoding Encoding => first.Encoding;

			/// <summary>
			/// TextWriter's other Write overloads end up in Write(char) or Write(string), so
			/// everything written is copied.
			/// </summary>
			public override void Write(char value)
			{
				lock (Copy)
				{
					Copy.Append(value);
					first.Write(value);
				}
			}

			public override void Write(string value)
			{
				lock (Copy)
				{
					Copy.Append(value);
					first.Write(value);
				}
			}

			public override void WriteLine(string value)
			{
				lock (Copy)
				{
					// The copy always ends lines with '\n', which is what Line splits on, whatever
					// the platform's newline.
					Copy.Append(value).Append('\n');
					first.WriteLine(value);
				}
			}
		}
	}
}
