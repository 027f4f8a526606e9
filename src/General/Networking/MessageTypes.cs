namespace General.Networking
{
	public enum ClientMessageType : ushort
	{
		AddRigidbodyForce = 1,
		AudioFiles = 2,
		BiomeData = 3,
		CachedFile = 4,
		Disconnect = 5,
		FileTable = 6,
		FollowerCount = 7,
		FoodUse = 8,
		ForceFlightState = 9,
		Indicator = 10,
		ItemTypes = 11,
		ItemTypesMapping = 12,
		ItemTypesTextureMapping = 13,
		LaborerCount = 14,
		AreaJobs = 15,
		Limits = 16,
		LimitsTankMapping = 17,
		MeshedObject = 18,
		MeshedObjectTable = 19,
		BedCount = 20,
		NPCPositionUpdate = 21,
		NPCTypes = 22,
		PerClientSettings = 23,
		PlayAudioOneShot = 24,
		PlayerNames = 25,
		PlayerPositionOverride = 26,
		PlayerResearchState = 27,
		ReceiveChunkAir = 28,
		ReceiveChunkCompressed = 29,
		ReceiveChunkUniform = 30,
		Banners = 31,
		ResearchData = 32,
		SendPlayerCraftables = 33,
		SetBlock = 34,
		SetHealth = 35,
		SetName = 36,
		Translation = 37,
		TryBlockChangeResult = 38,
		HeartBeat = 39,
		Chat = 40,
		SetInventory = 41,
		SetStockpile = 42,
		SetStockpileGrabbing = 43,
		NPCUpdate = 44,
		ConnectionRefused = 45, // a ConnectionRefusalReason (u16); the connection is closed after it (ConnectionScreenManager.OnRefused)
		RequestPassword = 46, // the server has a password: the client answers with ServerMessageType.PasswordClient
		Authorized = 47, // the password was right: the connection is accepted (ConnectionScreenManager.OnConnectionAccepted)
	}

	public enum ConnectionRefusalReason : ushort
	{
		MaxPlayerCount = 1,
		BlackListed = 2,
		NotOnWhiteList = 3,
		VersionMismatchFromClient = 4,
		Incompatible = 5,
		VersionMismatchFromServer = 6,
		InvalidTicket = 7,
		InvalidPassword = 8,
	}

	public enum ServerMessageType : ushort
	{
		AddLaborer = 1,
		BufferFlush = 2,
		ChangeBlock = 3,
		Chat = 4,
		ClientDisconnect = 5,
		ClientFileTableDifference = 6,
		OnPlayerDeath = 7,
		OnPlayerDeathReset = 8,
		PasswordClient = 9,
		PlayerClicked = 10,
		QuitServer = 11,
		ReceiveHeartBeat = 12,
		RequestAreaData = 13,
		RequestAutoResearch = 14,
		RequestAutoSurvival = 15,
		RequestBedCount = 16,
		RequestChunks = 17,
		RequestColonistCount = 18,
		RequestFileTable = 19,
		RequestFoodUsage = 20,
		RequestInventory = 21,
		RequestLaborerCount = 22,
		RequestLimits = 23,
		RequestLocale = 24,
		RequestNPCTypes = 25,
		RequestPersonalScience = 26,
		RequestPickup = 27,
		RequestStockpile = 28,
		RequestTorchState = 29,
		RequestWorld = 30,
		Respawn = 31,
		SelectionMade = 32,
		SetCraftingLimit = 33,
		SetInventory = 34,
		SetName = 35,
		SetSelectedResearch = 36,
		StockpileAddItems = 37,
		StockpileAddItemsWithCallback = 38,
		StockpileGrabIndex = 39,
		ProjectileHit = 40,
		TakePlayerDamage = 41,
		UpdatePlayerPosition = 42,

		AddStockpile = StockpileAddItems, // the client sends it under this name (Client/Stockpile.Add)
		AddStockpileWithCallback = StockpileAddItemsWithCallback, // the client sends it under this name (Client/Stockpile.AddWithCallback)
		ClientRespawn = OnPlayerDeath, // the client sends it under this name when its health reaches 0 (PlayerBody)
		DamagePlayer = TakePlayerDamage, // the client sends it under this name (PlayerBody fall damage)
		DoRespawn = OnPlayerDeathReset, // the client sends it under this name (PopupDeath respawn button)
		LocalizationRequest = RequestLocale, // the client sends it under this name (Locale.RequestLocale)
		PlayerClick = PlayerClicked, // the client sends it under this name (ToolActionManager)
		ReadyForData = RequestWorld, // the client sends it under this name (ConnectionScreenManager, with its draw distance)
		ReceiveUnknownHashes = ClientFileTableDifference, // the client sends it under this name (client FileTable.ReInitialize)
		RemoveStockpileForMe = StockpileGrabIndex, // the client sends it under this name (Client/Stockpile.SendGrabDragging)
		RequestInventoryData = RequestInventory, // the client sends it under this name (client Inventory.RequestServer)
		RequestNewColonist = AddLaborer, // the client sends it under this name (PopupBanner.RecruitColonist)
		RequestResearchData = RequestPersonalScience, // the client sends it under this name (client ScienceManager.ReceivePersonal)
		RequestSettlersStockpile = RequestStockpile, // the client sends it under this name (Client/Stockpile.RequestServer)
		SendPosition = UpdatePlayerPosition, // the client sends it under this name (PlayerBody.SendUpdate)
		SetInventoryData = SetInventory, // the client sends it under this name (client Inventory.GetBytes)
		SetLimits = SetCraftingLimit, // the client sends it under this name (PopupCraftingLimitItem.SendLimit)
		TryGetLimits = RequestLimits, // the client sends it under this name (PopupCraftingLimit)
	}

	public enum NetworkType
	{
		Invalid,
		LAN,
		Singleplayer,
		SteamLAN,
		SteamOnline,
	}
}
