using System;
using System.IO;
using System.Threading.Tasks;
using General.Networking;
using UnityEngine;
using UnityEngine.UI;
using Welremex;
using Xunit;

// The server's window in this process, as server/Program.cs makes it without +server.world; its handlers are called
// as its buttons and fields would call them (scenes are not written), and the engine's frames are run by hand.
[Collection("server")]
public class ServerWindowTests
{
	/// <summary>
	/// Shared with the other server tests; server.json written here sets the port for them too
	/// until it is deleted.
	/// </summary>
	static string SaveGames => Path.Combine(ServerStartTests.Output, "gamedata", "savegames");

	static bool HasText(Transform parent, Func<string, bool> match)
	{
		for (int i = 0; i < parent.childCount; i++)
		{
			// true also finds a Text on an inactive child.
			Text text = parent.GetChild(i).gameObject.GetComponentInChildren<Text>(true);
			if (text != null && text.text != null && match(text.text))
			{
				return true;
			}
		}
		return false;
	}

	// Generating is refused without a name and for a world that exists; the load list shows the saved worlds; a new
	// world is generated, listens on LAN and answers a player; the log window shows it; Exit runs the quit hooks and quits.
	[Fact]
	public void WindowGeneratesAWorldThatListens()
	{
		string existing = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		int port = ServerStartTests.FreePort();
		Directory.CreateDirectory(Path.Combine(SaveGames, existing));
		// The port the window's server will listen on.
		File.WriteAllText(Path.Combine(SaveGames, "server.json"), "{\"ServerGamePort\": " + port + "}");
		try
		{
			new GameObject("UnityWrapper").AddComponent<UnityWrapper>();
			ServerLog log = new GameObject("ServerLog").AddComponent<ServerLog>();
			InterfaceScript window = new GameObject("InterfaceScript").AddComponent<InterfaceScript>();
			GameObject loadButton = new GameObject("LoadWorldPrototype"); // as the scene holds it: a button with a text
			loadButton.AddComponent<Button>();
			new GameObject("Text").AddComponent<Text>().transform.SetParent(loadButton.transform);
			loadButton.transform.SetParent(new GameObject("LoadWorldList").transform);
			window.LoadWorldPrototype = loadButton;
			EngineLoop.RunFrame();

			// Refused with no name, then refused for an existing world; WorldName stays null both
			// times.
			window.GenerateWorld();
			window.SetWorldName(existing);
			window.GenerateWorld();
			Assert.Null(ServerManager.WorldName);
			window.PopulateWorldList();
			Assert.True(HasText(loadButton.transform.parent, text => text == "Load " + existing));

			window.SetServerIP("127.0.0.1");
			window.SetSingleplayer(true); // the toggle that starts the server on LAN
			window.SetWorldName(world);
			window.GenerateWorld();
			Assert.True(Directory.Exists(Path.Combine(SaveGames, world)));
			// The server only runs while frames run on this thread, so the client is on another
			// task. Frames are run every 20 ms until it is answered.
			Task<double> heartbeat = Task.Run(() =>
			{
				using (LanClient client = new LanClient(port))
				{
					client.Send(ServerMessageType.ReceiveHeartBeat, b => b.Write(2.5));
					return client.ReadUntil(ClientMessageType.HeartBeat).ReadF64();
				}
			});
			while (!heartbeat.Wait(20))
			{
				EngineLoop.RunFrame();
			}
			Assert.Equal(2.5, heartbeat.Result);
			Assert.True(HasText(log.transform, text => text.StartsWith("Listening for LAN players on 127.0.0.1:" + port)));

			window.ExitToDesktop();
			EngineLoop.RunFrame();
			Assert.True(EngineLoop.QuitRequested);
			using (File.Open(Path.Combine(SaveGames, "serverlock"), FileMode.Open, FileAccess.Read, FileShare.None))
			{
				// the quit hooks ran to the last: the server lock is let go
			}
		}
		finally
		{
			// Run even on failure, so the engine is closed and server.json cannot reach later
			// tests.
			Application.Quit();
			EngineLoop.Close();
			File.Delete(Path.Combine(SaveGames, "server.json"));
			ServerStartTests.DeleteWorld(existing);
			ServerStartTests.DeleteWorld(world);
		}
	}
}
