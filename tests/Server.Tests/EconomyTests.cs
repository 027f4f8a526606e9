using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using General.Networking;
using Welremex;
using Welremex.JSON;
using Xunit;

// The economy of a LAN player on the server started as the README does: stockpile and inventory, crafting limits and
// the colonists that craft by them, research, and the data a client asks for (file table, files, locale, NPC types).
[Collection("server")]
public class EconomyTests
{
	// A new player has the initial settings' inventory (a banner) and stockpile (100 bread); it drops the banner from its
	// inventory into the stockpile, takes 30 bread out, drops 10 of them back while dragging the rest, and puts those in
	// its inventory. After a restart both are as it left them, and a new player of the loaded world gets the initial settings too.
	[Fact]
	public void ItemsMoveBetweenInventoryAndStockpileAndStay()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					// Slot 0 holds the initial settings' banner.
					Assert.Equal(new InventoryItem(host.Type("banner"), 1), host.RequestInventory()[0]);
					// The banner leaves the inventory before it is added to the stockpile.
					host.SetInventory(InventoryItem.Empty);
					host.Send(ServerMessageType.AddStockpile, b => { b.Write(host.Type("banner")); b.Write(1); });
					Assert.Equal(InventoryItem.Empty, host.ReadGrabbing());
					host.Send(ServerMessageType.RemoveStockpileForMe, b => { b.Write(host.Type("bread")); b.Write(30); });
					Assert.Equal(new InventoryItem(host.Type("bread"), 30), host.ReadGrabbing());
					// 10 bread go back to the stockpile and the other 20 stay dragged, which the
					// grabbing answer shows.
					host.Send(ServerMessageType.AddStockpileWithCallback, b =>
					{
						b.Write(host.Type("bread"));
						b.Write(10);
						b.Write(host.Type("bread"));
						b.Write(20);
					});
					Assert.Equal(new InventoryItem(host.Type("bread"), 20), host.ReadGrabbing());
					host.SetInventory(new InventoryItem(host.Type("bread"), 20));
					Assert.Equal(new InventoryItem(host.Type("bread"), 20), host.RequestInventory()[0]);
					host.Send(ServerMessageType.RequestSettlersStockpile);
					// 100 − 30 + 10 = 80 bread.
					host.WaitForStockpile("bread", 80);
					Assert.Equal(1, host.StockpileAmount("banner"));
				}
			});
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					Assert.Equal(new InventoryItem(host.Type("bread"), 20), host.RequestInventory()[0]);
					host.Send(ServerMessageType.RequestSettlersStockpile);
					host.WaitForStockpile("bread", 80);
					Assert.Equal(1, host.StockpileAmount("banner"));
					// A second player sees 100 bread while the host has 80, so each player has its
					// own stockpile.
					using (EconomyClient other = new EconomyClient(port))
					{
						other.JoinWorld();
						Assert.Equal(new InventoryItem(other.Type("banner"), 1), other.RequestInventory()[0]);
						other.Send(ServerMessageType.RequestSettlersStockpile);
						other.WaitForStockpile("bread", 100);
					}
				}
			});
		});
	}

	// The workbench's crafter makes crates until the limit the player set (2; science bags 0) and takes no more planks
	// than that needs. After a restart the limits read back and the crafter, back at its workbench, makes one more crate
	// when the limit is raised; a limit set back to its default stays so after the next restart.
	[Fact]
	public void CrafterHonoursTheCraftingLimits()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					Vector3Int spawn = host.JoinWorld();
					host.Send(ServerMessageType.Chat, b => b.Write("/loot planks 20"));
					host.WaitForStockpile("planks", 20);
					host.SetLimit("workbench.crate", 2);
					// A limit of 0 with priority 5.
					host.SetLimit("workbench.sciencebagbasic", 0, 5);
					host.FoundColony(spawn, "workbench");
					host.WaitForStockpile("crate", 2, 90);
					// 20 − 12 = 8 planks for 2 crates, 4 per crate; the third crate below brings
					// them to 8.
					Assert.Equal(12, host.StockpileAmount("planks"));
				}
			});
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					Dictionary<string, (int, int)> limits = host.RequestLimits("workbench");
					Assert.Equal((2, 0), limits["workbench.crate"]);
					Assert.Equal((0, 5), limits["workbench.sciencebagbasic"]);
					Assert.False(limits.ContainsKey("workbench.bed")); // unlocked by research only
					host.SetLimit("workbench.crate", 3);
					host.WaitForStockpile("crate", 3, 90);
					Assert.Equal(8, host.StockpileAmount("planks"));
					// 2,000,000,000 still fits in an int32 (the maximum is 2,147,483,647).
					host.SetLimit("workbench.crate", 2000000000);
					Assert.Equal((2000000000, 0), host.RequestLimits("workbench")["workbench.crate"]);
				}
			});
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					Dictionary<string, (int, int)> limits = host.RequestLimits("workbench");
					Assert.Equal((2000000000, 0), limits["workbench.crate"]);
					Assert.Equal((0, 5), limits["workbench.sciencebagbasic"]);
				}
			});
		});
	}

	// The player selects a research; its scientist uses a science bag from the stockpile for each iteration at the
	// science lab, completes it, and the crafting recipe it unlocks joins the workbench's limits. A research whose
	// dependency is not done cannot be selected. After a restart the progress is there, and completing the next
	// research unlocks a player's recipe.
	[Fact]
	public void ResearchCompletesAndUnlocksItsRecipe()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					Vector3Int spawn = host.JoinWorld();
					// "iterations:dependency,...": the bed needs 2 iterations and nothing else;
					// the torch also needs the bed done.
					Assert.Equal("2:", host.Researchables["welremex.baseresearch.bed"]);
					Assert.Equal("2:welremex.baseresearch.bed,", host.Researchables["welremex.baseresearch.torch"]);
					host.Send(ServerMessageType.Chat, b => b.Write("/loot sciencebagbasic 3"));
					host.WaitForStockpile("sciencebagbasic", 3);
					// The torch's dependency is not done, so selecting it must leave the bed as
					// the active research.
					host.Send(ServerMessageType.SetSelectedResearch, b => b.Write("welremex.baseresearch.torch"));
					host.Send(ServerMessageType.SetSelectedResearch, b => b.Write("welremex.baseresearch.bed"));
					Assert.Equal("welremex.baseresearch.bed", host.ReadResearch()["active"]);
					host.FoundColony(spawn, "sciencelab");
					// Completion is seen only in chat, and Chat is checked after each message.
					Assert.True(host.Pump((type, r) => host.Chat.Contains("You've completed some research!"), 90), "the research was not completed");
					Assert.True(host.RequestLimits("workbench").ContainsKey("workbench.bed"));
					host.Send(ServerMessageType.SetSelectedResearch, b => b.Write("welremex.baseresearch.torch"));
					// Each ReadResearch waits for the next state and fails after 60 s; the torch
					// is missing, so null, until it shows up.
					while (host.ReadResearch(60).GetValueOrDefault("welremex.baseresearch.torch") != "1")
					{
					}
				}
			});
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					Assert.True(host.RequestLimits("workbench").ContainsKey("workbench.bed"));
					host.Send(ServerMessageType.RequestResearchData);
					Dictionary<string, string> research = host.ReadResearch();
					Assert.Equal("2", research["welremex.baseresearch.bed"]);
					Assert.Equal("1", research["welremex.baseresearch.torch"]);
					Assert.Equal("welremex.baseresearch.torch", research["active"]);
					// One more science bag for the torch's iteration; its recipe then appears
					// among the craftables.
					host.Send(ServerMessageType.Chat, b => b.Write("/loot sciencebagbasic 1"));
					host.WaitFor(ClientMessageType.SendPlayerCraftables, r => host.ReadCraftables(r).Contains(host.Type("torch")), 90);
				}
			});
		});
	}

	// A client gets the file table (the icons and textures the server registered, each with the hash of its bytes and
	// path), a file it lacks in its parts, the locale it asks for (en-US when it has no such locale), and the NPC types
	// of gamedata/npctypes.json.
	[Fact]
	public void ClientGetsFileTableFileLocaleAndNPCTypes()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (EconomyClient host = new EconomyClient(port))
				{
					host.JoinWorld();
					Dictionary<string, string> table = new Dictionary<string, string>();
					host.Send(ServerMessageType.RequestFileTable);
					host.WaitFor(ClientMessageType.FileTable, r =>
					{
						using (ByteReader files = r.ReadCompressed())
						{
							// An int32 count, then per file a skipped byte, the hash and the path.
							for (int count = files.ReadS32(); count > 0; count--)
							{
								files.ReadU8();
								string hash = files.ReadString();
								table[files.ReadString()] = hash;
							}
						}
						return true;
					});
					// The table's key keeps the leading "./".
					string icon = "./gamedata/textures/icons/error.png";
					Assert.Contains("gamedata/textures/materials/npc/base_npc_albedo.png", table.Keys);
					byte[] bytes = File.ReadAllBytes(Path.Combine(ServerStartTests.Output, icon));
					// The hash is MD5 over the file's bytes followed by the path's UTF-8 bytes;
					// Convert.ToHexString gives uppercase hex.
					byte[] hashed = new byte[bytes.Length + System.Text.Encoding.UTF8.GetByteCount(icon)];
					bytes.CopyTo(hashed, 0);
					System.Text.Encoding.UTF8.GetBytes(icon).CopyTo(hashed, bytes.Length);
					Assert.Equal(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(hashed)), table[icon]);

					// An int32 count of hashes, then the hashes.
					host.Send(ServerMessageType.ReceiveUnknownHashes, b => { b.Write(1); b.Write(table[icon]); });
					host.WaitFor(ClientMessageType.CachedFile, r =>
					{
						Assert.Equal(1u, r.ReadVariableUInt());
						Assert.Equal(table[icon], r.ReadString());
						Assert.Equal(0u, r.ReadVariableUInt());
						byte[] data = new byte[r.ReadVariableUInt()];
						r.ReadBytes(data, 0, data.Length);
						// The data sent is the same buffer as the one hashed: the file's bytes and
						// then its path.
						Assert.Equal(hashed, data);
						return true;
					});

					// xx-XX has no locale, so it must come back as en-US.
					foreach (string locale in new[] { "en-US", "xx-XX" })
					{
						host.Send(ServerMessageType.LocalizationRequest, b => b.Write(locale));
						host.WaitFor(ClientMessageType.Translation, r =>
						{
							using (ByteReader translation = r.ReadCompressed())
							{
								Assert.Equal("en-US", translation.ReadString());
								Assert.Equal("Maximum", translation.ReadJSON()["sentences"].GetAs<string>("settingsmenu.qualitymaximum"));
							}
							return true;
						});
					}

					host.Send(ServerMessageType.RequestNPCTypes);
					host.WaitFor(ClientMessageType.NPCTypes, r =>
					{
						using (ByteReader types = r.ReadCompressed())
						{
							Assert.Equal("gamedata/textures/materials/npc/base_npc_albedo.png", types.ReadString());
							// Two strings between the texture and the count are skipped.
							types.ReadString();
							types.ReadString();
							Assert.Equal(JSON.Deserialize(Path.Combine(ServerStartTests.Output, "gamedata", "npctypes.json")).ChildCount, types.ReadS32());
						}
						return true;
					});
				}
			});
		});
	}
}

