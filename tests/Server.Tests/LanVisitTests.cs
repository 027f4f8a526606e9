using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using General.Networking;
using UnityEngine;
using Welremex;
using Xunit;

// A player's visit to the server started as the README does, over a real LAN connection from this machine.
[Collection("server")]
public class LanVisitTests
{
	/// <summary>
	/// Shared with the other server tests; ServerStartTests and ServerWindowTests use the same
	/// directory.
	/// </summary>
	static string SaveGames => Path.Combine(ServerStartTests.Output, "gamedata", "savegames");

	// A connection from this machine is refused with a wrong password, then taken with the right one as LocalHost; the
	// next ones get ids of their own (1, 2, 3): blacklisted, over MaxPlayerCount, not on the whitelist that /whitelist starts;
	// only LocalHost is saved.
	[Fact]
	public void ConnectionsAreCheckedAndRefused()
	{
		// A world of its own on each run: "test" and 8 hex digits.
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		int port = ServerStartTests.FreePort();
		try
		{
			Directory.CreateDirectory(SaveGames);
			// Id 1 goes to the first connection after LocalHost, so "one" is refused as
			// blacklisted.
			File.WriteAllText(Path.Combine(SaveGames, "blacklist.txt"), "1\n");
			// One player at most, so "two" is over the count while LocalHost stays connected.
			string args = ServerStartTests.LanArgs(world, port) + " +server.password secret +server.maxplayers 1";
			ServerStartTests.RunUntilListening(args, server =>
			{
				using (LanClient wrong = new LanClient(port))
				{
					// The server asks for the password first; a password sent before that request
					// is not what is checked here.
					wrong.ReadUntil(ClientMessageType.RequestPassword).Dispose();
					wrong.Send(ServerMessageType.PasswordClient, b => b.Write("guess"));
					wrong.AssertRefused(ConnectionRefusalReason.InvalidPassword);
				}
				using (LanClient host = new LanClient(port))
				{
					host.ReadUntil(ClientMessageType.RequestPassword).Dispose();
					host.Send(ServerMessageType.PasswordClient, b => b.Write("secret"));
					host.ReadUntil(ClientMessageType.Authorized).Dispose();

					using (LanClient one = new LanClient(port))
					{
						one.AssertRefused(ConnectionRefusalReason.BlackListed);
					}
					using (LanClient two = new LanClient(port))
					{
						two.AssertRefused(ConnectionRefusalReason.MaxPlayerCount);
					}
					// Adding anyone starts the whitelist, so "three", which is not on it, is
					// refused.
					host.Send(ServerMessageType.Chat, b => b.Write("/whitelist add 76561197960265729"));
					// Other chat lines are skipped. If the line never comes, ReadChat throws after
					// the 30 s receive timeout.
					while (!host.ReadChat().StartsWith("Whitelisting 76561197960265729"))
					{
					}
					using (LanClient three = new LanClient(port))
					{
						three.AssertRefused(ConnectionRefusalReason.NotOnWhiteList);
					}
				}
			});
			// Refused connections leave no player file behind.
			Assert.Equal(new[] { "Player.json" }, Directory.GetFiles(Path.Combine(SaveGames, world, "players")).Select(Path.GetFileName)); // none of the refused
		}
		finally
		{
			// These files are shared across the collection and must not reach the next test.
			// File.Delete does not throw for a missing file.
			foreach (string file in new[] { "blacklist.txt", "whitelist.txt", "server.json" })
			{
				File.Delete(Path.Combine(SaveGames, file));
			}
			ServerStartTests.DeleteWorld(world);
		}
	}

