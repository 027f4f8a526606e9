/*
 * Popup for one selected area, held in a static field that all instances share. SetArea stores the
 * area. Closing either un-highlights it or removes it through AreaTracker, then resets the field
 * to a new empty Area and closes the popup through the management object.
 */
using Welremex.AI.Areas;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupAreaSelection : Popup
    {
        static Area area = new Area();

        #region Public APIs

        public static void SetArea(Area newArea)
        {
            area = newArea;
        }

        public override string GetPopupIdentifier()
        {
            return "AreaSelection";
        }

        [UnityEngine.Scripting.Preserve]
        void ClosePopup()
        {
            AreaTracker.ResetHighlightArea(area);
            area = new Area();
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

        [UnityEngine.Scripting.Preserve]
        void RemoveArea()
        {
            AreaTracker.RemoveArea(area);
            area = new Area();
            Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
        }

        void OnDisable()
        {
            // Disabling the object by any route goes through ClosePopup, so the highlight is
            // cleared and the field is reset.
            ClosePopup();
        }

        #endregion
    }
}
