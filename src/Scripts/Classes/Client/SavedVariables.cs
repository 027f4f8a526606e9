/*
 * Holds the client settings stored in gamedata/savegames/client.json as one lazily created
 * Variables object. Fields marked AutoVariable are loaded through VariablesHelper's
 * LoadAutoVariables, with the attribute's string as the default. Key bindings are handled by hand:
 * the defaults are copied, then overridden by entries in the file's "controls" object.
 * ReloadSettings writes the file back only when LoadAutoVariables reports a change. Serialize
 * writes the automatic fields through ToJSON plus a rebuilt controls object. The constructor reads
 * the file, so the first access to Get touches the disk.
 */
using General.Settings;
using Welremex;
using Welremex.JSON;
using Welremex.UI.SettingsMenu;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SavedVariables
{
  static Variables _Instance;
  public static Variables Get
  {
    get
    {
      // The object is created on the first read of Get and reused afterwards.
      if (_Instance == null)
      {
        _Instance = new Variables();
      }
      return _Instance;
    }
  }

  public class Variables : VariablesHelper
  {
    #region Video settings
    [AutoVariable("True")] public bool AnisotropicFiltering;
    [AutoVariable("True")] public bool FullScreen;
    /// <summary>
    /// A value of -1 in either dimension tells ReloadSettings to use the display's system
    /// resolution.
    /// </summary>
    [AutoVariable("-1")] public int ResolutionX;
    [AutoVariable("-1")] public int ResolutionY;
    [AutoVariable("240")] public int RefreshRate;
    [AutoVariable("0")] public int ShaderQuality;
    [AutoVariable("0")] public int SunShadowDistance;
    [AutoVariable("0")] public int SunShadowQuality;
    [AutoVariable("1")] public int VSync;
    [AutoVariable("60")] public int FieldOfView;
    [AutoVariable("True")] public bool LightScattering;
    [AutoVariable("True")] public bool AmbientOcclusion;
    [AutoVariable("True")] public bool EyeAdaptation;
    [AutoVariable("True")] public bool Bloom;
    [AutoVariable("True")] public bool DepthOfField;
    [AutoVariable("TerrainFrequent")] public SettingsVideo.EAmbientReflectionType AmbientReflections;
    [AutoVariable("None")] public SettingsVideo.EAntiAliasingType AntiAliasing;
    #endregion

    #region Input Settings
    [AutoVariable("0.5")] public float MouseSensitivityX;
    [AutoVariable("0.5")] public float MouseSensitivityY;
    [AutoVariable("0.03")] public float MouseSmoothingX;
    [AutoVariable("0.03")] public float MouseSmoothingY;
    [AutoVariable("True")] public bool MouseSmoothingOn;
    [AutoVariable("True")] public bool MouseSmoothingLockAxes;
    [AutoVariable("True")] public bool MouseSensitivityLockAxes;

    /// <summary>
    /// Rebuilt on every ReloadSettings from DefaultKeyBindings plus the file's overrides.
    /// </summary>
    [NonAutoVariable] public Dictionary<InputManager.KeyEntries, KeyCode> KeyBindings;
    /// <summary>
    /// Keys are actions, so several actions may share one key. For example, LeftShift serves
    /// Sprint, StackCrafting and FlyFast, and LeftControl serves Crouch, FlySlow and
    /// QuickHireModifier.
    /// </summary>
    [NonAutoVariable] public Dictionary<InputManager.KeyEntries, KeyCode> DefaultKeyBindings =
      new Dictionary<InputManager.KeyEntries, KeyCode>(new InputManager.KeyEntriesComparer())
      {
        {InputManager.KeyEntries.PrimaryAction, KeyCode.Mouse0},
        {InputManager.KeyEntries.SecondaryAction, KeyCode.Mouse1},
        {InputManager.KeyEntries.RotateObject, KeyCode.R},
        {InputManager.KeyEntries.Escape, KeyCode.Escape},
        {InputManager.KeyEntries.ToggleInventory, KeyCode.I},
        {InputManager.KeyEntries.ToggleChat, KeyCode.T},
        {InputManager.KeyEntries.ToggleLight, KeyCode.G},
        {InputManager.KeyEntries.MoveForward, KeyCode.W},
        {InputManager.KeyEntries.MoveLeft, KeyCode.A},
        {InputManager.KeyEntries.MoveBack, KeyCode.S},
        {InputManager.KeyEntries.MoveRight, KeyCode.D},
        {InputManager.KeyEntries.Jump, KeyCode.Space},
        {InputManager.KeyEntries.Sprint, KeyCode.LeftShift},
        {InputManager.KeyEntries.Crouch, KeyCode.LeftControl},
        {InputManager.KeyEntries.Inventory1, KeyCode.Alpha1},
        {InputManager.KeyEntries.Inventory2, KeyCode.Alpha2},
        {InputManager.KeyEntries.Inventory3, KeyCode.Alpha3},
        {InputManager.KeyEntries.Inventory4, KeyCode.Alpha4},
        {InputManager.KeyEntries.Inventory5, KeyCode.Alpha5},
        {InputManager.KeyEntries.Inventory6, KeyCode.Alpha6},
        {InputManager.KeyEntries.Inventory7, KeyCode.Alpha7},
        {InputManager.KeyEntries.Inventory8, KeyCode.Alpha8},
        {InputManager.KeyEntries.Inventory9, KeyCode.Alpha9},
        {InputManager.KeyEntries.Inventory0, KeyCode.Alpha0},
        {InputManager.KeyEntries.StackCrafting, KeyCode.LeftShift},
        {InputManager.KeyEntries.ToggleQuickStartPopup, KeyCode.F1},
        {InputManager.KeyEntries.TakeScreenshot, KeyCode.F11},
        {InputManager.KeyEntries.ToggleFlight, KeyCode.F},
        {InputManager.KeyEntries.FlyFast, KeyCode.LeftShift},
        {InputManager.KeyEntries.FlySlow, KeyCode.LeftControl},
        {InputManager.KeyEntries.FlyUp, KeyCode.Q},
        {InputManager.KeyEntries.FlyDown, KeyCode.Z},
        {InputManager.KeyEntries.QuickHireModifier, KeyCode.LeftControl},
        {InputManager.KeyEntries.ToggleInterface , KeyCode.F4},
        {InputManager.KeyEntries.ToggleStats, KeyCode.F5},
        {InputManager.KeyEntries.ToggleDevMenu, KeyCode.F6},
        {InputManager.KeyEntries.IncreaseFieldOfView, KeyCode.KeypadMinus},
        {InputManager.KeyEntries.DecreaseFieldOfView, KeyCode.KeypadPlus},
        {InputManager.KeyEntries.ResetFieldOfView, KeyCode.KeypadMultiply},
        {InputManager.KeyEntries.DumpHeapMemory, KeyCode.F10},
        {InputManager.KeyEntries.ToggleAutoFocus, KeyCode.F7},
        {InputManager.KeyEntries.ToggleExtraSmoothMouse, KeyCode.F8},
        {InputManager.KeyEntries.ToggleFocusPoint, KeyCode.F9},
        {InputManager.KeyEntries.PlaceMultipleAreas, KeyCode.LeftAlt}
      };
    #endregion

    #region Volume
    [AutoVariable("0")] public float MasterVolume;
    [AutoVariable("0")] public float EffectsVolume;
    [AutoVariable("0")] public float AmbientVolume;
    [AutoVariable("0")] public float TorchVolume;
    [AutoVariable("0")] public float MenuVolume;
    #endregion
    #region Misc
    [NonAutoVariable] public int VolumeVersion;

    [AutoVariable("en-US")] public string Localization;
    [NonAutoVariable] public int LocaleVersion;
    #endregion

    #region Atmo Settings
    [AutoVariable("5")] public float NPCUpdateTimeout;
    [AutoVariable("2.0")] public double VoxelSelectionShowTime;
    #endregion

    #region Torch Shadow Settings
    [AutoVariable("32")] public int TorchClosePassOptimizationCount;
    [AutoVariable("5")] public int TorchUpdatesPerFrameMax;
    #endregion
    #region Jobs and Animatons
    [AutoVariable("0.5")] public float AutoClimbStepSize;

    [AutoVariable("60")] public float AnimationFPSClose;

    [AutoVariable("2")] public int AnimationLod1Ratio;
    [AutoVariable("900")] public float AnimatonLod1Dist;

    [AutoVariable("6")] public int AnimationLod2Ratio;
    [AutoVariable("3600")] public float AnimatonLod2Dist;

    [AutoVariable("15")] public int AnimationLod3Ratio;
    [AutoVariable("10000")] public float AnimatonLod3Dist;

    [AutoVariable("2")] public int Ragdoll;
    #endregion

    [AutoVariable("256")] public int DrawDistance;
    

    public Variables()
    {
      // file must be set before ReloadSettings, which reads from it.
      file = "gamedata/savegames/client.json";
      ReloadSettings();
    }

    public override void ReloadSettings()
    {
      // The result is not checked; rootSettingsNode is tested for null before the controls are
      // read.
      JSON.Deserialize(file, out rootSettingsNode, false, true);
      // The returned flag decides at the end whether the file is rewritten.
      bool didChange = LoadAutoVariables(this, true);

      // Starting from a copy of the defaults, with the same comparer, means actions missing from
      // the file keep their default key.
      KeyBindings = new Dictionary<InputManager.KeyEntries, KeyCode>(DefaultKeyBindings, new InputManager.KeyEntriesComparer());
      if (rootSettingsNode != null && rootSettingsNode.TryGetChild("controls", out JSONNode controlsNode))
      {
        foreach (KeyValuePair<string, JSONNode> node in controlsNode.LoopObject())
        {
          try
          {
            // Each entry is parsed on its own; a bad one is logged and skipped, so its default
            // stays. Example: "MoveForward" set to "UpArrow" replaces W.
            KeyBindings[node.Key.ChangeType<InputManager.KeyEntries>()] = node.Value.GetAs<KeyCode>();
          }
          catch (Exception)
          {
            Log.WriteError("Failed to parse key binding: {0} -> {1}", node.Key, node.Value.GetAs<string>());
          }
        }
      }

      // If either dimension is -1, both are replaced and fullscreen is forced. This alone does not
      // set didChange, so it reaches the file only when something else changed.
      if (ResolutionX == -1 || ResolutionY == -1)
      {
        ResolutionX = Display.main.systemWidth;
        ResolutionY = Display.main.systemHeight;
        Log.Write("Set resolution to {0} x {1} (was -1, this is \"SystemWidth/Height\"", ResolutionX, ResolutionY);
        FullScreen = true;
      }

      if (didChange)
      {
        Serialize();
      }
    }

    public void Serialize()
    {
      JSONNode node = ToJSON();
      JSONNode controlsNode = new JSONNode(NodeType.Object);
      node.SetAs("controls", controlsNode);
      foreach (KeyValuePair<InputManager.KeyEntries, KeyCode> value in KeyBindings)
      {
        // Actions and keys are stored by their enum names, the form ReloadSettings parses back.
        controlsNode.SetAs(value.Key.ToString(), value.Value.ToString());
      }
      JSON.Serialize(file, node, 2);
    }

  }
}
