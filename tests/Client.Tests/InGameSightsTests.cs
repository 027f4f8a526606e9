using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.UI.Ingame;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// What the player sees in the world of the README's server (started as a process beside the client in this process):
// lights of placed torches, the floating origin far from the spawn, projectiles, indicators and water.
[Collection("client")]
public class InGameSightsTests
{
	readonly ClientFixture client;

	public InGameSightsTests(ClientFixture client)
	{
		this.client = client;
	}

	// A new world on the README's server; the client joins it through the Multiplayer page's local-server button; at the
	// end the client is back at its main menu, the server stopped and the world deleted.
	void InWorld(Action test)
	{
		// The port is not used here.
		InGameWorldTests.InWorld(client, port =>
		{
			client.RunFor(0.2);
			test();
		});
	}

	static void Click(IPointerClickHandler target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
	{
		ClientFixture.Click(target, button);
	}

	// A line typed in the chat (its key opens the text line; Enter ends the editing).
	void Say(string line)
	{
		client.Press(InputManager.KeyEntries.ToggleChat);
		InputField field = GameObject.Find("inputField").GetComponent<InputField>();
		field.text = line;
		field.DeactivateInputField();
		client.RunFor(0.05);
	}

	// Items looted through the chat, taken from the stockpile into an inventory slot and selected by its key.
	void Hold(string type, int amount, int slot)
	{
		ushort index = ItemTypes.IndexLookup.GetIndex(type);
		Say("/loot " + type + " " + amount);
		client.Press(InputManager.KeyEntries.ToggleInventory);
		StockpileItem row = null;
		// Any amount will do; the row is waited on only until it shows.
		client.RunUntil(() => (row = GameObject.Find("stockpileContentParent").GetComponentsInChildren<StockpileItem>(false).FirstOrDefault(r => r.GetItemType() == index)) != null, 20);
		Click(row);
		client.RunUntil(() => Stockpile.DraggedItems.Type == index, 10);
		Click(GameObject.Find("inventorySlots" + slot).GetComponent<StockpileItem>());
		client.Press(InputManager.KeyEntries.ToggleInventory);
		client.Press(InputManager.KeyEntries.Inventory3 + slot);
		Assert.Equal(index, Inventory.GetSelectedType());
	}

	// Whether a torch's looping sound plays at a position (the audio manager's sources hang under "TorchParent").
	static bool TorchHeardAt(Vector3 position)
	{
		GameObject parent = GameObject.Find("TorchParent");
		for (int i = 0; parent != null && i < parent.transform.childCount; i++)
		{
			AudioSource source = parent.transform.GetChild(i).gameObject.GetComponent<AudioSource>();
			// Only looping sources that are playing count. Their engine position is turned into a
			// world position and must lie within 1.5 of the point.
			if (source.isPlaying && source.loop && (FloatingOrigin.FakeToReal(source.transform.position) - position).magnitude < 1.5f)
			{
				return true;
			}
		}
		return false;
	}

	// Whether the camera's light pass draws a light at a block (close to the camera or far).
	static bool LitFrom(Welremex.Vector3Int at)
	{
		Vector3 fake = FloatingOrigin.RealToFake(at.Vector);
		Vector4[] close = CustomLightRenderer.LightList.closepass_positionranges, far = CustomLightRenderer.LightList.farpass_pipLightPositionRanges;
		// The comparison is made in the engine's space, within 0.01, and only for lights with a
		// range above 0. Before the light pass has run, either list may be null.
		return close != null && far != null && close.Concat(far).Any(light => (new Vector3(light.x, light.y, light.z) - fake).magnitude < 0.01f && light.w > 0f);
	}

	// A torch looted through the chat and placed on the ground in front of the player lights up (its light is rendered)
	// and is heard crackling there.
	[Fact]
	public void PlacedTorchLightsAndIsHeard()
	{
		InWorld(() =>
		{
			Hold("torch", 1, 1);
			client.LookDown();
			Shared.VoxelRayCastHit hit;
			Assert.True(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit));
			// The torch goes on the block above the ground that was hit.
			Welremex.Vector3Int at = hit.voxelHit.Add(0, 1, 0);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			ushort type = 0;
			// The placed type is matched by the start of its name, so any type whose name begins
			// with torch counts.
			client.RunUntil(() => Data.World.TryGetTypeAt(at, out type) && ItemTypes.GetType(type).Name.StartsWith("torch"), 20);
			client.RunUntil(() => TorchHeardAt(at.Vector), 10);
			client.RunUntil(() => LitFrom(at), 10);
		});
	}

