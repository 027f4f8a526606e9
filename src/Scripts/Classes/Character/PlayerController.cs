/*
 * Turns first-person input into movement for the one live instance. Static methods set flags on
 * inputs. Each frame UpdateStatic passes those flags, with the camera's forward and right, to
 * PlayerBody.Move and then clears them, so a flag must be set again every frame before
 * UpdateStatic runs. The class also eases depth-of-field focus toward the distance a ray hits, and
 * builds the camera's vertical offset from step smoothing and crouch. Every static entry point
 * does nothing until Start has set instance.
 */
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.JSON;
using Welremex.UI.SettingsMenu;
using UnityEngine;
using UnityEngine.PostProcessing;
using Logger = Welremex.Log;
using Time = UnityEngine.Time;

public class PlayerController : MonoBehaviour
{
  static PlayerController instance = null;

  [SerializeField]
  PlayerBody body;
  PlayerBody.BodyInputs inputs;
  PostProcessingBehaviour postBehaviour;
  private int layerMask;
  bool autoFocus = true;
  float focusDistance = 1f;

  bool allowedToFly;
  public static bool AllowsFlight
  {
    get => (instance == null ? false : instance.allowedToFly);
    set
    {
      if (instance != null)
      {
        // Turning flight permission off also ends any flight in progress.
        instance.allowedToFly = value;
        if (!value)
        {
          instance.inputs.IsFlying = false;
        }
      }
    }
  }

  public static float StepOffset;

  static bool CanMove =>
    SceneManagerWrapper.GetStateFirstPerson() == SceneStateIngame.FirstPerson;

  public static Vector3 CameraOffset;
  static float CrouchCurrent = 0;

  public static void UpdateCameraOffset()
  {
    if (instance !=null)
    {
      // Eases StepOffset back to zero. Example with dt 0.02 and StepOffset -0.5: max(0.1, 0.1) =
      // 0.1, capped by 0.5, giving -0.4. A positive offset gets -StepOffset as the cap and snaps
      // to zero in one frame.
      StepOffset += Math.Min(Math.Max(Time.deltaTime*10 * -StepOffset, Time.deltaTime * 5), -StepOffset);

      float crouchTarget;
      if (!InputManager.IsInMenu && InputManager.GetKeyState(InputManager.KeyEntries.Crouch))
      {
        crouchTarget = -0.5f;
      }
      else
      {
        crouchTarget = 0;
      }

      // At 5 units per second, a full crouch of -0.5 is reached in 0.1 seconds.
      CrouchCurrent = Mathf.MoveTowards(CrouchCurrent, crouchTarget, Time.deltaTime * 5);

      CameraOffset = new Vector3(0, StepOffset + CrouchCurrent, 0);
      instance.transform.localPosition = CameraOffset;
    }
  }

  void Start()
  {
    instance = this;
    postBehaviour = GetComponent<PostProcessingBehaviour>();
    layerMask = LayerMask.GetMask("NPCRoughCollider");
  }

  public static void UpdateStatic()
  {
    if (instance != null)
    {
      instance.UpdateInstance();
    }
  }

  void UpdateInstance()
  {
    if (Data.World == null)
    {
      return;
    }
    if (CanMove)
    {
      inputs.Forward = transform.forward;
      inputs.Right = transform.right;
      body.Move(inputs);

      DepthOfFieldModel dofSettings = postBehaviour.profile.depthOfField;
      if (dofSettings.enabled && autoFocus)
      {
        DepthOfFieldModel.Settings settings = dofSettings.settings;

        // Without a hit, focus aims at 100, the same as the ray length.
        float target = 100f;
        if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.FocusPoint, 100f, layerMask, out var hit))
        {
          target = hit.distanceToHit;
        }

        float speed;
        // Focus moves out slowly (speed 4) and pulls in fast (speed 64).
        if (target > focusDistance)
        {
          speed = 4f;
        }
        else
        {
          speed = 64f;
        }

        float t = Time.deltaTime * speed;
        // t/(t+1) keeps the blend below 1, so focus never overshoots. Example at dt 0.02: speed 4
        // gives about 0.074, and speed 64 gives about 0.56.
        focusDistance = Mathf.Lerp(focusDistance, target, t / (t + 1));
        settings.focusDistance = focusDistance;
        // The settings value is a copy, so it must be assigned back for the change to take effect.
        dofSettings.settings = settings;
      }
    }
    // Clear runs whether or not CanMove holds, so whatever it resets does not carry into a later
    // frame.
    inputs.Clear();
  }

  public static void ToggleAutofocus()
  {
    if (instance != null)
    {
      instance.autoFocus = !instance.autoFocus;
    }
  }

  public static void ToggleFly()
  {
    if (instance != null)
    {
      if (instance.inputs.IsFlying)
      {
        instance.inputs.IsFlying = false;
      }
      else if (instance.allowedToFly)
      {
        instance.inputs.IsFlying = true;
      }
      else
      {
        ChatBox.AddText("To enable flying, type /setflight true");
      }
    }
  }
  public static void ToggleTorch()
  {
    if (instance != null)
    {
      instance.inputs.HasTorchLit = !instance.inputs.HasTorchLit;
    }
  }

  public static void FlyDown()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveDown = true;
    }
  }
  public static void FlyUp()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveUp = true;
    }
  }
  public static void MoveLeft()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveLeft = true;
    }
  }
  public static void MoveForward()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveForward = true;
    }
  }
  public static void MoveRight()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveRight = true;
    }
  }
  public static void MoveBack()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveBack = true;
    }
  }
  /// <summary>
  /// Jump sets the same ToMoveUp flag as FlyUp, as well as ToJump.
  /// </summary>
  public static void Jump()
  {
    if (instance != null)
    {
      instance.inputs.ToMoveUp = true;
      instance.inputs.ToJump = true;
    }
  }
}
