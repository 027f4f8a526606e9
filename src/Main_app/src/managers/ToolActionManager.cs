/*
 * Routes each left click (hit) and right click (build) through ordered lists of tool actions
 * registered per item type, letting the handlers act on one PlayerClickedData passed by reference.
 * Registration turns a block name into a ushort index and files the action under the hit type, the
 * selected type, or a catch-all list. Processing runs those three groups in that order, so earlier
 * handlers can set consumedType, change typeToBuild or replace the raycast before later ones see
 * it. InitializeTools adds the standard handlers, and the server-sent crafting-limits mapping adds
 * more; Clear empties every registry and the limits lookup. The nested Implementations classes
 * hold the handlers plus static cooldown, timing and destruction state.
 */
using System;
using System.Collections.Generic;
using BlockTypes.Builtin;
using Welremex.Tools;
using Client.Rendering;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using General;
using General.Networking;
using Shared;
using UnityEngine;
using static VoxelPhysics;

/// <summary>
/// Manager for all block tools.
/// On hit => tools that hit blocks, having <blocktype> in hand.
/// On build => tools that build blocks, having <blocktype> in hand.
/// </summary>
public static class ToolActionManager
{
	/// <summary>
	/// The on hit tools manager.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onHitToolsHit = new Dictionary<ushort, List<ToolAction>>();
	/// <summary>
	/// Left-click actions keyed by the index of the item selected in hand, regardless of what the
	/// ray hit.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onHitToolsSelected = new Dictionary<ushort, List<ToolAction>>();
	/// <summary>
	/// Left-click actions that run on every hit, after the hit-type and selected-type lists.
	/// </summary>
	private static List<ToolAction> onHitToolsAny = new List<ToolAction>();

	/// <summary>
	/// The on build tools manager.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onBuildToolsHit = new Dictionary<ushort, List<ToolAction>>();
	/// <summary>
	/// Right-click actions keyed by the selected item index; they run before the catch-all build
	/// list, so they can set typeToBuild or reject the build first.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onBuildToolsSelected = new Dictionary<ushort, List<ToolAction>>();
	/// <summary>
	/// Right-click actions run for every build click, in the order InitializeTools adds them.
	/// </summary>
	private static List<ToolAction> onBuildsToolsAny = new List<ToolAction>();

	/// <summary>
	/// Dictionary that consists of blockType => Crafting Limits UI
	/// </summary>
	private static Dictionary<string, string> CraftingLimitsLookup = new Dictionary<string, string>();

	/// <summary>
	/// Clears all tools.
	/// </summary>
	public static void Clear()
	{
		// Registration only appends, so calling InitializeTools again without clearing would run
		// each handler twice per click.
		onHitToolsHit.Clear();
		onHitToolsSelected.Clear();
		onHitToolsAny.Clear();
		onBuildToolsHit.Clear();
		onBuildToolsSelected.Clear();
		onBuildsToolsAny.Clear();
		CraftingLimitsLookup.Clear();
	}

	#region ADDING

	/// <summary>
	/// Adds a tool for when you <hit> with <blocktype> in your hand.
	/// </summary>
	public static void AddToolOnHit(string triggerBlockType, ToolAction.TriggerType triggerType, ToolAction.OnTriggerDelegate onTrigger)
	{
		ToolAction tool = new ToolAction()
		{
			triggerBlockType = triggerBlockType,
			triggerType = triggerType,
			onTrigger = onTrigger
		};
		List<ToolAction> existing;
		// The default label shares the SelectedType branch, so any unlisted trigger type is
		// treated as a selected-item trigger.
		switch (tool.triggerType)
		{
			case ToolAction.TriggerType.HitType:
				// The block name is converted to its item index once here; click-time lookups
				// compare against data.typeHit or data.typeSelected, so the name must resolve in
				// ItemTypes.IndexLookup.
				ushort iT = ItemTypes.IndexLookup.GetIndex(tool.triggerBlockType);
				if (!onHitToolsHit.TryGetValue(iT, out existing))
				{
					// Lists start with capacity 1 because most item types get a single handler.
					existing = new List<ToolAction>(1);
					onHitToolsHit.Add(iT, existing);
				}
				break;
			case ToolAction.TriggerType.SelectedType:
			default:
				ushort iS = ItemTypes.IndexLookup.GetIndex(tool.triggerBlockType);
				if (!onHitToolsSelected.TryGetValue(iS, out existing))
				{
					existing = new List<ToolAction>(1);
					onHitToolsSelected.Add(iS, existing);
				}
				break;
			case ToolAction.TriggerType.Anything:
				// Anything tools ignore triggerBlockType, which is why InitializeTools passes null
				// for them.
				existing = onHitToolsAny;
				break;
		}
		// Appending keeps registration order, and that is the order the handlers run in for that
		// list.
		existing.Add(tool);
	}

