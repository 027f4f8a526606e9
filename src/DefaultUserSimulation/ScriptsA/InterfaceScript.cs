/*
 * Turns menu input into a running server. Text fields and toggles either write shared server
 * variables, each change followed by AutoSerialize, or set local world options. GenerateWorld or
 * LoadWorld packs those options into a ServerOptions for ServerManager.Initialize; on success it
 * starts networking with the chosen network type and swaps the menus. PopulateWorldList makes one
 * button per save folder, and each button sets worldName and calls LoadWorld.
 */
using General.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InterfaceScript : MonoBehaviour {
	
	public GameObject LoadWorldPrototype;
	public GameObject WorldGen;
	public GameObject InGameMenu;
	/// <summary>
	/// Set once the buttons are built, so later calls return early instead of adding a second copy
	/// of every button.
	/// </summary>
	bool PopulatedWorldList;
	/// <summary>
	/// Only GenerateWorld reads these monster flags; LoadWorld passes just the world name.
	/// </summary>
	bool MonstersEnabled = true;
	bool MonstersAtDay;
	bool MonstersDoubled;

	/// <summary>
	/// Filled by SetWorldName or by a load button; empty input is ignored, so the previous name
	/// stays.
	/// </summary>
	string worldName;

	/// <summary>
	/// Stays SteamOnline until one of the network toggles reports true.
	/// </summary>
	NetworkType networkType = NetworkType.SteamOnline;

	string initialSettingsName;
	[SerializeField]
	GameObject ServerTypeMenu;
	[SerializeField]
	InputField ServerNameField;
	[SerializeField]
    InputField ServerPasswordField;
	[SerializeField]
	InputField ServerIPField;
	[SerializeField]
	InputField MaxPlayerCount;

	/// <summary>
	/// Lets Start run its body once even if it is also called by hand.
	/// </summary>
	bool didStart;

	void Start() {
		if (didStart) {
			return;
		}
		didStart = true;
		// Shows the stored server variables in the fields so that editing starts from current
		// values.
		ServerNameField.text = ServerManager.ServerVariables.ServerName;
		ServerIPField.text = ServerManager.ServerVariables.ServerIP;
        MaxPlayerCount.text = ServerManager.ServerVariables.MaxPlayerCount.ToString();
		ServerPasswordField.text = ServerManager.ServerVariables.ServerPassword;
		initialSettingsName = "normal";
	}

	public void EnterText(string text) {
		Welremex.Chatting.Chat.ReceiveServer(text);
	}

	public void SetWorldName(string name) {
		if (string.IsNullOrEmpty(name)) {
			return;
		}
		Welremex.Log.Write("Setting world name to [{0}].", name);
		this.worldName = name;
	}

	public void SetServerPassword(string pass) {
		// Writes and serializes only on a real change, so re-submitting the same text does
		// nothing.
		if (!string.Equals(pass, ServerManager.ServerVariables.ServerPassword)) {
            ServerManager.ServerVariables.ServerPassword = pass;
			ServerManager.ServerVariables.AutoSerialize();
			Welremex.Log.Write("Set password");
		}
	}

	public void SetServerName(string name) {
		if (!string.Equals(name, ServerManager.ServerVariables.ServerName)) {
            ServerManager.ServerVariables.ServerName = name;
			ServerManager.ServerVariables.AutoSerialize();
			Welremex.Log.Write("Set server name to [{0}]", name);
		}		
	}

	public void SetServerIP(string ip) {
		IPAddress outIP;
		// TryParse accepts IPv4 and IPv6 text; anything else is logged and the stored IP is kept.
		if (IPAddress.TryParse(ip, out outIP)) {
			if (!string.Equals(ip, ServerManager.ServerVariables.ServerIP)) {
				Welremex.Log.Write("Set local adapter ip to [{0}]", ip);
                ServerManager.ServerVariables.ServerIP = ip;
				ServerManager.ServerVariables.AutoSerialize();
			}
		} else {
			Welremex.Log.WriteWarning("Could not parse [{0}] as IP address.", ip);
		}
	}

    public void ExitToDesktop()
    {
        General.Application.QueueKill();
    }

	public void GenerateWorld() {
		if (string.IsNullOrEmpty(worldName)) {
			Welremex.Log.WriteError("Can't generate world without a name. Please put one in.");
			return;
		}

		// Each world lives in its own folder under the save path, so an existing folder of that
		// name blocks generation.
		if (Directory.Exists("gamedata/savegames/" + this.worldName)) {//we dont overwrite
			Welremex.Log.WriteError("World with that name already exists. Choose a new one.");
			return;
		}

        ServerOptions options = new ServerOptions
        {
            worldName = this.worldName,
            seedA = Welremex.Random.Next(int.MinValue, int.MaxValue),
            monstersOn = this.MonstersEnabled,
            monstersDayTime = this.MonstersAtDay,
            monstersDoubled = this.MonstersDoubled,
            initialSettingsType = this.initialSettingsName
        };

        // On failure no menu changes and no network starts, so the user stays on the current
        // screen.
        if (ServerManager.Initialize(options)) {
			ServerManager.InitializeNetwork(networkType);
			ServerTypeMenu.SetActive(false);
			WorldGen.SetActive(false);
			InGameMenu.SetActive(true);
		} else {
			Welremex.Log.WriteError("Failed to load world, likely due to taken server lock");
		}
	}

	public void ReloadWhiteBlackList()
	{
		BlackAndWhitelisting.Reload();
	}

	public void LoadWorld() {
        // Only the name is set; every other option keeps the ServerOptions default.
        ServerOptions options = new ServerOptions
        {
            worldName = this.worldName
        };

        if (ServerManager.Initialize(options)) {
			ServerManager.InitializeNetwork(networkType);
			ServerTypeMenu.SetActive(false);
			InGameMenu.SetActive(true);
		} else {
			Welremex.Log.WriteError("Failed to load world, likely due to taken server lock");
		}
	}
	
	public void PopulateWorldList() {
		if (PopulatedWorldList) {
			return;
		}
			
		// Makes sure the save folder exists so GetDirectories does not throw on a first run.
		Welremex.Helpers.IOHelper.CreateDirectoryFromFile("gamedata/savegames/");

		List<string> savedWorlds = new List<string>(Directory.GetDirectories("gamedata/savegames/"));
		// The "yyyy-MM-dd - HH:mm" strings sort in date order, and comparing B to A puts the
		// newest first, to the minute; e.g. "2-…" before "1-…" in reverse. Worlds saved in the
		// same minute compare equal.
		savedWorlds.Sort(delegate(string a, string b) {
			string timeA = File.GetLastWriteTime(a+"/settings.json").ToString("yyyy-MM-dd - HH:mm");
			string timeB = File.GetLastWriteTime(b+"/settings.json").ToString("yyyy-MM-dd - HH:mm");
			return string.Compare(timeB, timeA, true);
		});

		var parent = LoadWorldPrototype.transform.parent;

		for (int i=0;i<savedWorlds.Count;i++) {
			var world = savedWorlds[i];
			// Declared inside the loop, so each button's delegate captures its own name rather
			// than the last one.
			var worldName = Path.GetFileName(world);
			GameObject newGO = GameObject.Instantiate(LoadWorldPrototype, parent);
			Text t = newGO.GetComponentInChildren<Text>();
			t.text = "Load "+worldName;

			Button button = newGO.GetComponent<Button>();

			button.onClick.AddListener(delegate() {
				this.worldName = worldName;
				LoadWorld();
			});
		}
		PopulatedWorldList = true;
		// The clones were made while the prototype was active, so hiding it afterwards leaves only
		// the real world buttons visible.
		LoadWorldPrototype.SetActive(false);
	}

	public void SetMaxPlayerCount(string count)
	{
        // int.Parse throws on empty or non-numeric text, which stops here before anything is
        // serialized.
        ServerManager.ServerVariables.MaxPlayerCount = int.Parse(count);
		ServerManager.ServerVariables.AutoSerialize();
		Welremex.Log.Write("Set max player count to {0}", count);
	}

	public void SetMonstersEnabled(bool value)
	{
		MonstersEnabled = value;
		Welremex.Log.Write("Set monsters enabled to {0}", value);
	}

	public void SetMonstersDayTime(bool value)
	{
		MonstersAtDay = value;
		Welremex.Log.Write("Set monsters at day time to: {0}", value);
	}

	public void SetMonstersDoubled(bool value)
	{
		MonstersDoubled = value;
		Welremex.Log.Write("Set monsters doubled to: {0}", value);
	}

    public void SetSingleplayer(bool value)
    {
        // Acts only on true so a toggle switching off leaves the type alone; whichever toggle last
        // turned on sets the type.
        if (value)
        {
            this.networkType = NetworkType.LAN;
            Welremex.Log.Write("Setting network type to Singleplayer");
        }
    }

    public void SetSteamLAN(bool value)
    {
        if (value)
        {
            this.networkType = NetworkType.SteamLAN;
            Welremex.Log.Write("Setting network type to Steam Non-Public");
        }
    }

    public void SetSteamOnline(bool value)
    {
        if (value)
        {
            this.networkType = NetworkType.SteamOnline;
            Welremex.Log.Write("Setting network type to Steam Public");
        }
    }

}
