using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The bar at the bottom of the screen: the inventory's slots (icon and amount) and the command and banner tools,
	/// with a marker on the selected one (Inventory's selection index: -2 the command tool, -1 the banner tool, 0 and up a slot).
	/// It redraws the slots when the inventory changed (Inventory.IsInterfaceSynchronized).
	/// </summary>
	public class InventoryBar : Popup
	{
		[SerializeField]
		List<RawImage> itemSlots;
		[SerializeField]
		List<Text> itemAmounts;
		[SerializeField]
		RectTransform commandToolSlot, bannerToolSlot;
		[SerializeField]
		RectTransform selectionMarker;

		public override string GetPopupIdentifier()
		{
			return "InventoryBar";
		}

		public void SetIndex(int index)
		{
			Transform slot = GetSlot(index);
			if (slot != null)
			{
				selectionMarker.position = slot.position;
			}
		}

		void OnEnable()
		{
			Inventory.IsInterfaceSynchronized = false;
		}

		void Update()
		{
			if (!Inventory.IsInterfaceSynchronized)
			{
				Refresh();
				Inventory.IsInterfaceSynchronized = true;
			}
		}

		void Refresh()
		{
			for (int i = 0; i < itemSlots.Count && i < Inventory.SIZE; i++)
			{
				InventoryItem item = Inventory.GetAt(i);
				itemSlots[i].texture = item.Type == 0 ? null : ItemTypesClient.GetIconByType(item.Type);
				if (i < itemAmounts.Count)
				{
					itemAmounts[i].text = item.Type != 0 && item.Amount > 1 ? item.Amount.ToString() : null;
				}
			}
			SetIndex(Inventory.GetSelectionIndex());
		}

		Transform GetSlot(int index)
		{
			if (index == -2)
			{
				return commandToolSlot;
			}
			if (index == -1)
			{
				return bannerToolSlot;
			}
			if (index >= 0 && index < itemSlots.Count)
			{
				return itemSlots[index].transform;
			}
			return null;
		}
	}
}
