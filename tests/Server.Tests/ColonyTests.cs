using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using General.Networking;
using UnityEngine;
using Welremex;
using Welremex.JSON;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

// A LAN player's colony on the server started as the README does: the banner that founds it, beds and colonists, the
// jobs colonists walk to and work, crops, monsters at night, damage and death, and the colony after a restart.
// The world is the default seed's: flat grass at y 48 around the spawn, where the player stands at (0, 49, 4500).
[Collection("server")]
public class ColonyTests
{
	static void WithServer(Action<ColonyClient, Vector3Int> play, int drawDistance = 64)
	{
		WithServer((host, spawn, port) => play(host, spawn), drawDistance);
	}

	static void WithServer(Action<ColonyClient, Vector3Int, int> play, int drawDistance = 64)
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (ColonyClient host = new ColonyClient(port))
				{
					play(host, host.JoinWorld(drawDistance), port);
				}
			});
		});
	}

	// A banner founds the colony (the client is told its banners, and got the meshed object table on joining); a colonist
	// needs a free bed (a bed is two blocks) and costs LaborerCost food from the stockpile, then walks from the banner to
	// its place beside it; the colony's counts and food use are answered; without its banner the colony is under siege
	// and eats six times as much; taking the bed's end away removes the whole bed.
	[Fact]
	public void BannerFoundsColonyThatRecruitsForFoodAndBeds()
	{
		WithServer((host, spawn) =>
		{
			host.WaitFor(ClientMessageType.MeshedObjectTable, r => r.ReadS32() == 0);
			host.RequestChunk(spawn);
			host.Send(ServerMessageType.RequestNewColonist);
			host.ReadChatUntil("<color=red>Could not recruit a new colonist; not enough free beds.");

			Vector3Int banner = spawn.Add(3, 0, 0);
			host.ChangeBlock(banner, host.Type("banner"));
			host.WaitFor(ClientMessageType.Banners, r =>
			{
				r.ReadS32();
				return r.ReadS32() == 1 && r.ReadVector3Int() == banner;
			});
			Vector3Int bed = spawn.Add(0, 0, 4);
			host.ChangeBlock(bed, host.Type("bedx+"));
			host.WaitFor(ClientMessageType.SetBlock, r => r.ReadVariableInt() == bed.x + 1 && r.ReadVariableInt() == bed.y && r.ReadVariableInt() == bed.z && r.ReadVariableUShort() == host.Type("bedendx-"));
			host.WaitFor(ClientMessageType.BedCount, r => r.ReadVariableInt() == 1);

			host.Send(ServerMessageType.RequestNewColonist);
			host.WaitFor(ClientMessageType.FollowerCount, r => r.ReadVariableInt() == 1);
			NPCUpdate colonist = host.ReadNPCUpdate(u => u.ID > 0);
			Assert.True((colonist.Position - banner.Vector).magnitude < 0.5f, "the colonist starts at the banner");
			host.ReadNPCUpdate(u => u.ID == colonist.ID && u.Position != banner.Vector && (new Vector3Int(u.Position) - banner).MaxPartAbs <= 2);
			Assert.Equal(82, host.StockpileAmount("bread")); // 100 bread, 17 for the colonist's 50 food, 1 eaten

			host.Send(ServerMessageType.RequestLaborerCount);
			host.WaitFor(ClientMessageType.LaborerCount, r => r.ReadVariableInt() == 1);
			host.Send(ServerMessageType.RequestColonistCount);
			host.WaitFor(ClientMessageType.FollowerCount, r => r.ReadVariableInt() == 1);
			host.Send(ServerMessageType.RequestFoodUsage);
			host.WaitFor(ClientMessageType.FoodUse, r => System.Math.Abs(r.ReadF32() - 5f) < 0.01f && !r.ReadBool());
			host.ChangeBlock(banner, 0);
			host.ReadChatUntil("<color=red>Siege mode activated");
			host.WaitFor(ClientMessageType.FoodUse, r => System.Math.Abs(r.ReadF32() - 30f) < 0.01f && r.ReadBool());

			host.Send(ServerMessageType.RequestNewColonist);
			host.ReadChatUntil("<color=red>Could not recruit a new colonist; not enough free beds.");
			host.ChangeBlock(bed.Add(1, 0, 0), 0);
			host.WaitFor(ClientMessageType.SetBlock, r => r.ReadVariableInt() == bed.x && r.ReadVariableInt() == bed.y && r.ReadVariableInt() == bed.z && r.ReadVariableUShort() == 0);
			host.Send(ServerMessageType.RequestBedCount);
			host.WaitFor(ClientMessageType.BedCount, r => r.ReadVariableInt() == 0);
		});
	}

	// A digger area waits for a laborer with the job's item (JobTracker says what is missing); with it the colonist digs
	// the area's blocks, brings what they drop to the stockpile and becomes a laborer again, the finished area gone and
	// the item given back. A builder area made with its block as sub-argument is deleted by its owner, not by another
	// player; an unknown kind is not made.
	[Fact]
	public void AreaJobIsTakenWorkedAndDeleted()
	{
		WithServer((host, spawn, port) =>
		{
			NPCUpdate laborer = host.FoundColony(spawn);
			Vector3Int dig = spawn.Add(7, -1, -2);
			host.MakeArea("welremex.diggerspecial", dig, dig.Add(1, 0, 0));
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 1 && r.ReadVariableInt() == dig.x && r.ReadVariableInt() == dig.y && r.ReadVariableInt() == dig.z
				&& r.ReadVariableInt() == dig.x + 1 && r.ReadVariableInt() == dig.y && r.ReadVariableInt() == dig.z
				&& r.ReadU8() == (byte)Shared.EAreaMeshType.ThreeD && r.ReadU8() == (byte)Shared.EAreaType.DiggerSpecial);
			host.ReadChatUntil("<color=red>1 Job (Digger) is missing item");
			host.Say("/loot bronzepickaxe 1");
			host.ReadNPCUpdate(u => u.ID == laborer.ID && u.Type != laborer.Type, 10);
			Assert.Equal(0, host.StockpileAmount("bronzepickaxe"));
			host.WaitFor(ClientMessageType.SetBlock, r => r.ReadVariableInt() == dig.x && r.ReadVariableInt() == dig.y && r.ReadVariableInt() == dig.z && r.ReadVariableUShort() == 0);
			host.WaitFor(ClientMessageType.SetBlock, r => r.ReadVariableInt() == dig.x + 1 && r.ReadVariableInt() == dig.y && r.ReadVariableInt() == dig.z && r.ReadVariableUShort() == 0);
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 0);
			host.ReadNPCUpdate(u => u.ID == laborer.ID && u.Type == laborer.Type);
			Assert.Equal(2, host.StockpileAmount("dirt"));
			Assert.Equal(1, host.StockpileAmount("bronzepickaxe"));

			Vector3Int build = spawn.Add(6, 0, 6);
			host.Send(ServerMessageType.SelectionMade, b =>
			{
				b.Write((ushort)SelectionType.MakeAreaWithSubArgument);
				b.Write("welremex.builderarea");
				b.Write(new JSONNode(NodeType.Object).SetAs("type", "planks"));
				b.Write(build);
				b.Write(build.Add(1, 1, 0));
			});
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 1);
			using (ColonyClient other = new ColonyClient(port))
			{
				other.JoinWorld();
				other.Send(ServerMessageType.SelectionMade, b =>
				{
					b.Write((ushort)SelectionType.AreaDeletion);
					b.Write(build);
				});
				other.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 0);
			}
			host.MakeArea("welremex.99", build, build);
			host.WaitFor(ClientMessageType.AreaJobs, r => { Assert.Equal(1u, r.ReadVariableUInt()); return true; });
			host.Send(ServerMessageType.SelectionMade, b =>
			{
				b.Write((ushort)SelectionType.AreaDeletion);
				b.Write(build);
			});
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 0);
			host.MakeArea("welremex.99", build, build);
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 0);
		});
	}

	// A farm's farmer plants its crop on the grass; the crop grows stage by stage as in-game hours pass (/time add) and
	// the farmer harvests it, plants again and brings the harvest to the stockpile.
	[Fact]
	public void CropsGrowByTheHourAndAreFarmed()
	{
		WithServer((host, spawn) =>
		{
			host.FoundColony(spawn);
			Vector3Int farm = spawn.Add(6, 0, 3);
			host.MakeArea("welremex.2", farm, farm);
			host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 1);
			Assert.Equal(host.Type("wheatstage1"), host.ReadSetBlock(farm));
			host.Say("/time add 9");
			Assert.Equal(host.Type("wheatstage2"), host.ReadSetBlock(farm));
			Assert.Equal(host.Type("wheatstage3"), host.ReadSetBlock(farm));
			Assert.Equal(0, host.ReadSetBlock(farm));
			Assert.Equal(host.Type("wheatstage1"), host.ReadSetBlock(farm));
			host.ReadStockpile(amounts => amounts.ContainsKey(host.Type("wheat")));
		});
	}

	// At night a zombie comes for the colony (once the land around its banner is loaded) and walks towards it; it
	// punches the player who stands next to it, a sling bullet hurts it and an arrow kills it (the client sees its
	// health, then its fall); the next one dies to /deus vult.
	[Fact]
	public void ZombiesComeAtNightAndDie()
	{
		WithServer((host, spawn) =>
		{
			host.FoundColony(spawn, () => host.Say("/time add 15")); // 22:00
			NPCUpdate zombie = host.ReadNPCUpdate(u => u.ID < 0, 60);
			Vector3Int banner = spawn.Add(3, 0, 0);
			NPCUpdate closer = host.ReadNPCUpdate(u => u.ID == zombie.ID && (new Vector3Int(u.Position) - banner).SumAbs < (new Vector3Int(zombie.Position) - banner).SumAbs);

			host.Send(ServerMessageType.SendPosition, b => { b.Write(closer.Position); b.Write(0f); });
			Assert.Equal(75f, host.ReadHealth());

			host.Send((ServerMessageType)40, b => { b.Write((byte)ProjectileType.Sling); b.Write(zombie.ID); });
			Assert.Equal(0.5f, host.ReadHealthIndicator(zombie.ID));
			host.Send((ServerMessageType)40, b => { b.Write((byte)ProjectileType.Arrow); b.Write(zombie.ID); });
			Assert.Equal(0f, host.ReadHealthIndicator(zombie.ID));

			NPCUpdate next = host.ReadNPCUpdate(u => u.ID < 0 && u.ID != zombie.ID);
			host.Send(ServerMessageType.SendPosition, b => { b.Write(next.Position + new Vector3(0f, 0f, 5f)); b.Write(0f); });
			host.Say("/deus vult");
			Assert.Equal(0f, host.ReadHealthIndicator(next.ID));
			host.ReadChatUntil("Killed all zombies going for [");
		}, 512);
	}

	// The player's punch and a crossbow bolt hurt a colonist, who dies of the bolt; the player hurt by a fall to below 0
	// dies and respawns at the banner with full health.
	[Fact]
	public void DamageKillsColonistAndPlayerRespawnsAtBanner()
	{
		WithServer((host, spawn) =>
		{
			NPCUpdate colonist = host.FoundColony(spawn);
			host.Send(ServerMessageType.PlayerClick, b =>
			{
				Shared.PlayerClickedData click = default(Shared.PlayerClickedData);
				click.rayCastHit.rayHitType = Shared.RayHitType.NPC;
				click.rayCastHit.hitNPCID = colonist.ID;
				click.ClickToBytes(b, Shared.PlayerClickedData.ClickType.Left);
			});
			Assert.Equal(0.65f, host.ReadHealthIndicator(colonist.ID), 3);
			host.Send((ServerMessageType)40, b => { b.Write((byte)ProjectileType.Crossbow); b.Write(colonist.ID); });
			Assert.Equal(0f, host.ReadHealthIndicator(colonist.ID));
			host.WaitFor(ClientMessageType.FollowerCount, r => r.ReadVariableInt() == 0);

			host.Send(ServerMessageType.DamagePlayer, b => b.Write(150f));
			Assert.Equal(-50f, host.ReadHealth());
			host.Send(ServerMessageType.ClientRespawn);
			host.Send(ServerMessageType.DoRespawn);
			host.WaitFor(ClientMessageType.PlayerPositionOverride, r => r.ReadVector3Single() == spawn.Add(3, 0, 0).Vector);
			Assert.Equal(100f, host.ReadHealth());
		});
	}

	// The banner, the bed, the colonist and the area job it works are saved on quit and come back after a restart, the
	// colonist at its job again.
	[Fact]
	public void ColonyComesBackAfterRestart()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			Vector3Int banner = default(Vector3Int);
			Vector3Int build = default(Vector3Int);
			NPCUpdate builder = default(NPCUpdate);
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (ColonyClient host = new ColonyClient(port))
				{
					Vector3Int spawn = host.JoinWorld();
					banner = spawn.Add(3, 0, 0);
					NPCUpdate laborer = host.FoundColony(spawn);
					build = spawn.Add(6, 0, 6);
					host.Send(ServerMessageType.SelectionMade, b =>
					{
						b.Write((ushort)SelectionType.MakeAreaWithSubArgument);
						b.Write("welremex.builderarea");
						b.Write(new JSONNode(NodeType.Object).SetAs("type", "planks"));
						b.Write(build);
						b.Write(build);
					});
					builder = host.ReadNPCUpdate(u => u.ID == laborer.ID && u.Type != laborer.Type, 10);
				}
			});

			string log = ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (ColonyClient host = new ColonyClient(port))
				{
					host.JoinWorld();
					host.WaitFor(ClientMessageType.Banners, r =>
					{
						r.ReadS32();
						return r.ReadS32() == 1 && r.ReadVector3Int() == banner;
					});
					host.Send(ServerMessageType.RequestBedCount);
					host.WaitFor(ClientMessageType.BedCount, r => r.ReadVariableInt() == 1);
					host.Send(ServerMessageType.RequestColonistCount);
					host.WaitFor(ClientMessageType.FollowerCount, r => r.ReadVariableInt() == 1);
					host.Send(ServerMessageType.RequestAreaData);
					host.WaitFor(ClientMessageType.AreaJobs, r => r.ReadVariableUInt() == 1 && r.ReadVariableInt() == build.x && r.ReadVariableInt() == build.y && r.ReadVariableInt() == build.z);
					host.ReadNPCUpdate(u => u.ID == builder.ID && u.Type == builder.Type);
				}
			});
			Assert.Contains("Loaded 1 banner blocks", log);
			Assert.Contains("Loaded 1 bedblock blocks", log);
			Assert.Contains("Loaded 1 NPC's", log);
			Assert.Contains("Loaded 1 welremex.builderarea areas", log);
		});
	}
}

