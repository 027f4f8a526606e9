using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Welremex.Threading;

// The engine's part of the server program: the first scene's objects, then the frame loop until Application.Quit.
// Ctrl-C and SIGTERM close the window as the engine does (OnApplicationQuit on each script). Lines typed on standard
// input go to the window's text line (InterfaceScript.EnterText), said or run as the server.
public static class Program
{
	public static int Main(string[] args)
	{
		new GameObject("UnityWrapper").AddComponent<UnityWrapper>();
		new GameObject("ServerLog").AddComponent<ServerLog>();
		InterfaceScript window = new GameObject("InterfaceScript").AddComponent<InterfaceScript>();
		// a line typed on standard input goes to the window's text line, as its input field would send it
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string typed = line;
				ThreadManager.InvokeOnMainThread(() => window.EnterText(typed));
			}
		}) { Name = "Standard input", IsBackground = true }.Start();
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