	// LocalHost gets the world and its chunks, removes and places blocks that a second connection sees, moves, is hurt,
	// names itself and sets its inventory; after a restart it comes back to its position, health, items and changed chunks.
	[Fact]
	public void PlayerBuildsLeavesAndComesBack()
	{
		ServerStartTests.WithWorld((world, port) =>
		{
			string args = ServerStartTests.LanArgs(world, port);
			// Set during the first run and checked after the restart, so they live outside both
			// lambdas.
			Vector3Int spawn = default(Vector3Int);
			Vector3Int moved = default(Vector3Int);
			ushort dropped = 0;
			ServerStartTests.RunUntilListening(args, server =>
			{
				using (LanClient host = new LanClient(port))
				using (LanClient other = new LanClient(port))
				{
					float health;
					spawn = host.JoinWorld(out health);
					Assert.Equal(100f, health);
					// The block under the spawn is solid, not air (0).
					Assert.NotEqual(0, host.RequestChunk(spawn.Add(0, -1, 0))[spawn.Add(0, -1, 0).ToChunkLocal().Index]);

					// A block is removed by changing it to type 0. The result carries the item it
					// drops.
					host.ChangeBlock(spawn.Add(0, -1, 0), 0);
					using (ByteReader result = host.ReadUntil(ClientMessageType.TryBlockChangeResult))
					{
						Assert.True(result.ReadBool());
						Assert.Equal(1, result.ReadS32());
						InventoryItem drop = new InventoryItem(result);
						Assert.Equal(1, drop.Amount);
						dropped = drop.Type;
					}
					// The second connection is told of the change with a SetBlock.
					Assert.Equal(0, other.ReadSetBlock(spawn.Add(0, -1, 0)));
					host.ChangeBlock(spawn, dropped);
					Assert.True(host.ReadUntil(ClientMessageType.TryBlockChangeResult).ReadBool());
					Assert.Equal(dropped, other.ReadSetBlock(spawn));

					// 3 along x and 1 up from the spawn; it must come back after the restart.
					moved = spawn.Add(3, 1, 0);
					host.Send(ServerMessageType.SendPosition, b => { b.Write(moved.Vector); b.Write(90f); });
					using (ByteReader update = other.ReadUntil(ClientMessageType.NPCPositionUpdate))
					{
						// The id of the moved player.
						update.ReadU16();
						Assert.Equal(moved.Vector, update.ReadVector3Single());
					}
					host.Send(ServerMessageType.DamagePlayer, b => b.Write(40f));
					// 100 - 40 = 60.
					Assert.Equal(60f, host.ReadHealth());
					host.Send(ServerMessageType.SetName, b => b.Write("Alice"));
					using (ByteReader name = other.ReadUntil(ClientMessageType.SetName))
					{
						Assert.Equal(NetworkID.LocalHost, new NetworkID(name));
						Assert.Equal("Alice", name.ReadString());
					}
					// All 8 slots are sent: 5 of the dropped type in the first, then 7 empty ones.
					host.Send(ServerMessageType.SetInventoryData, b =>
					{
						new InventoryItem(dropped, 5).ToBytes(b);
						for (int i = 1; i < 8; i++)
						{
							InventoryItem.Empty.ToBytes(b);
						}
					});
					// Closing the connection makes the server disconnect LocalHost under the name
					// it set.
					host.Dispose();
					while (other.ReadChat() != "Disconnected Alice")
					{
					}
				}
			});
			Assert.True(File.Exists(Path.Combine(SaveGames, world, "players", "Player.json")));

			ServerStartTests.RunUntilListening(args, server =>
			{
				using (LanClient host = new LanClient(port))
				{
					float health;
					Assert.Equal(moved, host.JoinWorld(out health));
					// Health may be up to 10 above the 60 it was left with.
					Assert.InRange(health, 60f, 70f);
					host.Send(ServerMessageType.RequestInventoryData);
					using (ByteReader inventory = host.ReadUntil(ClientMessageType.SetInventory))
					{
						InventoryItem first = new InventoryItem(inventory);
						Assert.Equal(dropped, first.Type);
						Assert.Equal(5, first.Amount);
					}
					Assert.Equal(dropped, host.RequestChunk(spawn)[spawn.ToChunkLocal().Index]);
					// The removed block stays air after the restart.
					Assert.Equal(0, host.RequestChunk(spawn.Add(0, -1, 0))[spawn.Add(0, -1, 0).ToChunkLocal().Index]);
				}
			});
		});
	}

