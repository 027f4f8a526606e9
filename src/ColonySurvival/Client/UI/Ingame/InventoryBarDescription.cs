/*
 * Shows a description with a dark backing for VisualTime seconds, then fades it over FadeOutTime
 * and deactivates the object. SetText with text restarts the timer at full opacity, and null text
 * makes it start fading at once.
 */
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class InventoryBarDescription : MonoBehaviour
  {
    const float VisualTime = 3.0f;
    const float FadeOutTime = 1.0f;
    const float VisualTotalTime = VisualTime + FadeOutTime;

    [SerializeField]
    Text descriptionText;
    [SerializeField]
    Image descriptionImage;
    double TimeEnabled;

    public void SetText(string text)
    {
      if (text == null)
      {
        // Backdating TimeEnabled makes Update see at least VisualTime elapsed. Min keeps a fade
        // that is already further along from restarting. For example, shown at 10 and nulled at 11
        // gives min(8, 10) = 8, so 3 s have elapsed and the fade starts.
        TimeEnabled = System.Math.Min(Welremex.Time.SecondsSinceStartDoubleThisFrame - VisualTime, TimeEnabled);
        return;
      }
      gameObject.SetActive(true);
      descriptionText.text = text;
      TimeEnabled = Welremex.Time.SecondsSinceStartDoubleThisFrame;
      SetAlpha(1.0f);
    }

    void SetAlpha(float alpha)
    {
      descriptionText.color = new Color(1, 1, 1, alpha);
      // The backing is kept at 70% of the text's alpha.
      descriptionImage.color = new Color(0, 0, 0, alpha * 0.7f);
    }

    [SerializeField]
    void Update()
    {
      var time = Welremex.Time.SecondsSinceStartDoubleThisFrame - TimeEnabled;
      if (time < VisualTime)
        return;

      // For example, 3.5 s after showing gives text alpha 1 - 0.5/1 = 0.5 and backing alpha 0.35.
      if (time < VisualTotalTime)
        SetAlpha((float)(1.0f - (time - VisualTime) / FadeOutTime));
      else
        gameObject.SetActive(false);
    }
  }
}