	/// <summary>
	/// Adds a tool for when you build a block with <blocktype> in your hand.
	/// </summary>
	public static void AddToolOnBuild(string triggerBlockType, ToolAction.TriggerType triggerType, ToolAction.OnTriggerDelegate onTrigger)
	{
		ToolAction tool = new ToolAction()
		{
			triggerBlockType = triggerBlockType,
			triggerType = triggerType,
			onTrigger = onTrigger
		};
		List<ToolAction> existing;
		// Same routing as AddToolOnHit, but into the build registries.
		switch (tool.triggerType)
		{
			case ToolAction.TriggerType.HitType:
				ushort iT = ItemTypes.IndexLookup.GetIndex(tool.triggerBlockType);
				if (!onBuildToolsHit.TryGetValue(iT, out existing))
				{
					existing = new List<ToolAction>(1);
					onBuildToolsHit.Add(iT, existing);
				}
				break;
			case ToolAction.TriggerType.SelectedType:
			default:
				ushort iS = ItemTypes.IndexLookup.GetIndex(tool.triggerBlockType);
				if (!onBuildToolsSelected.TryGetValue(iS, out existing))
				{
					existing = new List<ToolAction>(1);
					onBuildToolsSelected.Add(iS, existing);
				}
				break;
			case ToolAction.TriggerType.Anything:
				existing = onBuildsToolsAny;
				break;
		}
		existing.Add(tool);
	}
	#endregion

	#region TRIGGERS

	/// <summary>
	/// Frame numbers of the previous hit and build calls, used to tell a held button from a fresh
	/// press.
	/// </summary>
	private static int LastHitFrame = 0;
	private static int LastBuildFrame = 0;

	/// <summary>
	/// Executes all tools when left-clicking.
	/// </summary>
	public static void ProcessBlockHit(ref PlayerClickedData data)
	{
		// Example: a hit processed on frame 40 and again on frame 41 sets isHolding true; a gap to
		// frame 43 makes it false, and SendToServer only sends when it is false.
		data.isHolding = (LastHitFrame + 1) == Time.frameCount;
		LastHitFrame = Time.frameCount;

		List<ToolAction> tools;
		// Hit-type tools are skipped unless the ray ended on a block.
		if (data.rayCastHit.rayHitType == RayHitType.Block && onHitToolsHit.TryGetValue(data.typeHit, out tools))
			for (int i = 0; i < tools.Count; i++)
				tools[i].Process(ref data);
		// Selected-item tools run next, whatever the ray hit.
		if (onHitToolsSelected.TryGetValue(data.typeSelected, out tools))
			for (int i = 0; i < tools.Count; i++)
				tools[i].Process(ref data);
		// Catch-all tools run last and see every change made by the keyed tools above.
		for (int i = 0; i < onHitToolsAny.Count; i++)
			onHitToolsAny[i].Process(ref data);
	}

	/// <summary>
	/// Executes all tools when right-clicking.
	/// </summary>
	public static void ProcessBlockBuild(ref PlayerClickedData data)
	{
		// Same held-button detection as ProcessBlockHit, tracked separately so holding one button
		// does not affect the other.
		data.isHolding = (LastBuildFrame + 1) == Time.frameCount;
		LastBuildFrame = Time.frameCount;

		List<ToolAction> tools;
		if (data.rayCastHit.rayHitType == RayHitType.Block && onBuildToolsHit.TryGetValue(data.typeHit, out tools))
			for (int i = 0; i < tools.Count; i++)
				tools[i].Process(ref data);
		if (onBuildToolsSelected.TryGetValue(data.typeSelected, out tools))
			for (int i = 0; i < tools.Count; i++)
				tools[i].Process(ref data);
		for (int i = 0; i < onBuildsToolsAny.Count; i++)
			onBuildsToolsAny[i].Process(ref data);
	}
	#endregion

	public static void ParseCraftingInterfaceMapping(Welremex.ByteReader reader)
	{
		// The payload is a compressed block holding a variable-length count followed by that many
		// pairs of block name and interface name.
		using (var compressed = reader.ReadCompressed())
		{
			int count = (int)compressed.ReadVariableUInt();
			for (int i = 0; i < count; i++)
			{
				string type = compressed.ReadString(false);
				string ui = compressed.ReadString(false);
				// Each pair both fills the lookup and registers a build handler, so a build click
				// on a listed block opens its limits popup.
				RegisterCraftingLimitsInterface(type, ui);
			}
		}
	}

