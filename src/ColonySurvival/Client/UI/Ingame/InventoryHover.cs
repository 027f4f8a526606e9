/*
 * A mouse-following tooltip with three text lines. The static Set overloads fill it for a recipe,
 * a crafting limit or an item type, and all of them end in Set(string, string, string). The single
 * Instance comes from RegisterInstance; until that runs, Set and ResetHover only log a warning.
 */
using Welremex.UI;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class InventoryHover : MonoBehaviour
  {
    [SerializeField]
    Text resultsText, requirementsText, usageText;
    private static InventoryHover Instance;

    public static void Set(Crafting.Recipe recipe)
    {
      // A single output shows just its name; an amount of 4 shows "Name (4)". Requirements are
      // checked against the player Inventory.
      Set((recipe.Output.Amount == 1) ? string.Format("{0}", Locale.GetTypeTranslation(recipe.Output.Type)) : string.Format("{0} ({1})", Locale.GetTypeTranslation(recipe.Output.Type), recipe.Output.Amount),
        Crafting.GetRequirementsString(recipe.Requirements, (item) => Inventory.Contains(item.Type) >= item.Amount), Locale.GetTypeUse(recipe.Output.Type));
    }

    public static void Set(ColonySurvival.Client.UI.Ingame.PopupCraftingLimit.Limit limit)
    {
      // Limit requirements are checked against the Stockpile instead of the Inventory.
      Set(limit.GetResultsText(), Crafting.GetRequirementsString(limit.Requirements, (item) => Stockpile.GetAmount(item.Type) >= item.Amount), limit.GetUsageText());
    }

    /// <summary>
    /// For a plain item, the usage text goes in the second line, and a food line appears only when
    /// nutrition is above 0.
    /// </summary>
    public static void Set(ushort type)
    {
      string food = null;
      float nutrition = ItemTypes.GetType(type).NutritionalValue;
      if (nutrition > 0)
        food = string.Format("{0} ({1})", Locale.GetTranslation("popup.inventory.foodvalue"), nutrition);
      Set(Locale.GetTypeTranslation(type), Locale.GetTypeUse(type), food);
    }

    public static void Set(string a, string b, string c = null)
    {
      if (Instance == null)
      {
        Welremex.Log.WriteWarning("InventoryHover.Instance not set.");
        return;
      }
      Instance.gameObject.SetActive(true);
      Instance.resultsText.text = a;
      Instance.requirementsText.text = b;
      Instance.usageText.text = c;
      // Update is called directly so the tooltip sits at the cursor in the same frame it appears.
      Instance.Update();
    }

    public static void ResetHover()
    {
      if (Instance == null)
      {
        Welremex.Log.WriteWarning("InventoryHover.Instance not set.");
        return;
      }
      Instance.gameObject.SetActive(false);
    }

    public void RegisterInstance()
    {
      Instance = this;
    }

    /// <summary>
    /// Stays 5 units right of and above the cursor. Movement stops while the application is
    /// unfocused.
    /// </summary>
    void Update()
    {
      if (Application.isFocused)
        transform.position = Input.mousePosition + new Vector3(5, 5);
    }
  }
}
