using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BlockTypes.Builtin;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using ColonySurvival.Client.UI.Ingame;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using FirstPerson = ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject;

// The in-game interface (Scenes/Ingame/FirstPerson: InGameMenu and its windows, and the escape menu) of the client in
// this process, joined to the README's server started as a process beside it; the tests press the user's keys (Input)
// and call the handlers the windows' buttons and fields call, as the engine's event system would.
[Collection("client")]
public class InGameInterfaceTests
{
	readonly ClientFixture client;

	public InGameInterfaceTests(ClientFixture client)
	{
		this.client = client;
	}

	// The README's server on a new world of its own: stopped, and its world deleted, when disposed (the client back at its
	// main menu first).
	sealed class Server : IDisposable
	{
		readonly ClientFixture client;
		/// <summary>
		/// Eight hex digits of a new GUID give each server its own world, so a world left behind by
		/// an earlier run never meets this one.
		/// </summary>
		readonly string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		readonly Process process;
		public readonly int Port = ClientFixture.FreePort();
		public readonly StringBuilder Log = new StringBuilder();

		public Server(ClientFixture client)
		{
			this.client = client;
			process = JoinTests.StartServer(string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, Port), Log);
		}

		// How often the server logged the text so far.
		public int Count(string text)
		{
			lock (Log)
			{
				// Splitting on the text gives one piece more than its occurrences: "a x b x" split
				// on "x" gives three pieces, so two. Occurrences are counted without overlap. The
				// lock keeps the server's output from being appended mid-read.
				return Log.ToString().Split(text).Length - 1;
			}
		}

		public void Dispose()
		{
			// The client goes back to its main menu before the server stops, so it is not left in
			// a world whose server is gone. The world's folder is deleted only after the process
			// has been stopped, so the server no longer writes there.
			GameManager.ReloadToMainMenu();
			client.RunFor(0.5);
			JoinTests.StopServer(process);
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}

	// The Multiplayer page's local-server button, as JoinTests joins: up to the first person scene.
	void JoinLocalServer()
	{
		JoinTests.JoinLocalServer(client);
		client.RunFor(0.2);
	}