	// The view turns (the mouse moves) until the player looks at a point (in the engine's space), within degrees; for a
	// moving point, it follows it until also holds.
	void AimAt(Func<Vector3> target, double within = 1.0, Func<bool> also = null)
	{
		client.RunUntil(() =>
		{
			Vector3 want = (target() - PlayerBody.PositionFakeCamera).normalized, forward = PlayerBody.Forward;
			// The yaw difference is brought into -180..180, so 350 becomes -10 and the view turns
			// the short way.
			double yaw = (Math.Atan2(want.x, want.z) - Math.Atan2(forward.x, forward.z)) * 180.0 / Math.PI;
			yaw = yaw > 180.0 ? yaw - 360.0 : yaw < -180.0 ? yaw + 360.0 : yaw;
			double pitch = (Math.Asin(want.y) - Math.Asin(forward.y)) * 180.0 / Math.PI;
			// The turn is 0.05 per degree of error, capped at 1. An error of 10 degrees gives 0.5,
			// and 30 or more gives 1, so the view slows as it closes in.
			Input.SetAxis("Mouse X", (float)Math.Clamp(yaw * 0.05, -1.0, 1.0));
			Input.SetAxis("Mouse Y", (float)Math.Clamp(pitch * 0.05, -1.0, 1.0));
			return Math.Abs(yaw) < within && Math.Abs(pitch) < within && (also == null || also());
		}, 30);
		// The axes are set back to 0, or the view would go on turning.
		Input.SetAxis("Mouse X", 0f);
		Input.SetAxis("Mouse Y", 0f);
	}