	public static void RegisterCraftingLimitsInterface(string blockType, string limitsType)
	{
		// The indexer overwrites an existing entry for the same block name instead of throwing.
		CraftingLimitsLookup[blockType] = limitsType;
		// Keyed by hit type, so the handler fires when the build click targets this block,
		// whatever the player holds.
		AddToolOnBuild(blockType, ToolAction.TriggerType.HitType, Implementations.OnBuild.OnLimitsInterface);
	}

	/// <summary>
	/// Standard tool declarations
	/// </summary>
	public static void InitializeTools()
	{
		// On hit
		AddToolOnHit("bow", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnUseBow);
		// Each ranged weapon has its own handler and its own cooldown timer, so weapons do not
		// share a cooldown.
		AddToolOnHit("sling", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnUseSlinger);
		AddToolOnHit("crossbow", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnUseCrossBow);
		AddToolOnHit("matchlockgun", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnUseMatchlock);

		// The save tool and command tool also get build handlers below; the button pressed decides
		// which handler runs.
		AddToolOnHit("savetool", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnSaveToolHit);
		AddToolOnHit("commandtool", ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnToolJobs);
		// OnDestroyItem runs before SendToServer, so the message carries the click data as
		// destruction left it.
		AddToolOnHit(null, ToolAction.TriggerType.Anything, Implementations.OnHit.OnDestroyItem);
		AddToolOnHit(null, ToolAction.TriggerType.Anything, Implementations.OnHit.SendToServer);

		// On build
		AddToolOnBuild("banner", ToolAction.TriggerType.HitType, Implementations.OnBuild.OnBanner);
		// Opens the science interface when the build click targets a science lab block.
		AddToolOnBuild("sciencelab", ToolAction.TriggerType.HitType, Implementations.OnBuild.OnScienceInterface);

		AddToolOnBuild("bannertool", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnBanner);
		AddToolOnBuild("savetool", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnSaveToolBuild);
		AddToolOnBuild("torch", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnRotateTorch);
		AddToolOnBuild("commandtool", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnToolJobs);
		// The crop and sapling items share FertileCheck, which rejects the build unless the block
		// beneath is fertile.
		AddToolOnBuild("wheatstage1", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.FertileCheck);
		AddToolOnBuild("sappling", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.FertileCheck);
		AddToolOnBuild("flaxstage1", ToolAction.TriggerType.SelectedType, Implementations.OnBuild.FertileCheck);

		// Order matters: eating may claim the click before placement, rotation happens before the
		// base check and placement read typeToBuild, and SendToServer runs last.
		AddToolOnBuild(null, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnTryEat);
		AddToolOnBuild(null, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnRotateSelected);
		AddToolOnBuild(null, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnCheckSolidBase);
		AddToolOnBuild(null, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnMakeBlock);
		AddToolOnBuild(null, ToolAction.TriggerType.Anything, Implementations.OnBuild.SendToServer);
	}

	/// <summary>
	/// Holds the handler methods referenced by InitializeTools, split into hit and build groups.
	/// </summary>
	public static class Implementations
	{
		/// <summary>
		/// Left-click handlers plus the shared timing state for weapon cooldowns and block
		/// destruction.
		/// </summary>
		public static class OnHit
		{
			/// <summary>
			/// Cooldown for sling shots.
			/// </summary>
			public static double SlingerShotCooldown = 1;

			/// <summary>
			/// Cooldown for bow shots.
			/// </summary>
			public static double BowShotCooldown = 1.5;

			/// <summary>
			/// Cooldown for crossbow shots.
			/// </summary>
			public static double CrossbowShotCooldown = 2.5;

			/// <summary>
			/// Cooldown for matchlock shots.
			/// </summary>
			public static double MatchlockShotCooldown = 3;

			/// <summary>
			/// Last time a slinger shot.
			/// </summary>
			private static double LastSlingerShot;

			/// <summary>
			/// Last time a bow has been shot.
			/// </summary>
			private static double LastBowShot;

			/// <summary>
			/// Last time a crossbow has been shot.
			/// </summary>
			private static double LastCrossbowShot;

			/// <summary>
			/// Last time a matchlock has been shot.
			/// </summary>
			private static double LastMatchlockShot;

			/// <summary>
			/// Force of a sling weapon.
			/// </summary>
			public static float SlingerForce = 20;

