using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The first tab of the inventory menu: the colony's stockpile and the player's inventory, between which the player
	/// drags items, and the hand crafting (InventoryCraftingMenu). Items taken from the stockpile come from the server
	/// (Stockpile.SendGrabDragging, answered by SetStockpileGrabbing); what is dragged goes into an inventory slot
	/// (Inventory.SetAt) or back into the stockpile (Stockpile.Add). Closing the menu puts what is dragged back.
	/// </summary>
	public class InventoryStockpileMenu : MonoBehaviour
	{
		static InventoryStockpileMenu instance;

		[SerializeField]
		GameObject stockpilePrototype;
		[SerializeField]
		Transform stockpileContentParent;
		[SerializeField]
		List<StockpileItem> inventorySlots;
		[SerializeField]
		RawImage draggedImage;

		readonly InventoryItem[] shownInventory = new InventoryItem[Inventory.SIZE];
		bool isStockpileDirty = true;
		bool isInventoryDirty = true;

		/// <summary>
		/// The stockpile changed (a SetStockpile message): the list is drawn again.
		/// </summary>
		public static void SetDirty()
		{
			if (instance != null)
			{
				instance.isStockpileDirty = true;
			}
		}

		/// <summary>
		/// What is dragged changed (a SetStockpileGrabbing message).
		/// </summary>
		public static void UpdateDragged()
		{
			if (instance != null)
			{
				instance.RefreshDragged();
			}
		}

		/// <summary>
		/// A click on a stockpile item: drops what is dragged into the stockpile, or else takes a stack (left) or one (right).
		/// </summary>
		public static void OnClickStockpile(ushort type, int amount, PointerEventData.InputButton button)
		{
			if (Stockpile.IsWaitingForServer)
			{
				return;
			}
			InventoryItem dragged = Stockpile.DraggedItems;
			if (dragged.Type != 0 && dragged.Amount > 0)
			{
				Stockpile.Add(dragged);
				return;
			}
			if (type == 0 || button == PointerEventData.InputButton.Middle)
			{
				return;
			}
			int stack = ItemTypes.GetType(type).MaxStackSize;
			int take = button == PointerEventData.InputButton.Right ? 1 : (amount > 0 ? Welremex.Math.Min(amount, stack) : stack);
			if (take > 0)
			{
				Stockpile.SendGrabDragging(type, take);
			}
		}

		/// <summary>
		/// A click on an inventory slot: with nothing dragged it picks the slot up (left: all, right: half); else it puts
		/// what is dragged there (left: all that fits, right: one), or swaps it with a slot of another type.
		/// </summary>
		public static void OnClickInventory(int index, PointerEventData.InputButton button)
		{
			if (Stockpile.IsWaitingForServer || index < 0 || index >= Inventory.SIZE || button == PointerEventData.InputButton.Middle)
			{
				return;
			}
			bool isRight = button == PointerEventData.InputButton.Right;
			InventoryItem dragged = Stockpile.DraggedItems;
			InventoryItem slot = Inventory.GetAt(index);
			if (dragged.Type == 0 || dragged.Amount <= 0)
			{
				if (slot.Type == 0 || slot.Amount <= 0)
				{
					return;
				}
				int take = isRight ? (slot.Amount + 1) / 2 : slot.Amount;
				Stockpile.SetDragging(new InventoryItem(slot.Type, take));
				Inventory.SetAt(index, slot.Amount > take ? slot - take : InventoryItem.Empty);
			}
			else if (slot.Type == 0 || slot.Type == dragged.Type)
			{
				int inSlot = slot.Type == 0 ? 0 : slot.Amount;
				int put = Welremex.Math.Min(ItemTypes.GetType(dragged.Type).MaxStackSize - inSlot, isRight ? 1 : dragged.Amount);
				if (put <= 0)
				{
					return;
				}
				Inventory.SetAt(index, new InventoryItem(dragged.Type, inSlot + put));
				Stockpile.SetDragging(dragged.Amount > put ? dragged - put : InventoryItem.Empty);
			}
			else
			{
				if (dragged.Amount > ItemTypes.GetType(dragged.Type).MaxStackSize)
				{
					return;
				}
				Inventory.SetAt(index, dragged);
				Stockpile.SetDragging(slot);
			}
			UpdateDragged();
		}

		/// <summary>
		/// A click on a recipe of the crafting tab: crafts it from the inventory into the inventory, once, or with the
		/// stack crafting key held as often as one stack of the result takes.
		/// </summary>
		public static void OnClickCrafting(Crafting.Recipe recipe)
		{
			if (recipe == null)
			{
				return;
			}
			int times = 1;
			if (InputManager.GetKeyState(InputManager.KeyEntries.StackCrafting))
			{
				times = Welremex.Math.Max(1, ItemTypes.GetType(recipe.Output.Type).MaxStackSize / Welremex.Math.Max(1, recipe.Output.Amount));
			}
			for (int i = 0; i < times; i++)
			{
				if (!TryCraft(recipe))
				{
					break;
				}
			}
		}

		/// <summary>
		/// Crafts once if the inventory holds the requirements and has room for the result once they are taken out.
		/// </summary>
		static bool TryCraft(Crafting.Recipe recipe)
		{
			if (!recipe.HasRequirements || !FitsAfterCrafting(recipe))
			{
				return false;
			}
			for (int i = 0; i < recipe.Requirements.Count; i++)
			{
				Inventory.Subtract(recipe.Requirements[i]);
			}
			InventoryItem output = recipe.Output;
			return Inventory.Add(ref output);
		}

		/// <summary>
		/// Whether the result fits the inventory after the requirements left it, taken and added as Inventory does it.
		/// </summary>
		static bool FitsAfterCrafting(Crafting.Recipe recipe)
		{
			InventoryItem[] slots = new InventoryItem[Inventory.SIZE];
			for (int i = 0; i < slots.Length; i++)
			{
				slots[i] = Inventory.GetAt(i);
			}
			for (int r = 0; r < recipe.Requirements.Count; r++)
			{
				InventoryItem requirement = recipe.Requirements[r];
				int amount = requirement.Amount;
				for (int i = 0; i < slots.Length && amount > 0; i++)
				{
					if (slots[i].Type == requirement.Type)
					{
						int taken = Welremex.Math.Min(amount, slots[i].Amount);
						amount -= taken;
						slots[i] = slots[i].Amount > taken ? slots[i] - taken : InventoryItem.Empty;
					}
				}
			}
			ushort type = recipe.Output.Type;
			int left = recipe.Output.Amount;
			int maxStack = ItemTypes.GetType(type).MaxStackSize;
			for (int i = 0; i < slots.Length && left > 0; i++)
			{
				if (slots[i].Type == type)
				{
					left -= Welremex.Math.Max(0, maxStack - slots[i].Amount);
				}
				else if (slots[i].Type == 0)
				{
					left -= maxStack;
				}
			}
			return left <= 0;
		}

		void OnEnable()
		{
			instance = this;
			isStockpileDirty = true;
			isInventoryDirty = true;
			Stockpile.RequestServer();
			RefreshDragged();
		}

		void OnDisable()
		{
			InventoryItem dragged = Stockpile.DraggedItems;
			if (!Stockpile.IsWaitingForServer && dragged.Type != 0 && dragged.Amount > 0)
			{
				Stockpile.Add(dragged);
			}
			draggedImage.gameObject.SetActive(false);
			InventoryHover.ResetHover();
		}

		void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
			}
		}

		void Update()
		{
			if (isStockpileDirty)
			{
				isStockpileDirty = false;
				RefreshStockpile();
			}
			for (int i = 0; i < Inventory.SIZE && !isInventoryDirty; i++)
			{
				isInventoryDirty = shownInventory[i] != Inventory.GetAt(i);
			}
			if (isInventoryDirty)
			{
				isInventoryDirty = false;
				RefreshInventory();
				InventoryCraftingMenu.SetDirty();
			}
			if (draggedImage.gameObject.activeSelf)
			{
				draggedImage.transform.position = Input.mousePosition;
			}
		}

		void RefreshStockpile()
		{
			stockpilePrototype.SetActive(true);
			int oldCount = stockpileContentParent.childCount;
			int shown = 0;
			for (int i = 0; i < Stockpile.Count; i++)
			{
				InventoryItem item = Stockpile.GetAt(i);
				if (item.Type == 0 || item.Amount <= 0)
				{
					continue;
				}
				GameObject obj;
				if (shown < oldCount)
				{
					obj = stockpileContentParent.GetChild(shown).gameObject;
				}
				else
				{
					obj = Object.Instantiate(stockpilePrototype, stockpileContentParent);
					obj.transform.localScale = Vector3.one;
				}
				obj.SetActive(true);
				SetObject(obj, item);
				shown++;
			}
			for (int i = shown; i < oldCount; i++)
			{
				GameObject obj = stockpileContentParent.GetChild(i).gameObject;
				SetObject(obj, InventoryItem.Empty);
				obj.SetActive(false);
			}
			stockpilePrototype.SetActive(false);
		}

		void RefreshInventory()
		{
			for (int i = 0; i < Inventory.SIZE; i++)
			{
				shownInventory[i] = Inventory.GetAt(i);
				if (i < inventorySlots.Count)
				{
					inventorySlots[i].SetIndex(i);
					SetObject(inventorySlots[i].gameObject, shownInventory[i]);
				}
			}
		}

		void RefreshDragged()
		{
			InventoryItem dragged = Stockpile.DraggedItems;
			bool isDragging = dragged.Type != 0 && dragged.Amount > 0;
			draggedImage.gameObject.SetActive(isDragging);
			if (isDragging)
			{
				draggedImage.texture = ItemTypesClient.GetIconByType(dragged.Type);
				draggedImage.GetComponentInChildren<Text>(true).text = dragged.Amount > 1 ? dragged.Amount.ToString() : null;
				draggedImage.transform.position = Input.mousePosition;
			}
		}

		static void SetObject(GameObject obj, InventoryItem item)
		{
			bool hasItem = item.Type != 0 && item.Amount > 0;
			StockpileItem stockpileItem = obj.GetComponent<StockpileItem>();
			stockpileItem.SetType(item.Type);
			stockpileItem.SetAmount(item.Amount);
			obj.GetComponent<RawImage>().texture = hasItem ? ItemTypesClient.GetIconByType(item.Type) : null;
			obj.GetComponentInChildren<Text>(true).text = hasItem ? (item.Amount >= 100000 ? string.Format("{0}K", item.Amount / 1000) : item.Amount.ToString()) : null;
		}
	}
}
