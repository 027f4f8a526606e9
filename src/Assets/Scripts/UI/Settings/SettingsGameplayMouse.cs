/*
 * Mouse settings sub page that keeps sensitivity, smoothing and axis lock values in fields. The
 * slider and toggle callbacks edit these fields, and Apply writes them to SavedVariables.
 * Sensitivity is stored as the square of the slider position, and a negative sign means the axis
 * is inverted. Reload shows the square root of the magnitude on the slider and sets the invert
 * toggles from the sign. Locking axes makes the X controls drive Y and disables the Y controls,
 * and the smoothing sliders are disabled while smoothing is off. Reload runs each time the page is
 * shown and replaces unsaved edits with the stored values.
 */
using System;

using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;
using Selectable = UnityEngine.UI.Selectable;

using UnityEngine;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsGameplayMouse : MonoBehaviour
    {
        [SerializeField] Slider uiMouseSensitivityX;
        [SerializeField] Slider uiMouseSensitivityY;
        [SerializeField] Toggle uiMouseSensitivityLockAxes;
        [SerializeField] Toggle uiMouseSensitivityInvertX;
        [SerializeField] Toggle uiMouseSensitivityInvertY;

        [SerializeField] Slider uiMouseSmoothingX;
        [SerializeField] Slider uiMouseSmoothingY;
        [SerializeField] Toggle uiMouseSmoothingOn;
        [SerializeField] Toggle uiMouseSmoothingLockAxes;
                
        /// <summary>
        /// Signed: the sign holds the invert setting and the magnitude holds the squared slider
        /// value.
        /// </summary>
        float MouseSensitivityX;
        float MouseSensitivityY;
        float MouseSmoothingX;
        float MouseSmoothingY;
        bool MouseSensitivityLockAxes;
        bool MouseSmoothingLockAxes;
        bool MouseSmoothingEnabled;
                
        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
            }

            if (state)
            {
                Reload();
            }
        }

        public void SetMouseSensitivityX(float s)
        {
            // Raw slider position, used to move the Y slider to match when axes are locked.
            var oldValue = s;

            // The sign of the current value is kept, so moving the slider does not undo inversion.
            // For example, slider 0.5 with X inverted stores -0.25.
            if (MouseSensitivityX < 0)
            {
                s = -1 * Mathf.Pow(Math.Abs(s), 2);
            }
            else
            {
                s = Mathf.Pow(Math.Abs(s), 2);
            }

            MouseSensitivityX = s;
            // With locked axes, Y is updated through SetMouseSensitivityY and the Y slider is
            // moved to the same position as X.
            if (MouseSensitivityLockAxes)
            {
                SetMouseSensitivityY(s);
                uiMouseSensitivityY.value = oldValue;
            }
        }

        public void SetMouseSensitivityY(float s)
        {
            // Same squaring and sign keeping as for X.
            if (MouseSensitivityY < 0)
            {
                s = -1 * Mathf.Pow(Math.Abs(s), 2);
            }
            else
            {
                s = Mathf.Pow(Math.Abs(s), 2);
            }

            MouseSensitivityY = s;
        }

        public void SetMouseSmoothingX(float v)
        {
            MouseSmoothingX = v;
            // With locked smoothing, Y takes X's value and its slider is moved to match.
            if (MouseSmoothingLockAxes)
            {
                MouseSmoothingY = v;
                uiMouseSmoothingY.value = v;
            }

        }

        public void SetMouseSmoothingY(float v)
        {
            MouseSmoothingY = v;
        }

        public void SetMouseSmoothingOn(bool val)
        {
            MouseSmoothingEnabled = val;

            uiMouseSmoothingX.interactable = MouseSmoothingEnabled;
            // Y smoothing is editable only when smoothing is on and the axes are not locked, since
            // with locked axes Y follows X.
            uiMouseSmoothingY.interactable = MouseSmoothingEnabled && !MouseSmoothingLockAxes;
        }

        public void SetMouseSmoothingLockAxes(bool val)
        {
            MouseSmoothingLockAxes = val;

            uiMouseSmoothingY.interactable = MouseSmoothingEnabled && !MouseSmoothingLockAxes;
        }

        public void SetMouseSensitivityLockAxes(bool val)
        {
            MouseSensitivityLockAxes = val;

            uiMouseSensitivityY.interactable = !val;
        }

        public void SetMouseInvertX(bool val)
        {
            // Only the sign changes; the magnitude from the slider stays the same.
            MouseSensitivityX = val ? Math.Abs(MouseSensitivityX) * -1 : Math.Abs(MouseSensitivityX);
        }

        public void SetMouseInvertY(bool val)
        {
            MouseSensitivityY = val ? Math.Abs(MouseSensitivityY) * -1 : Math.Abs(MouseSensitivityY);
        }

        public void Apply()
        {
            var variables = SavedVariables.Get;

            Log.Write("Apply {0}", MouseSensitivityY);
            variables.MouseSensitivityX = MouseSensitivityX;
            variables.MouseSensitivityY = MouseSensitivityY;
            variables.MouseSmoothingOn = MouseSmoothingEnabled;
            variables.MouseSmoothingX = MouseSmoothingX;
            variables.MouseSmoothingY = MouseSmoothingY;
            variables.MouseSensitivityLockAxes = MouseSensitivityLockAxes;
            variables.MouseSmoothingLockAxes = MouseSmoothingLockAxes;

            // The setters change only the fields, so nothing is saved until Apply is called.
            variables.Serialize();
        }

        private void Reload()
        {
            var variables = SavedVariables.Get;

            // Stored settings are read again, so the page shows saved values and not earlier edits
            // to the fields.
            variables.ReloadSettings();

            Log.Write("Reload a {0}", MouseSensitivityY);
            MouseSensitivityX = variables.MouseSensitivityX;
            MouseSensitivityY = variables.MouseSensitivityY;

            Log.Write("Reload b {0}", MouseSensitivityY);
            MouseSmoothingX = variables.MouseSmoothingX;
            MouseSmoothingY = variables.MouseSmoothingY;
            MouseSmoothingEnabled = variables.MouseSmoothingOn;
            MouseSensitivityLockAxes = variables.MouseSensitivityLockAxes;
            MouseSmoothingLockAxes = variables.MouseSmoothingLockAxes;

            // Inverse of the squaring in the setters: a stored -0.25 shows the slider at 0.5 with
            // invert on.
            uiMouseSensitivityX.value = Mathf.Pow(Math.Abs(MouseSensitivityX), 0.5f);
            uiMouseSensitivityY.value = Mathf.Pow(Math.Abs(MouseSensitivityY), 0.5f);
            uiMouseSensitivityLockAxes.isOn = MouseSensitivityLockAxes;
            uiMouseSensitivityInvertX.isOn = MouseSensitivityX < 0;
            Log.Write("Reload c {0} (should be: {1})", uiMouseSensitivityInvertY.isOn, MouseSensitivityY < 0);
            uiMouseSensitivityInvertY.isOn = MouseSensitivityY < 0;
            Log.Write("Reload d {0} (should be: {1})", uiMouseSensitivityInvertY.isOn, MouseSensitivityY < 0);
            // Interactable states follow the same rules as the lock and smoothing callbacks, so
            // the page opens matching the loaded values.
            uiMouseSensitivityY.interactable = !MouseSensitivityLockAxes;

            uiMouseSmoothingX.value = MouseSmoothingX;
            uiMouseSmoothingY.value = MouseSmoothingY;
            uiMouseSmoothingOn.isOn = MouseSmoothingEnabled;
            uiMouseSmoothingLockAxes.isOn = MouseSmoothingLockAxes;
            uiMouseSmoothingX.interactable = MouseSmoothingEnabled;
            uiMouseSmoothingY.interactable = MouseSmoothingEnabled && !MouseSmoothingLockAxes;
            // The smoothing lock toggle is editable only while smoothing is on.
            uiMouseSmoothingLockAxes.interactable = MouseSmoothingEnabled;
        }
    }
}
