using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The line on screen giving the size of the area the command tool is making ("4 x 1 x 7"); InGameMenu shows and
	/// hides it, ToolJobs sets its text.
	/// </summary>
	public class SelectionSizeOverlay : MonoBehaviour
	{
		[SerializeField]
		Text text;

		public void SetActive(bool state)
		{
			if (gameObject.activeSelf != state)
			{
				gameObject.SetActive(state);
			}
		}

		public void SetText(string value)
		{
			text.text = value;
		}
	}
}
