/*
 * Resets the shared world settings when the menu starts, switches between the new-world and
 * load-world panels, and copies each option into WorldGenerationSettings. MakeWorld marks the
 * world as new before it starts a singleplayer session.
 */
using UnityEngine;
using UnityEngine.UI;

public class SingleplayerMenu : MonoBehaviour
{
	[SerializeField]
	private GameObject newWorldMenu;

	[SerializeField]
	private LoadingMenu loadWorldMenu;

	private void Start()
	{
		WorldGenerationSettings.InitialSettings = "normal";
		WorldGenerationSettings.Name = null;
		WorldGenerationSettings.MonstersEnabled = true;
		WorldGenerationSettings.MonstersDoubled = false;
		WorldGenerationSettings.MonstersDayTime = false;
	}

	public void MakeWorld()
	{
		WorldGenerationSettings.IsNewWorld = true;
		GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Singleplayer);
	}

	public void SetSubMenuIndex(int index)
	{
		// Index 0 shows the new-world panel and 1 the load list; any other value hides both.
		newWorldMenu.SetActive(index == 0);
		loadWorldMenu.SetActive(index == 1);
	}

	#region Worldsettings

	public void SetColonyName(string name)
	{
		WorldGenerationSettings.Name = name;
	}

	public void SetZombiesEnabled(bool state)
	{
		WorldGenerationSettings.MonstersEnabled = state;
	}

	public void SetMonstersDoubled(bool state)
	{
		WorldGenerationSettings.MonstersDoubled = state;
	}

	public void SetMonstersDaytime(bool state)
	{
		WorldGenerationSettings.MonstersDayTime = state;
	}
	#endregion Worldsettings
}
