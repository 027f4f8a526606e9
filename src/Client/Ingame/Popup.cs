using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// A window of the in-game interface (inventory, chat, death, limits ...). InGameMenu finds the popups among its children
	/// and opens and closes them by their identifier; a popup may refuse to close (TrySetPopupState answers false).
	/// </summary>
	public abstract class Popup : MonoBehaviour
	{
		/// <summary>
		/// The name InGameMenu knows this popup by ("Inventory", "ChatBox" ...).
		/// </summary>
		public abstract string GetPopupIdentifier();

		/// <summary>
		/// Opens (true) or closes (false) the popup; false if it refuses.
		/// </summary>
		public virtual bool TrySetPopupState(bool state)
		{
			// The base popup never refuses; subclasses override this to answer false.
			if (gameObject.activeSelf != state)
			{
				gameObject.SetActive(state);
			}
			return true;
		}

		public virtual bool IsActive
		{
			get
			{
				// activeSelf ignores the parents, so a popup under an inactive parent still counts
				// as active.
				return gameObject.activeSelf;
			}
		}
	}
}