	// A singleplayer server connects to the client that launched it; it saves and quits on QuitServer, and when the
	// launching process (+parentprocess) ends.
	[Fact]
	public void SingleplayerServerQuitsWithItsClient()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		try
		{
			// Both ways of quitting use one world, so the second run loads what the first saved.
			foreach (bool byMessage in new[] { true, false })
			{
				// A sleeping process plays the launching client. Its pid goes to +parentprocess so
				// killing it can end the server.
				using (Process parent = Process.Start("sleep", "600"))
				{
					// Roles are turned round here: the singleplayer server connects out to this
					// listener. Port 0 lets the OS pick one.
					TcpListener clientSide = new TcpListener(IPAddress.Loopback, 0);
					clientSide.Start();
					int port = ((IPEndPoint)clientSide.LocalEndpoint).Port;
					using (Process server = ServerStartTests.Start(string.Format("+server.world {0} +server.networktype Singleplayer +server.clientspport {1} +parentprocess {2}", world, port, parent.Id)))
					{
						// Stdout is drained while the server runs so a full pipe cannot stall it.
						// It is checked for "Saved world" afterwards.
						System.Threading.Tasks.Task<string> output = server.StandardOutput.ReadToEndAsync();
						try
						{
							// Poll takes microseconds: 90,000,000 µs is 90 s.
							Assert.True(clientSide.Server.Poll(90000000, SelectMode.SelectRead), "the server did not connect");
							using (LanClient client = new LanClient(clientSide.AcceptTcpClient()))
							{
								if (byMessage)
								{
									client.Send(ServerMessageType.QuitServer);
								}
								else
								{
									parent.Kill();
								}
								Assert.True(server.WaitForExit(60000), "the server did not quit");
							}
							Assert.Contains("Saved world", output.Result);
						}
						finally
						{
							// Whatever failed, neither process is left running.
							if (!server.HasExited)
							{
								server.Kill();
							}
							if (!parent.HasExited)
							{
								parent.Kill();
							}
							clientSide.Stop();
						}
					}
				}
			}
		}
		finally
		{
			ServerStartTests.DeleteWorld(world);
		}
	}
}

// A player's connection as the client frames it over LAN: each message its length (int), then its bytes.
class LanClient : IDisposable
{
	/// <summary>
	/// Each frame is an int length counting the 2-byte type and the payload, not the length itself.
	/// </summary>
	readonly TcpClient client;
	readonly BinaryReader reader;
	readonly BinaryWriter writer;

	public LanClient(int port) : this(new TcpClient(IPAddress.Loopback.ToString(), port))
	{
	}

	public LanClient(TcpClient client)
	{
		this.client = client;
		// A read waits at most 30 s, then throws, so a missing message fails the test instead of
		// hanging it.
		client.ReceiveTimeout = 30000;
		reader = new BinaryReader(client.GetStream());
		writer = new BinaryWriter(client.GetStream());
	}

