using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Scenes.ConnectionScreen;
using UnityEngine;
using Xunit;

// The client in this process joins the README's server, started as a process beside it on this machine.
[Collection("client")]
public class JoinTests
{
	/// <summary>
	/// kill from libc sends a Unix signal, so stopping the server this way needs a system with
	/// libc.
	/// </summary>
	[DllImport("libc", SetLastError = true)]
	static extern int kill(int pid, int sig);

	readonly ClientFixture client;

	public JoinTests(ClientFixture client)
	{
		this.client = client;
	}

	// The README's server, from the client's folder, until it listens; its output is gathered in log.
	internal static Process StartServer(string args, StringBuilder log)
	{
		ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(ClientFixture.Output, "colonyserver.dll") + " " + args)
		{
			RedirectStandardOutput = true,
			WorkingDirectory = ClientFixture.Output,
		};
		Process server = Process.Start(info);
		// Output arrives on another thread, so every access to log locks it.
		server.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
		server.BeginOutputReadLine();
		Stopwatch waited = Stopwatch.StartNew();
		// This polls every 50 ms. It fails if the server exits, or has not logged that it listens
		// within 60 s.
		while (!Contains(log, "Listening for LAN players"))
		{
			lock (log)
			{
				Assert.False(server.HasExited, "the server stopped:\n" + log);
				Assert.True(waited.Elapsed.TotalSeconds < 60, "the server did not listen in time:\n" + log);
			}
			System.Threading.Thread.Sleep(50);
		}
		return server;
	}

	internal static bool Contains(StringBuilder log, string text)
	{
		lock (log)
		{
			return log.ToString().Contains(text);
		}
	}

	internal static void StopServer(Process server)
	{
		// Signal 2 is SIGINT, the same as Ctrl+C. The test waits up to 60 s for the server to
		// exit.
		kill(server.Id, 2);
		Assert.True(server.WaitForExit(60000), "the server did not stop");
		server.Dispose();
	}

	// The Multiplayer page's local-server button, as the main menu shows it: the connection screen joins, the world comes,
	// then the first person scene; returns the spawn.
	internal static Welremex.Vector3Int JoinLocalServer(ClientFixture client)
	{
		// An empty marker file keeps the quickstart from showing.
		File.WriteAllText(Path.Combine(ClientFixture.Output, "gamedata", "savegames", "donotshowquickstart"), ""); // ticked once before
		ManagementObject.LoadMainMenuSub(SceneStateMainMenu.Multiplayer);
		client.RunFor(0.1);
		// Split gives one more piece than there are matches. Counting before the join means only a
		// new "Received player position" ends the wait below.
		int positions = client.Log.Split("Received player position").Length;
		UnityEngine.Object.FindObjectOfType<MultiplayerMenu>().ConnectLocalServer();
		client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame && PlayerBody.Exists
			&& client.Log.Split("Received player position").Length > positions);
		// This returns the chunk that holds the camera position, not the position itself.
		return new Welremex.Vector3Int(PlayerBody.PositionRealCamera).ToChunk();
	}

	// Looking down at the ground a few steps ahead (the mouse moves down), the left button removes the block looked at.
	internal static Welremex.Vector3Int RemoveBlockAhead(ClientFixture client, out ushort original)
	{
		client.LookDown();
		client.RunFor(0.2);
		Shared.VoxelRayCastHit hit;
		Assert.True(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit));
		Welremex.Vector3Int ground = hit.voxelHit;
		original = TypeAt(ground);
		Input.SetKey(KeyCode.Mouse0, true);
		// The left button is held until the block reads 0.
		client.RunUntil(() => TypeAt(ground) == 0, 20);
		Input.SetKey(KeyCode.Mouse0, false);
		return ground;
	}

	// The inventory slot of a removed block's drop (the initial inventory holds only the banner), or -1.
	static int DroppedSlot()
	{
		for (int slot = 0; slot < Inventory.SIZE; slot++)
		{
			// Slots holding type 0 or the banner are skipped, so the first other type is the drop.
			if (Inventory.GetTypeAt(slot) != 0 && Inventory.GetTypeAt(slot) != BlockTypes.Builtin.BuiltinBlocks.Banner)
			{
				return slot;
			}
		}
		return -1;
	}

	internal static ushort TypeAt(Welremex.Vector3Int position)
	{
		ushort type;
		// The position must lie in loaded data, or the test fails here.
		Assert.True(Data.World.TryGetTypeAt(position, out type));
		return type;
	}

	// The Multiplayer page's local-server button joins; the chunks around the spawn come and are meshed; looking down,
	// a block ahead is removed and its drop placed back through ToolActionManager; after the server's restart the world
	// has the change.
	[Fact]
	public void LocalServerButtonJoinsMeshesAndBuilds()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		string args = string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, ClientFixture.FreePort());
		StringBuilder log = new StringBuilder();
		Process server = StartServer(args, log);
		Welremex.Vector3Int ground;
		ushort placed;
		try
		{
			Welremex.Vector3Int spawn = JoinLocalServer(client);
			// The wait covers both the spawn chunk and the one 16 below it, so the ground looked
			// at is present.
			client.RunUntil(() => Data.World.GetChunk(spawn) != null && Data.World.GetChunk(spawn).chunkType >= ChunkType.Full
				&& Data.World.GetChunk(spawn.Add(0, -16, 0)).chunkType >= ChunkType.Full);
			Assert.Contains("Requesting world to load...", client.Log);

			ushort original;
			ground = RemoveBlockAhead(client, out original);
			client.RunUntil(() => DroppedSlot() >= 0, 20);
			int slot = DroppedSlot();
			placed = Inventory.GetTypeAt(slot);
			Assert.NotEqual(original, placed);
			Inventory.Select(slot);
			Input.SetKey(KeyCode.Mouse1, true);
			client.RunUntil(() => TypeAt(ground) == placed, 20);
			Input.SetKey(KeyCode.Mouse1, false);
			client.RunFor(0.5);
		}
		finally
		{
			// The client leaves before the server stops, and the server is stopped before it is
			// restarted below on the same world.
			GameManager.ReloadToMainMenu();
			client.RunFor(0.5);
			StopServer(server);
		}
		// The same arguments restart the server on the same world and port.
		server = StartServer(args, new StringBuilder());
		try
		{
			JoinLocalServer(client);
			client.RunUntil(() => Data.World.GetChunk(ground.ToChunk()) != null && Data.World.GetChunk(ground.ToChunk()).chunkType >= ChunkType.Full);
			Assert.Equal(placed, TypeAt(ground));
		}
		finally
		{
			GameManager.ReloadToMainMenu();
			client.RunFor(0.5);
			StopServer(server);
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}

	// Leaving: the escape menu's quit returns to the main menu and the server, still running, has saved the player; a
	// server that goes away returns the client to the main menu.
	[Fact]
	public void LeavingReturnsToTheMainMenu()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		Process server = StartServer(string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, ClientFixture.FreePort()), new StringBuilder());
		try
		{
			JoinLocalServer(client);
			SceneManagerWrapper.LoadEscapeMenu();
			client.RunFor(0.1);
			UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.Scenes.Ingame.EscapeMenu.ManagementObject>().OnButtonReturnToMainMenu();
			client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu);
			string saved = Path.Combine(ClientFixture.Output, "gamedata", "savegames", world, "players", "Player.json");
			client.RunUntil(() => File.Exists(saved), 10);
			Assert.False(server.HasExited);

			// The player is back in the world before its server stops. Setting server to null
			// keeps the finally block from stopping it twice.
			JoinLocalServer(client);
			StopServer(server);
			server = null;
			client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu, 20);
		}
		finally
		{
			GameManager.ReloadToMainMenu();
			client.RunFor(0.2);
			if (server != null)
			{
				StopServer(server);
			}
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}

	// A file the server sends whose size is a whole number of packets (32 KiB each) loads too, and the join goes on.
	[Fact]
	public void ServedFileOfWholePacketsLoads()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		string served = "gamedata/textures/materials/npc/base_npc_normal.png";
		string texture = Path.Combine(ClientFixture.Output, served);
		byte[] original = File.ReadAllBytes(texture);
		// The file plus its 51-character path fill exactly 32768 bytes, so the file is 32717
		// bytes. CopyTo throws if the original texture is longer than that.
		byte[] padded = new byte[32768 - served.Length]; // the server sends a file with its path after it
		original.CopyTo(padded, 0);
		File.WriteAllBytes(texture, padded);
		string cache = Path.Combine(ClientFixture.Output, "gamedata", "cache");
		if (Directory.Exists(cache))
		{
			Directory.Delete(cache, true); // so that every file comes from the server
		}
		Process server = StartServer(string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, ClientFixture.FreePort()), new StringBuilder());
		try
		{
			JoinLocalServer(client);
		}
		finally
		{
			GameManager.ReloadToMainMenu();
			client.RunFor(0.2);
			StopServer(server);
			// The texture is restored in finally, whatever the join did.
			File.WriteAllBytes(texture, original);
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}

	// A server with a password asks for it on the connection screen; a wrong one is refused with its reason shown, and
	// the client goes back to the main menu.
	[Fact]
	public void WrongPasswordIsRefusedWithItsReason()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		Process server = StartServer(string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1} +server.password secret", world, ClientFixture.FreePort()), new StringBuilder());
		try
		{
			ManagementObject.LoadMainMenuSub(SceneStateMainMenu.Multiplayer);
			client.RunFor(0.1);
			UnityEngine.Object.FindObjectOfType<MultiplayerMenu>().ConnectLocalServer();
			client.RunUntil(() => ConnectionScreenManager.connectionState == EConnectionState.WaitingForPasswordInput);
			UnityEngine.Object.FindObjectOfType<ConnectionScreenManager>().SetPassword("guess");
			// The refusal's reason is checked in the client log.
			client.RunUntil(() => client.Log.Contains("Connection refused, password was invalid."));
			client.RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu, 20);
		}
		finally
		{
			GameManager.ReloadToMainMenu();
			client.RunFor(0.2);
			StopServer(server);
			File.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", "server.json"));
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}
}
