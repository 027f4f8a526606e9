using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Welremex.JSON;
using Xunit;

// Starts the server program as the README does, through UnityWrapper, on this machine only. The server tests run one
// after another: they share the test output's gamedata/savegames (server.json, the black- and whitelist).
[Collection("server")]
public class ServerStartTests
{
	/// <summary>
	/// Process.Kill would end the server without its quit hooks. SIGINT, as Ctrl-C, lets it save
	/// and exit with 0. This needs libc, so not Windows.
	/// </summary>
	[DllImport("libc", SetLastError = true)]
	static extern int kill(int pid, int sig);

	const int SIGINT = 2;

	internal static string Output => Path.GetDirectoryName(typeof(UnityWrapper).Assembly.Location);

	/// <summary>
	/// The OS picks an unused port. The listener is stopped so the server can bind it.
	/// </summary>
	internal static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	internal static Process Start(string args)
	{
		// The working directory is the output, where gamedata and savegames are kept.
		ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(Output, "colonyserver.dll") + " " + args)
		{
			RedirectStandardOutput = true,
			RedirectStandardInput = true,
			WorkingDirectory = Output,
		};
		return Process.Start(info);
	}

	// Runs the server until it says it listens, does what is asked, then stops it with Ctrl-C; returns what it printed.
	internal static string RunUntilListening(string args, Action<Process> whileListening = null)
	{
		using (Process server = Start(args))
		{
			StringBuilder output = new StringBuilder();
			string line;
			do
			{
				// Waiting with a timeout makes a silent server fail after 90 s instead of blocking
				// the test.
				System.Threading.Tasks.Task<string> read = server.StandardOutput.ReadLineAsync();
				Assert.True(read.Wait(TimeSpan.FromSeconds(90)), "the server did not listen in time");
				line = read.Result;
				// A null line means stdout was closed: the server ended.
				Assert.True(line != null, "the server stopped before listening:\n" + output);
				output.AppendLine(line);
			}
			while (!line.Contains("Listening for LAN players"));
			// The rest of the output keeps being read while the test runs and is returned with the
			// first part.
			System.Threading.Tasks.Task<string> rest = server.StandardOutput.ReadToEndAsync();
			try
			{
				whileListening?.Invoke(server);
			}
			finally
			{
				// Stopped in finally so a failing test does not leave the server running.
				kill(server.Id, SIGINT);
				Assert.True(server.WaitForExit(90000), "the server did not stop on Ctrl-C");
			}
			// Exit code 0 means the quit hooks completed on Ctrl-C.
			Assert.Equal(0, server.ExitCode);
			return output + rest.Result;
		}
	}

	// The README's LAN server on this machine, on the world and port.
	internal static string LanArgs(string world, int port)
	{
		return string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, port);
	}

	// Runs the test on a new world and a free port, and deletes the world afterwards.
	internal static void WithWorld(Action<string, int> test)
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		try
		{
			test(world, FreePort());
		}
		finally
		{
			DeleteWorld(world);
		}
	}

	internal static void DeleteWorld(string world)
	{
		string save = Path.Combine(Output, "gamedata", "savegames", world);
		if (Directory.Exists(save))
		{
			Directory.Delete(save, true);
		}
	}

	// A LAN player's messages go through NetworkLocal's frames and NetworkWrapper to their handlers (a heartbeat, and
	// a chat line that CommandManager hands to its command, the stockpile's requests), and the answers come back.
	[Fact]
	public void LanPlayerMessagesAreAnswered()
	{
		WithWorld((world, port) =>
		{
			RunUntilListening(LanArgs(world, port), server =>
			{
				using (TcpClient client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					client.ReceiveTimeout = 30000;
					BinaryWriter writer = new BinaryWriter(client.GetStream());
					BinaryReader reader = new BinaryReader(client.GetStream());
					Func<General.Networking.ClientMessageType, byte[]> readUntil = type =>
					{
						while (true)
						{
							byte[] message = reader.ReadBytes(reader.ReadInt32());
							if (BitConverter.ToUInt16(message, 0) == (ushort)type)
							{
								return message;
							}
						}
					};

					// 10 = 2 for the type + 8 for the double, which the heartbeat sends back at
					// offset 2.
					writer.Write(10);
					writer.Write((ushort)General.Networking.ServerMessageType.ReceiveHeartBeat);
					writer.Write(1234.5);
					Assert.Equal(1234.5, BitConverter.ToDouble(readUntil(General.Networking.ClientMessageType.HeartBeat), 2));

					// 7 = 2 for the type + 1 length byte + 4 for "/tps". BinaryWriter prefixes a
					// string with its length, one byte below 128.
					writer.Write(7);
					writer.Write((ushort)General.Networking.ServerMessageType.Chat);
					writer.Write("/tps");
					string text;
					do
					{
						byte[] chat = readUntil(General.Networking.ClientMessageType.Chat);
						// Byte 2 is skipped, as ReadChat does. Byte 3 is the length, which holds
						// for a text under 128 bytes.
						text = System.Text.Encoding.UTF8.GetString(chat, 4, chat[3]);
					}
					while (!text.StartsWith("Ticks per second"));

					// the stockpile starts with the initial settings' 100 bread; a grab takes at most what is there
					writer.Write(2);
					// 2: the type alone, with no payload.
					writer.Write((ushort)General.Networking.ServerMessageType.RequestSettlersStockpile);
					ushort bread;
					using (Welremex.ByteReader pile = Welremex.ByteReader.Get(readUntil(General.Networking.ClientMessageType.SetStockpile), 2))
					{
						// One kind of item in the stockpile.
						Assert.Equal(1u, pile.ReadVariableUInt());
						bread = pile.ReadVariableUShort();
						Assert.Equal(100u, pile.ReadVariableUInt());
					}
					// 8 = 2 for the type + 2 for the item type + 4 for the amount.
					writer.Write(8);
					writer.Write((ushort)General.Networking.ServerMessageType.RemoveStockpileForMe);
					writer.Write(bread);
					writer.Write(150);
					using (Welremex.ByteReader grabbed = Welremex.ByteReader.Get(readUntil(General.Networking.ClientMessageType.SetStockpileGrabbing), 2))
					{
						Assert.Equal(bread, grabbed.ReadVariableUShort());
						// 150 were asked for, but only the 100 there are given.
						Assert.Equal(100u, grabbed.ReadVariableUInt());
					}
					writer.Write(2);
					writer.Write((ushort)General.Networking.ServerMessageType.RequestSettlersStockpile);
					// An empty stockpile gives a count of 0 right after the type.
					Assert.Equal(0, readUntil(General.Networking.ClientMessageType.SetStockpile)[2]);
				}
			});
		});
	}

	[Fact]
	public void NewWorldIsGeneratedListensAndSavesThenLoadsAgain()
	{
		WithWorld((world, port) =>
		{
			string save = Path.Combine(Output, "gamedata", "savegames", world);
			string args = LanArgs(world, port);
			// The seed is given only on the first run and is stored as SeedA; the second run must
			// keep it.
			string first = RunUntilListening(args + " +server.seed 4242");
			Assert.Contains("Listening for LAN players on 127.0.0.1:" + port, first);
			// the quit hooks by priority: players off, the world saved, and the lock let go last
			int disconnected = first.IndexOf("Quitting: Disconnecting all players"), saved = first.IndexOf("Saved world");
			Assert.True(0 <= disconnected && disconnected < saved && saved < first.IndexOf("Quitting: Exiting server lock"), first);
			Assert.Equal(4242, JSON.Deserialize(Path.Combine(save, "settings.json")).GetAs<int>("SeedA"));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(save, "regions"), "*.csregion"));

			string second = RunUntilListening(args);
			// The second run loads the saved world rather than generating one.
			Assert.Contains("Loaded 0 crate blocks", second);
			Assert.Equal(4242, JSON.Deserialize(Path.Combine(save, "settings.json")).GetAs<int>("SeedA"));
		});
	}
}
