/*
 * Per-world settings stored in gamedata/savegames/<world>/settings.json. The constructor sets the
 * file path and loads it at once. LoadAutoVariables fills the plain fields, while the two item
 * lists are marked NonAutoVariable and are read and written by hand as JSON arrays. AutoSerialize
 * writes both kinds back to the same file.
 */
using System;
using System.Collections.Generic;
using Welremex.JSON;
using General.Settings;
using General.Networking;

[AutoVariable]
public class WorldSettings : VariablesHelper
{
	[AutoVariable("true")]
	public bool ZombiesEnabled;
	[AutoVariable("false")]
	public bool MonstersDayTime;
	[AutoVariable("false")]
	public bool MonstersDoubled;

	//Seed used to generate the world & features
	public int SeedA;

	//Date and Time
	public DateTime Time;
	[NonAutoVariable]
	public List<InventoryItem> InitialStockpile;
	[NonAutoVariable]
	public List<InventoryItem> InitialInventory;

	/// <summary>
	/// subfile is null, so the whole file is used as the settings root.
	/// </summary>
	public WorldSettings(string worldName)
	{
		file = string.Format("gamedata/savegames/{0}/settings.json", worldName);
		subfile = null;
		ReloadSettings();
	}

	public override void ReloadSettings()
	{
		LoadFile(file, subfile, false);
		LoadAutoVariables(this, false);
		ReloadSettingsExtension();
	}

	public override void ReloadSettingsExtension()
	{
		// The lists are recreated on every reload, so old items never stay. A missing root node or
		// missing keys leave them empty.
		InitialInventory = new List<InventoryItem>();
		InitialStockpile = new List<InventoryItem>();

		if (rootSettingsNode != null)
		{
			JSONNode arrNode;
			if (rootSettingsNode.TryGetChild("InitialStockpile", out arrNode))
			{
				foreach (JSONNode child in arrNode.LoopArray())
				{
					InitialStockpile.Add(new InventoryItem(child));
				}
			}

			if(rootSettingsNode.TryGetChild("InitialInventory", out arrNode))
			{
				foreach (JSONNode child in arrNode.LoopArray())
				{
					InitialInventory.Add(new InventoryItem(child));
				}
			}
		}
	}

	public override void AutoSerialize()
	{
		// Both arrays are always written, even when empty, so the next load finds the
		// InitialStockpile and InitialInventory keys.
		var node = ToJSON();

		JSONNode arrayNode = new JSONNode(NodeType.Array);
		node["InitialStockpile"] = arrayNode;
		foreach (var modifier in InitialStockpile)
		{
			arrayNode.AddToArray(modifier.GetJSON());
		}

		arrayNode = new JSONNode(NodeType.Array);
		node["InitialInventory"] = arrayNode;
		foreach (var modifier in InitialInventory)
		{
			arrayNode.AddToArray(modifier.GetJSON());
		}

		Welremex.JSON.JSON.Serialize(file, node, 2);
	}
}