	// A colonist recruited at the placed banner (a bed looted through the chat and placed beside it) is hit by a sling
	// bullet that the player shoots at it (a sling and bullets looted and put in the inventory, the primary action): the
	// bullet flies, the server takes the hit off the colonist's health and the indicator over it shows the health left; at
	// night a zombie's body comes and walks, turns to the player sent to where it came from, and a bullet hits it as well.
	[Fact]
	public void ASlingBulletHitsAColonistWhoseIndicatorShowsItsHealth()
	{
		InWorld(() =>
		{
			Hold("bed", 1, 1);
			client.LookDown();
			client.Press(InputManager.KeyEntries.Inventory3);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			client.RunUntil(() => Client.Rendering.BannerRenderer.HasBanner, 20);
			Input.SetAxis("Mouse X", 1f); // turning until the player looks at the ground beside the banner
			client.RunUntil(() => LookedAtType() != BlockTypes.Builtin.BuiltinBlocks.Banner);
			Input.SetAxis("Mouse X", 0f);
			client.Press(InputManager.KeyEntries.Inventory4);
			client.Press(InputManager.KeyEntries.SecondaryAction, 0.1);
			client.RunFor(0.5);
			InGameMenu.Instance.GetPopup<PopupBanner>().RecruitColonist();
			Transform colonist = null;
			client.RunUntil(() => (colonist = GameObject.Find("NPCBody Parent")?.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name.StartsWith("NPCID:"))) != null, 20);

			Hold("slingbullet", 5, 2);
			// The sling is taken last, so it is the item selected and held.
			Hold("sling", 1, 1);
			AimAt(() => colonist.position);
			int bullets = Inventory.GetAmountAt(2);
			client.Press(InputManager.KeyEntries.PrimaryAction, 0.1);
			Assert.Equal(bullets - 1, Inventory.GetAmountAt(2));
			NPCIndicator indicator = null;
			client.RunUntil(() => (indicator = UnityEngine.Object.FindObjectOfType<NPCIndicator>()) != null, 10);
			// One bullet leaves the colonist at half its health.
			Assert.Equal(0.5f, indicator.Health);
			Transform indicators = indicator.transform.parent;

			Say("/time add 15"); // 22:00: a zombie comes for the colony; the client shows its body walking
			Transform zombie = null;
			// The zombie's body is told apart by its name prefix, NPCID:-.
			client.RunUntil(() => (zombie = GameObject.Find("NPCBody Parent")?.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name.StartsWith("NPCID:-"))) != null, 60);
			Vector3 seen = FloatingOrigin.FakeToReal(zombie.position);
			// It must have walked more than 8 from where it was first seen.
			client.RunUntil(() => (FloatingOrigin.FakeToReal(zombie.position) - seen).magnitude > 8f, 60);
			Say(string.Format("/teleport {0} {1} {2}", (int)seen.x, (int)seen.y + 1, (int)seen.z)); // where it came from
			// Only the horizontal distance is checked, since the teleport goes one block higher.
			client.RunUntil(() => Vector3.Scale(PlayerBody.PositionReal - seen, new Vector3(1f, 0f, 1f)).magnitude < 2f, 10);
			// it turns to the player within its chase range and comes: the view follows it until it is a few steps away
			AimAt(() => zombie.position + Vector3.up * 0.5f, 3.0, () => (zombie.position - PlayerBody.PositionFakeCamera).magnitude < 5f);
			client.Press(InputManager.KeyEntries.PrimaryAction, 0.1);
			client.RunUntil(() => indicators.GetComponentsInChildren<NPCIndicator>(false).Any(shown => shown.Health == 0.5f && (shown.transform.position - zombie.position).magnitude < 2f), 10);
		});
	}

	// The type of the block the player looks at (0: none).
	static ushort LookedAtType()
	{
		Shared.VoxelRayCastHit hit;
		ushort type = 0;
		return PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit) && hit.rayHitType == Shared.RayHitType.Block
			&& Data.World.TryGetTypeAt(hit.voxelHit, out type) ? type : (ushort)0;
	}

	// A water block over two more among those the client holds near the player (within range, on each axis), or
	// invalidPos.
	static Welremex.Vector3Int WaterNear(int range)
	{
		Welremex.Vector3Int player = new Welremex.Vector3Int(PlayerBody.PositionReal);
		ushort water = ItemTypes.IndexLookup.GetIndex("water"), type;
		// Rings grow by 4 up to the range, checking every second column, so nearer water is found
		// first.
		for (int r = 0; r <= range; r += 4)
		{
			for (int x = -r; x <= r; x += 2)
			{
				for (int z = -r; z <= r; z += 2)
				{
					for (int y = -24; y <= 8; y++)
					{
						Welremex.Vector3Int at = player.Add(x, y, z);
						// Only the outer band of each ring is checked, since its inner part was
						// searched in the rings before. At r = 0 the band is every column.
						if ((Math.Abs(x) >= r - 3 || Math.Abs(z) >= r - 3) && Data.World.TryGetTypeAt(at, out type) && type == water
							&& Data.World.TryGetTypeAt(at.Add(0, -2, 0), out type) && type == water)
						{
							return at;
						}
					}
				}
			}
		}
		return Welremex.Vector3Int.invalidPos;
	}

	// The world's water, near the spawn: its chunk's water mesh is drawn with the water material; the player sent into it
	// (/teleport typed in the chat) is under water: the view gets the thick water fog.
	[Fact]
	public void WaterIsDrawnAndThePlayerInItIsUnderWater()
	{
		InWorld(() =>
		{
			Welremex.Vector3Int water = Welremex.Vector3Int.invalidPos;
			// The search is repeated once a second, for up to ten seconds, while chunks arrive.
			for (int second = 0; second < 10 && water == Welremex.Vector3Int.invalidPos; second++)
			{
				client.RunFor(1.0); // the chunks around come
				water = WaterNear(200);
			}
			Assert.NotEqual(Welremex.Vector3Int.invalidPos, water);
			ushort type;
			// Climbing to the topmost water block makes the teleport land 2 below the surface.
			while (Data.World.TryGetTypeAt(water.Add(0, 1, 0), out type) && type == ItemTypes.IndexLookup.GetIndex("water"))
			{
				water = water.Add(0, 1, 0);
			}
			client.RunUntil(() => GameObject.Find("WorldRenderer Cached renderers").GetComponentsInChildren<MeshRenderer>(false).Any(r => r.sharedMaterial == WaterMaterial.Get()), 20);
			// The thick fog must not be on yet, so the later wait shows the change.
			Assert.False(RenderSettings.fogDensity == 0.12f);
			Say(string.Format("/teleport {0} {1} {2}", water.x, water.y - 2, water.z));
			client.RunUntil(() => (PlayerBody.PositionReal - water.Vector).magnitude < 4f, 20);
			client.RunUntil(() => RenderSettings.fog && RenderSettings.fogDensity == 0.12f, 10);
		});
	}

	// Far from the spawn (/teleport x y z typed in the chat: the player on this machine has the rights), the floating
	// origin moves near the player, so that what is drawn stays near the engine's zero; the world there comes.
	[Fact]
	public void TeleportFarMovesTheOrigin()
	{
		InWorld(() =>
		{
			Vector3 far = PlayerBody.PositionReal + new Vector3(3000f, 5f, -3000f);
			// The target is far enough that the origin has to move.
			Assert.True((FloatingOrigin.Origin.Vector - far).magnitude > 3000f);
			Say(string.Format("/teleport {0} {1} {2}", (int)far.x, (int)far.y, (int)far.z));
			client.RunUntil(() => (PlayerBody.PositionReal - far).magnitude < 20f, 20);
			client.RunUntil(() => (FloatingOrigin.Origin.Vector - far).magnitude < 200f, 20);
			// The player's engine position stays within 200 of zero.
			Assert.True(FloatingOrigin.RealToFake(PlayerBody.PositionReal).magnitude < 200f);
			ushort type;
			client.RunUntil(() => Data.World.TryGetTypeAt(new Welremex.Vector3Int(PlayerBody.PositionReal), out type), 20);
			Assert.Contains("[Floating Origin]", client.Log);
		});
	}
}