	public void Send(ServerMessageType type, Action<ByteBuilder> write = null)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(type);
			write?.Invoke(builder);
			byte[] message = builder.ToArray();
			writer.Write(message.Length);
			writer.Write(message);
		}
	}

	// Skips other messages; the reader stands after the type.
	public ByteReader ReadUntil(ClientMessageType type)
	{
		// Offset 2 skips the ushort type.
		return ByteReader.Get(ReadMessage(type), 2);
	}

	// The next message the server sent, whole.
	protected byte[] ReadFrame()
	{
		// ReadInt32 throws EndOfStreamException once the server has closed the connection;
		// AssertRefused counts on that.
		return reader.ReadBytes(reader.ReadInt32());
	}

	// Whether a message has arrived that is not read yet.
	protected bool HasData
	{
		get { return client.Available > 0; }
	}

	byte[] ReadMessage(params ClientMessageType[] types)
	{
		while (true)
		{
			byte[] message = ReadFrame();
			// The first two bytes are the message type.
			if (Array.IndexOf(types, (ClientMessageType)BitConverter.ToUInt16(message, 0)) >= 0)
			{
				return message;
			}
		}
	}

	public string ReadChat()
	{
		using (ByteReader chat = ReadUntil(ClientMessageType.Chat))
		{
			// One byte comes before the text and is skipped.
			chat.ReadU8();
			return chat.ReadString();
		}
	}

	public void AssertRefused(ConnectionRefusalReason reason)
	{
		using (ByteReader refused = ReadUntil(ClientMessageType.ConnectionRefused))
		{
			Assert.Equal(reason, (ConnectionRefusalReason)refused.ReadU16());
		}
		// After a refusal the server closes the connection, so nothing more can be read.
		Assert.Throws<EndOfStreamException>(() => ReadUntil(ClientMessageType.Authorized));
	}

	// ReadyForData with a draw distance; the world's data comes, then where the player is and its health.
	public Vector3Int JoinWorld(out float health)
	{
		// 64 is the draw distance.
		Send(ServerMessageType.ReadyForData, b => b.Write(64));
		ReadUntil(ClientMessageType.ItemTypes).Dispose();
		using (ByteReader position = ReadUntil(ClientMessageType.PlayerPositionOverride))
		{
			// SetHealth must come after PlayerPositionOverride; anything before it would be
			// skipped by ReadUntil.
			health = ReadHealth();
			return new Vector3Int(position.ReadVector3Single());
		}
	}

	public float ReadHealth()
	{
		using (ByteReader health = ReadUntil(ClientMessageType.SetHealth))
		{
			return health.ReadF32();
		}
	}

	// Asks for one chunk, as the client asks for those it shows.
	protected void SendChunkRequest(Vector3Int chunk)
	{
		Send(ServerMessageType.RequestChunks, b =>
		{
			using (ByteBuilder positions = ByteBuilder.Get())
			{
				// A count of 1, then the one position, sent compressed.
				positions.WriteVariable(1u);
				positions.WriteChunkPosition(chunk);
				b.WriteCompressed(positions);
			}
		});
	}

	// The blocks of the chunk holding the position, by their index in it.
	public ushort[] RequestChunk(Vector3Int position)
	{
		Vector3Int chunk = position.ToChunk();
		SendChunkRequest(chunk);
		// One entry per block index in the chunk, as ToChunkLocal().Index gives it.
		ushort[] blocks = new ushort[4096];
		using (ByteReader message = ByteReader.Get(ReadMessage(ClientMessageType.ReceiveChunkAir, ClientMessageType.ReceiveChunkUniform, ClientMessageType.ReceiveChunkCompressed), 0))
		{
			ClientMessageType type = message.ReadClientMessageType();
			if (type != ClientMessageType.ReceiveChunkCompressed)
			{
				Assert.Equal(chunk, message.ReadChunkPosition());
				// An air chunk carries no type and is all 0. A uniform one carries the single type
				// it is filled with.
				Array.Fill(blocks, type == ClientMessageType.ReceiveChunkAir ? (ushort)0 : message.ReadVariableUShort());
				return blocks;
			}
			using (ByteReader runs = message.ReadCompressed())
			{
				Assert.Equal(chunk, runs.ReadChunkPosition());
				// Runs of type then count until all 4096 are filled, e.g. (0, 4000) then (3, 96).
				for (int i = 0; i < blocks.Length;)
				{
					ushort block = runs.ReadVariableUShort();
					for (uint count = runs.ReadVariableUInt(); count > 0; count--)
					{
						blocks[i++] = block;
					}
				}
			}
		}
		return blocks;
	}

	public void ChangeBlock(Vector3Int position, ushort type)
	{
		Send(ServerMessageType.ChangeBlock, b =>
		{
			b.Write((byte)0);
			b.Write(position);
			b.Write(type);
			default(Shared.PlayerClickedData).ClickToBytes(b, Shared.PlayerClickedData.ClickType.Left);
		});
	}

	// The type a SetBlock of the position gives.
	public ushort ReadSetBlock(Vector3Int position)
	{
		// SetBlocks for other positions are skipped.
		while (true)
		{
			using (ByteReader block = ReadUntil(ClientMessageType.SetBlock))
			{
				// C# evaluates arguments left to right, so the three reads are x, y, z in order.
				if (position == new Vector3Int(block.ReadVariableInt(), block.ReadVariableInt(), block.ReadVariableInt()))
				{
					return block.ReadVariableUShort();
				}
			}
		}
	}

	public void Dispose()
	{
		client.Close();
	}
}
