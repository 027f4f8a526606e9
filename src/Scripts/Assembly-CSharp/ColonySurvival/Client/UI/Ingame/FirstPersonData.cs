/*
 * Colony status HUD. Static setters write into the text fields of the one live instance, which
 * sets itself in Start (also calling ColonyStatusMessages.RequestServer) and clears itself in
 * OnDestroy. The setters therefore need a live instance. Food stored and food usage are cached so
 * either setter can redraw both texts, coloured by how stored food compares with usage. Colonist
 * and food values are also sent as Steam stats.
 */
using BlockTypes.Builtin;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class FirstPersonData : MonoBehaviour
  {
    private static FirstPersonData Instance;

    [SerializeField]
    private Text
        bedCountDynamic,
        colonistCountDynamic,
        laborerCountDynamic,
        foodCountDynamic,
        foodUsageDynamic,
        arrowCountDynamic;
    /// <summary>
    /// Holds the siege flag from the previous redraw so the siege sound plays only on a change into
    /// siege mode.
    /// </summary>
    private bool wasSiegeMode;
    private float lastFoodUsage;
    private float lastFoodStored;
    private bool isInSiegeMode;

    [SerializeField]
    private void Start()
    {
      Instance = this;
      ColonyStatusMessages.RequestServer();
    }

    [SerializeField]
    private void OnDestroy()
    {
      Instance = null;
    }

    public static void SetBedCount(int data)
    {
      Instance.bedCountDynamic.text = data.ToString();
    }

    public static void SetColonistCount(int data)
    {
      Instance.colonistCountDynamic.text = data.ToString();
      SteamManager.StatsManager.SetStat("ColonistsAlive", data);
    }

    public static void SetLaborerCount(int data)
    {
      // Negative laborer counts are shown in red.
      var text = data < 0 ? $"<color=red>{data}</color>" : data.ToString();
      Instance.laborerCountDynamic.text = text;
    }

    private void _UpdateFoodTexts()
    {
      // With usage 10, stored food above 70 is plain, above 20 up to 70 is orange, and 20 or less
      // is red.
      if (lastFoodStored > 2 * lastFoodUsage + 50)
        foodCountDynamic.text = lastFoodStored.ToString("N1");
      else if (lastFoodStored > 2 * lastFoodUsage)
        foodCountDynamic.text = $"<color=orange>{lastFoodStored:N1}</color>";
      else
        foodCountDynamic.text = $"<color=red>{lastFoodStored:N1}</color>";

      // A SetFoodCount call during siege redraws with the same flag; wasSiegeMode is already true,
      // so the sound does not repeat.
      if (isInSiegeMode)
      {
        if (!wasSiegeMode)
          AudioManager.Play("siegeModeActive");
        foodUsageDynamic.text = $"<color=red>{lastFoodUsage:N1}</color>";
      }
      else
        foodUsageDynamic.text = $"{lastFoodUsage:N1}";

      wasSiegeMode = isInSiegeMode;
    }

    public static void SetFoodCount(float data)
    {
      Instance.lastFoodStored = data;
      Instance._UpdateFoodTexts();
      SteamManager.StatsManager.SetStat("FoodStored", data);
    }

    public static void SetFoodUsage(float data, bool isInSiegeMode)
    {
      Instance.lastFoodUsage = data;
      Instance.isInSiegeMode = isInSiegeMode;
      Instance._UpdateFoodTexts();
      SteamManager.StatsManager.SetStat("FoodUse", data);
    }

    public static void RefreshAmmoCount()
    {
      // Two lines: sling bullets / bronze arrows, then crossbow bolts / the smaller of gunpowder
      // pouches and lead bullets.
      Instance.arrowCountDynamic.text = $"{AmmoShortener(Stockpile.GetAmount(BuiltinBlocks.SlingBullet))} / {AmmoShortener(Stockpile.GetAmount(BuiltinBlocks.BronzeArrow))}\n{AmmoShortener(Stockpile.GetAmount(BuiltinBlocks.CrossbowBolt))} / {AmmoShortener(Welremex.Math.Min(Stockpile.GetAmount(BuiltinBlocks.GunpowderPouch), Stockpile.GetAmount(BuiltinBlocks.LeadBullet)))}";
    }

    /// <summary>
    /// Counts of 100000 and up become whole thousands, so 123456 shows as "123K". 99999 is shown in
    /// full.
    /// </summary>
    private static string AmmoShortener(int count)
    {
      if (count >= 100000)
        return $"{count / 1000}K";
      return count.ToString();
    }
  }
}