// A LAN player's connection that reads every message the server sends, keeping the item types it named, its stockpile
// and the chat.
sealed class EconomyClient : LanClient
{
	readonly Dictionary<string, ushort> types = new Dictionary<string, ushort>();
	readonly Dictionary<ushort, int> stockpile = new Dictionary<ushort, int>();
	public readonly List<string> Chat = new List<string>();
	// The researchables the server sent with the world: key, then iterations and dependencies as "2:dependency,...".
	public readonly Dictionary<string, string> Researchables = new Dictionary<string, string>();

	public EconomyClient(int port) : base(port)
	{
	}

	// Reads messages until one is accepted (true) or the time is up (false); keeps the chat and the stockpile.
	public bool Pump(Func<ClientMessageType, ByteReader, bool> accept, double seconds = 30)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (watch.Elapsed.TotalSeconds < seconds)
		{
			// Polling HasData lets the time run out and return false while nothing arrives.
			if (!HasData)
			{
				System.Threading.Thread.Sleep(5);
				continue;
			}
			byte[] message = ReadFrame();
			ClientMessageType got = (ClientMessageType)BitConverter.ToUInt16(message, 0);
			// This first reader only updates the kept chat, researchables and stockpile, before
			// accept runs.
			using (ByteReader data = ByteReader.Get(message, 2))
			{
				if (got == ClientMessageType.Chat)
				{
					data.ReadU8();
					Chat.Add(data.ReadString());
				}
				else if (got == ClientMessageType.ResearchData)
				{
					using (ByteReader list = data.ReadCompressed())
					{
						for (uint count = list.ReadVariableUInt(); count > 0; count--)
						{
							string key = list.ReadString();
							// After the key a string is skipped, then the iterations, the item
							// list (skipped) and the dependencies.
							list.ReadString();
							string value = list.ReadVariableUInt() + ":";
							for (uint items = list.ReadVariableUInt(); items > 0; items--)
							{
								new InventoryItem(list);
							}
							for (uint dependencies = list.ReadVariableUInt(); dependencies > 0; dependencies--)
							{
								value += list.ReadString() + ",";
							}
							Researchables[key] = value;
						}
					}
				}
				else if (got == ClientMessageType.SetStockpile)
				{
					// Each SetStockpile replaces the whole kept stockpile.
					stockpile.Clear();
					for (uint count = data.ReadVariableUInt(); count > 0; count--)
					{
						stockpile[data.ReadVariableUShort()] = (int)data.ReadVariableUInt();
					}
				}
			}
			// A fresh reader, so accept reads from the start of the data whatever the bookkeeping
			// read.
			using (ByteReader data = ByteReader.Get(message, 2))
			{
				if (accept(got, data))
				{
					return true;
				}
			}
		}
		return false;
	}

	// Reads messages until one of the type that the test accepts; the reader stands after the type.
	public void WaitFor(ClientMessageType type, Func<ByteReader, bool> accept, double seconds = 30)
	{
		Assert.True(Pump((got, data) => got == type && accept(data), seconds), "no " + type + " in time");
	}

	public ushort Type(string name)
	{
		return types[name];
	}

	public int StockpileAmount(string name)
	{
		int amount;
		return stockpile.TryGetValue(types[name], out amount) ? amount : 0;
	}

	public void WaitForStockpile(string name, int amount, double seconds = 30)
	{
		// The stockpile is updated before accept runs, so the SetStockpile bringing the amount is
		// itself accepted.
		Assert.True(Pump((got, data) => StockpileAmount(name) == amount, seconds), "the stockpile did not get " + amount + " " + name);
	}

	// ReadyForData; keeps the item types' numbers; returns where the player is.
	public Vector3Int JoinWorld()
	{
		// The draw distance is always 64 here.
		Send(ServerMessageType.ReadyForData, b => b.Write(64));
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

	public InventoryItem[] RequestInventory()
	{
		// Eight slots, as SetInventory sends.
		InventoryItem[] slots = new InventoryItem[8];
		Send(ServerMessageType.RequestInventoryData);
		WaitFor(ClientMessageType.SetInventory, r =>
		{
			for (int i = 0; i < slots.Length; i++)
			{
				slots[i] = new InventoryItem(r);
			}
			return true;
		});
		return slots;
	}

	// The inventory as the client sends it on a change: the first slot, the others empty.
	public void SetInventory(InventoryItem first)
	{
		Send(ServerMessageType.SetInventoryData, b =>
		{
			first.ToBytes(b);
			for (int i = 1; i < 8; i++)
			{
				InventoryItem.Empty.ToBytes(b);
			}
		});
	}

	// What the stockpile gives the client to drag.
	public InventoryItem ReadGrabbing()
	{
		InventoryItem item = InventoryItem.Empty;
		WaitFor(ClientMessageType.SetStockpileGrabbing, r => { item = new InventoryItem(r); return true; });
		return item;
	}

	// The limit and priority of each recipe of the limit type.
	public Dictionary<string, (int, int)> RequestLimits(string limitType)
	{
		Dictionary<string, (int, int)> limits = new Dictionary<string, (int, int)>();
		Send(ServerMessageType.TryGetLimits, b => b.Write(limitType));
		WaitFor(ClientMessageType.Limits, r =>
		{
			using (ByteReader list = r.ReadCompressed())
			{
				for (uint count = list.ReadVariableUInt(); count > 0; count--)
				{
					string name = list.ReadString();
					// Two item lists per recipe are skipped before the limit and the priority.
					for (int part = 0; part < 2; part++)
					{
						for (uint items = list.ReadVariableUInt(); items > 0; items--)
						{
							new InventoryItem(list);
						}
					}
					limits[name] = (list.ReadVariableInt(), list.ReadVariableInt());
				}
			}
			return true;
		});
		return limits;
	}

	// The next research state: each research's progress by key, and the active one's key as "active".
	public Dictionary<string, string> ReadResearch(double seconds = 30)
	{
		Dictionary<string, string> research = new Dictionary<string, string>();
		WaitFor(ClientMessageType.PlayerResearchState, r =>
		{
			using (ByteReader state = r.ReadCompressed())
			{
				// The first byte is skipped; each entry starts with a kind byte, where 0 ends the
				// list and 1 marks the active research.
				state.ReadU8();
				for (byte kind = state.ReadU8(); kind != 0; kind = state.ReadU8())
				{
					string key = state.ReadString();
					research[key] = state.ReadVariableUInt().ToString();
					if (kind == 1)
					{
						research["active"] = key;
					}
				}
			}
			return true;
		}, seconds);
		return research;
	}

	// The result types of the player's craftables.
	public List<ushort> ReadCraftables(ByteReader data)
	{
		List<ushort> results = new List<ushort>();
		using (ByteReader recipes = data.ReadCompressed())
		{
			for (uint count = recipes.ReadVariableUInt(); count > 0; count--)
			{
				// Each recipe is its result item, then an item list that is skipped.
				results.Add(new InventoryItem(recipes).Type);
				for (uint items = recipes.ReadVariableUInt(); items > 0; items--)
				{
					new InventoryItem(recipes);
				}
			}
		}
		return results;
	}

	// Founds a colony near the position: a banner, a bed, a crate and the job block, then recruits a colonist, who takes
	// the job.
	public void FoundColony(Vector3Int spawn, string jobBlock)
	{
		Place(spawn.Add(3, 0, 0), "banner");
		// Here the bed is three blocks south and the job block stands beside a crate west of the
		// spawn.
		Place(spawn.Add(0, 0, 3), "bedx+");
		Place(spawn.Add(-2, 0, 0), "crate");
		Place(spawn.Add(-2, 0, -2), jobBlock);
		Send(ServerMessageType.RequestNewColonist);
	}

	public void SetLimit(string recipe, int limit, int priority = 0)
	{
		Send(ServerMessageType.SetLimits, b => { b.Write(recipe); b.Write(limit); b.Write(priority); });
	}

	// Places the block on the ground of the position's column (the first air block above a solid one).
	public void Place(Vector3Int position, string type)
	{
		Vector3Int at = position;
		// Climbs out of solid blocks, then sinks to the air block resting on a solid one; each
		// step is a chunk round trip.
		while (BlockAt(at) != 0)
		{
			at = at.Add(0, 1, 0);
		}
		while (BlockAt(at.Add(0, -1, 0)) == 0)
		{
			at = at.Add(0, -1, 0);
		}
		Send(ServerMessageType.ChangeBlock, b =>
		{
			b.Write((byte)0);
			b.Write(at);
			b.Write(types[type]);
			default(Shared.PlayerClickedData).ClickToBytes(b, Shared.PlayerClickedData.ClickType.Right);
		});
		// Fails when the server refuses the placement.
		WaitFor(ClientMessageType.TryBlockChangeResult, r => { Assert.True(r.ReadBool(), "could not place " + type); return true; });
	}

	ushort BlockAt(Vector3Int position)
	{
		Vector3Int chunk = position.ToChunk();
		SendChunkRequest(chunk);
		int index = position.ToChunkLocal().Index;
		ushort block = 0;
		Assert.True(Pump((type, data) =>
		{
			if (type == ClientMessageType.ReceiveChunkAir || type == ClientMessageType.ReceiveChunkUniform)
			{
				if (data.ReadChunkPosition() != chunk)
				{
					return false;
				}
				// An air chunk is all 0; a uniform chunk holds one type.
				block = type == ClientMessageType.ReceiveChunkAir ? (ushort)0 : data.ReadVariableUShort();
				return true;
			}
			if (type != ClientMessageType.ReceiveChunkCompressed)
			{
				return false;
			}
			using (ByteReader runs = data.ReadCompressed())
			{
				if (runs.ReadChunkPosition() != chunk)
				{
					return false;
				}
				// Runs are a type and then a length; the block is the run that reaches past index.
				// With runs (5, 10), (0, 20) and index 12, i goes 10, then 30, so the block is 0.
				for (int i = 0; i <= index;)
				{
					block = runs.ReadVariableUShort();
					i += (int)runs.ReadVariableUInt();
				}
			}
			return true;
		}), "no chunk " + chunk);
		return block;
	}
}
