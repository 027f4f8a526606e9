using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ColonySurvival.Client.Scenes;
using UnityEngine;
using Xunit;

// The client running in this test process as client/Program.cs starts it (its scenes from Program's table), up to its
// main menu; the tests run its frames (nothing is drawn) and call the handlers a scene's buttons would call. One client
// for all the tests of the "client" collection: each leaves it at the main menu.
public sealed class ClientFixture : IDisposable
{
	public static string Output => Path.GetDirectoryName(typeof(GameManager).Assembly.Location);

	public static int FreePort()
	{
		System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	readonly System.Text.StringBuilder log = new System.Text.StringBuilder();

	/// <summary>What the client logged so far.</summary>
	public string Log
	{
		get
		{
			lock (log)
			{
				return log.ToString();
			}
		}
	}

	public ClientFixture()
	{
		Welremex.Log.AddExternalLog(message =>
		{
			lock (log)
			{
				log.AppendLine(message.payload);
			}
		});
		Program.LoadFirstScene();
		RunUntil(() => SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu);
	}

	// Runs frames (about 100 a second) until done answers true; fails after the seconds given.
	public void RunUntil(Func<bool> done, double seconds = 60)
	{
		Stopwatch waited = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(waited.Elapsed.TotalSeconds < seconds, "the client did not get there in time");
			EngineLoop.RunFrame();
			Thread.Sleep(10);
		}
	}

	public void RunFor(double seconds)
	{
		Stopwatch waited = Stopwatch.StartNew();
		RunUntil(() => waited.Elapsed.TotalSeconds >= seconds, seconds + 1);
	}

	// The user's key for an action, pressed for a frame (a mouse button's action: held for a few, 0.1 s).
	public void Press(InputManager.KeyEntries action, double held = 0.05)
	{
		KeyCode key = InputManager.GetKeyMapped(action);
		Input.SetKey(key, true);
		RunFor(held);
		Input.SetKey(key, false);
		RunFor(held);
	}

	// The mouse moves down until the player looks at the ground a few steps ahead, once the world around has come; on a
	// tree top (where a spawn may be) or at a drop, it goes on down to the nearest block.
	public void LookDown()
	{
		Input.SetAxis("Mouse Y", -1f);
		RunUntil(() => PlayerBody.Forward.y < -0.5f);
		Input.SetAxis("Mouse Y", 0f);
		Welremex.Vector3Int around = new Welremex.Vector3Int(PlayerBody.PositionRealCamera).ToChunk();
		RunUntil(() => Enumerable.Range(0, 27).All(i => Data.World.GetChunk(around.Add(i % 3 * 16 - 16, i / 3 % 3 * 16 - 16, i / 9 * 16 - 16))?.chunkType >= ChunkType.Data));
		Shared.VoxelRayCastHit hit;
		Input.SetAxis("Mouse Y", -1f);
		RunUntil(() => PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Complete, out hit) && hit.rayHitType == Shared.RayHitType.Block);
		Input.SetAxis("Mouse Y", 0f);
	}

	// A click on a widget, as the event system sends it.
	public static void Click(UnityEngine.EventSystems.IPointerClickHandler target, UnityEngine.EventSystems.PointerEventData.InputButton button = UnityEngine.EventSystems.PointerEventData.InputButton.Left)
	{
		target.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = button });
	}

	public void Dispose()
	{
		Application.Quit();
		EngineLoop.Close();
	}
}

[CollectionDefinition("client")]
public class ClientCollection : ICollectionFixture<ClientFixture>
{
}