			/// <summary>
			/// Force of a bow weapon.
			/// </summary>
			public static float BowForce = 40;

			/// <summary>
			/// Force of a crossbow weapon.
			/// </summary>
			public static float CrossbowForce = 50;

			/// <summary>
			/// Force of a matchlock weapon.
			/// </summary>
			public static float MatchlockForce = 90;

			/// <summary>
			/// Removes all hit data of a tool.
			/// </summary>
			public static void OnSaveToolHit(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					// The click is recorded as used as a tool, so later handlers that check
					// IsConsumed leave it alone.
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					SaveTool.Reset();
					ChatBox.AddText("Resetted save tool.");
				}
			}
			/// <summary>
			/// Tool action for using a sling when you click with a sling selected in hand.
			/// </summary>
			public static void OnUseSlinger(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					// consumedType is set before the cooldown check, so a click during cooldown is
					// still claimed by the sling even though nothing fires.
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					// Example: with a 1 second cooldown and a shot at 10.0 s, a click at 10.6 s
					// returns here and one at 11.0 s fires.
					if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - LastSlingerShot) < SlingerShotCooldown)
						return;

					// The shot time is stored before the ammo check, so a click with no bullets
					// also restarts the cooldown.
					LastSlingerShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
					// consume sling bullet:
					if (!Inventory.Subtract(BuiltinBlocks.SlingBullet, 1))
					{
						ChatBox.AddText("<color=red>Can't use sling, no sling bullets in inventory!</color>");
						return;
					}
					Vector3 forward = PlayerBody.Forward;
					// Spawns 0.3 units ahead of the camera and 0.2 below it in floating-origin
					// (fake) coordinates; the audio call converts that point to real coordinates.
					Vector3 firePosition = PlayerBody.PositionFakeCamera + forward * 0.3f + new Vector3(0f, -0.2f, 0f);
					AudioManager.Play(FloatingOrigin.FakeToReal(firePosition), "sling", 1f);
					// Initial velocity is the facing direction scaled by SlingerForce.
					Projectile.New(ProjectileType.Sling, firePosition, forward * SlingerForce);
				}
			}

			/// <summary>
			/// Tool action for using a bow when you click with a bow selected in hand.
			/// </summary>
			public static void OnUseBow(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					// Example: BowShotCooldown 1.5 with the last shot at 20.0 s blocks clicks
					// until 21.5 s.
					if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - LastBowShot) < BowShotCooldown)
						return;

					LastBowShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
					// consume arrow:
					if (!Inventory.Subtract(BuiltinBlocks.BronzeArrow, 1))
					{
						ChatBox.AddText("<color=red>Can't use bow, no arrows in inventory!</color>");
						return;
					}
					Vector3 forward = PlayerBody.Forward;
					Vector3 firePosition = PlayerBody.PositionFakeCamera + forward * 0.3f + new Vector3(0f, -0.2f, 0f);
					AudioManager.Play(FloatingOrigin.FakeToReal(firePosition), "bowShoot", 1f);
					Projectile.New(ProjectileType.Arrow, firePosition, forward * BowForce);
				}
			}

			/// <summary>
			/// Tool action for using a crossbow when you click with a crossbow selected in hand.
			/// </summary>
			public static void OnUseCrossBow(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - LastCrossbowShot) < CrossbowShotCooldown)
						return;

					// As with the other weapons, a click that fails for lack of bolts still counts
					// toward the cooldown.
					LastCrossbowShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
					// consume bolt:
					if (!Inventory.Subtract(BuiltinBlocks.CrossbowBolt, 1))
					{
						ChatBox.AddText("<color=red>Can't use crossbow, no bolts in inventory!</color>");
						return;
					}
					Vector3 forward = PlayerBody.Forward;
					Vector3 firePosition = PlayerBody.PositionFakeCamera + forward * 0.3f + new Vector3(0f, -0.2f, 0f);
					AudioManager.Play(FloatingOrigin.FakeToReal(firePosition), "bowShoot", 1f);
					Projectile.New(ProjectileType.Crossbow, firePosition, forward * CrossbowForce);
				}
			}

			/// <summary>
			/// Tool action for using a matchlock gun when you click with a matchlock gun selected in hand.
			/// </summary>
			public static void OnUseMatchlock(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - LastMatchlockShot) < MatchlockShotCooldown)
						return;

					LastMatchlockShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;

					// consume powder + bullet:
					if (!Inventory.Subtract(BuiltinBlocks.GunpowderPouch, 1))
					{
						ChatBox.AddText("<color=red>Can't use matchlock gun, no gunpowder pouches in inventory!</color>");
						return;
					}

					// The pouch was already taken, so when no lead bullet is available it is added
					// back before returning.
					if (!Inventory.Subtract(BuiltinBlocks.LeadBullet, 1))
					{
						InventoryItem returnPowder = new InventoryItem(BuiltinBlocks.GunpowderPouch, 1);
						Inventory.Add(ref returnPowder);
						ChatBox.AddText("<color=red>Can't use matchlock gun, no lead bullets in inventory!</color>");
						return;
					}

					Vector3 forward = PlayerBody.Forward;
					Vector3 firePosition = PlayerBody.PositionFakeCamera + forward * 0.3f + new Vector3(0f, -0.2f, 0f);
					AudioManager.Play(FloatingOrigin.FakeToReal(firePosition), "matchlock", 1f);
					Projectile.New(ProjectileType.Matchlock, firePosition, forward * MatchlockForce);
				}
			}

			/// <summary>
			/// End time of block destruction.
			/// </summary>
			private static long lastVoxelHitEndTime;

			/// <summary>
			/// Start time of block destruction.
			/// </summary>
			private static long lastVoxelHitStartTime;

			/// <summary>
			/// Position of last hit voxel.
			/// </summary>
			private static Welremex.Vector3Int lastVoxelHitPosition;

			/// <summary>
			/// Frame when last voxel has been hit.
			/// </summary>
			private static int lastVoxelHitFrame = 0;

			/// <summary>
			/// Progress of block destruction.
			/// </summary>
			public static float DestructionProgress
			{
				get
				{
					// Progress is only reported while the destroy handler ran this frame or the
					// previous one; otherwise it drops to 0.
					if (Time.frameCount <= lastVoxelHitFrame + 1)
					{
						var current = Welremex.Time.MillisecondsSinceStartThisFrame - lastVoxelHitStartTime;
						var total = lastVoxelHitEndTime - lastVoxelHitStartTime;
						// Example: start 1000 ms and destruction time 500 ms give an end of 1500
						// ms; at 1250 ms this returns 0.5.
						return ((float)current / (float)total);
					}
					else
						return 0;
				}
			}

			/// <summary>
			/// Implementation of destroying a block.
			/// </summary>
			public static void OnDestroyItem(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;
				// Only block hits can be destroyed, and voxels with y below 0 are excluded.
				if (data.rayCastHit.rayHitType != RayHitType.Block)
					return;
				if (data.VoxelHit.y < 0)
					return;
				ItemTypes.ItemType itemType = ItemTypes.GetType(data.typeHit);
				// Forces blocks of this type to show as meshed for two seconds.
				WorldRenderer.ForceShowMeshedBlocks(itemType.ItemIndex, TimeSpan.FromSeconds(2.0));
				ManagementObject.TriggerVoxelSelection();
				// A hit on the frame right after the last counted one continues the same press;
				// anything else starts a new timer in the else branch.
				if (Time.frameCount == lastVoxelHitFrame + 1)
				{
					// Advancing by one keeps this continuity check true on the next frame while
					// the button stays down.
					lastVoxelHitFrame++;
					if (lastVoxelHitPosition == data.VoxelHit)
					{
						// The block is removed only once the current time passes the end time set
						// when this voxel was first targeted.
						if (Welremex.Time.MillisecondsSinceStartThisFrame > lastVoxelHitEndTime)
						{
							// Invalidating the position makes the next held frame treat its voxel
							// as new and set a fresh end time.
							lastVoxelHitPosition = Welremex.Vector3Int.invalidPos;
							ItemTypesClient.OnDestroy(ref data);
							data.consumedType = PlayerClickedData.ConsumedType.ChangedBlock;
						}
					}
					else
					{
						lastVoxelHitPosition = data.VoxelHit;
						// When the aim moves to another voxel within 200 ms of the previous start,
						// the old start is kept: with a start at 1000 ms, a switch at 1150 ms
						// keeps 1000, while a switch at 1300 ms restarts at 1300.
						if (Welremex.Time.MillisecondsSinceStartThisFrame - lastVoxelHitStartTime > 200L)
							lastVoxelHitStartTime = Welremex.Time.MillisecondsSinceStartThisFrame;
						lastVoxelHitEndTime = lastVoxelHitStartTime + itemType.DestructionTime;
					}
				}
				else
				{
					// Fresh press: timing starts now and ends after the block type's
					// DestructionTime.
					lastVoxelHitPosition = data.VoxelHit;
					lastVoxelHitFrame = Time.frameCount;
					lastVoxelHitStartTime = Welremex.Time.MillisecondsSinceStartThisFrame;
					lastVoxelHitEndTime = lastVoxelHitStartTime + itemType.DestructionTime;
				}
			}

			/// <summary>
			/// Implementation of when tool jobs are modified/show informatio.
			/// </summary>
			public static void OnToolJobs(ref PlayerClickedData data)
			{
				// Unlike the weapon handlers, this leaves any change to consumedType to
				// ToolJobs.OnLeftClick.
				if (!data.IsConsumed)
					ToolJobs.OnLeftClick(ref data);
			}

			public static void OnSpecialBlockRemoval(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;
				// Claims the click as UI, hands the targeted voxel and block type to the removal
				// popup, then opens it.
				data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
				Client.UI.Ingame.SpecialBlockRemoval.SetBlock(data.VoxelHit, data.typeHit);
				Inventory.Select(-2);
				ManagementObject.ActivatePopup("SpecialBlockRemoval");
			}

			/// <summary>
			/// Implementation of sending a reliable hit packet to the server.
			/// </summary>
			public static void SendToServer(ref PlayerClickedData data)
			{
				// Sends only on the first frame of a press, and whether or not an earlier handler
				// consumed the click, so the server gets one message per left press.
				if (data.isHolding == false)
				{
					using (var message = Welremex.ByteBuilder.Get())
					{
						// The message type tag is written before the click payload.
						message.Write(ServerMessageType.PlayerClick);
						data.ClickToBytes(message, PlayerClickedData.ClickType.Left);
						ClientWrapper.Send(message.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
					}
				}
			}
		}
		public static class OnBuild
		{
			public static void SendToServer(ref PlayerClickedData data)
			{
				// Build counterpart of the hit SendToServer, tagged as a right click.
				if (data.isHolding == false)
				{
					using (var message = Welremex.ByteBuilder.Get())
					{
						message.Write(ServerMessageType.PlayerClick);
						data.ClickToBytes(message, PlayerClickedData.ClickType.Right);
						ClientWrapper.Send(message.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
					}
				}
			}

			/// <summary>
			/// Tool action for eating the food stuff in hand.
			/// </summary>
			public static void OnTryEat(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;
				// Eating is skipped while onBuildCooldown is set, the same gate that placement
				// uses.
				if (data.onBuildCooldown)
					return;
				ushort currentType = Inventory.GetSelectedType();
				int amount = Inventory.GetSelectedAmount();
				if (amount > 0)
				{
					float nutritionalValue = ItemTypes.GetType(currentType).NutritionalValue;
					if (nutritionalValue > 0f && PlayerBody.Health < PlayerBody.HealthMax)
					{
						// Heals by ten times the nutritional value, capped at the missing health;
						// example: max 100, health 85 and value 2 give min(15, 20) = 15.
						float maxFoodAddition = Math.Min(PlayerBody.HealthMax - PlayerBody.Health, nutritionalValue * 10f);
						Inventory.SubtractSelected();
						// Healing is applied as negative damage.
						PlayerBody.TakeDamage(-maxFoodAddition);
						// Claiming the click here stops OnMakeBlock from also placing the food
						// item.
						data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					}
				}
			}

			/// <summary>
			/// Overrides save tool on hit to set position data.
			/// </summary>
			public static void OnSaveToolBuild(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && !data.onBuildCooldown)
				{
					data.consumedType = PlayerClickedData.ConsumedType.UsedAsTool;
					// Records the targeted block as a save-tool position; the hit handler resets
					// the save tool.
					SaveTool.SetPosition(data.VoxelHit);
				}
			}

			/// <summary>
			/// Tool action for changing the torch direction/orientation.
			/// If the left click block (before was the hit block) is top, the next torch(es) place will be vertical.
			/// </summary>
			public static void OnRotateTorch(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;

				if (data.rayCastHit.rayHitType == RayHitType.Block)
				{
					Welremex.Vector3Int hitVoxel = data.VoxelHit;
					Welremex.Vector3Int buildVoxel = data.VoxelBuild;
					bool isSolid;
					// A torch attaches sideways only to a solid block; if the hit block is not
					// solid or cannot be read, it stands upright.
					if (Data.World.TryIsSolid(hitVoxel, out isSolid) && isSolid)
					{
						// The side of the hit block where the build voxel lies picks the variant:
						// building at x+1 gives TorchXN. Building below the hit block falls
						// through to the last else and rejects the build.
						if (buildVoxel.x > hitVoxel.x)
							data.typeToBuild = BuiltinBlocks.TorchXN;
						else if (buildVoxel.x < hitVoxel.x)
							data.typeToBuild = BuiltinBlocks.TorchXP;
						else if (buildVoxel.z > hitVoxel.z)
							data.typeToBuild = BuiltinBlocks.TorchZN;
						else if (buildVoxel.z < hitVoxel.z)
							data.typeToBuild = BuiltinBlocks.TorchZP;
						else if (buildVoxel.y > hitVoxel.y)
							data.typeToBuild = BuiltinBlocks.TorchYP;
						else
							data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
					}
					else
					{
						data.typeToBuild = BuiltinBlocks.TorchYP;
					}
				}
			}

			/// <summary>
			/// Tool action for all blocks which can be rotated having "<blockname>" "<b>rotatable</b>": "true"
			/// </summary>
			public static void OnRotateSelected(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;
				// Runs after the selected-type tools such as OnRotateTorch, so it rotates whatever
				// type they chose.
				if (ItemTypesClient.Rotatable[data.typeToBuild])
					data.typeToBuild = Rotating.GetRotatedType(data.typeToBuild);
			}

			/// <summary>
			/// Makes the block.
			/// </summary>
			public static void OnMakeBlock(ref PlayerClickedData data)
			{
				if (data.IsConsumed)
					return;
				if (data.rayCastHit.rayHitType != RayHitType.Block)
					return;
				if (data.onBuildCooldown)
					return;
				// A bed needs a second free cell along its direction; the matching check may mark
				// the build invalid, which ends placement here.
				if (data.typeSelected == BuiltinBlocks.Bed)
				{
					if (data.typeToBuild == BuiltinBlocks.BedXP)
						OnMakeBedXP(ref data);
					else if (data.typeToBuild == BuiltinBlocks.BedXN)
						OnMakeBedXM(ref data);
					else if (data.typeToBuild == BuiltinBlocks.BedZP)
						OnMakeBedZP(ref data);
					else if (data.typeToBuild == BuiltinBlocks.BedZN)
						OnMakeBedZM(ref data);
					if (data.IsConsumed)
						return;
				}
				ushort type;
				// Placement requires a readable target cell, no solid block inside the player, at
				// least one selected item, y not below 0, a target of type 0 or water, and a
				// placeable type.
				if (!Data.World.TryGetTypeAt(data.VoxelBuild, out type))
					return;
				if (ItemTypes.Solids[data.typeToBuild] && PlayerBody.StandsIn(data.VoxelBuild))
					return;
				if (Inventory.GetSelectedAmount() <= 0)
					return;
				if (data.VoxelBuild.y < 0)
					return;
				if (type != 0 && type != BuiltinBlocks.Water)
					return;
				if (!ItemTypes.GetType(data.typeToBuild).IsPlaceable)
					return;
				// The click is claimed before GameAction.MakeBlock is called.
				data.consumedType = PlayerClickedData.ConsumedType.ChangedBlock;
				GameAction.MakeBlock(ref data, false);
			}

			/// <summary>
			/// Limits implementation of bed XP.
			/// </summary>
			public static void OnMakeBedXP(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && data.typeToBuild == BuiltinBlocks.BedXP)
				{
					ushort type;
					// The neighbouring cell one step toward +x must be readable and of type 0,
					// otherwise the bed is rejected.
					if (!Data.World.TryGetTypeAt(data.VoxelBuild.Add(1, 0, 0), out type) || type != 0)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Limits implementation of bed XM.
			/// </summary>
			public static void OnMakeBedXM(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && data.typeToBuild == BuiltinBlocks.BedXN)
				{
					ushort type;
					// Same rule as the XP bed, checked one step toward -x.
					if (!Data.World.TryGetTypeAt(data.VoxelBuild.Add(-1, 0, 0), out type) || type != 0)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Limits implementation of bed ZP.
			/// </summary>
			public static void OnMakeBedZP(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && data.typeToBuild == BuiltinBlocks.BedZP)
				{
					ushort type;
					// Same rule, checked one step toward +z.
					if (!Data.World.TryGetTypeAt(data.VoxelBuild.Add(0, 0, 1), out type) || type != 0)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Limits implementation of bed ZM.
			/// </summary>
			public static void OnMakeBedZM(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && data.typeToBuild == BuiltinBlocks.BedZN)
				{
					ushort type;
					// Same rule, checked one step toward -z.
					if (!Data.World.TryGetTypeAt(data.VoxelBuild.Add(0, 0, -1), out type) || type != 0)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Limits sapplings etc to fertile ground
			/// </summary>
			public static void FertileCheck(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block)
				{
					ushort itemType;
					// An unreadable cell below the build position also rejects the build.
					if (!Data.World.TryGetTypeAt(data.VoxelBuild.Add(0, -1, 0), out itemType) || !ItemTypes.GetType(itemType).IsFertile)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Implementation of checking if block below is solid.
			/// </summary>
			public static void OnCheckSolidBase(ref PlayerClickedData data)
			{
				// Only types flagged NeedsBase are checked; the cell directly below the build
				// position must be solid.
				if (!data.IsConsumed && data.rayCastHit.rayHitType == RayHitType.Block && ItemTypes.GetType(data.typeToBuild).NeedsBase)
				{
					bool isSolid;
					if (!Data.World.TryIsSolid(data.VoxelBuild.Add(0, -1, 0), out isSolid) || !isSolid)
						data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Banner implementation.
			/// </summary>
			public static void OnBanner(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && !data.onBuildCooldown)
				{
					// With no banner yet, the handler only validates the spot and switches
					// typeToBuild to Banner, leaving the click unconsumed so OnMakeBlock in the
					// catch-all list places it.
					if (!BannerRenderer.HasBanner)
					{
						// If the ray missed blocks or a game action is queued, nothing is checked
						// and the click passes on unchanged.
						if (data.rayCastHit.rayHitType == RayHitType.Block && !GameAction.HasActionQueued)
						{
							ushort building;
							if (!Data.World.TryGetTypeAt(data.VoxelBuild, out building))
							{
								data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
								return;
							}
							if (PlayerBody.StandsIn(data.VoxelBuild) || data.VoxelBuild.y < 0)
							{
								data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
								return;
							}
							if (building != 0 && building != BuiltinBlocks.Water)
							{
								data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
								return;
							}
							bool belowSolid;
							if (!Data.World.TryIsSolid(data.VoxelBuild.Add(0, -1, 0), out belowSolid) || !belowSolid)
							{
								data.consumedType = PlayerClickedData.ConsumedType.InvalidBuild;
								return;
							}
							data.typeToBuild = BuiltinBlocks.Banner;
						}
					}
					else
					{
						// Once a banner exists, either banner trigger opens the banner popup
						// instead of building.
						data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
						ManagementObject.ActivatePopup("Banner");
					}
				}
			}

			/// <summary>
			/// Implementation of when tool jobs are modified/show informatio.
			/// </summary>
			public static void OnToolJobs(ref PlayerClickedData data)
			{
				if (!data.IsConsumed)
				{
					// Claims the click first, so the catch-all eating and placement handlers skip
					// it.
					data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
					if (ToolJobs.IsMakingFarm)
						PlayerBody.TryRaycast(RayCastType.Voxels, out data.rayCastHit);
					Welremex.Vector3Int buildPos, hitPos;
					if (data.rayCastHit.rayHitType == RayHitType.Block)
					{
						buildPos = data.VoxelBuild;
						hitPos = data.VoxelHit;
					}
					else
					{
						// Without a block hit, both positions fall on the point BuildDistance
						// ahead of the real camera position.
						Welremex.Vector3Int idealPos = new Welremex.Vector3Int(PlayerBody.Forward * ServerProvidedSettings.Instance.BuildDistance + PlayerBody.PositionRealCamera);
						buildPos = idealPos;
						hitPos = idealPos;
					}
					ToolJobs.OnRightClick(buildPos, hitPos, ref data);
				}
			}

			public static void OnLimitsInterface(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && !data.onBuildCooldown)
				{
					data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
					// The hit block's index is turned back into its name to find the interface
					// stored by RegisterCraftingLimitsInterface.
					PopupCraftingLimit.SetDesiredType(CraftingLimitsLookup[ItemTypes.IndexLookup.GetName(data.typeHit)]);
					ManagementObject.ActivatePopup("CraftingLimits");
				}
			}

			public static void OnScienceInterface(ref PlayerClickedData data)
			{
				if (!data.IsConsumed && !data.onBuildCooldown)
				{
					data.consumedType = PlayerClickedData.ConsumedType.TriggeredUI;
					// Selects inventory tab 1 before toggling the inventory open.
					InGameMenu.Instance.GetPopup<InventoryMenu>().SetTabIndex(1);
					InGameMenu.Instance.ToggleInventory();
				}
			}
		}
	}
}
