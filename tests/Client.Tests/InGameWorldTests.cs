using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using General.Networking;
using UnityEngine;
using Welremex;
using Xunit;

// The client in this process in the world of the README's server (started as a process beside it on this machine):
// the other players and their bodies, the player's own body, its sounds and the time of day.
[Collection("client")]
public class InGameWorldTests
{
	readonly ClientFixture client;

	public InGameWorldTests(ClientFixture client)
	{
		this.client = client;
	}

	// A new world on the README's server, from the client's folder; the client joins it through the Multiplayer page's
	// local-server button, then the test runs with the server's port; at the end the client is back at its main menu,
	// the server stopped and the world deleted.
	internal static void InWorld(ClientFixture client, Action<int> test)
	{
		// The world name is "test" plus the first 8 hex digits of a fresh GUID, so each run gets
		// its own savegame folder, which the finally block deletes.
		string world = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
		int port = ClientFixture.FreePort();
		Process server = JoinTests.StartServer(string.Format("+server.world {0} +server.networktype LAN +server.ip 127.0.0.1 +server.gameport {1}", world, port), new StringBuilder());
		try
		{
			JoinTests.JoinLocalServer(client);
			// The test body only runs once the player's body has loaded, so Feet and PlayerBody
			// hold the position the server placed it at.
			client.RunUntil(() => PlayerBody.IsLoaded);
			test(port);
		}
		finally
		{
			// The order matters: the client leaves first and runs half a second, then the server
			// is stopped, and the world folder is deleted only after the server has exited, since
			// the server saves into it.
			GameManager.ReloadToMainMenu();
			client.RunFor(0.5);
			JoinTests.StopServer(server);
			Directory.Delete(Path.Combine(ClientFixture.Output, "gamedata", "savegames", world), true);
		}
	}

	// The player's feet, where the server has it.
	static Vector3 Feet => PlayerBody.PositionReal - Vector3.up;

	// The body under "NPCBody Parent" whose name reads name, or null.
	static Transform BodyNamed(string name)
	{
		// A body is matched by the UI.Text among its children. With no "NPCBody Parent" the loop
		// never runs and the result is null.
		GameObject parent = GameObject.Find("NPCBody Parent");
		for (int i = 0; parent != null && i < parent.transform.childCount; i++)
		{
			Transform body = parent.transform.GetChild(i);
			UnityEngine.UI.Text text = body.gameObject.GetComponentInChildren<UnityEngine.UI.Text>();
			if (text != null && text.text == name)
			{
				return body;
			}
		}
		return null;
	}

	// A second player joins from a LAN connection, names itself and walks beside the player: the client shows its body,
	// with its name over it, following it.
	[Fact]
	public void AnotherPlayersBodyMovesWithItsName()
	{
		InWorld(client, port =>
		{
			using (Visitor bob = new Visitor(port))
			{
				bob.Send(ServerMessageType.SetName, b => b.Write("Bob"));
				Vector3 start = Feet + new Vector3(3f, 0f, 0f);
				// The same spot is sent five times, 0.2 s apart, so the body exists and has
				// settled before it is looked up.
				for (int step = 0; step < 5; step++)
				{
					bob.Send(ServerMessageType.SendPosition, b => { b.Write(start); b.Write(90f); });
					client.RunFor(0.2);
				}
				Transform body = BodyNamed("Bob");
				Assert.NotNull(body);
				// The body is expected 0.2 above the position sent, within 0.1. FakeToReal turns
				// the scene position back into world coordinates.
				Assert.True((FloatingOrigin.FakeToReal(body.position) - (start + new Vector3(0f, 0.2f, 0f))).magnitude < 0.1f);
				Vector3 end = start + new Vector3(0f, 0f, 4f);
				HashSet<Mesh> poses = new HashSet<Mesh>();
				// With t = step / 10, steps 1 to 10 walk the 4 units along z (step 5 is start +
				// (0, 0, 2)). Vector3.Lerp clamps t to 1, so steps 11 to 13 resend the end.
				for (int step = 1; step <= 13; step++)
				{
					Vector3 at = Vector3.Lerp(start, end, step / 10f); // then it stands
					bob.Send(ServerMessageType.SendPosition, b => { b.Write(at); b.Write(90f); });
					client.RunFor(0.1);
					poses.Add(body.GetComponent<MeshFilter>().sharedMesh);
				}
				Assert.DoesNotContain(null, poses);
				// The pose is read from the shared mesh each frame. More than three different
				// meshes means the frames changed while it walked.
				Assert.True(poses.Count > 3, "the body does not walk"); // the walking animation's frames
				Assert.True((FloatingOrigin.FakeToReal(body.position) - (end + new Vector3(0f, 0.2f, 0f))).magnitude < 0.1f, "the body is at " + FloatingOrigin.FakeToReal(body.position));
			}
		});
	}

