/*
 * Banner popup buttons that send requests to the server or move to another popup. Recruiting and
 * resetting each write one message type into a pooled ByteBuilder and send it with reliable
 * buffered delivery. GoToScience opens the inventory popup on its second tab.
 */
using Welremex;
using Welremex.Networking;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupBanner : Popup
    {
        public override string GetPopupIdentifier()
        {
            return "Banner";
        }

        public void ClosePopup()
        {
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

        public void RecruitColonist()
        {
            int amount = 1;
            // Holding the quick-hire modifier sends 15 separate recruit messages instead of one,
            // one per loop pass.
            if (InputManager.GetKeyState(InputManager.KeyEntries.QuickHireModifier))
            {
                amount = 15;
            }
            for (int i = 0; i < amount; i++)
            {
                using (ByteBuilder bytes = ByteBuilder.Get())
                {
                    bytes.Write(General.Networking.ServerMessageType.RequestNewColonist);
                    ClientWrapper.Send(bytes.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
                }
            }
        }

        public void ResetColony()
        {
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(General.Networking.ServerMessageType.Respawn);
                ClientWrapper.Send(bytes.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        public void GoToScience()
        {
            // InventoryBar is activated here, but the SetTabIndex call below asks it to close
            // again because the index is not 0.
            InGameMenu.Instance.ActivatePopup("Inventory", "InventoryBar");
            InGameMenu.Instance.GetPopup<InventoryMenu>().SetTabIndex(1);
        }
    }
}
