/*
 * Shows the crafting limits for one requested type, using a request and reply exchange with the
 * server driven by a static state machine. SetDesiredType must be called before the popup is
 * opened; opening sends a TryGetLimits request and moves to WaitingForServer. The static
 * ReceiveLimits decodes the compressed reply into ReceivedLimits only while waiting, then moves to
 * WaitingForUI. The next Update builds one row per limit and marks the state Active. Rows are
 * PopupCraftingLimitItem objects that move between an active list and an inactive stack instead of
 * being destroyed.
 */
using System;
using System.Collections.Generic;
using Welremex;
using UnityEngine;
using UnityEngine.UI;
using Welremex.Networking;
using Welremex.UI.Localization;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupCraftingLimit : Popup
    {
        /// <summary>
        /// Static, so it must be set through SetDesiredType before TrySetPopupState(true), which
        /// throws when it is null.
        /// </summary>
        static string DesiredType = null;
        /// <summary>
        /// Shared by the static network entry point and the instance. It runs InActive,
        /// WaitingForServer, WaitingForUI, Active, and DisableAll sets it back to InActive.
        /// </summary>
        private static EState State = EState.InActive;
        static List<Limit> ReceivedLimits = new List<Limit>();
        [SerializeField] private Welremex.UI.Localization.LocalizedText HeaderText; 
        [SerializeField] GameObject ItemPrototype;
        [SerializeField] Transform ViewContentParent;
        [SerializeField] Scrollbar VerticalScrollBar;

        readonly List<PopupCraftingLimitItem> ActiveItems = new List<PopupCraftingLimitItem>();
        readonly Stack<PopupCraftingLimitItem> InactiveItems = new Stack<PopupCraftingLimitItem>();

        /// <summary>
        /// One crafting limit decoded from the server. The constructor reads name, requirements,
        /// results, limit and priority in that order, which must match the sender.
        /// </summary>
        public struct Limit
        {
            public int priority;
            public int limit;
            public string name;

            public List<InventoryItem> Requirements;
            public List<InventoryItem> Results;

            public Limit(ByteReader data)
            {
                name = data.ReadString();

                // Each entry is a variable-length ushort type followed by a variable-length uint
                // amount; results use the same layout.
                int reqCount = (int)data.ReadVariableUInt();
                Requirements = new List<InventoryItem>(reqCount);
                for (int i = 0; i < reqCount; i++)
                {
                    Requirements.Add(new InventoryItem(data.ReadVariableUShort(), (int)data.ReadVariableUInt()));
                }

                int resCount = (int) data.ReadVariableUInt();
                Results = new List<InventoryItem>(resCount);
                for (int i = 0; i < resCount; i++)
                {
                    Results.Add(new InventoryItem(data.ReadVariableUShort(), (int)data.ReadVariableUInt()));
                }

                limit = data.ReadVariableInt();
                priority = data.ReadVariableInt();
            }

            /// <summary>
            /// Joins result names: one result gives "A", two give "A and B", and three or more give
            /// "A, B and C", with anything past the third left out.
            /// </summary>
            public string GetResultsText()
            {
                if (Results.Count == 1)
                {
                    return GetResultsText(Results[0]);
                }
                else if (Results.Count == 2)
                {
                    return string.Format("{0} and {1}", GetResultsText(Results[0]), GetResultsText(Results[1]));
                }
                else
                {
                    return string.Format("{0}, {1} and {2}", GetResultsText(Results[0]), GetResultsText(Results[1]), GetResultsText(Results[2]));
                }
            }

            /// <summary>
            /// The amount is added in parentheses only when it is above one, e.g. amount 4 gives
            /// "Name (4)".
            /// </summary>
            string GetResultsText(InventoryItem item)
            {
                if(item.Amount > 1)
                {
                    return string.Format("{0} ({1})", Locale.GetTypeTranslation(item.Type), item.Amount);
                }
                else
                {
                    return Locale.GetTypeTranslation(item.Type);
                }
            }

            public string GetUsageText()
            {
                return Locale.GetTypeUse(Results[0].Type);
            }
        }
        private enum EState
        {
            InActive,
            WaitingForServer,
            WaitingForUI,
            Active
        }

        [UnityEngine.Scripting.Preserve]
        void Update()
        {
            // Rows are built here rather than in ReceiveLimits, which is static and cannot reach
            // this instance's rows.
            if (State == EState.WaitingForUI)
            {
                // DisableAll also sets State to InActive, which is overwritten with Active once
                // the rows are built.
                DisableAll();
                for (int i = 0; i < ReceivedLimits.Count; i++)
                {
                    Limit limit = ReceivedLimits[i];
                    GetItem().SetGUI(limit);
                }
                State = EState.Active;
                this.gameObject.SetActive(true);
            }
        }

        [UnityEngine.Scripting.Preserve]
        void OnDisable()
        {
            // Clears the tooltip and returns every row to the pool. DisableAll also sets State to
            // InActive, so a reply that arrives later is ignored.
            InventoryHover.ResetHover();
            DisableAll();
        }

        #region private methods

        /// <summary>
        /// Pops pooled rows until one that does not compare as null is found, and discards any that
        /// do. When the pool runs out, it clones ItemPrototype under the content parent.
        /// </summary>
        PopupCraftingLimitItem GetItem()
        {
            PopupCraftingLimitItem Item;
            while (InactiveItems.Count > 0)
            {
                Item = InactiveItems.Pop();
                if (Item != null)
                {
                    Item.gameObject.SetActive(true);

                    ActiveItems.Add(Item);
                    return Item;
                }
            }

            GameObject n = GameObject.Instantiate(ItemPrototype, ViewContentParent);
            n.SetActive(true);
            Item = n.GetComponent<PopupCraftingLimitItem>();
            ActiveItems.Add(Item);
            return Item;
        }

        void DisableAll()
        {
            VerticalScrollBar.value = 1f;
            while (ActiveItems.Count > 0)
            {
                // Rows are removed from the end so the list does not shift; any that compare as
                // null are dropped instead of pooled.
                PopupCraftingLimitItem item = ActiveItems[ActiveItems.Count - 1];
                ActiveItems.RemoveAt(ActiveItems.Count - 1);
                if (item != null)
                {
                    item.gameObject.SetActive(false);
                    InactiveItems.Push(item);
                }
            }
            State = EState.InActive;
        }

        #endregion

        #region Public APIs

        public override string GetPopupIdentifier()
        {
            return "CraftingLimits";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (this.gameObject.activeSelf == state)
                return true;

            this.gameObject.SetActive(state);
            if (state)
            {
                // Reopening while a request or a build is pending discards the old rows and state
                // before requesting again.
                if (State != EState.InActive)
                {
                    DisableAll();
                }
                if (DesiredType == null)
                    throw new ArgumentNullException(nameof(DesiredType));

                // The header key is built from the type, e.g. type "x" gives "popup.limits.x".
                this.HeaderText.SetPhrase("popup.limits." + DesiredType);

                using (ByteBuilder bytes = ByteBuilder.Get())
                {
                    bytes.Write(General.Networking.ServerMessageType.TryGetLimits);
                    bytes.Write(DesiredType);
                    ClientWrapper.Send(bytes.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
                }
                State = EState.WaitingForServer;
            }
            return true;
        }

        public void ClosePopup()
        {
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

        public static void SetDesiredType(string type)
        {
            DesiredType = type;
        }

        public static void ReceiveLimits(ByteReader comp)
        {
            // Replies that arrive in any other state, such as after the popup closed, are dropped
            // without reading the payload.
            if (State == EState.WaitingForServer)
            {
                // The payload is a compressed block holding a count followed by that many Limit
                // records; the previous list is cleared first.
                using (ByteReader compUncompressed = comp.ReadCompressed())
                {
                    ReceivedLimits.Clear();
                    int count = (int)compUncompressed.ReadVariableUInt();
                    for (int i = 0; i < count; i++)
                    {
                        ReceivedLimits.Add(new Limit(compUncompressed));
                    }
                }
                State = EState.WaitingForUI;
            }
        }

        #endregion
    }
}
