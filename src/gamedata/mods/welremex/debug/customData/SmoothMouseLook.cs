/*
 * Camera controller with two modes. In free look, mouse deltas are scaled and optionally smoothed,
 * then accumulated into yaw and pitch on top of a base direction. In fixed-point mode, the parent
 * is orbited at an adjustable distance around a raycast-picked point, and the camera is kept
 * looking at it. The static toggles act on the most recently started instance. They switch the
 * focus mode and choose between saved mouse settings and the special values in Variables. Nothing
 * moves while the cursor is unlocked.
 */
using Welremex.JSON;

using UnityEngine;

using General.Settings;

public class SmoothMouseLook : MonoBehaviour
{
    private Vector2 _mouseAbsolute;
    private Vector2 _smoothMouse;
    public bool lockCursor;
    public Vector2 targetDirection;

    enum FocusState
    {
        Free,
        FixedPoint
    }

    static SmoothMouseLook instance;
    FocusState focusState;

    Vector3 focusPoint;
    float focusDistance;

    /// <summary>
    /// A limit of 360 or more leaves that axis unclamped. With the defaults, yaw is free and pitch
    /// is kept within ±88 degrees.
    /// </summary>
    public Vector2 clampInDegrees = new Vector2(360, 176);

    private bool defaultSmoothness = true;

    private Variables variables = new Variables();

    /// <summary>
    /// Because the class carries AutoVariable, each of its four float fields is loaded from the
    /// "MouseLook" section of the client settings file. This happens when the component creates its
    /// Variables instance.
    /// </summary>
    [AutoVariable]
    public class Variables : VariablesHelper
    {
        public float SpecialSensitivityX;
        public float SpecialSensitivityY;

        public float SpecialSmoothingX;
        public float SpecialSmoothingY;

        public Variables() : base(@"gamedata/settings/client.json", "MouseLook") { }
    }

    public static void ToggleFocusPoint()
    {
        if (instance == null)
            return;

        // Leaving fixed-point mode clears the accumulated mouse motion and takes the current
        // angles as the new base, so free look starts from the present view.
        if (instance.focusState == FocusState.FixedPoint)
        {
            instance.focusState = FocusState.Free;
            instance._mouseAbsolute = Vector2.zero;
            instance._smoothMouse = Vector2.zero;
            instance.targetDirection = instance.transform.localEulerAngles;
        }
        else
        {
            Shared.VoxelRayCastHit hit;
            // Fixed-point mode is entered only when the ray hits within 300 units. Otherwise the
            // state stays free.
            if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Stockpile | VoxelPhysics.RayCastType.Job | VoxelPhysics.RayCastType.Land, 300, out hit))
            {
                instance.focusState = FocusState.FixedPoint;
                // The point is kept in real coordinates and converted back to fake space every
                // frame.
                instance.focusPoint = FloatingOrigin.FakeToReal(PlayerBody.PositionFake + hit.distanceToHit * PlayerBody.Forward);
                instance.focusDistance = hit.distanceToHit;
            }
        }
    }

    public static void ToggleSpecialSmoothing()
    {
        if (instance == null)
            return;

        instance.defaultSmoothness = !instance.defaultSmoothness;
    }

    /// <summary>
    /// The last instance to start becomes the target of the static toggles.
    /// </summary>
    void Start()
    {
        instance = this;
        CursorWrapper.Lock();
        targetDirection = transform.localRotation.eulerAngles;
        if (GetComponent<Rigidbody>())
            GetComponent<Rigidbody>().freezeRotation = true;
    }

    void Update()
    {
        if (CursorWrapper.IsLocked == true)
        {
            if (focusState == FocusState.FixedPoint)
            {      
                // Forward and back move the camera toward or away from the point at 5 units per
                // second.
                if (InputManager.GetKeyState(InputManager.KeyEntries.MoveForward))
                {
                    focusDistance -= Time.deltaTime * 5f;
                }

                if (InputManager.GetKeyState(InputManager.KeyEntries.MoveBack))
                {
                    focusDistance += Time.deltaTime * 5f;
                }

                // The parent is placed focusDistance away along its current direction from the
                // point, and then turned to face the point.
                Vector3 focusFake = FloatingOrigin.RealToFake(focusPoint);
                Vector3 dirToCamera = transform.parent.position - focusFake;
                dirToCamera = dirToCamera.normalized * focusDistance;
                transform.parent.position = focusFake + dirToCamera;
                transform.LookAt(focusFake);
            }
            else
            {
                Vector2 sensitivity;
                Vector2 smoothing;
                bool smoothingOn;

                if (defaultSmoothness)
                {
                    SavedVariables.Variables vars = SavedVariables.Get;
                    sensitivity = new Vector2(vars.MouseSensitivityX, vars.MouseSensitivityY);
                    smoothing = new Vector2(vars.MouseSmoothingX, vars.MouseSmoothingY);
                    smoothingOn = vars.MouseSmoothingOn;
                }
                else
                {
                    // Special mode always smooths, using the loaded Variables values.
                    smoothingOn = true;
                    sensitivity = new Vector2(variables.SpecialSensitivityX, variables.SpecialSensitivityY);
                    smoothing = new Vector2(variables.SpecialSmoothingX, variables.SpecialSmoothingY);
                }

                Quaternion yRot = Quaternion.Euler(targetDirection);

                Vector2 input = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                if (smoothingOn)
                {
                    input = Vector2.Scale(input, sensitivity);
                    // Each frame moves the smoothed value toward the scaled input by deltaTime /
                    // smoothing. For example, 0.02 / 0.1 = 0.2 closes 20% of the gap. Lerp clamps
                    // t to 1, so a smoothing of 0 or less than deltaTime applies the input at
                    // once.
                    _smoothMouse.x = Mathf.Lerp(_smoothMouse.x, input.x, Time.deltaTime / smoothing.x);
                    _smoothMouse.y = Mathf.Lerp(_smoothMouse.y, input.y, Time.deltaTime / smoothing.y);
                    _mouseAbsolute += _smoothMouse;
                }
                else
                {
                    _mouseAbsolute += Vector2.Scale(input, sensitivity);
                }

                if (clampInDegrees.x < 360)
                    _mouseAbsolute.x = Mathf.Clamp(_mouseAbsolute.x, -clampInDegrees.x * 0.5f, clampInDegrees.x * 0.5f);
                if (clampInDegrees.y < 360)
                    _mouseAbsolute.y = Mathf.Clamp(_mouseAbsolute.y, -clampInDegrees.y * 0.5f, clampInDegrees.y * 0.5f);

                // Pitch turns around the base rotation's right axis, and yaw is applied afterwards
                // around the up direction in local space.
                Quaternion xRot = Quaternion.AngleAxis(-_mouseAbsolute.y, yRot * Vector3.right);
                transform.localRotation = xRot * yRot;

                Quaternion yRotHead = Quaternion.AngleAxis(_mouseAbsolute.x, transform.InverseTransformDirection(Vector3.up));
                transform.localRotation *= yRotHead;
            }
        }
    }
}
