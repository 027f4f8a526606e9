/*
 * Tool popup for choosing a job area type and, for builder and special digger areas, an item from
 * the stockpile. SetAreaType passes the choice to ToolJobs and then either closes the popup or
 * shows the item selector. The selector list is rebuilt in Update whenever isDirty is set, either
 * by a mode change or by the static SetStockpileDirty. Refresh filters the notable item types for
 * the current mode, keeps those the stockpile holds, sorts them and writes them into reused child
 * slots. The static OnClick maps a clicked slot index back to lastRefreshTypes and stores it as
 * the selected item.
 */
using Welremex;
using Welremex.Tools;
using Shared;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupToolJob : Popup
    {
        #region Private Datafields

        [SerializeField]
        private GameObject DefaultMenu;
        [SerializeField]
        private GameObject GuardMenu;
        [SerializeField]
        private GameObject FlaxHerbsMenu;
        [SerializeField]
        private GameObject ConstructionMenu;

        [SerializeField]
        private GameObject ItemSelector;
        [SerializeField]
        private GameObject ItemSelectorPrototype;
        [SerializeField]
        private Transform ItemSelectorContentParent;

        /// <summary>
        /// Set in Start; the static entry points do nothing while it is null.
        /// </summary>
        private static PopupToolJob Instance;
        private EItemSelectionType itemSelectionType;

        private void Start()
        {
            Instance = this;
        }

        private enum EItemSelectionType
        {
            None,
            Buildable,
            Diggable
        }
        /// <summary>
        /// Items currently shown, in slot order. OnClick indexes into this list, so it must match
        /// the children that Refresh writes.
        /// </summary>
        private List<InventoryItem> lastRefreshTypes = new List<InventoryItem>();

        #endregion


        #region Public APIs

        public override string GetPopupIdentifier()
        {
            return "ToolJob";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }
            // Closing hides every submenu and shows the default menu, so the next open starts
            // there.
            if (!state)
            {
                CloseSubMenus();
                DefaultMenu.SetActive(true);
            }
            return true;
        }

        [UnityEngine.Scripting.Preserve]
        private void ClosePopup()
        {
            CloseSubMenus();
            DefaultMenu.SetActive(true);
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

        private void CloseSubMenus()
        {
            DefaultMenu.SetActive(false);
            GuardMenu.SetActive(false);
            FlaxHerbsMenu.SetActive(false);
            ConstructionMenu.SetActive(false);
            ItemSelector.SetActive(false);
            InventoryHover.ResetHover();
        }

        public void SetAreaType(int index)
        {
            // The index comes from a UI event and is cast through byte, so only its low 8 bits
            // pick the area type.
            EAreaType type = (EAreaType) ((byte) index);
            switch (type)
            {
                case EAreaType.BuilderArea:
                    Welremex.Tools.ToolJobs.SetAreaType(type);
                    CloseSubMenus();
                    // Only a mode change marks the list dirty; choosing the same mode again reuses
                    // the last list.
                    if (itemSelectionType != EItemSelectionType.Buildable)
                    {
                        itemSelectionType = EItemSelectionType.Buildable;
                        isDirty = true;
                    }
                    ItemSelector.SetActive(true);
                    break;
                case EAreaType.DiggerSpecial:
                    Welremex.Tools.ToolJobs.SetAreaType(type);
                    CloseSubMenus();
                    if (itemSelectionType != EItemSelectionType.Diggable)
                    {
                        itemSelectionType = EItemSelectionType.Diggable;
                        isDirty = true;
                    }
                    ItemSelector.SetActive(true);
                    break;
                // Every other area type needs no item and closes the popup at once.
                default:
                    Welremex.Tools.ToolJobs.SetAreaType(type);
                    ClosePopup();
                    break;
            }
        }

        private void Update()
        {
            if (isDirty)
            {
                isDirty = false;
                Refresh();
            }
        }

        private void Refresh()
        {
            // The prototype is active during the rebuild so that clones made by NewObject start
            // active; it is hidden again at the end.
            ItemSelectorPrototype.SetActive(true);
            // Existing children are reused as slots, and any beyond the new count are blanked
            // rather than destroyed.
            int oldCount = ItemSelectorContentParent.childCount;
            lastRefreshTypes.Clear();

            List<ItemTypes.ItemType> notableTypes = ItemTypes.NotableTypes;

            switch(itemSelectionType)
            {
                case EItemSelectionType.None:
                    break;
                case EItemSelectionType.Buildable:
                    for(int i = 0; i < notableTypes.Count; i++)
                    {
                        ItemTypes.ItemType type = notableTypes[i];
                        int amount;
                        // Builder mode keeps placeable, solid, decorative types for which the
                        // stockpile reports an amount.
                        if(
                            type.IsPlaceable && 
                            type.IsSolid && 
                            type.HasCategory("decorative") && 
                            Stockpile.TryGetAmount(type.ItemIndex, out amount)
                        ) {
                            lastRefreshTypes.Add(new InventoryItem(type.ItemIndex, amount));
                        }
                    }
                    break;
                case EItemSelectionType.Diggable:
                    for (int i = 0; i < notableTypes.Count; i++)
                    {
                        ItemTypes.ItemType type = notableTypes[i];
                        int amount;
                        // Digger mode keeps placeable, destructible types for which the stockpile
                        // reports an amount.
                        if (
                            type.IsPlaceable &&
                            type.IsDestructible &&
                            Stockpile.TryGetAmount(type.ItemIndex, out amount)
                        )
                        {
                            lastRefreshTypes.Add(new InventoryItem(type.ItemIndex, amount));
                        }
                    }
                    break;
            }

            // After sorting, slot i and lastRefreshTypes[i] refer to the same item.
            lastRefreshTypes.Sort(Stockpile.SpotSorter);

            int i2 = 0;
            for (; i2 < lastRefreshTypes.Count; i2++)
            {
                // Slots past the old child count are cloned from the prototype; earlier ones reuse
                // existing children.
                GameObject o2 = (i2 >= oldCount) ? NewObject(i2) : (ItemSelectorContentParent.GetChild(i2).gameObject);
                SetObject(o2, lastRefreshTypes[i2]);
            }
            for (; i2 < oldCount; i2++)
            {
                // Leftover slots are written with InventoryItem.Empty instead of being destroyed.
                SetObject(ItemSelectorContentParent.GetChild(i2).gameObject, InventoryItem.Empty);
            }

            ItemSelectorPrototype.SetActive(false);
        }

        public static void SetStockpileDirty()
        {
            if(Instance != null)
            {
                Instance.isDirty = true;
            }
        }
        /// <summary>
        /// Starts true so the first Update builds the list; with mode None that list is empty.
        /// </summary>
        private bool isDirty = true;

        /// <summary>
        /// Only left clicks whose index falls inside the last refreshed list select an item, and
        /// the popup then closes.
        /// </summary>
        public static void OnClick(int index, PointerEventData.InputButton button)
        {
            if(
                button == PointerEventData.InputButton.Left 
                && Instance != null 
                && index >= 0 
                && index < Instance.lastRefreshTypes.Count
            ) {
                Welremex.Tools.ToolJobs.SelectedItem = Instance.lastRefreshTypes[index];
                Instance.ClosePopup();
            }
        }

        private static void SetObject(GameObject obj, InventoryItem spot)
        {
            Texture2D icon = null;
            string amountText = null;
            if (spot.Type != 0)
            {
                icon = ItemTypesClient.GetIconByType(spot.Type);
                // Amounts of 100000 or more are shown in thousands, e.g. 123456 gives "123K".
                // Negative amounts show no text, and type 0 shows no icon or text.
                if (spot.Amount >= 100000)
                {
                    amountText = string.Format("{0}K", spot.Amount / 1000);
                }
                else
                {
                    if (spot.Amount >= 0)
                    {
                        amountText = spot.Amount.ToString();
                    }
                }
            }
            obj.GetComponent<StockpileItem>().SetType(spot.Type);
            obj.GetComponent<RawImage>().texture = icon;
            obj.GetComponentInChildren<Text>().text = amountText;
        }

        private GameObject NewObject(int i)
        {
            GameObject gameObject = GameObject.Instantiate(ItemSelectorPrototype, ItemSelectorContentParent);
            // Each new slot is given its position i when it is created.
            gameObject.GetComponent<StockpileItem>().SetIndex(i);
            gameObject.transform.localScale = Vector3.one;
            return gameObject;
        }

        #endregion
    }
}
