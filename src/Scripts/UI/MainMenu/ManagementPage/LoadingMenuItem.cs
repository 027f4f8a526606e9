/*
 * Shows one saved-world row. SetData parents it under the list, fills its texts and wires its
 * button to report the name and the row itself back to the owner. Static comparers let the owner
 * sort rows by the shown text, SetIndex applies that order, and OnSelect and OnDeselect swap the
 * button state and colours.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LoadingMenuItem : MonoBehaviour
{
	[SerializeField]
	private Text worldName;

	[SerializeField]
	private Text worldDate;

	public void SetData(string name, string date, RectTransform transf, Action<string, LoadingMenuItem> action)
	{
		gameObject.transform.SetParent(transf);

		worldName.text = name;
		worldDate.text = date;

		// The lambda captures name, so the callback reports the text set here; each call adds
		// another listener.
		gameObject.GetComponent<Button>().onClick.AddListener(() => {action.Invoke(name, this);});

		gameObject.SetActive(true);
	}

	#region Sorting functions

	public static int CompareByDateDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return string.Compare(a.worldDate.text, b.worldDate.text);
	}

	public static int CompareByDateAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		// Negating the comparison reverses the order of the method above.
		return -string.Compare(a.worldDate.text, b.worldDate.text);
	}

	public static int CompareByNameDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return string.Compare(a.worldName.text, b.worldName.text);
	}

	public static int CompareByNameAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return -string.Compare(a.worldName.text, b.worldName.text);
	}

	public void SetIndex(int i)
	{
		transform.SetSiblingIndex(i);
	}

	#endregion Sorting functions

	#region OnSelect and OnDeselect
	static readonly Color mostlyBlack = new Color(58f/255, 36f / 255, 18f / 255);
	static readonly Color lightGrayish = new Color(187f / 255, 170f / 255, 161f / 255);
	public void OnSelect()
	{
		GetComponent<Button>().enabled = false;
		GetComponent<Image>().color = mostlyBlack;
		worldName.color = Color.white;
		worldDate.color = Color.white;
	}

	public void OnDeselect()
	{
		GetComponent<Button>().enabled = true;
		GetComponent<Image>().color = lightGrayish;
		worldName.color = Color.black;
		worldDate.color = Color.black;
	}
	#endregion OnSelect and OnDeselect
}