	// The escape menu's return to the main menu, until the server has let the player go (a connection from this machine
	// is LocalHost again only then).
	void Leave(Server server)
	{
		// The count is taken before leaving, so a disconnect logged by an earlier leave cannot end
		// the wait.
		int left = server.Count("Disconnected player: LocalHost");
		GameManager.ReloadToMainMenu();
		// Both must hold: the client at its main menu, and one more disconnect in the server's log
		// than before.
		client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu && server.Count("Disconnected player: LocalHost") > left, 20);
	}

	static void Click(IPointerClickHandler target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
	{
		ClientFixture.Click(target, button);
	}

	// The object the scene made for a script's field (named after the field).
	static GameObject Field(string name)
	{
		return GameObject.Find(name);
	}

	// The shown rows that a list copied from its prototype under the parent object.
	static T[] Rows<T>(string parent) where T : class
	{
		return Field(parent).GetComponentsInChildren<T>(false);
	}

	// A line typed in the chat (its key opens the text line; Enter ends the editing).
	void Say(string line)
	{
		client.Press(InputManager.KeyEntries.ToggleChat);
		Assert.True(ChatBox.IsTyping);
		InputField field = Field("inputField").GetComponent<InputField>();
		field.text = line;
		// Ending the edit sends the line as Enter would; the short run lets the chat box close
		// before IsTyping is checked.
		field.DeactivateInputField();
		client.RunFor(0.05);
		Assert.False(ChatBox.IsTyping);
	}

	// What the chat window shows, once it shows the line.
	void WaitForChat(string line)
	{
		client.RunUntil(() => Field("chatText").GetComponent<Text>().text.Contains(line), 20);
	}

	// The shown recipes of the crafting list (under activeCraftParent or inactiveCraftParent), as hovering each names it.
	static string[] Recipes(string parent)
	{
		// Each row is hovered and resultsText is read before the next row's hover writes over it.
		// ToArray runs the lazy Select in order, once.
		return Rows<Welremex.UI.UnityAdditions.OnHoverExtension>(parent).Select(row =>
		{
			row.OnPointerEnter(null);
			return Field("resultsText").GetComponent<Text>().text;
		}).ToArray();
	}

	// The stockpile's row of a type, once the stockpile shows it with that amount.
	StockpileItem StockpileRow(ushort type, int amount)
	{
		StockpileItem row = null;
		// The row is assigned inside the condition, so the row from the last, successful check is
		// the one returned. The wait ends only when the stored amount and the shown text both
		// equal the amount.
		client.RunUntil(() => (row = Rows<StockpileItem>("stockpileContentParent").FirstOrDefault(r => r.GetItemType() == type)) != null
			&& row.GetAmount() == amount && row.GetComponentInChildren<Text>().text == amount.ToString(), 20);
		return row;
	}

	// The type of the block the player looks at (0: none).
	static ushort LookedAt()
	{
		Shared.VoxelRayCastHit hit;
		ushort type = 0;
		return PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit) && hit.rayHitType == Shared.RayHitType.Block
			&& Data.World.TryGetTypeAt(hit.voxelHit, out type) ? type : (ushort)0;
	}

	// The block the player looks at, or one far away.
	static Welremex.Vector3Int Looked()
	{
		Shared.VoxelRayCastHit hit;
		// invalidPos stands for "nothing hit", so callers can compare against it.
		return PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit) ? hit.voxelHit : Welremex.Vector3Int.invalidPos;
	}

	static string Shown(string field)
	{
		return Field(field).GetComponent<Text>().text;
	}

	// An item looted through the chat, taken from the stockpile into an inventory slot and selected by its key.
	void Hold(string type, int slot)
	{
		ushort index = ItemTypes.IndexLookup.GetIndex(type);
		Say("/loot " + type);
		WaitForChat("Added " + type + " to stockpile.");
		client.Press(InputManager.KeyEntries.ToggleInventory);
		Click(StockpileRow(index, 1));
		// The drop click waits until the pickup shows as the dragged stack.
		client.RunUntil(() => Stockpile.DraggedItems.Type == index, 10);
		Click(Field("inventorySlots" + slot).GetComponent<StockpileItem>());
		client.Press(InputManager.KeyEntries.ToggleInventory);
		// Inventory3 selects slot 0, and the entries after it are taken to select slots 1, 2, … in
		// order.
		client.Press(InputManager.KeyEntries.Inventory3 + slot);
		Assert.Equal(index, Inventory.GetSelectedType());
	}

	// The shown rows of the crafting limits window, once it shows them.
	PopupCraftingLimitItem[] LimitRows()
	{
		client.RunUntil(() => InGameMenu.Instance.IsActivePopup("CraftingLimits") && Rows<PopupCraftingLimitItem>("ViewContentParent").Length > 0, 20);
		return Rows<PopupCraftingLimitItem>("ViewContentParent");
	}

	// Stockpile and inventory: the inventory window (its key) shows the stockpile the server sent; a stack of bread taken
	// from it goes into the seventh of the eight inventory slots (the bar shows it), half of it back; after leaving and joining again the server
	// gives back both as they were left.
	[Fact]
	public void ItemsMovedBetweenStockpileAndInventoryAreKeptByTheServer()
	{
		using (Server server = new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.ToggleInventory);
			Assert.True(InGameMenu.Instance.IsActivePopup("Inventory"));
			ushort bread = ItemTypes.IndexLookup.GetIndex("bread");
			// The stack taken is capped by the type's max stack size. With a cap of 50, 50 loaves
			// go into the slot and 50 stay in the stockpile.
			int stack = Math.Min(100, (int)ItemTypes.GetType(bread).MaxStackSize);
			StockpileItem row = StockpileRow(bread, 100);
			row.OnPointerEnter(null);
			Assert.Equal(Welremex.UI.Localization.Locale.GetTypeTranslation(bread), Shown("resultsText")); // its description
			row.OnPointerExit(null);
			Click(row);
			client.RunUntil(() => Stockpile.DraggedItems.Type == bread, 10);
			StockpileItem slot = Field("inventorySlots6").GetComponent<StockpileItem>();
			Click(slot);
			Assert.Equal(new InventoryItem(bread, stack), Inventory.GetAt(6));
			StockpileRow(bread, 100 - stack);
			client.RunFor(0.1);
			Assert.Equal(stack.ToString(), Field("itemAmounts6").GetComponent<Text>().text); // the bar

			Click(slot, PointerEventData.InputButton.Right); // half of it picked up
			Click(StockpileRow(bread, 100 - stack)); // and dropped into the stockpile
			// The right click picks up half, rounded up, so the slot keeps the rest. With 100, 50
			// go back and 50 stay; with 7, 4 go back and 3 stay.
			int kept = stack - (stack + 1) / 2;
			StockpileRow(bread, 100 - kept);
			Assert.Equal(new InventoryItem(bread, kept), Inventory.GetAt(6));
			client.Press(InputManager.KeyEntries.ToggleInventory);
			Assert.False(InGameMenu.Instance.IsActivePopup("Inventory"));

			Leave(server);
			JoinLocalServer();
			// After joining again, the slot is empty until the server has sent the inventory.
			client.RunUntil(() => Inventory.GetAt(6).Type == bread, 10);
			Assert.Equal(kept, Inventory.GetAt(6).Amount);
			client.Press(InputManager.KeyEntries.ToggleInventory);
			StockpileRow(bread, 100 - kept);
		}
	}

	// The inventory's clicks: with a stack dragged, a right click puts one in a slot and a left click on another type swaps
	// them; with nothing dragged, a right click picks up half a slot; what is still dragged when the window closes goes
	// back to the stockpile, all as the server keeps it.
	[Fact]
	public void InventoryClicksPutOneSwapPickHalfAndReturnTheRest()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			ushort bread = ItemTypes.IndexLookup.GetIndex("bread");
			client.Press(InputManager.KeyEntries.ToggleInventory);
			StockpileItem banner = Field("inventorySlots0").GetComponent<StockpileItem>();
			StockpileItem slot = Field("inventorySlots1").GetComponent<StockpileItem>();
			Click(StockpileRow(bread, 100), PointerEventData.InputButton.Right); // one
			client.RunUntil(() => Stockpile.DraggedItems.Type == bread, 10);
			Click(slot);
			Click(StockpileRow(bread, 99));
			// A left click takes a whole stack, capped by the max stack size, from the 99 left.
			client.RunUntil(() => Stockpile.DraggedItems.Amount == Math.Min(99, (int)ItemTypes.GetType(bread).MaxStackSize), 10);
			int dragged = Stockpile.DraggedItems.Amount;

			// One of the dragged stack goes onto the single bread already in slot 1, making 2.
			Click(slot, PointerEventData.InputButton.Right);
			Assert.Equal(new InventoryItem(bread, 2), Inventory.GetAt(1));
			Assert.Equal(dragged - 1, Stockpile.DraggedItems.Amount);
			// Slot 0 holds the new player's banner, so the left click swaps: the breads go into
			// slot 0, and the banner becomes the dragged item.
			Click(banner);
			Assert.Equal(new InventoryItem(bread, dragged - 1), Inventory.GetAt(0));
			Assert.Equal(new InventoryItem(BuiltinBlocks.Banner, 1), Stockpile.DraggedItems);
			Click(slot);
			Assert.Equal(new InventoryItem(BuiltinBlocks.Banner, 1), Inventory.GetAt(1));
			Assert.Equal(new InventoryItem(bread, 2), Stockpile.DraggedItems);
			// A middle click changes nothing.
			Click(slot, PointerEventData.InputButton.Middle);
			Assert.Equal(new InventoryItem(BuiltinBlocks.Banner, 1), Inventory.GetAt(1));

			client.Press(InputManager.KeyEntries.ToggleInventory); // the two breads go back
			client.Press(InputManager.KeyEntries.ToggleInventory);
			// The stockpile gave 1 and then the dragged stack, and got the 2 back. With 99
			// dragged, 100 - 100 + 2 leaves 2.
			StockpileRow(bread, 100 - (dragged + 1) + 2);
			Click(banner, PointerEventData.InputButton.Right);
			// Slot 0 holds dragged - 1. Half, rounded up, is picked up and the rest stays: 98
			// gives 49 and 49.
			Assert.Equal((dragged - 1) / 2, Inventory.GetAmountAt(0));
			Assert.Equal((dragged - 1 + 1) / 2, Stockpile.DraggedItems.Amount);
		}
	}

	// Crafting: the inventory window lists the player's craftables that the server sent, the ones the inventory holds the
	// requirements of apart; a log looted through the chat and put in the inventory makes planks craftable, and crafting
	// them turns the log into planks, which make the others craftable.
	[Fact]
	public void CraftingListsTheCraftablesByWhatThePlayerHolds()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.ToggleInventory);
			// The planks recipe is shown with its yield in brackets, and one log is later checked
			// to make exactly 4.
			string planks = string.Format("{0} ({1})", Welremex.UI.Localization.Locale.GetTypeTranslation(ItemTypes.IndexLookup.GetIndex("planks")), 4);
			string[] others = new[] { "crate", "workbench", "sciencelab" }.Select(type => Welremex.UI.Localization.Locale.GetTypeTranslation(ItemTypes.IndexLookup.GetIndex(type))).ToArray();
			// The craftables come from the server, so the list is waited on before its order is
			// checked.
			client.RunUntil(() => Recipes("inactiveCraftParent").Length == 4, 10);
			Assert.Equal(new[] { planks }.Concat(others), Recipes("inactiveCraftParent"));
			Assert.Empty(Recipes("activeCraftParent"));

			client.Press(InputManager.KeyEntries.ToggleInventory);
			Say("/loot log 1");
			WaitForChat("Added 1 x log to stockpile.");
			client.Press(InputManager.KeyEntries.ToggleInventory);
			ushort log = ItemTypes.IndexLookup.GetIndex("log");
			Click(StockpileRow(log, 1));
			client.RunUntil(() => Stockpile.DraggedItems.Type == log, 10);
			Click(Field("inventorySlots2").GetComponent<StockpileItem>());
			client.RunFor(0.1);
			Assert.Equal(new[] { planks }, Recipes("activeCraftParent"));

			// Single also proves that only one recipe can be made with one log.
			Rows<Button>("activeCraftParent").Single().onClick.Invoke();
			Assert.Equal(0, Inventory.Contains(log));
			Assert.Equal(4, Inventory.Contains(ItemTypes.IndexLookup.GetIndex("planks")));
			client.RunFor(0.1);
			Assert.Equal(others, Recipes("activeCraftParent"));
			Assert.Equal(new[] { planks }, Recipes("inactiveCraftParent"));
		}
	}

	// The banner: the inventory bar's items, selected by their keys, are what a right click places: the banner a new
	// player holds, then a bed looted through the chat and taken from the stockpile; the banner tool's right click then
	// opens the banner window, whose recruit button gets a colonist that the server counts; the interface shows the beds,
	// colonists, laborers, the food stored and used, and again after leaving and joining; its reset starts the colony over
	// as a new player's.
	[Fact]
	public void PlacedBannerOpensItsWindowWhichRecruitsAColonist()
	{
		using (Server server = new Server(client))
		{
			JoinLocalServer();
			Hold("bed", 1);
			Assert.Equal(BuiltinBlocks.Banner, Inventory.GetTypeAt(0));

			// Looking down makes the right click place on the ground at the player's feet.
			client.LookDown();
			client.Press(InputManager.KeyEntries.Inventory3);
			Assert.Equal(0, Inventory.GetSelectionIndex());
			Assert.Equal(Welremex.UI.Localization.Locale.GetTypeTranslation(BuiltinBlocks.Banner), Shown("descriptionText"));
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			client.RunUntil(() => Client.Rendering.BannerRenderer.HasBanner, 20);
			// Placing the banner empties slot 0.
			Assert.Equal(0, Inventory.GetTypeAt(0));
			// Without the turn, the bed would be placed against the banner itself.
			Input.SetAxis("Mouse X", 1f); // turning until the player looks at the ground beside the banner
			client.RunUntil(() => LookedAt() != BuiltinBlocks.Banner);
			Input.SetAxis("Mouse X", 0f);
			client.Press(InputManager.KeyEntries.Inventory4);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			client.RunUntil(() => Shown("bedCountDynamic") == "1", 20);

			// Inventory2 selects the banner tool, whose right click opens the window instead of
			// placing.
			client.Press(InputManager.KeyEntries.Inventory2);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			Assert.True(InGameMenu.Instance.IsActivePopup("Banner"));
			InGameMenu.Instance.GetPopup<PopupBanner>().RecruitColonist();
			client.RunUntil(() => Shown("colonistCountDynamic") == "1", 20);
			client.RunUntil(() => Shown("laborerCountDynamic") == "1", 20); // without a job
			ushort bread = ItemTypes.IndexLookup.GetIndex("bread");
			// Both wait on the server: the bread the recruit costs, and the food use it reports.
			client.RunUntil(() => Stockpile.GetAmount(bread) < 100 && ColonyStatusMessages.FoodUse > 0f, 20); // the colonist's price, its food
			// The food stored is the bread amount times its nutritional value, shown with one
			// decimal in the current culture. For example, 95 loaves at a value of 2 would show
			// 190.0.
			Assert.Equal((Stockpile.GetAmount(bread) * ItemTypes.GetType(bread).NutritionalValue).ToString("N1"), Shown("foodCountDynamic"));
			Assert.Equal(ColonyStatusMessages.FoodUse.ToString("N1"), Shown("foodUsageDynamic"));
			Leave(server); // joined again, the interface asks for the counts
			JoinLocalServer();
			client.RunUntil(() => Shown("bedCountDynamic") == "1" && Shown("colonistCountDynamic") == "1" && Shown("laborerCountDynamic") == "1", 20);

			InGameMenu.Instance.GetPopup<PopupBanner>().ResetColony();
			client.RunUntil(() => !Client.Rendering.BannerRenderer.HasBanner && Shown("colonistCountDynamic") == "0", 20);
			// A reset gives back what a new player starts with: 100 bread and the banner in slot
			// 0.
			client.RunUntil(() => Stockpile.GetAmount(bread) == 100 && Inventory.GetTypeAt(0) == BuiltinBlocks.Banner, 20);
			InGameMenu.Instance.GetPopup<PopupBanner>().ClosePopup();
			Assert.False(InGameMenu.Instance.IsActivePopup("Banner"));
		}
	}

	// Death: health brought to 0 (the server's /sethealth, typed in the chat) shows the death window, which Escape does not
	// close; its respawn button asks the server, which gives the health back, and the window closes.
	[Fact]
	public void DyingShowsTheDeathWindowWhoseButtonRespawns()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			Assert.Equal("100 / 100", Shown("percentageText"));
			Say("/sethealth 0");
			client.RunUntil(() => InGameMenu.Instance.IsActivePopup("Death"), 20);
			Assert.Equal("0 / 100", Shown("percentageText"));
			client.Press(InputManager.KeyEntries.Escape);
			Assert.True(InGameMenu.Instance.IsActivePopup("Death"));
			// Escape opens no escape menu while the death window is shown; the state stays
			// FirstPerson.
			Assert.Equal(ColonySurvival.Client.Scenes.Ingame.FirstPerson.SceneStateIngame.FirstPerson, FirstPerson.GetState());

			InGameMenu.Instance.GetPopup<PopupDeath>().DoRespawn();
			client.RunUntil(() => Shown("percentageText") == "100 / 100", 20);
			Assert.False(InGameMenu.Instance.IsActivePopup("Death"));
			Assert.False(FirstPerson.IsMenu);
		}
	}

	// The escape menu: Escape opens it over the game; its Settings and Info buttons open those pages in it, which Escape
	// closes back to its buttons; its return button goes back to the game, as Escape does.
	[Fact]
	public void EscapeMenuOpensItsPagesAndReturnsToTheGame()
	{
		while (UnityEngine.SceneManagement.SceneManager.GetSceneByName("Scenes/EscapeMenu").isLoaded)
		{
			// left by a test that opened it with SceneManagerWrapper.LoadEscapeMenu rather than the Escape key: leaving the
			// game then does not close it
			UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("Scenes/EscapeMenu");
		}
		using (new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.Escape);
			ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject menu = UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject>();
			Assert.NotNull(menu);
			Assert.True(FirstPerson.IsMenu);
			Assert.False(CursorWrapper.IsLocked);
			// buttonsParent is private and read by its name, so renaming that field breaks this
			// test.
			GameObject buttons = (GameObject)menu.GetType().GetField("buttonsParent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(menu);
			menu.OnButtonSettings();
			client.RunFor(0.1);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<Welremex.UI.SettingsMenu.SettingsMenu>());
			Assert.False(buttons.activeSelf);
			client.Press(InputManager.KeyEntries.Escape);
			Assert.Null(UnityEngine.Object.FindObjectOfType<Welremex.UI.SettingsMenu.SettingsMenu>());
			Assert.True(buttons.activeSelf);
			menu.OnButtonInfo();
			client.RunFor(0.1);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<InfoMenuManager>());
			client.Press(InputManager.KeyEntries.Escape);
			Assert.Null(UnityEngine.Object.FindObjectOfType<InfoMenuManager>());

			menu.OnButtonReturnToGame();
			client.RunFor(0.1);
			Assert.Null(UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject>());
			Assert.False(FirstPerson.IsMenu);
			Assert.True(CursorWrapper.IsLocked);
			// Escape toggles the menu: open, then closed again.
			client.Press(InputManager.KeyEntries.Escape);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject>());
			client.Press(InputManager.KeyEntries.Escape);
			Assert.Null(UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject>());
			Assert.Equal(SceneManagerWrapper.SceneStateGeneral.Ingame, SceneManagerWrapper.GetStateGeneral());
		}
	}

	// The screenshot key: a picture of the screen lands in gamedata/screenshots.
	[Fact]
	public void ScreenshotKeySavesAPicture()
	{
		string folder = Path.Combine(ClientFixture.Output, "gamedata", "screenshots");
		// Files already there are left out, so only the screenshot taken here is counted and
		// deleted.
		string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
		using (new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.TakeScreenshot);
			// There is no wait between the key press and the listing, so the file must exist once
			// Press returns. GetFiles also throws if the folder is still missing.
			string[] made = Directory.GetFiles(folder).Except(before).ToArray();
			try
			{
				Assert.Single(made);
				Assert.Matches(@"screen_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.png$", made[0]);
				// These four bytes open every PNG file.
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(made[0]).Take(4));
				Assert.Contains("Captured screenshot with interface: gamedata/screenshots/" + Path.GetFileName(made[0]), client.Log);
			}
			finally
			{
				foreach (string file in made)
				{
					File.Delete(file);
				}
			}
		}
	}

	// Crafting limits: a right click on a placed workbench opens its limits window with the server's limits of its recipes;
	// a limit typed in a row's field is the server's: the window opened again reads it back.
	[Fact]
	public void CraftingLimitSetInTheWindowIsReadBackFromTheServer()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			Hold("workbench", 1);
			client.LookDown();
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1); // placed
			client.RunUntil(() => LookedAt() == ItemTypes.IndexLookup.GetIndex("workbench"), 10);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1); // opened
			PopupCraftingLimitItem[] rows = LimitRows();
			Assert.Equal(2, rows.Length); // crate and science bags; the bed is optional, not unlocked
			string[] limits = rows.Select(row => row.GetComponentInChildren<InputField>(true).text).ToArray();
			// 25 must not be a limit already, or reading it back would prove nothing.
			Assert.DoesNotContain("25", limits);
			rows[0].SetLimit("25");
			Assert.Equal("25", rows[0].GetComponentInChildren<InputField>(true).text);
			InGameMenu.Instance.GetPopup<PopupCraftingLimit>().ClosePopup();
			Assert.False(InGameMenu.Instance.IsActivePopup("CraftingLimits"));

			// The half second gives the server time to take the limit before the window asks
			// again.
			client.RunFor(0.5);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			rows = LimitRows();
			// Only the first row's limit changed; the second reads as it did.
			Assert.Equal(new[] { "25", limits[1] }, rows.Select(row => row.GetComponentInChildren<InputField>(true).text));
		}
	}

	// Science: the inventory window's science tab lists the researchables the server sent, with the player's research
	// state; selecting an available one makes it the active research, as the server answers.
	[Fact]
	public void ResearchSelectedInTheScienceTabIsTheServers()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.ToggleInventory);
			InGameMenu.Instance.GetPopup<InventoryMenu>().SetTabIndex(1);
			Client.Science.ScienceManager science = GameManager.Instance.ScienceManager;
			// The rows are read only after the science data has arrived (DataVersion above 0).
			client.RunUntil(() => science.DataVersion > 0 && Rows<Button>("itemParent").Length > 0, 20);
			Button[] rows = Rows<Button>("itemParent");
			Assert.Contains(rows, row => row.interactable);
			Assert.Contains(rows, row => !row.interactable);
			// A new world has no active research.
			Assert.Null(science.ActiveResearchable);

			rows.First(row => row.interactable).onClick.Invoke();
			client.RunUntil(() => science.ActiveResearchable != null, 20);
			string name = Welremex.UI.Localization.Locale.GetTranslation(science.ActiveResearchable.TranslationKey);
			Assert.StartsWith(name + "\n", rows.First(row => row.interactable).GetComponentInChildren<Text>().text);
			// The text may still be null, or name the research before its progress in brackets.
			client.RunUntil(() => Shown("activeResearchText") != null && Shown("activeResearchText").StartsWith(name + " ("), 5);
		}
	}

	// Area jobs: the command tool (its key) opens the tool job window with a left click (its buttons describe themselves when
	// hovered); a farm picked there is made with two right clicks, and the server's area shows; a left click on it opens
	// its window, whose button removes it.
	[Fact]
	public void AreaMadeWithTheCommandToolShows()
	{
		using (new Server(client))
		{
			JoinLocalServer();
			client.Press(InputManager.KeyEntries.Inventory1);
			Assert.Equal(BuiltinBlocks.CommandTool, Inventory.GetSelectedType());
			client.LookDown();
			client.Press(InputManager.KeyEntries.PrimaryAction, 0.1);
			Assert.True(InGameMenu.Instance.IsActivePopup("ToolJob"));
			PopupToolJobHover button = InGameMenu.Instance.GetPopup<PopupToolJob>().GetComponentInChildren<PopupToolJobHover>();
			client.RunFor(0.1);
			Assert.True(button.GetComponent<Button>().interactable); // no research locks it
			button.OnPointerEnter(null);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<InventoryHover>()); // its description
			button.OnPointerExit(null);
			Assert.Null(UnityEngine.Object.FindObjectOfType<InventoryHover>());
			InGameMenu.Instance.GetPopup<PopupToolJob>().SetAreaType(2); // the first farm
			Assert.False(InGameMenu.Instance.IsActivePopup("ToolJob"));

			Welremex.Vector3Int first = Looked();
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			Input.SetAxis("Mouse X", 1f); // turning to the other corner
			// The second corner must be at least 2 from the first by MaxPartAbs, so the area is
			// larger than one block.
			client.RunUntil(() => (Looked() - first).MaxPartAbs >= 2);
			Input.SetAxis("Mouse X", 0f);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<SelectionSizeOverlay>()); // the size of the area being made
			Welremex.Vector3Int second = Looked();
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			Welremex.AI.Areas.Area area = default(Welremex.AI.Areas.Area);
			// The area is found one above the ground block that was looked at.
			client.RunUntil(() => Welremex.AI.Areas.AreaTracker.TryGetAreaAt(first.Add(0, 1, 0), out area), 20);
			Assert.Equal(2, (int)area.AreaType);
			Assert.True(area.Contains(second.Add(0, 1, 0)));
			Assert.Null(UnityEngine.Object.FindObjectOfType<SelectionSizeOverlay>());
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<Welremex.Selecting.Selection>()); // its frame shows

			client.Press(InputManager.KeyEntries.PrimaryAction, 0.1);
			Assert.True(InGameMenu.Instance.IsActivePopup("AreaSelection"));
			// RemoveArea is private and called by its name, as the window's button would call it.
			typeof(PopupAreaSelection).GetMethod("RemoveArea", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(InGameMenu.Instance.GetPopup<PopupAreaSelection>(), null);
			client.RunUntil(() => !Welremex.AI.Areas.AreaTracker.TryGetAreaAt(first.Add(0, 1, 0), out area), 20);
			Assert.Null(UnityEngine.Object.FindObjectOfType<Welremex.Selecting.Selection>());
		}
	}

	// The quick start window: a new player (who never ticked "do not show") gets it on joining; Escape does not close it,
	// its key (F1) does, and opens it again; its tick box keeps the choice for the next join.
	[Fact]
	public void QuickStartShowsToANewPlayerUntilTicked()
	{
		string ticked = Path.Combine(ClientFixture.Output, "gamedata", "savegames", "donotshowquickstart");
		using (new Server(client))
		{
			// Deleting the file makes this player new to the quick start; File.Delete does not
			// throw when the file is absent.
			File.Delete(ticked);
			ManagementObject.LoadMainMenuSub(SceneStateMainMenu.Multiplayer);
			client.RunFor(0.1);
			UnityEngine.Object.FindObjectOfType<MultiplayerMenu>().ConnectLocalServer();
			client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame && PlayerBody.Exists);
			client.RunFor(0.2);
			Assert.True(InGameMenu.Instance.IsActivePopup("QuickStart"));
			Assert.False(CursorWrapper.IsLocked);
			PopupQuickStart window = InGameMenu.Instance.GetPopup<PopupQuickStart>();
			Toggle tick = window.GetComponentInChildren<Toggle>(true);
			Assert.False(tick.isOn);
			window.Next();
			window.Previous();
			client.Press(InputManager.KeyEntries.Escape);
			Assert.True(InGameMenu.Instance.IsActivePopup("QuickStart"));
			window.DoNotShow(true);
			Assert.True(File.Exists(ticked));
			client.Press(InputManager.KeyEntries.ToggleQuickStartPopup);
			Assert.False(InGameMenu.Instance.IsActivePopup("QuickStart"));
			Assert.True(CursorWrapper.IsLocked);

			client.Press(InputManager.KeyEntries.ToggleQuickStartPopup);
			Assert.True(InGameMenu.Instance.IsActivePopup("QuickStart"));
			Assert.True(tick.isOn);
			client.Press(InputManager.KeyEntries.ToggleQuickStartPopup);
			Assert.False(InGameMenu.Instance.IsActivePopup("QuickStart"));
		}
		// Left ticked, the quick start does not show when the other tests join.
		Assert.True(File.Exists(ticked)); // as the other tests found it
	}

	// Chat: a line typed in the game reaches a second player on the server; the second player's line shows in the game; a
	// "/" line is the server's command, answered in the chat.
	[Fact]
	public void ChatReachesTheServerAndASecondPlayer()
	{
		using (Server server = new Server(client))
		{
			JoinLocalServer();
			using (SecondPlayer other = new SecondPlayer(server.Port))
			{
				// Two connections: the game's and the second player's. The log is this server's
				// alone.
				client.RunUntil(() => server.Count("Connected player: ") == 2, 10);
				Say("hello from the game");
				Assert.Contains("hello from the game", other.ReadChat());
				other.Say("hello from the other one");
				WaitForChat("hello from the other one");
				Say("/sethealth 42");
				WaitForChat("Set health to 42.");
				client.RunUntil(() => HealthBar.Health < 100f, 10);
				// The health has been healing since it was set, so any value from 42 up to 50 is
				// accepted.
				Assert.InRange(HealthBar.Health, 42f, 50f); // healing since
			}
		}
	}
}

