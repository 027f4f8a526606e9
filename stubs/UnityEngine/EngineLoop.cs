// Stand-in for the Unity player loop (the engine runs it; here the program's Main calls it): it runs the scripts
// of the live GameObjects frame by frame, and closes the window the way the engine does.
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
	public static class EngineLoop
	{
		/// <summary>Whether Application.Quit was called since the window last closed.</summary>
		public static bool QuitRequested
		{
			get { return Application.QuitRequested; }
		}

		/// <summary>
		/// Runs frames at Application.targetFrameRate until Application.Quit is called (from a script, or from another
		/// thread such as a Ctrl-C handler), then closes the window (Close).
		/// </summary>
		public static void Run()
		{
			Stopwatch clock = Stopwatch.StartNew();
			double nextFrame = 0.0;
			while (!Application.QuitRequested)
			{
				RunFrame();
				int rate = Application.targetFrameRate;
				double now = clock.Elapsed.TotalSeconds;
				// keep to the rate; after a late frame the next starts at once, without catching up
				nextFrame = rate > 0 ? System.Math.Max(nextFrame + 1.0 / rate, now) : now;
				int wait = (int)((nextFrame - now) * 1000.0);
				if (wait > 0 && !Application.QuitRequested)
				{
					Thread.Sleep(wait);
				}
			}
			Close();
		}

		/// <summary>
		/// One frame: the frame clock moves on (Time), Start on each script not started yet, then FixedUpdate and a physics step, Update,
		/// the coroutines and LateUpdate; at its end the keys pressed are no longer "down" (Input).
		/// </summary>
		public static void RunFrame()
		{
			Time.BeginFrame();
			foreach (MonoBehaviour script in GameObject.LiveScripts())
			{
				if (!script.started && script.Runs)
				{
					script.started = true;
					script.OnEngineEvent("Start");
				}
			}
			Send("FixedUpdate");
			Physics.Simulate(Time.deltaTime);
			Send("Update");
			foreach (MonoBehaviour script in GameObject.LiveScripts())
			{
				script.StepCoroutines();
			}
			Send("LateUpdate");
			Input.EndFrame();
		}

		/// <summary>
		/// Closes the window: OnApplicationQuit on each script, then every object is destroyed (OnDisable, OnDestroy).
		/// Afterwards Run may start again.
		/// </summary>
		public static void Close()
		{
			foreach (MonoBehaviour script in GameObject.LiveScripts())
			{
				script.OnEngineEvent("OnApplicationQuit");
			}
			foreach (GameObject go in GameObject.LiveObjects())
			{
				if (go && go.transform.parent == null)
				{
					Object.Destroy(go);
				}
			}
			Application.QuitRequested = false;
		}

		static void Send(string method)
		{
			foreach (MonoBehaviour script in GameObject.LiveScripts())
			{
				if (script.started && script.Runs)
				{
					script.OnEngineEvent(method);
				}
			}
		}
	}
}
