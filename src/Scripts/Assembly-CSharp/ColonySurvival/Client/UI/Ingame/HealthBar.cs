/*
 * Shows the static Health and HealthMax as text and as a bar width, redrawing only when the
 * clamped percentage changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class HealthBar : MonoBehaviour
  {
    [SerializeField]
    Text percentageText;
    [SerializeField]
    RectTransform existingHealth;
    public static float Health;
    public static float HealthMax;
    /// <summary>
    /// MaxValue forces a redraw on the first Update.
    /// </summary>
    float activePercentage = float.MaxValue;

    [SerializeField]
    void Update()
    {
      // For example, 50 of 200 gives 25%, so offsetMax.x is 31.25; a full bar is 125 units.
      float target = Mathf.Clamp((Health / HealthMax) * 100.0f, 0.0f, 100.0f);
      if (activePercentage != target)
      {
        activePercentage = target;
        percentageText.text = $"{Health:F0} / {HealthMax:F0}";
        existingHealth.offsetMax = new Vector2(activePercentage * 1.25f, 0.0f);
      }
    }
  }
}
