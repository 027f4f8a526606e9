/*
 * One row of the crafting limits list. It shows a limit's icon, a slider and a text field for the
 * amount, and three priority buttons, and sends every change to the server as a SetLimits message.
 * The slider works on indices into a fixed table of preset values. The text field shows the limit
 * multiplied by the first result's amount, so the stored limit is in multiples of that amount.
 * SetGUI fills the row from a received Limit, and the slider, text and click callbacks edit this
 * private copy and resend it.
 */
using Welremex;
using Welremex.Networking;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupCraftingLimitItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField] RawImage UsedImage;
        [SerializeField] Slider UsedSlider;
        [SerializeField] InputField UsedInput;
        [SerializeField] Image Priority1;
        [SerializeField] Image Priority2;
        [SerializeField] Image Priority3;
        private PopupCraftingLimit.Limit limit;

        /// <summary>
        /// Slider positions 0 to 24 map to these 25 values. The last entry stands for unlimited and
        /// is shown as "Inf".
        /// </summary>
        static int[] LookupSliderToValue = new int[] {
            0, 1, 2, 3, 4, 5, 7, 10, 15, 20, 35, 50, 75, 100, 150, 200, 300, 500, 750, 1000, 2000, 3000, 5000, 10000, MAX_VALUE
        };
        public const int MAX_VALUE = 2000000000;

        bool isSelfChange = false;
        bool isHovering = false;

        public void SetGUI(PopupCraftingLimit.Limit limit)
        {
            // A maxValue of 24 matches the last table index.
            UsedSlider.maxValue = LookupSliderToValue.Length - 1;

            //copy...
            this.limit = limit;

            UsedImage.texture = ItemTypesClient.GetIconByType(limit.Results[0].Type);
            SetSlider(limit.limit);
            SetText(limit.limit);
            SetPriority(limit.priority);
        }

        /// <summary>
        /// Negative, zero and positive priorities select buttons 1, 2 and 3. Only the local copy
        /// changes; nothing is sent here.
        /// </summary>
        public void SetPriority(int priority)
        {
            limit.priority = priority;

            SetPriorityColors(priority < 0, Priority1);
            SetPriorityColors(priority == 0, Priority2);
            SetPriorityColors(priority > 0, Priority3);
        }

        static void SetPriorityColors(bool isSelected, Image image)
        {
            Color i;
            Color t;
            if (isSelected)
            {
                i = new Color(83f / 255f, 71 / 255f, 65 / 255f);
                t = Color.white;
            }
            else
            {
                i = Color.white;
                t = new Color(50f / 255f, 50f / 255f, 50f / 255f);
            }
            image.color = i;
            image.GetComponentInChildren<Text>().color = t;
        }

        /// <summary>
        /// Slider callback. It is ignored while SetSlider moves the slider itself, so updates made
        /// by code do not resend. Example: 7.4 rounds to index 7, giving a limit of 10.
        /// </summary>
        public void SetLimit(float amount)
        {
            if (isSelfChange)
                return;

            limit.limit = SliderToValue(amount);
            SetText(limit.limit);
            ApplyLimit();
        }

        /// <summary>
        /// Text field callback. Typed amounts count result items and are divided by the first
        /// result's amount, rounding up: with 3 per result, typing 10 stores 4 and shows 12.
        /// Negative numbers become 0, and text starting with "inf" in any case means unlimited.
        /// </summary>
        public void SetLimit(string amount)
        {
            int i;
            if(int.TryParse(amount, out i))
            {
                if (i < 0)
                    i = 0;
                i = Mathf.CeilToInt(i / (float) limit.Results[0].Amount);

                SetSlider(i);
                SetText(i);

                limit.limit = i;
                ApplyLimit();
            }
            else if(amount.ToLower().StartsWith("inf"))
            {
                SetSlider(MAX_VALUE);
                SetText(MAX_VALUE);

                limit.limit = MAX_VALUE;
                ApplyLimit();
            }
            else
            {
                // Text that cannot be parsed is replaced by the current limit.
                SetText(limit.limit);
            }
        }

        /// <summary>
        /// While the row is hovered, the tooltip is refreshed so it shows the new limit before
        /// sending.
        /// </summary>
        void ApplyLimit()
        {
            if (isHovering)
            {
                InventoryHover.Set(limit);
            }
            SendLimit();
        }

        void SendLimit()
        {
            using (ByteBuilder bytes = ByteBuilder.Get())
            {
                bytes.Write(General.Networking.ServerMessageType.SetLimits);
                bytes.Write(limit.name);
                // The stored limit is sent, not the item count shown in the text field.
                bytes.Write(limit.limit);
                bytes.Write(limit.priority);
                ClientWrapper.Send(bytes.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        void SetSlider(int amount)
        {
            // isSelfChange stops the SetLimit(float) callback that setting the value may raise
            // from resending.
            this.isSelfChange = true;
            this.UsedSlider.value = ValueToSlider(amount);
            this.isSelfChange = false;
        }

        void SetText(int amount)
        {
            // MAX_VALUE is shown unscaled as "Inf". Other values are multiplied by the first
            // result's amount, e.g. limit 4 with 3 per result shows 12.
            if (amount != MAX_VALUE && limit.Results != null && limit.Results.Count > 0) {
                amount *= limit.Results[0].Amount;
            }

            if (amount == MAX_VALUE) {
                UsedInput.text = "Inf";
            }
            else
            {
                UsedInput.text = amount.ToString();
            }
        }

        static int SliderToValue(float v)
        {
            // The slider value is rounded and clamped to 0..24 before the lookup.
            return LookupSliderToValue[Math.Clamp(Math.RoundToInt(v), 0, LookupSliderToValue.Length - 1)];
        }
        /// <summary>
        /// Returns the first table index whose value is at least v, so values between presets round
        /// up: 6 gives index 6 (value 7). Negative values give 0.
        /// </summary>
        static float ValueToSlider(int v)
        {
            if (v < 0)
                return 0;
            for (int i = 0; i < LookupSliderToValue.Length; i++)
            {
                if(LookupSliderToValue[i] >= v)
                {
                    return i;
                }
            }
            return LookupSliderToValue.Length - 1;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isHovering = true;
            var hoveredObjects = eventData.hovered;
            // The last hovered entry is treated as the object under the pointer. The icon, input
            // or slider show the limit details; any other part shows the priority help text.
            var topObject = hoveredObjects[hoveredObjects.Count - 1];
            if(topObject == UsedImage.gameObject || topObject == UsedInput.gameObject || topObject == UsedSlider.gameObject)
            {
                InventoryHover.Set(this.limit);
            }
            else
            {
                InventoryHover.Set(
                    Locale.GetTranslation("popup.limits.hoverpriority.a"),
                    Locale.GetTranslation("popup.limits.hoverpriority.b")
                );
                
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (isHovering)
            {
                isHovering = false;
                InventoryHover.ResetHover();
            }
        }

        /// <summary>
        /// Clicks elsewhere in the row leave the priority unchanged but still resend the current
        /// limit.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            var c = eventData.pointerCurrentRaycast.gameObject;
            if(c == Priority1.gameObject)
            {
                // The buttons set -100, 0 and 100, which the sign test in SetPriority maps back to
                // the same buttons.
                SetPriority(-100);
            }
            else if(c == Priority2.gameObject)
            {
                SetPriority(0);
            }
            else if(c == Priority3.gameObject)
            {
                SetPriority(100);
            }
            SendLimit();
        }
    }
}