struct NPCUpdate
{
	public ushort Type;
	public int ID;
	public Vector3 Position;
}

// A LAN player's connection that reads every message the server sends: it waits for the one a test looks for, keeps
// the chat, and knows the item types' numbers the server gave.
sealed class ColonyClient : LanClient
{
	readonly Dictionary<string, ushort> types = new Dictionary<string, ushort>();
	readonly List<string> chat = new List<string>();

	public ColonyClient(int port) : base(port)
	{
	}

	public void Say(string line)
	{
		Send(ServerMessageType.Chat, b => b.Write(line));
	}

	// Reads messages until the test accepts one of the type (its reader stands after the type).
	public void WaitFor(ClientMessageType type, Func<ByteReader, bool> accept, double seconds = 30)
	{
		WaitFor(new[] { type }, (got, r) => accept(r), seconds);
	}

	public void WaitFor(ClientMessageType[] types, Func<ClientMessageType, ByteReader, bool> accept, double seconds = 30)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (true)
		{
			Assert.True(watch.Elapsed.TotalSeconds < seconds, "no fitting " + string.Join(", ", types) + " in time; chat: " + string.Join(" | ", chat));
			byte[] message = ReadFrame();
			ClientMessageType got = (ClientMessageType)BitConverter.ToUInt16(message, 0);
			if (got == ClientMessageType.Chat)
			{
				using (ByteReader line = ByteReader.Get(message, 2))
				{
					line.ReadU8();
					chat.Add(line.ReadString());
				}
			}
			if (Array.IndexOf(types, got) >= 0)
			{
				using (ByteReader data = ByteReader.Get(message, 2))
				{
					if (accept(got, data))
					{
						return;
					}
				}
			}
		}
	}

	// Reads until a chat line (also one kept while waiting for other messages) starts so; the lines up to it are dropped.
	public void ReadChatUntil(string start)
	{
		Func<bool> found = () =>
		{
			int index = chat.FindIndex(line => line.StartsWith(start));
			chat.RemoveRange(0, index + 1);
			return index >= 0;
		};
		if (!found())
		{
			WaitFor(ClientMessageType.Chat, r => found());
		}
	}

	public NPCUpdate ReadNPCUpdate(Func<NPCUpdate, bool> accept, double seconds = 30)
	{
		NPCUpdate found = default(NPCUpdate);
		WaitFor(ClientMessageType.NPCUpdate, r =>
		{
			found.Type = r.ReadVariableUShort();
			found.ID = r.ReadVariableInt();
			found.Position = r.ReadVector3Single();
			return accept(found);
		}, seconds);
		return found;
	}

	public new float ReadHealth()
	{
		float health = 0f;
		WaitFor(ClientMessageType.SetHealth, r => { health = r.ReadF32(); return true; });
		return health;
	}

	// The health (0 to 1) of the next Indicator showing the npc's.
	public float ReadHealthIndicator(int id)
	{
		float health = -1f;
		WaitFor(ClientMessageType.Indicator, r =>
		{
			if (r.ReadU8() != (byte)Shared.EffectType.HealthChange || r.ReadU8() != Shared.IndicatorState.PacketUseNPCID || r.ReadVariableInt() != id)
			{
				return false;
			}
			r.ReadF32();
			health = r.ReadF32();
			return true;
		});
		return health;
	}

	public ushort ReadSetBlock(Vector3Int position, double seconds = 30)
	{
		ushort type = 0;
		WaitFor(ClientMessageType.SetBlock, r =>
		{
			if (new Vector3Int(r.ReadVariableInt(), r.ReadVariableInt(), r.ReadVariableInt()) != position)
			{
				return false;
			}
			type = r.ReadVariableUShort();
			return true;
		}, seconds);
		return type;
	}

	// Asks for the stockpile until it is as the test wants it; returns its amounts by type.
	public Dictionary<ushort, int> ReadStockpile(Func<Dictionary<ushort, int>, bool> accept, double seconds = 30)
	{
		Dictionary<ushort, int> amounts = new Dictionary<ushort, int>();
		Stopwatch watch = Stopwatch.StartNew();
		do
		{
			Send(ServerMessageType.RequestSettlersStockpile);
			WaitFor(ClientMessageType.SetStockpile, r =>
			{
				amounts.Clear();
				for (uint count = r.ReadVariableUInt(); count > 0; count--)
				{
					InventoryItem item = new InventoryItem(r);
					amounts[item.Type] = item.Amount;
				}
				return true;
			});
		}
		while (!accept(amounts) && watch.Elapsed.TotalSeconds < seconds);
		Assert.True(accept(amounts), "the stockpile is not as expected in time");
		return amounts;
	}

	public int StockpileAmount(string type)
	{
		int amount;
		return ReadStockpile(a => true).TryGetValue(Type(type), out amount) ? amount : 0;
	}

	public ushort Type(string name)
	{
		return types[name];
	}

	// ReadyForData with the draw distance (the npcs and block changes the player is told of); keeps the item types'
	// numbers; returns where the player is.
	public Vector3Int JoinWorld(int drawDistance = 64)
	{
		Send(ServerMessageType.ReadyForData, b => b.Write(drawDistance));
		WaitFor(ClientMessageType.ItemTypesMapping, r =>
		{
			using (ByteReader mapping = r.ReadCompressed())
			{
				foreach (KeyValuePair<string, JSONNode> type in mapping.ReadJSON().LoopObject())
				{
					types[type.Key] = type.Value.GetAs<ushort>();
				}
			}
			return true;
		});
		Vector3Int position = default(Vector3Int);
		WaitFor(ClientMessageType.PlayerPositionOverride, r => { position = new Vector3Int(r.ReadVector3Single()); return true; });
		return position;
	}

	// Asks for the chunk of the position as the client does before it shows (and builds in) it; waits till it comes.
	public new void RequestChunk(Vector3Int position)
	{
		Vector3Int chunk = position.ToChunk();
		SendChunkRequest(chunk);
		Func<ByteReader, bool> isChunk = r => r.ReadChunkPosition() == chunk;
		Func<ByteReader, bool> isCompressed = r =>
		{
			using (ByteReader runs = r.ReadCompressed())
			{
				return runs.ReadChunkPosition() == chunk;
			}
		};
		WaitFor(new[] { ClientMessageType.ReceiveChunkAir, ClientMessageType.ReceiveChunkUniform, ClientMessageType.ReceiveChunkCompressed }, (type, r) => type == ClientMessageType.ReceiveChunkCompressed ? isCompressed(r) : isChunk(r));
	}

	public new void ChangeBlock(Vector3Int position, ushort type)
	{
		Send(ServerMessageType.ChangeBlock, b =>
		{
			b.Write((byte)0);
			b.Write(position);
			b.Write(type);
			default(Shared.PlayerClickedData).ClickToBytes(b, Shared.PlayerClickedData.ClickType.Right);
		});
	}

	public void MakeArea(string identifier, Vector3Int min, Vector3Int max)
	{
		Send(ServerMessageType.SelectionMade, b =>
		{
			b.Write((ushort)SelectionType.MakeArea);
			b.Write(identifier);
			b.Write(min);
			b.Write(max);
		});
	}

	// A banner three blocks east of the spawn, a bed four south, and (after what else is to be done first) a colonist;
	// returns its first update.
	public NPCUpdate FoundColony(Vector3Int spawn, Action beforeRecruiting = null)
	{
		RequestChunk(spawn);
		ChangeBlock(spawn.Add(3, 0, 0), Type("banner"));
		ChangeBlock(spawn.Add(0, 0, 4), Type("bedx+"));
		WaitFor(ClientMessageType.BedCount, r => r.ReadVariableInt() == 1);
		beforeRecruiting?.Invoke();
		Send(ServerMessageType.RequestNewColonist);
		return ReadNPCUpdate(u => u.ID > 0);
	}
}
