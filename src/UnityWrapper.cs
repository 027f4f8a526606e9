/*
 * A Unity component that boots and runs the dedicated server. Start marks the main thread and
 * moves the working directory next to the executable. It registers prioritized shutdown steps and
 * initializes mods, chunks and commands. Then, if the server was launched with +server.world, it
 * applies command-line settings and loads the world and network. Update drives each frame: it
 * first checks the quit conditions, then runs queued main-thread work and ticks the subsystems in
 * a fixed order between mod callbacks. Launch arguments are parsed once into a cached dictionary
 * of +key to following value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using ChatCommands;
using General;
using General.Settings;
using General.Networking;
using Welremex;
using Welremex.Chatting;
using Welremex.Helpers;
using NPC;
using Server.Monsters;
using Time = Welremex.Time;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using Log = Welremex.Log;
using ThreadManager = Welremex.Threading.ThreadManager;
using UnityQuaternion = UnityEngine.Quaternion;
using UnityVector3 = UnityEngine.Vector3;
using Random = System.Random;
using Player = Players.Player;

public class UnityWrapper : MonoBehaviour
{
	/// <summary>
	/// Set inside Start, so Instance is null until Start has run.
	/// </summary>
	private static UnityWrapper _Instance;

	public static UnityWrapper Instance
	{
		get
		{
			return _Instance;
		}
	}

#region Management

	/// <summary>
	/// Routes Unity's own quit event to the same General.Application.Kill call that Update makes
	/// once a quit is queued.
	/// </summary>
	[SerializeField]
	void OnApplicationQuit()
	{
		General.Application.Kill();
	}

	[SerializeField]
	public void DumpHeapMemory()
	{
		UnityHeapDump.Create();
	}

	[SerializeField]
	public void FullGCCollect()
	{
		System.GC.Collect();
	}

	[SerializeField]
	void Start()
	{
		// The main thread must be marked before anything queues main-thread work. The working
		// directory must be fixed before any relative path such as gamedata/... is used.
		ThreadManager.SetMainThread();
		FixWorkingDirectory();

		// Registered with priority 400, above every other OnQuit handler in Start (-200 to 100).
		// The handler copies Unity's player log to logs/server/<timestamp>.txt. Editor platforms
		// skip the copy, and unknown platforms log a warning and skip it.
		General.Application.OnQuit(400, (Action)delegate
		{
			string path = null;
			switch (UnityEngine.Application.platform)
			{
				case UnityEngine.RuntimePlatform.WindowsPlayer:
					path = "colonyserver_Data/output_log.txt";
					break;
				case RuntimePlatform.LinuxPlayer:
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d/Welremex/ColonySurvivalServer/Player.log");
					break;
				case UnityEngine.RuntimePlatform.OSXPlayer:
					path = "~/Library/Logs/Unity/Player.log";
					break;
				case UnityEngine.RuntimePlatform.WindowsEditor:
				case RuntimePlatform.OSXEditor:
				case UnityEngine.RuntimePlatform.LinuxEditor:
					return;
				default:
					Log.WriteWarning("Unexpected platform: {0}", UnityEngine.Application.platform);
					return;
			}

			// Any failure, such as a missing source log or an existing target, is ignored so the
			// rest of shutdown continues.
			try
			{
				var logPath = string.Format("logs/server/{0}.txt", Time.FullTimeStamp());
				IOHelper.CreateDirectoryFromFile(logPath);
				File.Copy(path, logPath);
			}
			catch (System.Exception)
			{
				//swallow
			}

			//we don't log this because it only has the partial log.
		}, "Backup log files");


		// Runs before _Instance is set and outside the try below, so an exception here is not
		// logged by that catch.
		VersionTrackerServer.CheckVersion();

		SillyCheck();

		try
		{
			UnityWrapper._Instance = this;

			UnityEngine.Application.targetFrameRate = 50; //pretty big impact on performance

			Log.AddExternalLog(ServerLog.LogAsyncMessage);
			Log.AddExternalExceptionLog(ServerLog.LogAsyncExceptionMessage);

			Log.Write("Current version: {0}", VersionTrackerServer.CurrentVersion);
			ModLoader.Initialize();

			// Priorities here run from -200 (OnQuitEarly) through -1 (disconnect) and 0 (network
			// close, player save, OnQuit) to 1 (world save) and 100 (OnQuitLate).
			General.Application.OnQuit(-1, (Action)ServerManager.DisconnectAll, "Disconnecting all players");
			General.Application.OnQuit(0, (Action)NetworkWrapper.Close, "Closing network wrapper");
			General.Application.OnQuit(0, (Action)Players.SavePlayers, "Saving player data");
			General.Application.OnQuit(1, (Action)ServerManager.SaveWorld, "Saving world to storage");
			General.Application.OnQuit(-200, (Action)delegate
			{
				ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuitEarly);
			}, "OnQuitEarly");
			General.Application.OnQuit(0, (Action)delegate
			{
				ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuit);
			}, "OnQuit");
			General.Application.OnQuit(100, (Action)delegate
			{
				ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuitLate);
			}, "OnQuitLate");

			ChunkQueue.Initialize();
			CommandManager.Initialize();

			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.AfterStartup);
			Log.Write("Mod: AfterStartup");

			// Without +server.world no world is loaded here and Start ends after mod startup.
			var args = CommandLineArgs;
			if (args.ContainsKey("+server.world"))
			{
				try
				{
					Log.Write("Found +server.world argument, assuming world load/creation");
					NetworkType networkType;
					string networkType_Text;
					// +server.networktype is required; Enum.Parse matches names case-sensitively
					// and throws on an unknown name, which the catch below turns into a queued
					// kill.
					if(args.TryGetValue("+server.networktype", out networkType_Text))
					{
						networkType = (NetworkType)System.Enum.Parse(typeof(NetworkType), networkType_Text);
					}
					else
					{
						Log.WriteError("Missing +server.networktype");
						General.Application.QueueKill();
						return;
					}

					ServerOptions optsOut = new ServerOptions();

					optsOut.worldName = args["+server.world"];
					
					//Process ID
					string parent_Process_ID_Text;
					// Optional; if the ID does not parse or no such process exists, the error is
					// logged and the server runs without watching a parent.
					if (args.TryGetValue("+parentprocess", out parent_Process_ID_Text))
					{
						try
						{
							ParentProcess = System.Diagnostics.Process.GetProcessById(int.Parse(parent_Process_ID_Text));
						}
						catch (Exception ex)
						{
							Log.WriteException("Failed to get parentprocess: ", ex);
						}
					}

					//Server Settings
					var serverSettings = ServerManager.ServerVariables;
					serverSettings.ServerPassword = args.GetOrFallback("+server.password", serverSettings.ServerPassword);
					serverSettings.MaxPlayerCount = int.Parse(args.GetOrFallback("+server.maxplayers", serverSettings.MaxPlayerCount.ToString()));
					serverSettings.ServerGamePort = ushort.Parse(args.GetOrFallback("+server.gameport", serverSettings.ServerGamePort.ToString()));
					serverSettings.ServerIP = args.GetOrFallback("+server.ip", "0.0.0.0");
					serverSettings.ServerName = args.GetOrFallback("+server.name", serverSettings.ServerName);
					serverSettings.ServerSteamPort = ushort.Parse(args.GetOrFallback("+server.steamport", serverSettings.ServerSteamPort.ToString()));
					serverSettings.UseVAC = bool.Parse(args.GetOrFallback("+server.usevac", "false"));
					serverSettings.AutoSerialize();

					//World Settings
					//We keep the settings static if a world already exists
					//Otherwise we write all our new data 
					if(!Directory.Exists(string.Format("gamedata/savegames/{0}", optsOut.worldName)))
					{
						optsOut.monstersOn = bool.Parse(args.GetOrFallback("+server.monsterson", "true"));
						optsOut.initialSettingsType = args.GetOrFallback("+server.initialsettings", "normal");
						optsOut.monstersDayTime = bool.Parse(args.GetOrFallback("+server.monstersday", "false"));
						optsOut.monstersDoubled = bool.Parse(args.GetOrFallback("+server.monstersdouble", "false"));
						optsOut.seedA = int.Parse(args.GetOrFallback("+server.seed", "1"));
					}

					// Networking is only started after the world initializes; a false return stops
					// the server.
					if (ServerManager.Initialize(optsOut))
					{
						//Create Networking
						ServerManager.InitializeNetwork(networkType);
					}
					else
					{
						Log.WriteError("Failed to load world, likely to to taken server lock");
						General.Application.QueueKill();
						return;
					}
				}
				catch (Exception e)
				{
					Log.WriteException("Exception processing commands: {0}", e, e);
					General.Application.QueueKill();
					return;
				}
			}
		}
		catch(Exception e)
		{
			Log.WriteError("Uncaught exception in UnityWrapper.start: {0}", e);
			throw;
		}
	}

	/// <summary>
	/// Unity focus, pause, late-update, fixed-update and GUI events are forwarded unchanged to mod
	/// callbacks.
	/// </summary>
	void OnApplicationFocus(bool focus)
	{
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnApplicationFocus, focus);
	}

	void OnApplicationPause(bool pause)
	{
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnApplicationPause, pause);
	}

	void LateUpdate()
	{
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnLateUpdate);
	}

	void FixedUpdate()
	{
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnFixedUpdate);
    }

	void OnGUI()
	{
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnGUI);
    }

	[SerializeField]
	void Update()
	{
		try
		{
			//Mainly a single player thing, monitor the process
			if (ParentProcess != null && ParentProcess.HasExited)
			{
				General.Application.QueueKill();
			}

			//if we are not the host, and zero players are connected.
			//terminate and return to menu
			if (NetworkWrapper.IsSinglePlayer && Players.CountConnected == 0)
			{
				General.Application.QueueKill();
			}

			// A queued quit is acted on at the start of the next frame, before any subsystem
			// ticks.
			if (General.Application.IsQuitQueued)
			{
				General.Application.Kill();
				UnityEngine.Application.Quit();
				return;
			}

			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnUpdateStart);

			DebugStats.StartGraph(DebugStats.GraphType.Scripts);

			// Queued main-thread work runs here and again after the subsystem ticks, so work
			// queued during the ticks can run in this frame instead of the next.
			ThreadManager.ExecuteMainThread();

			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnUpdate);
			SteamManager.Update();
			Water.Tick();

			NetworkWrapper.Update();


			// Subsystems tick in this order each frame: players, jobs, NPCs, monsters, then
			// projectiles, followed by dirty stockpile sends and the banner check.
			Players.Update();
			JobTracker.Update();
			NPCTracker.Update();
			MonsterTracker.Update();
			Server.GuidedProjectiles.GuidedProjectileTracker.Update();

			Stockpile.SendDirtyStockpiles();

			Colony.CheckBanners();

			ThreadManager.ExecuteMainThread();

			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnUpdateEnd);

			// Queued Steam network output is flushed after all of this frame's updates and mod
			// callbacks.
			NetworkSteam.QueueFlush();

			DebugStats.StopGraph(DebugStats.GraphType.Scripts);

			DebugStats.SetStat(DebugStats.NumberType.ActiveChunks, World.ChunkCount);
		}
		catch (Exception e)
		{
			Log.WriteException("Uncaught exception in UnityWrapper.Update:", e);
			throw;
		}
	}

#endregion
#region LaunchParameters

	/// <summary>
	/// Null unless +parentprocess resolved to a running process at startup.
	/// </summary>
	private static System.Diagnostics.Process ParentProcess;
    private static Dictionary<string, string> commandArgs;
	/// <summary>
	/// Parsed on first access and then reused, so later changes to the arguments are not seen.
	/// </summary>
	public static Dictionary<string, string> CommandLineArgs
    {
      get
      {
        if (commandArgs == null)
        {
          commandArgs = ProcessLaunchArguments();
        }

        return commandArgs;
      }
    }

	/// <summary>
	/// Pairs each argument starting with "+" with the argument right after it, and skips anything
	/// else. For example, ["server.exe","+server.world","W","-batchmode","+server.name","A"] gives
	/// {+server.world: W, +server.name: A}. Because the loop stops before the last element, a
	/// trailing "+key" with no value is dropped. A repeated key keeps its last value.
	/// </summary>
	private static Dictionary<string, string> ProcessLaunchArguments()
	{
		var launchArgs = Environment.GetCommandLineArgs();
		int index = 0;

		var commandArgs = new Dictionary<string, string>();

		while (index < launchArgs.Length - 1)
		{
			//Follow a +command with its arguments
			if(launchArgs[index].StartsWith("+"))
			{
				commandArgs[launchArgs[index]] = launchArgs[index + 1];
				index += 2;
			}
			else //go forwards 1 blindly
			{
				index++;
			}
		}
		return commandArgs;
	}

#endregion

	/// <summary>
	/// If the current directory contains any of the listed substrings, the server sends chat
	/// countdowns and then queues a kill. Thirteen messages are scheduled at 120, 180, ... 840
	/// seconds, announcing 780 down to 60 seconds left. copyI gives each delegate its own value of
	/// cnt. The kill is queued at 900 seconds.
	/// </summary>
	static void SillyCheck()
	{
		string curDir = Environment.CurrentDirectory;
		if
		(
			curDir.Contains("Colony.Survival.v") || 
			curDir.Contains("Colony-Survival-v") || 
			curDir.Contains("Colony Survival v") || 
			curDir.Contains("Colony_Survival_v") || 
			curDir.Contains("IGG-Games") || 
			curDir.Contains("PiviGames")    
		)
		{
			for (int cnt = 2 * 60; cnt < 15 * 60; cnt = cnt + 60)
			{
				int copyI = cnt;
				ThreadManager.InvokeOnMainThread(delegate() {
					Chat.SendToAll(string.Format("Detected abnormalities, returning to main menu in {0} seconds", (15 * 60) - copyI), ChatSenderType.Server);
				}, cnt);
			}
			ThreadManager.InvokeOnMainThread(General.Application.QueueKill, (15 * 60));
		}
	}

	/// <summary>
	/// Sets the working directory to the folder holding the launched executable. args[0] is
	/// combined with the current directory, so a relative launch path is resolved against it.
	/// </summary>
	static void FixWorkingDirectory()
	{
		var args = Environment.GetCommandLineArgs();
		Debug.LogFormat("Current directory: {0}, launch arg: {1}", Environment.CurrentDirectory, args[0]);

		//on windows, detect working directory
		if (args[0].Contains("Unity.exe"))
		{
			Debug.Log("Contains unity.exe, skipping fix working directory");
			return;
		}

		var launchDir = Path.Combine(Environment.CurrentDirectory, args[0]);
		switch (UnityEngine.Application.platform)
		{
			// On macOS the executable sits in App.app/Contents/MacOS. The parent of the executable
			// and three further parents lead to the folder that contains the .app bundle.
			case UnityEngine.RuntimePlatform.OSXPlayer:
				var parentDirMac = Directory.GetParent(launchDir)
                    .Parent
                    .Parent
                    .Parent;
				launchDir = parentDirMac.FullName;
				break;
			case UnityEngine.RuntimePlatform.WindowsPlayer:
			case UnityEngine.RuntimePlatform.LinuxPlayer:
				var parentDirWin = Directory.GetParent(launchDir);
				launchDir = parentDirWin.FullName;
				break;
			// On any other platform the working directory is left unchanged.
			default: //unknown platform
				Log.WriteWarning("Unexpected platform: {0}", UnityEngine.Application.platform);
				return;
		}

		Environment.CurrentDirectory = launchDir;
		Debug.LogFormat("New current directory: {0}", launchDir);
	}

#region DebugLogic

	/// <summary>
	/// Calls to this method are removed unless UNITY_EDITOR is defined. For the local host player's
	/// tile, it logs why path data cannot be shown: no data list, no chunk, or the chunk's AI
	/// state.
	/// </summary>
	[System.Diagnostics.Conditional("UNITY_EDITOR")]
	void DEBUG_DrawAIData()
	{
		if (World.Initialized)
		{
			var player = Players.GetPlayer(NetworkID.LocalHost);

			if (player.ShouldSendData)
			{
				Vector3Int tileOver = player.VoxelPosition;

				if (Server.AI.AIManager.Loaded(tileOver))
				{
					var dataList = Server.AI.AIManager.GetAssociatedList(tileOver);
					if (dataList != null)
					{
					}
					else
					{
						Log.Write("Not visualizing path data; DataList == null");
					}
				}
				else
				{
					var chunk = World.GetChunk(tileOver.ToChunk());

					if (chunk == null)
					{
						Log.Write("Not visualizing path data; chunk == null");
					}
					else
					{
						Log.Write("Not visualizig path data; chunk aistate insufficient @ {0}", chunk.AIState);
					}
				}
			}
		}
	}

	#endregion
}
