using UnityEngine;
using UnityEngine.EventSystems;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// Clickable item in the stockpile or inventory list UIs.
	/// </summary>
	public class StockpileItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		[SerializeField]
		private int Index;

		[SerializeField]
		private StockPileItemType Type;

		private ushort itemType;
		private int amount;
		private bool isPointerHovering;

		public void SetIndex (int i)
		{
			Index = i;
		}

		public void SetType (ushort itemType)
		{
			// The amount is reset to -1 on every call, even when the type is unchanged, so
			// SetAmount must follow.
			this.amount = -1;
			if (this.itemType != itemType)
			{
				this.itemType = itemType;
				// reset hover manually if applicable
				if ( this.isPointerHovering)
				{
					this.OnPointerExit(null);
					this.OnPointerEnter(null);
				}
			}
		}

		public ushort GetItemType ()
		{
			return this.itemType;
		}

		public int GetAmount ()
		{
			return this.amount;
		}

		public void SetAmount (int amount)
		{
			this.amount = amount;
		}

		/// <summary>
		/// Invoked by the eventsystem
		/// </summary>
		public void OnPointerEnter (PointerEventData eventData)
		{
			this.isPointerHovering = true;
			// Type 0 shows no hover, but exiting still resets it.
			if (this.itemType != 0)
			{
				InventoryHover.Set(this.itemType);
			}
		}

		/// <summary>
		/// Invoked by the eventsystem
		/// </summary>
		public void OnPointerExit (PointerEventData eventData)
		{
			this.isPointerHovering = false;
			InventoryHover.ResetHover();
		}

		/// <summary>
		/// Invoked by the eventsystem
		/// </summary>
		public void OnPointerClick (PointerEventData eventData)
		{
			switch (this.Type)
			{
				// Inventory and tool-selection items report their Index; stockpile items report
				// their item type and amount instead.
				case StockPileItemType.Inventory:
					InventoryStockpileMenu.OnClickInventory(this.Index, eventData.button);
					break;
				case StockPileItemType.Stockpile:
					InventoryStockpileMenu.OnClickStockpile(this.itemType, this.amount, eventData.button);
					break;
				case StockPileItemType.CommandToolItemSelection:
					PopupToolJob.OnClick(this.Index, eventData.button);
					break;
				default:
					Welremex.Log.WriteWarning("Unexpected stockpile UI item type: {0}", this.Type);
					break;
			}
			// Clears the event system's selection after every click, whatever the type.
			UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
		}
		/// <summary>
		/// What this ui element is assigned to represent.
		/// </summary>
		[System.Serializable]
		public enum StockPileItemType
		{
			/// <summary>
			/// Item visible in the inventory
			/// </summary>
			Inventory,
			/// <summary>
			/// Type visible in the stockpile
			/// </summary>
			Stockpile,
			CommandToolItemSelection
		}
	}
}
