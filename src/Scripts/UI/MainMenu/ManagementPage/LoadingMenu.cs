/*
 * Lists saved worlds, lets the player sort and pick one, and loads or deletes it. ReloadList makes
 * a row for each folder under gamedata/savegames that holds a settings.json. Each row reports
 * clicks through SetSelected, which stores the name that LoadWorld and DeleteWorld use. The sort
 * flags let a reload repeat the last sort, and the selection and delete counter reset whenever the
 * list is rebuilt or hidden.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Scenes;
using Welremex.Helpers;
using Welremex.JSON;

public class LoadingMenu : MonoBehaviour
{
	[SerializeField]
	private LoadingMenuItem ItemPrototype;

	[SerializeField]
	private RectTransform ItemContainer;

	[SerializeField]
	private Sprite DescendingSprite;

	[SerializeField]
	private Sprite AscendingSprite;

	[SerializeField]
	private Sprite TransparentSprite;

	[SerializeField]
	private Image NameSortIndicator;

	[SerializeField]
	private Image DateSortIndicator;

	string currentSelectedWorld;

	/// <summary>
	/// Counts delete presses on the current selection and goes back to 0 on every new selection or
	/// rebuild.
	/// </summary>
	int currentDeletedCount = 0;

	readonly List<LoadingMenuItem> items = new List<LoadingMenuItem>(10);
	LoadingMenuItem currentSelectedItem;

	/// <summary>
	/// 0 means not sorted by this key, 1 means the ascending comparer and sprite were used last,
	/// and 2 the descending ones; each sort method zeroes the other key.
	/// </summary>
	int dateSorting;
	int nameSorting;

	public void SetActive(bool state)
	{
		if (gameObject.activeSelf == state)
			return;
		if (state)
			ReloadList();
		else
		{
			dateSorting = 0;
			nameSorting = 0;
			for (int i = 0; i < items.Count; i++)
				Destroy(items[i].gameObject);
			items.Clear();
			currentSelectedItem = null;
			currentSelectedWorld = null;
			currentDeletedCount = 0;
		}

		gameObject.SetActive(state);
	}

	private void ReloadList()
	{
		for (int i = 0; i < items.Count; i++)
			Destroy(items[i].gameObject);
		items.Clear();

		IOHelper.CreateDirectoryFromFile("gamedata/savegames/");

		string[] savegameDirectories = Directory.GetDirectories("gamedata/savegames/", "*", SearchOption.TopDirectoryOnly);
		for (int i = 0; i < savegameDirectories.Length; i++)
		{
			string settingsPath = savegameDirectories[i] + "/settings.json";
			if (File.Exists(settingsPath))
			{
				// This fixed-width format, largest unit first, lets the date comparers order rows
				// by plain string comparison, down to the minute.
				string dateString = File.GetLastWriteTime(settingsPath).ToString("yyyy-MM-dd - HH:mm");
				string saveName = Path.GetFileName(savegameDirectories[i]);

				LoadingMenuItem item = Instantiate(ItemPrototype);
				item.SetData(saveName, dateString, ItemContainer, SetSelected);
				items.Add(item);
			}
		}
		if (nameSorting != 0)
		{
			// The sort methods toggle direction, so the flag is flipped first to keep it:
			// nameSorting 2 becomes 1, then SortAlphabet sorts descending and sets it back to 2.
			nameSorting = nameSorting == 1 ? 2 : 1;
			SortAlphabet();
		}
		else if (dateSorting != 0)
		{
			dateSorting = dateSorting == 1 ? 2 : 1;
			SortDate();
		}
		else
		{
			// With no earlier sort, dateSorting is 0, so the rows take the ascending date comparer
			// and sprite.
			SortDate();
		}
		currentSelectedItem = null;
		currentSelectedWorld = null;
		currentDeletedCount = 0;
	}

	//Sets both currentSelectedWorld and the current item, and changes the display to match
	void SetSelected(string worldName, LoadingMenuItem item)
	{
		// OnSelect disables the row's button, so the same row cannot fire this again while it is
		// selected.
		item.OnSelect();
		if (currentSelectedItem != null)
			currentSelectedItem.OnDeselect();
		currentSelectedItem = item;
		currentSelectedWorld = worldName;
		currentDeletedCount = 0;
	}

	#region Sorting functions

	public void SortAlphabet()
	{
		if (nameSorting == 0 || nameSorting == 1)
		{
			items.Sort(LoadingMenuItem.CompareByNameDescending);
			NameSortIndicator.sprite = DescendingSprite;
			nameSorting = 2;
		}
		else
		{
			items.Sort(LoadingMenuItem.CompareByNameAscending);
			NameSortIndicator.sprite = AscendingSprite;
			nameSorting = 1;
		}
		dateSorting = 0;
		DateSortIndicator.sprite = TransparentSprite;

		for (int i = 0; i < items.Count; i++)
			items[i].SetIndex(i);
	}

	public void SortDate()
	{
		if (dateSorting == 1)
		{
			items.Sort(LoadingMenuItem.CompareByDateDescending);
			DateSortIndicator.sprite = DescendingSprite;
			dateSorting = 2;
		}
		else
		{
			items.Sort(LoadingMenuItem.CompareByDateAscending);
			DateSortIndicator.sprite = AscendingSprite;
			dateSorting = 1;
		}
		NameSortIndicator.sprite = TransparentSprite;
		nameSorting = 0;

		for (int i = 0; i < items.Count; i++)
			items[i].SetIndex(i);
	}

	#endregion

	#region LoadWorld DeleteWorld

	public void LoadWorld()
	{
		if (currentSelectedWorld != null)
		{
			WorldGenerationSettings.Name = currentSelectedWorld;
			WorldGenerationSettings.IsNewWorld = false;
			GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Singleplayer);
		}
	}

	public void DeleteWorld()
	{
		if (currentSelectedWorld != null && currentSelectedWorld != string.Empty)
		{
			// Deletion happens on the third press: at counts 0 and 1 the count only goes up, and
			// at 2 the folder and its contents are removed and the list is rebuilt.
			if (currentDeletedCount > 1)
			{
				Directory.Delete("gamedata/savegames/" + currentSelectedWorld, true);
				ReloadList();
			}
			else
				currentDeletedCount++;
		}
	}
	#endregion LoadWorld DeleteWorld
}
