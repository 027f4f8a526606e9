/*
 * Death popup that TrySetPopupState can open but never close: a close request returns false and
 * leaves it shown. DoRespawn sends a DoRespawn message, hides the popup itself and closes it
 * through the management object.
 */
using Welremex;
using Welremex.Networking;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupDeath : Popup
    {
        public override string GetPopupIdentifier()
        {
            return "Death";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (state == this.gameObject.activeSelf)
                return true;

            if (state)
            {
                gameObject.SetActive(true);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void DoRespawn()
        {
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(General.Networking.ServerMessageType.DoRespawn);
                ClientWrapper.Send(bytes.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
            }
            // Hidden here directly, since TrySetPopupState(false) returns false without hiding it.
            gameObject.SetActive(false);
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

    }
}
