using UnityEngine;
using UnityEngine.SceneManagement;

namespace ColonySurvival.Client.Scenes
{
	public class TempObjectsEnabler : MonoBehaviour
	{
		private void Start()
		{
			// This was done so that for some reason scenes don't instantly unload.
			// Please be aware that this causes an underscore shown in hierarchy; that underscore should not be there at runtime.
			SceneManager.SetActiveScene(SceneManager.GetSceneByName("TempObjects"));
		}
	}
}
