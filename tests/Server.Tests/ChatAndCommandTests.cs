using System;
using System.IO;
using General.Networking;
using UnityEngine;
using Welremex;
using Xunit;

// Chat and the chat commands of the server started as the README does, with two LAN players and the operator typing
// on the server's standard input.
[Collection("server")]
public class ChatAndCommandTests
{
	static string SaveGames => Path.Combine(ServerStartTests.Output, "gamedata", "savegames");

	static void ReadChatUntil(LanClient client, string start)
	{
		// Earlier chat lines are skipped; there is no time limit here.
		while (!client.ReadChat().StartsWith(start))
		{
		}
	}

	static long TimeOfDayTicks(LanClient client)
	{
		// A heartbeat round trip: the answer holds the double sent back, then the server's time of
		// day in ticks.
		client.Send(ServerMessageType.ReceiveHeartBeat, b => b.Write(1.0));
		using (ByteReader heartbeat = client.ReadUntil(ClientMessageType.HeartBeat))
		{
			heartbeat.ReadF64();
			return heartbeat.ReadS64();
		}
	}

	// A line reaches the other player; a player without rights is refused /loot until the operator sets them to the admin
	// group; then /loot, /teleport and /time add work for them, also after /reloadpermissions reads the saved users
	// again; /blacklist writes its file, and a wrong argument gets the command's answer.
	[Fact]
	public void ChatAndCommandsWithTheirPermissions()
	{
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		int port = ServerStartTests.FreePort();
		try
		{
			ServerStartTests.RunUntilListening(ServerStartTests.LanArgs(world, port), server =>
			{
				using (LanClient host = new LanClient(port))
				using (LanClient bob = new LanClient(port))
				{
					bob.Send(ServerMessageType.SetName, b => b.Write("Bob"));
					TimeOfDayTicks(bob); // Bob is connected
					host.Send(ServerMessageType.Chat, b => b.Write("hello"));
					ReadChatUntil(bob, "[LocalHost]: hello");

					bob.Send(ServerMessageType.Chat, b => b.Write("/loot bread 5"));
					ReadChatUntil(bob, "<color=red>You do not have the permission [loot]");
					server.StandardInput.WriteLine("/setgroup admin Bob");
					ReadChatUntil(bob, "You were set to group [admin]");
					bob.Send(ServerMessageType.Chat, b => b.Write("/loot bread 5"));
					ReadChatUntil(bob, "Added 5 x bread to stockpile.");

					server.StandardInput.WriteLine("/reloadpermissions");
					// Reloading permissions sends no chat line to wait for; the line sent after it
					// arrives only once the reload has run.
					server.StandardInput.WriteLine("reloaded");
					ReadChatUntil(bob, "[Server]: reloaded");
					bob.Send(ServerMessageType.Chat, b => b.Write("/teleport 10 60 20"));
					using (ByteReader position = bob.ReadUntil(ClientMessageType.PlayerPositionOverride))
					{
						Assert.Equal(new Vector3(10f, 60f, 20f), position.ReadVector3Single());
					}
					long before = TimeOfDayTicks(bob);
					bob.Send(ServerMessageType.Chat, b => b.Write("/time add 6"));
					// Adding a day before the modulo covers passing midnight: 22h before and 4h
					// after gives 6h. The range up to 7 allows for time going by.
					long added = (TimeOfDayTicks(bob) - before + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay;
					Assert.InRange(TimeSpan.FromTicks(added).TotalHours, 6.0, 7.0);

					bob.Send(ServerMessageType.Chat, b => b.Write("/blacklist add abc"));
					ReadChatUntil(bob, "Failed to parse [abc] as ID");
					bob.Send(ServerMessageType.Chat, b => b.Write("/blacklist add 76561197960265730"));
					ReadChatUntil(bob, "Blacklisting 76561197960265730");
					TimeOfDayTicks(bob); // the file is written after that answer
					Assert.Contains("76561197960265730", File.ReadAllLines(Path.Combine(SaveGames, "blacklist.txt")));
				}
			});
		}
		finally
		{
			// Both lists are removed, so the next server starts without them.
			File.Delete(Path.Combine(SaveGames, "blacklist.txt"));
			File.Delete(Path.Combine(SaveGames, "whitelist.txt"));
			ServerStartTests.DeleteWorld(world);
		}
	}
}