// A second player on the server: a LAN connection from this machine, framed as the client frames it (each message its
// length, then its bytes).
sealed class SecondPlayer : IDisposable
{
	readonly TcpClient connection;
	readonly BinaryReader reader;
	readonly BinaryWriter writer;

	public SecondPlayer(int port)
	{
		connection = new TcpClient(IPAddress.Loopback.ToString(), port);
		// A read that gets nothing for 20 seconds throws, so a missing answer fails the test
		// instead of hanging it.
		connection.ReceiveTimeout = 20000;
		reader = new BinaryReader(connection.GetStream());
		writer = new BinaryWriter(connection.GetStream());
	}

	public void Say(string line)
	{
		using (Welremex.ByteBuilder builder = Welremex.ByteBuilder.Get())
		{
			builder.Write(General.Networking.ServerMessageType.Chat);
			builder.Write(line);
			byte[] message = builder.ToArray();
			// The length goes out as a 4-byte little-endian int, then the bytes: a 10-byte message
			// is 0A 00 00 00 followed by its 10 bytes.
			writer.Write(message.Length);
			writer.Write(message);
		}
	}

	// The next chat line the server sends it.
	public string ReadChat()
	{
		using (Welremex.ByteReader chat = ReadUntil(General.Networking.ClientMessageType.Chat))
		{
			// One byte ahead of the line is read and dropped.
			chat.ReadU8();
			return chat.ReadString(false);
		}
	}

	Welremex.ByteReader ReadUntil(General.Networking.ClientMessageType type)
	{
		while (true)
		{
			// Messages of any other type are read in full and dropped, so the stream stays at a
			// frame boundary.
			byte[] message = reader.ReadBytes(reader.ReadInt32());
			// The first two bytes hold the type, read in this machine's byte order; the reader
			// starts after them.
			if ((General.Networking.ClientMessageType)BitConverter.ToUInt16(message, 0) == type)
			{
				return Welremex.ByteReader.Get(message, 2);
			}
		}
	}

	public void Dispose()
	{
		connection.Dispose();
	}
}
