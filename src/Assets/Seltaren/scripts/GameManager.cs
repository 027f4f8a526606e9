/*
 * Unity component that boots the client and drives most per-frame work through static subsystems.
 * Start records the main thread, registers quit handlers, corrects the working directory and
 * initialises ModLoader. Update, FixedUpdate and LateUpdate then call subsystems and mod callbacks
 * in a fixed order each frame, and LateUpdate also takes screenshots. Static helpers launch a
 * local server process with world settings, parse a queued server string, apply heartbeat packets
 * and reset client state when the main menu loads.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Welremex;
using General;
using ColonySurvival.Client;
using Client.NPCs;
using Welremex.UI.SettingsMenu;
using ColonySurvival.Client.Scenes;
using Welremex.Helpers;
using Welremex.Tools;

[ModLoader.ModManager]
public class GameManager : MonoBehaviour
{
	public static float ScreenshotMultiplier = 2f;

	/// <summary>
	/// Read and cleared by LateUpdate, which takes one screenshot each time it finds this set.
	/// </summary>
	public static bool TakeScreenShot = false;

	public static int StockCrateSize = 50;
	public static int StockInitSize = 100;

	/// <summary>
	/// Assigned in Start. OnMainMenuLoaded dereferences it, so Start must have run before then.
	/// </summary>
	public static GameManager Instance;

	/// <summary>
	/// Filled by SetQueuedServer: an address string sets QueuedServerIP and an "_ID:" string sets
	/// QueuedServerID, leaving the other field untouched.
	/// </summary>
	public static IPEndPoint QueuedServerIP;
	public static ulong QueuedServerID;

	public List<Material> LastMadeMaterial;
	public Texture2D Crosshair;
	public Mesh RotationMesh;

	public Material VoxelSelectionMaterial;
	public Material VoxelSelectionMaterialTransparent;
	public Material BannerRenderingMaterial;
	public Material AreaHighlightMaterial;

	public Client.Science.ScienceManager ScienceManager;
	public Material UIDefault;
	public Material UIGrayScale;

	/// <summary>
	/// Mirrored from Unity focus events by OnApplicationFocus.
	/// </summary>
	public static bool IsFocused = true;

	private const uint SteamAppId = 0u;

	[SerializeField] UnityEngine.UI.Text VersionText;
	[SerializeField] public Mesh UnitySphere;
	[SerializeField] public Mesh UnityCube;

	/// <summary>
	/// Reads the Screenshots section of client.json, and LateUpdate pulls the capture keys from it
	/// at capture time.
	/// </summary>
	General.Settings.VariablesHelper variables = new General.Settings.VariablesHelper("gamedata/settings/client.json", "Screenshots");

	[SerializeField]
	void Start()
	{
		Welremex.Threading.ThreadManager.SetMainThread();

		//backup log files
		General.Application.OnQuit (400, delegate {
			// This handler is registered with value 400. It copies the platform's Unity player log
			// into logs/client under a timestamped name. Editor sessions skip it, and any copy
			// failure, such as a missing source file, is swallowed.
			string logFilePath = null;
			switch (UnityEngine.Application.platform) {
				case RuntimePlatform.WindowsPlayer: logFilePath = "colonyclient_Data/output_log.txt"; break;
				case RuntimePlatform.LinuxPlayer: logFilePath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "unity3d/Welremex/Colony Survival/Player.log"); break;
				case RuntimePlatform.OSXPlayer: logFilePath = "~/Library/Logs/Unity/Player.log"; break;
				case RuntimePlatform.OSXEditor:
				case RuntimePlatform.WindowsEditor:
				case RuntimePlatform.LinuxEditor:
					return;
				default:
					Log.WriteWarning ("Unexpected platform: {0}", UnityEngine.Application.platform); 
					return;
			}
			try {
				string logTarget = string.Format ("logs/client/{0}.txt", Welremex.Time.FullTimeStamp ());
				IOHelper.CreateDirectoryFromFile (logTarget);
				File.Copy (logFilePath, logTarget);
			} catch (Exception) {
				//cest la vie
			}
		}, "Backup log files");

		// The directory is fixed before ModLoader.Initialize, so later relative paths such as
		// gamedata/... resolve against the game folder.
		FixWorkingDirectory();
		SetVersionToAPI();
		VersionTrackerClient.CheckVersion();
		Instance = this;

		//on quit: first the modcallback, then the model disposes
		General.Application.OnQuit(-200, () => {
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuitEarly);
		}, "OnQuitEarly");
		// The three quit hooks use values -200, 0 and 100, rising in the same order as the Early,
		// plain and Late callback names.
		General.Application.OnQuit(0, delegate {
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuit);
		}, "OnQuit");
		General.Application.OnQuit(100, delegate {
			ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnQuitLate);
		}, "OnQuitLate");

		//ModLoader.Initialize also contains the initialize woop
		ModLoader.Initialize();
	}

	//make sure stuff can be loaded from paths relative to this folder
	private static void FixWorkingDirectory()
	{
		// args[0] is the executable's launch path. When it is absolute, the Path.Combine below
		// returns it unchanged; otherwise it is joined to the current directory.
		string[] args = Environment.GetCommandLineArgs ();

		UnityEngine.Debug.LogFormat("Current directory: {0}, launch arg: {1}", Environment.CurrentDirectory, args[0]);

		// Launches from the editor binary are left alone.
		if (args [0].Contains ("Unity.exe")) {
			UnityEngine.Debug.Log ("Contains unity.exe, skipping fix working directory");
			return;
		}

		string dir = Path.Combine (Environment.CurrentDirectory, args [0]);

		switch (UnityEngine.Application.platform) 
		{
			// A macOS executable sits in X.app/Contents/MacOS. GetParent yields MacOS, and three
			// more Parent steps reach Contents, the .app and then the folder holding the bundle.
			case RuntimePlatform.OSXPlayer: {
				DirectoryInfo parent = Directory.GetParent (dir);
				parent = parent.Parent;
				parent = parent.Parent;
				parent = parent.Parent;
				dir = parent.FullName;
				break;
			}
			case RuntimePlatform.LinuxPlayer:
			case RuntimePlatform.WindowsPlayer: {
				dir = Directory.GetParent (dir).FullName; //this should be the game folder
				break;
			}
			// Other platforms keep the current directory unchanged.
			default: 
				Log.WriteWarning ("Unexpected platform: {0}", UnityEngine.Application.platform); 
				return;
		}
		Environment.CurrentDirectory = dir;

		UnityEngine.Debug.LogFormat ("New current directory: {0}", dir);
	}

	void OnApplicationFocus(bool focus)
	{
		GameManager.IsFocused = focus;
	}

	[SerializeField]
	void OnApplicationQuit()
	{
		General.Application.Kill();
	}

	[SerializeField]
	void Update()
	{
		// A queued quit is handled before any other work, so no subsystem updates in the frame in
		// which the game closes.
		if (General.Application.IsQuitQueued) {
			General.Application.Kill ();
			UnityEngine.Application.Quit ();
			return;
		}

		DebugStats.StartGraph(DebugStats.GraphType.Scripts);

		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnUpdateStart);
		ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnUpdate);

		CursorWrapper.CheckState();

		// Queued main-thread work is run twice per frame, here and again after the subsystem
		// updates. Each pass is timed under the UnityThread graph.
		DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
		Welremex.Threading.ThreadManager.ExecuteMainThread();
		DebugStats.StopGraph(DebugStats.GraphType.UnityThread);

		SteamManager.Update();
		PlayerController.UpdateStatic();
		PlayerBody.UpdateStatic();
		PlayerController.UpdateCameraOffset();
		InputManager.Update();
		ClientWrapper.Update();
		AudioManager.Update();

		// Hover checks run only once the player body is loaded and the scene is in game.
		if (PlayerBody.IsLoaded && SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame) {			
			Welremex.Tools.Hovering.Update();
		}

		DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
		Welremex.Threading.ThreadManager.ExecuteMainThread();
		DebugStats.StopGraph(DebugStats.GraphType.UnityThread);
		NetworkBody.AllExtraPolate();
		ColonySurvival.Client.UI.Ingame.NPCIndicator.UpdateInstances();
		NPC.NPCManager.UpdateVisualPositions ();

		//flush network after all updates are done
		if (ClientWrapper.GetManager() is NetworkSteam) {
			(ClientWrapper.GetManager() as NetworkSteam).FlushBuffers();
		}

		// Closes the Scripts graph opened at the top; the early quit return skips both calls.
		DebugStats.StopGraph(DebugStats.GraphType.Scripts);
	}

	[SerializeField]
	void FixedUpdate()
	{
		DebugStats.StartGraph(DebugStats.GraphType.Scripts);

		// The world gets the player's fake position before collider generation runs in the same
		// fixed step.
		if (PlayerBody.Exists && Data.World != null) {
			Data.World.UpdatePosition(PlayerBody.PositionFake);
		}
		// Called every fixed step, but it only does work every 0.05 seconds because of its own
		// throttle.
		ColonySurvival.Client.Physics.ColliderGeneration.Update();

		// Close mesh updates run only when the ambient reflection setting's numeric value is above
		// 5.
		if (Data.World != null && (int)SettingsVideo.ActiveSettings.AmbientReflections > 5) {
			Data.World.UpdateCloseMeshes();		
		}
		DebugStats.StopGraph(DebugStats.GraphType.Scripts);
	}

	[SerializeField]
	void LateUpdate()
	{
		DebugStats.StartGraph(DebugStats.GraphType.Scripts);

		// World rendering comes before the OnLateUpdate callbacks and the screenshot.
		WorldRenderer.Render ();
		ModLoader.TriggerCallbacks (ModLoader.EModCallbackType.OnLateUpdate);

		if (TakeScreenShot) {
			// The flag is cleared first, so an exception below does not retrigger the capture
			// every frame.
			TakeScreenShot = false;
			IOHelper.CreateDirectoryFromFile ("gamedata/screenshots/");
			// With CaptureInterface on, Unity captures the whole screen, UI included, at the
			// configured size multiplier. Otherwise only the main camera is rendered off-screen at
			// the configured resolution.
			if (variables.GetAs<bool> ("CaptureInterface")) {
				string filename = string.Format ("gamedata/screenshots/screen_{0}.png", DateTime.Now.ToString ("yyyy-MM-dd_HH-mm-ss"));
				UnityEngine.Application.CaptureScreenshot (filename, variables.GetAs<int>("CaptureInterfaceSizeMultiplier"));
				Log.Write("Captured screenshot with interface: {0}", filename);
			} else {
				// The extension comes straight from NoInterfaceFileType, matching the encoder
				// picked below.
				string filename = string.Format ("gamedata/screenshots/screen_{0}.{1}", DateTime.Now.ToString ("yyyy-MM-dd_HH-mm-ss"), variables.GetAs<string>("NoInterfaceFileType"));
				int x = variables.GetAs<int>("NoInterfaceResolutionX");
				int y = variables.GetAs<int>("NoInterfaceResolutionY");
				RenderTexture renderTexture = RenderTexture.GetTemporary(x, y);
				UnityEngine.Camera.main.targetTexture = renderTexture;
				UnityEngine.Camera.main.Render();
				// ReadPixels copies from RenderTexture.active, so the camera's output must be made
				// active before the read.
				RenderTexture.active = renderTexture;
				Texture2D tex = new Texture2D(x, y, TextureFormat.RGB24, false);
				tex.ReadPixels (new Rect (0, 0, x, y), 0, 0);
				// The camera target is restored and the temporary texture released once the pixels
				// are in tex.
				UnityEngine.Camera.main.targetTexture = null;
				RenderTexture.ReleaseTemporary(renderTexture);

				byte[] bytes = null;
				// Only png and jpg are encoded. Any other type logs a warning, leaves bytes null
				// and writes no file, while the texture is still destroyed.
				if (variables.GetAs<string>("NoInterfaceFileType") == "png") {
					bytes = tex.EncodeToPNG ();
				} else if (variables.GetAs<string>("NoInterfaceFileType") == "jpg") {
					bytes = tex.EncodeToJPG (variables.GetAs<int>("NoInterfaceJPGQuality"));
				} else {
					Log.WriteWarning ("Unknown screenshot type: {0}, available are [png, jpg]", variables.GetAs<string>("NoInterfaceFileType"));
				}
				Destroy (tex);

				if (bytes != null) {
					File.WriteAllBytes (filename, bytes);
					Log.Write ("Captured screenshot without interface: {0}", filename);
				}
			}
		}

		DebugStats.StopGraph(DebugStats.GraphType.Scripts);
	}

	public void SetVersionToAPI()
	{
		// Writes the version, the Steam build id (or "Steam not loaded"), the graphics API and the
		// platform on separate lines, then four feature-support flags.
		VersionText.text = string.Format ("{0}\n{1}\n{2}\n{3}\nSupports essentials:\n{4},{5},{6},{7}",
			VersionTrackerClient.CurrentVersion,
			SteamManager.IsSteam ? Steamworks.SteamAppList.GetAppBuildId(new Steamworks.AppId_t(SteamAppId)).ToString() : "Steam not loaded",
			SystemInfo.graphicsDeviceVersion, 
			UnityEngine.Application.platform,
			SystemInfo.supports2DArrayTextures,
			SystemInfo.supports3DTextures,
			SystemInfo.supportsComputeShaders,
			SystemInfo.supportsInstancing
		);
	}

	public void ClearVersion()
	{
		VersionText.text = string.Empty;
	}

	public static void ReloadToMainMenu()
	{
		// Calling this while already in the main menu does nothing, so the menu is never reloaded
		// over itself.
		if (SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu) {
			return;
		}
		SceneManagerWrapper.ClearAll();
		SceneManagerWrapper.LoadMainMenu();
	}

	public static void StartNetworking(Scenes.ConnectionScreen.EConnectionType type)
	{
		// The connection type is stored before the connecting screen is loaded.
		Scenes.ConnectionScreen.ConnectionScreenManager.SetConnection(type);
		SceneManagerWrapper.ClearScenes();
		SceneManagerWrapper.LoadConnectingScreen();
	}

	public static void SetCursorLock (bool state) {
		CursorWrapper.SetLock (state);
	}

	/// <summary>
	/// Returns false when the platform is unsupported or the lock file cannot be opened
	/// exclusively. Returns true once Process.Start succeeds, without waiting for the server.
	/// Throws FileNotFoundException if starting fails.
	/// </summary>
	public static bool StartServer()
	{
		//launch server
		ProcessStartInfo pInfo = new ProcessStartInfo();
		switch (UnityEngine.Application.platform)
		{
			case RuntimePlatform.LinuxPlayer:
			case RuntimePlatform.LinuxEditor: {
				// Linux prefers the 64-bit server binary and falls back to the x86 name when it is
				// absent.
				if (File.Exists ("colonyserver.x86_64")) {
					pInfo.FileName = "colonyserver.x86_64";
				} else {
					pInfo.FileName = "colonyserver.x86";
				}
				break;
			}
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WindowsEditor: {
				pInfo.FileName = "colonyserver.exe"; break;
			}
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.OSXEditor: {
				pInfo.FileName = "colonyserver.app/Contents/MacOS/colonyserver"; break;
			}
			default:
				Log.WriteWarning ("Unsupported platform: {0}", UnityEngine.Application.platform);
				return false;
		}

		//if you are not able to load the file, return false
		FileStream fs = null;
		// The lock file is opened with FileShare.None only as a test and is closed straight away
		// in finally. An IOException, such as another process holding the file open, aborts the
		// launch.
		try {
			IOHelper.CreateDirectoryFromFile ("gamedata/savegames/serverlock");
			fs = File.Open ("gamedata/savegames/serverlock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
		} catch (IOException) {
			return false;
		} finally {
			if (fs != null) {
				fs.Close ();
			}
		}

		int parentProcessId;
		using (Process currentProcess = Process.GetCurrentProcess ()) {
			parentProcessId = currentProcess.Id;
		}

		StringBuilder arguments = new StringBuilder(256);
		arguments.Append ("-batchmode -nographics ");

		//required for singleplayer server, since steam runs on a specific port.
		arguments.AppendFormat ("+server.clientspport {0} ", ClientWrapper.SinglePlayerPort);			

		arguments.AppendFormat ("+server.world \"{0}\" ", EscapeQuotedArgument (WorldGenerationSettings.GetWorldName ()));
		// The client's own process id is passed as +parentprocess.
		arguments.AppendFormat ("+parentprocess {0} ", parentProcessId);
		arguments.AppendFormat ("+server.networktype {0} ", General.Networking.NetworkType.Singleplayer);

		// Generation options are passed only for a new world; an existing save is launched with
		// just its name and the fixed options above.
		if (WorldGenerationSettings.IsNewWorld) {
			arguments.AppendFormat ("+server.monsterson {0} ", WorldGenerationSettings.MonstersEnabled);
			arguments.AppendFormat ("+server.initialsettings \"{0}\" ", EscapeQuotedArgument (WorldGenerationSettings.InitialSettings));
			arguments.AppendFormat ("+server.monstersday {0} ", WorldGenerationSettings.MonstersDayTime);
			arguments.AppendFormat ("+server.monstersdouble {0} ", WorldGenerationSettings.MonstersDoubled);
			arguments.AppendFormat ("+server.seed {0} ", WorldGenerationSettings.GetSeed ());
		}

		pInfo.UseShellExecute = false;
		// The relative binary name is resolved against the current directory, which
		// FixWorkingDirectory set at startup.
		pInfo.FileName = Path.Combine(Environment.CurrentDirectory, pInfo.FileName);
		pInfo.WorkingDirectory = Environment.CurrentDirectory;
		pInfo.Arguments = arguments.ToString ();
		pInfo.CreateNoWindow = true;
		pInfo.WindowStyle = ProcessWindowStyle.Hidden;

		Log.Write ("Launching: {0}", pInfo.FileName);

		Log.Write ("Args: {0}", pInfo.Arguments);
		// Any start failure is logged and turned into a FileNotFoundException carrying the
		// resolved path and working directory.
		try {
			Process.Start (pInfo);
		} catch (Exception e) {
			Log.WriteException (e);
			throw new FileNotFoundException (string.Format ("fileName: {0}, workingDir: {1}", pInfo.FileName, pInfo.WorkingDirectory));
		}

		return true;
	}

	//keeps a value inside a quoted command line argument
	private static string EscapeQuotedArgument (object value)
	{
		// Null passes through, and AppendFormat then prints nothing between the quotes.
		if (value == null) {
			return null;
		}
		string text = value.ToString ();
		// Each quote becomes \" and any backslashes directly before it are doubled. For example,
		// ab"c becomes ab\"c and a\"b becomes a\\\"b.
		text = Regex.Replace (text, @"(\\*)""", @"$1$1\""");
		// Trailing backslashes are doubled so they cannot escape the caller's closing quote; dir\
		// becomes dir\\.
		return Regex.Replace (text, @"(\\+)$", @"$1$1");
	}

	public static void SetQueuedServer (string server)
	{
		// Strings starting with _ID: carry a numeric server id after the four-character prefix.
		// Anything else is split as ip:port. Malformed numbers or addresses throw from the Parse
		// calls.
		if (server.StartsWith ("_ID:")) {
			//give server ID, only steam! (offline can easily be accomplished via IP)
			QueuedServerID = ulong.Parse (server.Remove (0, 4));
		} else {
			string[] split = server.Split (':');
			QueuedServerIP = new IPEndPoint (IPAddress.Parse (split [0]), int.Parse (split [1]));
		}
	}

	//general for either network types.
	public static void ReceiveHeartbeat (ByteReader data)
	{
		// Reads a fixed layout, and the order must match the packet: a double send time for
		// congestion tracking, a long time of day, a float time scale and the flight permission
		// flag.
		double time = data.ReadF64 ();
		CongestionTracker.ReceivedHeartbeat (time); //congestion duration
		long timeOfDay = data.ReadS64 ();
		float timeScale = data.ReadF32 ();
		PlayerController.AllowsFlight = data.ReadBool ();

		TimeCycle.UpdateTime (timeOfDay, timeScale);
	}

	[ModLoader.ModCallback (ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.refreshlocale")]
	private static void RefreshLocale ()
	{
		Welremex.UI.Localization.Locale.RefreshLocaleFromDisk ();
	}

	[ModLoader.ModCallback (ModLoader.EModCallbackType.OnConnectionScreenDone, "welremex.client.loadfirstperson")]
	private static void OnConnectionScreenDone ()
	{
		SceneManagerWrapper.ClearScenes ();
		SceneManagerWrapper.LoadFirstPersonMenu ();
	}

	[ModLoader.ModCallback (ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.gamemanagerclear")]
	private static void OnMainMenuLoaded()
	{
		ItemTypesClient.Clear();

		CustomLightRenderer.Clear();
		NPCType.Reset();
		GameAction.Reset();
		NetworkBody.Clear();
		ClientWrapper.Release();
		LightWrappers.Release();
		SaveTool.Reset ();
		NPC.NPCManager.Release ();
		Welremex.AI.Areas.AreaTracker.Release ();
		WorldRenderer.Release ();
		Inventory.Release ();

		if (Data.World != null) {
			//free all GPU memory
			Data.World.Release();
			// Nulling Data.World also makes FixedUpdate and ColliderGeneration.Update skip their
			// world work until a new world is set.
			Data.World = null;
		}

		ToolActionManager.Clear();

		// Uses Instance, so Start must have run before the main menu loads.
		Instance.ScienceManager = null;
	}
}
