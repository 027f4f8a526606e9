/*
 * Lists crafting recipes as icon buttons in two pooled groups. Recipes whose HasRequirements is
 * true are shown in full colour and are clickable under activeCraftParent. The rest are greyscale
 * and non-interactable under inactiveCraftParent. A refresh runs from Update while isDirty or
 * Crafting.IsDirtyUI is set; Crafting.IsDirtyUI is read but not cleared here. A refresh also runs
 * from SetActive(true) while isDirty is set. Each pass reuses existing slots in order, clones the
 * prototype only when more are needed and clears leftover slots instead of destroying them, so the
 * lists only grow. Hover forwards the recipe to InventoryHover, and click forwards it to
 * InventoryStockpileMenu. The static instance gives slots and SetDirty access to the menu.
 */
using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.UI;
using Welremex.UI.Localization;
using Welremex.UI.UnityAdditions;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class InventoryCraftingMenu : MonoBehaviour
  {
    /// <summary>
    /// One pooled button: a clone of the prototype plus the recipe it currently shows. A null
    /// recipe means the slot is cleared.
    /// </summary>
    private class CraftingObject
    {
      private readonly GameObject gameObject;
      private Crafting.Recipe recipe;
      public bool IsPointerHovering
      {
        get;
        set;
      }

      public Vector3 Position
      {
        get
        {
          return gameObject.transform.position;
        }
      }

      public CraftingObject(RectTransform parent, int index, Crafting.Recipe recipe, Material material, bool isCraftable)
      {
        this.gameObject = Object.Instantiate(instance.prototype, parent);
        // The handler reads activeChildren at the captured slot index when clicked, so it uses
        // whatever recipe that slot holds at that moment.
        this.gameObject.GetComponent<Button>().onClick.AddListener(() => InventoryStockpileMenu.OnClickCrafting(instance.activeChildren[index].GetRecipe()));
        this.gameObject.GetComponent<OnHoverExtension>().onPointerEnter.AddListener(() => OnPointerEnter(this));
        this.gameObject.GetComponent<OnHoverExtension>().onPointerExit.AddListener(() => OnPointerExit(this));
        this.gameObject.transform.localScale = Vector3.one;

        SetRecipe(recipe, material, isCraftable);
      }

      public void SetRecipe(Crafting.Recipe recipe, Material material, bool isCraftable)
      {
        gameObject.SetActive(true);

        InventoryItem output = recipe.Output;
        gameObject.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(output.Type);
        gameObject.GetComponent<RawImage>().material = material;
        // The count label shows only for outputs above 1; null empties it for single items.
        gameObject.GetComponentInChildren<Text>().text = output.Amount > 1 ? output.Amount.ToString() : null;
        gameObject.GetComponent<Button>().interactable = isCraftable;
        this.recipe = recipe;
      }

      public Crafting.Recipe GetRecipe()
      {
        return recipe;
      }

      /// <summary>
      /// Hover is ended first so the tooltip does not keep showing a recipe this slot no longer
      /// holds. The object stays in its list for reuse.
      /// </summary>
      public void Clear()
      {
        if (IsPointerHovering)
        {
          IsPointerHovering = false;
          OnPointerExit(this);
        }

        if (gameObject.activeSelf)
        {
          gameObject.GetComponent<RawImage>().texture = null;
          gameObject.GetComponentInChildren<Text>().text = null;

          gameObject.SetActive(false);
        }
        recipe = null;
      }
    }

    private static InventoryCraftingMenu instance;

    [SerializeField]
    GameObject prototype, hoverMenu;
    [SerializeField]
    RectTransform activeCraftParent, inactiveCraftParent;
    [SerializeField]
    Scrollbar craftSlider;

    /// <summary>
    /// A slot's position in its list equals the index passed to its constructor, which the click
    /// handler relies on.
    /// </summary>
    private List<CraftingObject> activeChildren = new List<CraftingObject>(10);
    private List<CraftingObject> inactiveChildren = new List<CraftingObject>(10);

    private bool isDirty = true;

    private void Awake()
    {
      instance = this;
    }

    void OnDisable()
    {
      InventoryHover.ResetHover();
    }

    void Update()
    {
      if (isDirty || Crafting.IsDirtyUI)
      {
        isDirty = false;
        InstanceRefresh();
      }
    }

    void InstanceRefresh()
    {
      prototype.SetActive(true);

      // The count is taken before any adds. With 5 pooled slots and 3 craftable recipes, slots 0-2
      // are updated and 3-4 are cleared. With 7 craftable recipes, 5 slots are updated and 2 are
      // created.
      int active = activeChildren.Count;
      int i = 0;
      foreach (Crafting.Recipe recipe in Crafting.Recipes)
      {
        if (recipe.HasRequirements)
        {
          if (i < active)
            activeChildren[i].SetRecipe(recipe, GameManager.Instance.UIDefault, true);
          else
            activeChildren.Add(new CraftingObject(activeCraftParent, i, recipe, GameManager.Instance.UIDefault, true));
          i++;
        }
      }
      for (; i < active; i++)
        activeChildren[i].Clear();

      int inactive = inactiveChildren.Count;
      i = 0;
      foreach (Crafting.Recipe recipe in Crafting.Recipes)
      {
        if (!recipe.HasRequirements)
        {
          if (i < inactive)
            inactiveChildren[i].SetRecipe(recipe, GameManager.Instance.UIGrayScale, false);
          else
            inactiveChildren.Add(new CraftingObject(inactiveCraftParent, i, recipe, GameManager.Instance.UIGrayScale, false));
          i++;
        }
      }
      for (; i < inactive; i++)
        inactiveChildren[i].Clear();

      prototype.SetActive(false);
    }

    /// <summary>
    /// Re-registers the static instance and resets the scrollbar to 1 on both show and hide. A
    /// refresh here leaves isDirty set. Hiding also closes the hover menu.
    /// </summary>
    public void SetActive(bool state)
    {
      instance = this;
      craftSlider.value = 1f;

      if (state && isDirty)
        InstanceRefresh();

      if (!state)
        instance.hoverMenu.SetActive(false);
    }

    /// <summary>
    /// Does nothing until some menu's Awake has set the instance.
    /// </summary>
    public static void SetDirty()
    {
      if (instance != null)
        instance.isDirty = true;
    }

    /// <summary>
    /// The hover flag lets Clear end a tooltip for a slot that is emptied while under the pointer.
    /// </summary>
    private static void OnPointerEnter(CraftingObject obj)
    {
      obj.IsPointerHovering = true;
      InventoryHover.Set(obj.GetRecipe());
    }

    private static void OnPointerExit(CraftingObject obj)
    {
      obj.IsPointerHovering = false;
      InventoryHover.ResetHover();
    }
  }
}
