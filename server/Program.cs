using System;
using System.Runtime.InteropServices;
using UnityEngine;

// The engine's part of the server program: the first scene's objects, then the frame loop until Application.Quit.
// Ctrl-C and SIGTERM close the window as the engine does (OnApplicationQuit on each script).
public static class Program
{
	public static int Main(string[] args)
	{
		new GameObject("UnityWrapper").AddComponent<UnityWrapper>();
		new GameObject("ServerLog").AddComponent<ServerLog>();
		new GameObject("InterfaceScript").AddComponent<InterfaceScript>();
		Console.CancelKeyPress += (sender, e) =>
		{
			e.Cancel = true;
			Application.Quit();
		};
		using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
		{
			context.Cancel = true;
			Application.Quit();
		}))
		{
			EngineLoop.Run();
		}
		return 0;
	}
}