	// Whether a one-shot sound plays near the player (the audio manager's sources hang under "TorchParent").
	static bool SoundPlaysNearby()
	{
		GameObject parent = GameObject.Find("TorchParent");
		for (int i = 0; parent != null && i < parent.transform.childCount; i++)
		{
			Transform source = parent.transform.GetChild(i);
			// Every child under "TorchParent" is taken to carry an AudioSource. Only one playing
			// within 2 units of the player counts.
			if (source.gameObject.GetComponent<AudioSource>().isPlaying && (FloatingOrigin.FakeToReal(source.position) - PlayerBody.PositionReal).magnitude < 2f)
			{
				return true;
			}
		}
		return false;
	}

	static float Horizontal(Vector3 v)
	{
		return new Vector3(v.x, 0f, v.z).magnitude;
	}

	// The player walks ahead (W) on the ground: it moves and stays on its feet, its steps are heard (a footstep clip of the
	// audio table plays), and a second player near it gets its position; the focus key (F9) fixes the view on a point.
	[Fact]
	public void ThePlayerWalksIsHeardAndSeen()
	{
		InWorld(client, port =>
		{
			using (Visitor bob = new Visitor(port))
			{
				// Bob stands 3 units behind the player's feet, with a yaw of 0.
				bob.Send(ServerMessageType.SendPosition, b => { b.Write(Feet + new Vector3(0f, 0f, -3f)); b.Write(0f); });
				client.RunFor(1.0); // the first step, on the ground, is over
				Assert.False(SoundPlaysNearby());
				Vector3 start = PlayerBody.PositionReal;
				// The key is released in finally so that a timeout does not leave W held down for
				// the tests after this one.
				Input.SetKey(KeyCode.W, true);
				try
				{
					client.RunUntil(() => SoundPlaysNearby(), 10);
				}
				finally
				{
					Input.SetKey(KeyCode.W, false);
				}
				Assert.DoesNotContain("Attempted to play audio type", client.Log);
				client.RunFor(0.5);
				Assert.True(Horizontal(PlayerBody.PositionReal - start) > 1.5f, "the player did not walk: " + start + " to " + PlayerBody.PositionReal);
				Assert.True(PlayerBody.IsGrounded);
				// The height may change by up to 1.1, enough for one block up or down along the
				// way.
				Assert.InRange(PlayerBody.PositionReal.y, start.y - 1.1f, start.y + 1.1f);
				// An update reads a u16, the position, a float, then the NetworkID. The player's
				// own update carries LocalHost and lies within 0.2 of its feet.
				client.RunUntil(() => bob.Received(ClientMessageType.NPCPositionUpdate).Exists(update =>
				{
					update.ReadU16();
					Vector3 position = update.ReadVector3Single();
					update.ReadF32();
					return new NetworkID(update).Equals(NetworkID.LocalHost) && (position - Feet).magnitude < 0.2f;
				}), 5);
			}

			client.LookDown(); // the focus key fixes the view on the point looked at: W and S move nearer and farther
			Shared.VoxelRayCastHit hit;
			Assert.True(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit));
			// The point looked at is the camera position plus the view direction scaled by the
			// ray's distance.
			Vector3 point = PlayerBody.PositionRealCamera + PlayerBody.Forward * hit.distanceToHit;
			Func<float> distance = () => (point - PlayerBody.PositionRealCamera).magnitude;
			client.Press(InputManager.KeyEntries.ToggleFocusPoint);
			float focused = distance();
			client.Press(InputManager.KeyEntries.MoveForward, 0.3);
			Assert.True(distance() < focused - 0.5f, "not nearer: " + focused + " to " + distance());
			// A dot product above 0.99 between the view and the direction to the point means the
			// view stayed on it.
			Assert.True(Vector3.Dot(PlayerBody.Forward, (point - PlayerBody.PositionRealCamera).normalized) > 0.99f, "the view left the point");
			focused = distance();
			client.Press(InputManager.KeyEntries.MoveBack, 0.3);
			Assert.True(distance() > focused + 0.5f, "not farther: " + focused + " to " + distance());
			client.Press(InputManager.KeyEntries.ToggleFocusPoint); // freed, the mouse turns the view again
			Vector3 forward = PlayerBody.Forward;
			// The axis stays at 1 until it is set back to 0, so it is reset once the view has
			// turned.
			Input.SetAxis("Mouse Y", 1f);
			client.RunUntil(() => PlayerBody.Forward.y > forward.y + 0.2f, 5); // the mouse turns the view by each frame's move
			Input.SetAxis("Mouse Y", 0f);
		});
	}

	// The server's heartbeat brings the time of day (a new world starts at 7 in the morning), which the sky shows.
	[Fact]
	public void TheHeartbeatsTimeOfDayReachesTheSky()
	{
		InWorld(client, port =>
		{
			using (Visitor bob = new Visitor(port))
			{
				// The heartbeat sent carries a single double, 0.0.
				bob.Send(ServerMessageType.ReceiveHeartBeat, b => b.Write(0.0));
				client.RunUntil(() => bob.Received(ClientMessageType.HeartBeat).Count > 0, 10);
				ByteReader beat = bob.Received(ClientMessageType.HeartBeat)[0];
				beat.ReadF64();
				// The reply carries a double, then the time of day in ticks. For example,
				// 252,000,000,000 ticks is 7.0 hours.
				double hour = TimeSpan.FromTicks(beat.ReadS64()).TotalHours;
				Assert.InRange(hour, 7.0, 8.0);
				client.RunFor(1.5);
				// After 1.5 s the sky's hour must match the server's within 0.1 hour (6 minutes).
				Assert.InRange(TOD_Sky.Instance.Cycle.Hour, hour - 0.1, hour + 0.1);
			}
		});
	}

	// With flight allowed (/setflight true, typed in the chat), F flies and Q rises with no gravity; once flight is taken
	// away the player falls, is hurt when it hits the ground, and at no health the death popup shows.
	[Fact]
	public void ThePlayerFliesFallsIsHurtAndDies()
	{
		InWorld(client, port =>
		{
			ColonySurvival.Client.UI.Ingame.ChatBox.Send("/setflight true");
			client.RunUntil(() => PlayerController.AllowsFlight, 10);
			float ground = PlayerBody.PositionReal.y;
			// F is only tapped for 0.1 s to switch flight on. Q is then held until the player is
			// 15 above the ground, and released in finally.
			Input.SetKey(KeyCode.F, true);
			client.RunFor(0.1);
			Input.SetKey(KeyCode.F, false);
			Input.SetKey(KeyCode.Q, true);
			try
			{
				client.RunUntil(() => PlayerBody.PositionReal.y > ground + 15f, 20);
			}
			finally
			{
				Input.SetKey(KeyCode.Q, false);
			}
			client.RunFor(0.1); // the input of the last frame moves it once more
			float high = PlayerBody.PositionReal.y;
			client.RunFor(0.5);
			// Staying within 0.01 for half a second shows that no gravity acts while flying.
			Assert.InRange(PlayerBody.PositionReal.y, high - 0.01f, high + 0.01f);
			Assert.Equal(100f, PlayerBody.Health);

			ColonySurvival.Client.UI.Ingame.ChatBox.Send("/setflight false");
			// Without flight the player falls from over 15 up. The first loss of health must come
			// from the landing, near the ground height.
			client.RunUntil(() => PlayerBody.Health < 100f, 20);
			Assert.InRange(PlayerBody.PositionReal.y, ground - 1.1f, ground + 1.1f);

			ColonySurvival.Client.UI.Ingame.ChatBox.Send("/sethealth 0");
			client.RunUntil(() => UnityEngine.Object.FindObjectOfType<ColonySurvival.Client.UI.Ingame.PopupDeath>() != null, 10); // shown
			Assert.Equal(0f, PlayerBody.Health);
		});
	}

	// A player's connection from this machine over LAN, framed as the server's NetworkLocal frames it (each message its
	// length, an int, then its bytes); what the server sends it is gathered on a thread of its own.
	sealed class Visitor : IDisposable
	{
		/// <summary>
		/// Messages are framed with a 4-byte length written by BinaryWriter, then the payload; both
		/// directions use this framing.
		/// </summary>
		readonly TcpClient connection;
		readonly BinaryWriter writer;
		readonly List<byte[]> received = new List<byte[]>();
		readonly Thread reading;

		public Visitor(int port)
		{
			connection = new TcpClient(IPAddress.Loopback.ToString(), port);
			writer = new BinaryWriter(connection.GetStream());
			BinaryReader reader = new BinaryReader(connection.GetStream());
			reading = new Thread(() =>
			{
				try
				{
					while (true)
					{
						// At end of stream ReadInt32 throws EndOfStreamException, an IOException,
						// so closing the connection ends this loop quietly.
						byte[] message = reader.ReadBytes(reader.ReadInt32());
						lock (received)
						{
							// The same lock guards the list here on the reading thread and in
							// Received on the test thread.
							received.Add(message);
						}
					}
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
				}
			});
			// A background thread cannot keep the test process alive while it is blocked in a
			// read.
			reading.IsBackground = true;
			reading.Start();
		}

		public void Send(ServerMessageType type, Action<ByteBuilder> write = null)
		{
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				// The message type goes first, then the payload, if any.
				builder.Write(type);
				write?.Invoke(builder);
				byte[] message = builder.ToArray();
				writer.Write(message.Length);
				writer.Write(message);
			}
		}

		/// <summary>The messages of that type received so far, each read from after its type.</summary>
		public List<ByteReader> Received(ClientMessageType type)
		{
			List<ByteReader> found = new List<ByteReader>();
			lock (received)
			{
				foreach (byte[] message in received)
				{
					// The first two bytes hold a message's type. Each call returns new readers
					// that start just after those two bytes.
					if ((ClientMessageType)BitConverter.ToUInt16(message, 0) == type)
					{
						found.Add(ByteReader.Get(message, 2));
					}
				}
			}
			return found;
		}

		public void Dispose()
		{
			// Closing the connection also ends the reading thread, through the exception its
			// blocked read then throws.
			connection.Close();
		}
	}
}
