/*
 * Keeps eight static on/off flags for shader features, pushes them to global shader keywords and
 * copies them into eight UI toggles. Flags change either through SetStates, a static entry point
 * that replaces all eight at once, or through the per-flag instance setters. Both paths call
 * UpdateShader, which rewrites every keyword. Only SetStates raises Updated, so only that path
 * makes the next instance Update copy the flags back into the toggles. Because the flags are
 * static, they outlive any one menu instance and are shared by all of them.
 */
using Welremex.Helpers;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.DevMenu
{
  public class ShaderFeatures : MonoBehaviour
  {
    /// <summary>
    /// All flags start true, so every keyword is enabled until something turns one off.
    /// </summary>
    static bool Height = true, Alpha = true, Normal = true, Albedo = true, Specularity = true, Smoothness = true, Ambient = true, Mask = true;
    /// <summary>
    /// Starts true so that the first Update after load fills the toggles from the flags.
    /// </summary>
    static bool Updated = true;

    [SerializeField]
    Toggle   HeightToggle, AlphaToggle, NormalToggle, AlbedoToggle, SpecularityToggle, SmoothnessToggle, AmbientToggle, MaskToggle;

    public static void SetStates(bool height, bool alpha, bool normal, bool albedo, bool specularity, bool smoothness, bool ambient, bool mask)
    {
      Height = height; Alpha = alpha; Normal = normal; Albedo = albedo; Specularity = specularity;
      Smoothness = smoothness; Ambient = ambient; Mask = mask;
      Updated = true;
      UpdateShader();
    }

    /// <summary>
    /// All eight keywords are written on every call, not just the one that changed.
    /// </summary>
    static void UpdateShader()
    {
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_HEIGHTMAP", Height);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_ALPHA", Alpha);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_NORMALMAP", Normal);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_ALBEDO", Albedo);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_SPECULARITY", Specularity);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_SMOOTHNESS", Smoothness);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_AMBIENT", Ambient);
      Welremex.Helpers.Helper.SetShaderKeyword("PIP_MASK", Mask);
    }

    void Update()
    {
      if (Updated)
      {
        HeightToggle.isOn = Height;
        AlphaToggle.isOn = Alpha;
        NormalToggle.isOn = Normal;
        AlbedoToggle.isOn = Albedo;
        SpecularityToggle.isOn = Specularity;
        SmoothnessToggle.isOn = Smoothness;
        AmbientToggle.isOn = Ambient;
        MaskToggle.isOn = Mask;

        // Because Updated is static, only the first instance whose Update runs after a change
        // syncs its toggles.
        Updated = false;
      }
    }

    /// <summary>
    /// These setters leave Updated alone, so they do not trigger a toggle resync.
    /// </summary>
    public void SetHeight(bool state) { Height = state; UpdateShader(); }
    public void SetAlpha(bool state) { Alpha = state; UpdateShader(); }
    public void SetNormal(bool state) { Normal = state; UpdateShader(); }
    public void SetAlbedo(bool state) { Albedo = state; UpdateShader(); }
    public void SetSpecularity(bool state) { Specularity = state; UpdateShader(); }
    public void SetSmoothness(bool state) { Smoothness = state; UpdateShader(); }
    public void SetAmbient(bool state) { Ambient = state; UpdateShader(); }
    public void SetMask(bool state) { Mask = state; UpdateShader(); }
  }
}
