// The science tab of the inventory menu (Client.UI.Science.ScienceManager).
using System.Collections.Generic;
using Client.Science;
using ColonySurvival.Client.UI.Ingame;
using General.Networking;
using Shared.Science;
using UnityEngine;
using UnityEngine.UI;
using Welremex;
using Welremex.UI.Localization;
using Welremex.UI.UnityAdditions;

namespace Client.UI.Science
{
	/// <summary>
	/// The science tab of the inventory menu: the researchables the server sent (Client.Science.ScienceManager registers
	/// them), the research that can be done first, then the locked, then the completed; each with its icon, name and
	/// progress. A click on an available one selects it as the active research (ServerMessageType.SetSelectedResearch,
	/// its key); hovering shows its requirements per iteration and its description.
	/// </summary>
	public class ScienceManager : MonoBehaviour
	{
		static List<Researchable> researchables = new List<Researchable>();
		static bool isDirty = true;

		[SerializeField]
		GameObject itemPrototype;
		[SerializeField]
		Transform itemParent;
		[SerializeField]
		Text activeResearchText;

		readonly List<Researchable> shown = new List<Researchable>();

		/// <summary>
		/// The researchables of a new connection.
		/// </summary>
		public static void RegisterResearchables(List<Researchable> list)
		{
			researchables = list;
			isDirty = true;
		}

		/// <summary>
		/// The player's research state changed.
		/// </summary>
		public static void SetDirty()
		{
			isDirty = true;
		}

		/// <summary>
		/// Makes the researchable the player's active research, if it can be researched now.
		/// </summary>
		public static void Select(Researchable researchable)
		{
			if (researchable == null || researchable.State != EResearchableState.Available)
			{
				return;
			}
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.SetSelectedResearch);
				builder.Write(researchable.Key);
				ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		void OnEnable()
		{
			isDirty = true;
			Client.Science.ScienceManager data = GameManager.Instance.ScienceManager;
			if (data != null && data.DataVersion == 0)
			{
				// no research state received yet: ask for it
				using (ByteBuilder builder = ByteBuilder.Get())
				{
					builder.Write(ServerMessageType.RequestResearchData);
					ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
				}
			}
		}

		void OnDisable()
		{
			InventoryHover.ResetHover();
		}

		void Update()
		{
			if (isDirty)
			{
				isDirty = false;
				Refresh();
			}
		}

		void Refresh()
		{
			shown.Clear();
			shown.AddRange(researchables);
			shown.Sort();

			Client.Science.ScienceManager data = GameManager.Instance.ScienceManager;
			Researchable active = data == null ? null : data.ActiveResearchable;
			activeResearchText.text = active == null ? null : string.Format("{0} ({1}/{2})", Locale.GetTranslation(active.TranslationKey), active.Progress, active.Iterations);

			itemPrototype.SetActive(true);
			int oldCount = itemParent.childCount;
			for (int i = 0; i < shown.Count; i++)
			{
				GameObject obj = i < oldCount ? itemParent.GetChild(i).gameObject : NewItem(i);
				SetItem(obj, shown[i]);
			}
			for (int i = shown.Count; i < oldCount; i++)
			{
				itemParent.GetChild(i).gameObject.SetActive(false);
			}
			itemPrototype.SetActive(false);
		}

		GameObject NewItem(int index)
		{
			GameObject obj = Object.Instantiate(itemPrototype, itemParent);
			obj.transform.localScale = Vector3.one;
			obj.GetComponent<Button>().onClick.AddListener(() => OnClick(index));
			OnHoverExtension hover = obj.GetComponent<OnHoverExtension>();
			hover.onPointerEnter.AddListener(() => OnHover(index));
			hover.onPointerExit.AddListener(() => InventoryHover.ResetHover());
			return obj;
		}

		static void SetItem(GameObject obj, Researchable researchable)
		{
			bool isAvailable = researchable.State == EResearchableState.Available;
			obj.SetActive(true);
			RawImage image = obj.GetComponent<RawImage>();
			image.texture = ItemTypesClient.GetIconByPath(researchable.Icon);
			image.material = researchable.State == EResearchableState.Unavailable ? GameManager.Instance.UIGrayScale : GameManager.Instance.UIDefault;
			obj.GetComponentInChildren<Text>(true).text = string.Format("{0}\n{1}/{2}", Locale.GetTranslation(researchable.TranslationKey), researchable.Progress, researchable.Iterations);
			obj.GetComponent<Button>().interactable = isAvailable;
		}

		void OnClick(int index)
		{
			if (index < shown.Count)
			{
				Select(shown[index]);
			}
		}

		void OnHover(int index)
		{
			if (index >= shown.Count)
			{
				return;
			}
			Researchable researchable = shown[index];
			string requirements = string.Format("{0} x\n{1}", researchable.Iterations - researchable.Progress,
				Crafting.GetRequirementsString(researchable.Requirements, (item) => Stockpile.GetAmount(item.Type) >= item.Amount));
			InventoryHover.Set(Locale.GetTranslation(researchable.TranslationKey), requirements, Locale.GetTranslation(researchable.TranslationDescription));
		}
	}
}
