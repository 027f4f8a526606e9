/*
 * Keeps the video settings under edit in static fields shared by the settings menu controls, and
 * moves them between the saved variables and the running renderer. Reload pulls the saved values
 * into the display statics and into ActiveSettings through Import, and the Video* control
 * components read and write those statics while the menu is open. Apply copies them back, calls
 * Export and Serialize on the saved variables, then drives the camera, QualitySettings, shader
 * features, sun shadows, scattering, post-processing and sky reflections from them. A
 * SettingsCombination built from an EPreset gives a whole set of values at once. Apply
 * dereferences Camera.main directly, so a main camera must exist when it runs.
 */
using System;
using ColonySurvival.Client.Scenes;
using General.Settings;
using Welremex.UI.DevMenu;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace Welremex.UI.SettingsMenu
{
    /// <summary>
    /// Component for the video page itself: its instance methods show, hide, destroy and apply,
    /// while all settings state and the apply logic are static, so they outlive the page object.
    /// </summary>
    public class SettingsVideo : MonoBehaviour
    {
        /// <summary>
        /// Edit buffer for the per-quality options; the Video* controls poll and set its fields
        /// directly and Apply reads it. It is a struct in a static field, so its fields are changed
        /// in place through SettingsVideo.ActiveSettings.
        /// </summary>
        public static SettingsCombination ActiveSettings;

        /// <summary>
        /// Display options kept outside SettingsCombination, so presets never change them; Reload
        /// fills them and Apply writes them back.
        /// </summary>
        public static bool FullScreen;
        /// <summary>
        /// Used by ApplyResolution only when FullScreen is true; windowed mode keeps the current
        /// window size.
        /// </summary>
        public static Vector2Int ScreenResolution;
        /// <summary>
        /// Passed to QualitySettings.vSyncCount, except in the main menu where Apply raises it to
        /// at least 1.
        /// </summary>
        public static int VSync;
        /// <summary>
        /// Whole number given to Camera.fieldOfView; VideoFieldOfView rounds the slider value into
        /// it.
        /// </summary>
        public static int FieldOfView;

        /// <summary>
        /// Holds the two intensities Apply feeds into the ambient occlusion and bloom settings; no
        /// menu control edits them, and the base constructor is given a settings file path and the
        /// section name AdvancedVideo.
        /// </summary>
        [AutoVariable]
        public class ClientAdvancedVariables : VariablesHelper
        {
            public float AmbientOcclusionIntensity;
            public float BloomIntensity;

            public ClientAdvancedVariables() : base("gamedata/settings/client.json", "AdvancedVideo")
            {
            }
        }

        /// <summary>
        /// Single instance created when the class is first used and read by every Apply call.
        /// </summary>
        private static ClientAdvancedVariables variablesClient = new ClientAdvancedVariables();

        /// <summary>
        /// The integer values of these enums are written to the saved variables and used as
        /// dropdown indices by the Video* controls, so reordering members changes what stored
        /// values and menu options mean. Skybox members reflect only the SkyDome layer and Terrain
        /// members add StaticClose.
        /// </summary>
        public enum EAmbientReflectionType
        {
            None,

            SkyboxVerySlow,

            SkyboxSlow,

            SkyboxFrequent,

            SkyboxVeryFrequent,

            SkyboxConstant,

            TerrainFrequent,

            TerrainVeryFrequent,

            TerrainConstant
        }

        /// <summary>
        /// In Apply the three FXAA levels map to the FXAA presets ExtremePerformance, Default and
        /// ExtremeQuality, while TAA switches the method instead.
        /// </summary>
        public enum EAntiAliasingType
        {
            None,
            FXAALow,

            FXAAMedium,

            FXAAHigh,
            TAA
        }

        /// <summary>
        /// Stored as an int through Export and ordered from most to least; presets pick from High
        /// down to Minimum and never VeryHigh.
        /// </summary>
        public enum ERagdoll
        {
            VeryHigh,

            High,

            Medium,

            Low,

            VeryLow,

            Minimum
        }

        /// <summary>
        /// Selects which of three fixed flag sets SetShaderQuality passes to
        /// ShaderFeatures.SetStates.
        /// </summary>
        public enum EShaderQuality
        {
            NormalsHeight,

            Normals,

            None
        }

        /// <summary>
        /// Used for two settings: SunShadowQuality picks bias, cascades, resolution and shadow
        /// type, while SunShadowDistance picks QualitySettings.shadowDistance. Only
        /// SunShadowQuality Off disables shadows; SunShadowDistance Off still sets a distance of
        /// 32.
        /// </summary>
        public enum ESunShadowQuality
        {
            Maximum,

            VeryHigh,

            High,

            Medium,

            Low,

            VeryLow,

            Off
        }

        /// <summary>
        /// One complete set of the per-quality video options, which can be built from a preset and
        /// copied to and from the saved variables.
        /// </summary>
        public struct SettingsCombination
        {
            /// <summary>
            /// The constructor compares presets with &gt;=, so members must stay ordered from
            /// lowest to highest quality; Custom sits below Minimum.
            /// </summary>
            public enum EPreset
            {
                Custom,

                Minimum,

                VeryLow,

                Low,

                Medium,

                High,

                VeryHigh,

                Maximum
            }

            /// <summary>
            /// Presets and VideoDrawDistance produce 128, 256, 512 or 1024; Apply also has table
            /// rows for 32, 64 and 2048 to 8192 and warns on anything else.
            /// </summary>
            public int DrawDistance;

            public bool AnisotropicFiltering;

            public EShaderQuality ShaderQuality;

            public ESunShadowQuality SunShadowQuality;

            public ESunShadowQuality SunShadowDistance;

            public bool LightScattering;

            public bool DepthOfField;

            public bool AmbientOcclusion;

            public bool EyeAdaptation;

            public bool Bloom;

            public EAmbientReflectionType AmbientReflections;

            public EAntiAliasingType AntiAliasing;

            public ERagdoll Ragdoll;


            /// <summary>
            /// Each bool switches on from a threshold preset upward, and the switch fills the
            /// remaining fields. Example, High: anisotropic filtering, scattering, ambient
            /// occlusion, eye adaptation and bloom on, depth of field off, TAA, then 512 draw
            /// distance, Maximum shadow quality and VeryHigh shadow distance.
            /// </summary>
            public SettingsCombination(EPreset preset)
            {
                AnisotropicFiltering = preset >= EPreset.Low;

                LightScattering = preset >= EPreset.Medium;
                DepthOfField = preset >= EPreset.VeryHigh;

                AmbientOcclusion = preset >= EPreset.Medium;
                EyeAdaptation = preset >= EPreset.Low;
                Bloom = preset >= EPreset.Low;

                // Only High and above get anti-aliasing, and it is always TAA; presets never pick
                // an FXAA level.
                AntiAliasing = preset >= EPreset.High ? EAntiAliasingType.TAA : EAntiAliasingType.None;

                // Custom and Medium both land in the default branch; Custom also fails every >=
                // test above, so it yields all bools off with Medium's other values.
                switch (preset)
                {
                    case EPreset.Maximum:
                        DrawDistance = 1024;

                        ShaderQuality = EShaderQuality.NormalsHeight;

                        SunShadowQuality = ESunShadowQuality.Maximum;
                        SunShadowDistance = ESunShadowQuality.Maximum;

                        AmbientReflections = EAmbientReflectionType.TerrainConstant;

                        Ragdoll = ERagdoll.High;
                        break;

                    case EPreset.VeryHigh:
                        DrawDistance = 512;

                        ShaderQuality = EShaderQuality.NormalsHeight;

                        SunShadowQuality = ESunShadowQuality.Maximum;
                        SunShadowDistance = ESunShadowQuality.VeryHigh;

                        AmbientReflections = EAmbientReflectionType.TerrainFrequent;

                        Ragdoll = ERagdoll.High;
                        break;

                    case EPreset.High:
                        DrawDistance = 512;

                        ShaderQuality = EShaderQuality.NormalsHeight;

                        SunShadowQuality = ESunShadowQuality.Maximum;
                        SunShadowDistance = ESunShadowQuality.VeryHigh;

                        AmbientReflections = EAmbientReflectionType.TerrainFrequent;

                        Ragdoll = ERagdoll.Medium;
                        break;

                    default: // Medium
                        DrawDistance = 256;

                        ShaderQuality = EShaderQuality.NormalsHeight;

                        SunShadowQuality = ESunShadowQuality.VeryHigh;
                        SunShadowDistance = ESunShadowQuality.High;

                        AmbientReflections = EAmbientReflectionType.TerrainFrequent;

                        Ragdoll = ERagdoll.Medium;
                        break;

                    case EPreset.Low:
                        DrawDistance = 256;

                        ShaderQuality = EShaderQuality.Normals;

                        SunShadowQuality = ESunShadowQuality.Medium;
                        SunShadowDistance = ESunShadowQuality.Medium;

                        AmbientReflections = EAmbientReflectionType.SkyboxFrequent;

                        Ragdoll = ERagdoll.Low;
                        break;

                    case EPreset.VeryLow:
                        DrawDistance = 128;

                        ShaderQuality = EShaderQuality.Normals;

                        SunShadowQuality = ESunShadowQuality.Low;
                        SunShadowDistance = ESunShadowQuality.Low;

                        AmbientReflections = EAmbientReflectionType.SkyboxVerySlow;

                        Ragdoll = ERagdoll.VeryLow;
                        break;

                    case EPreset.Minimum:
                        DrawDistance = 128;

                        ShaderQuality = EShaderQuality.None;

                        SunShadowQuality = ESunShadowQuality.Off;
                        SunShadowDistance = ESunShadowQuality.Off;

                        AmbientReflections = EAmbientReflectionType.None;

                        Ragdoll = ERagdoll.Minimum;
                        break;
                }
            }

            /// <summary>
            /// Copies every field from the saved variables. Integer fields are cast straight to the
            /// enums, so an out-of-range stored number passes through unchanged and later matches
            /// no named case in the switches that consume it, such as reaching the error branch of
            /// SetShaderQuality.
            /// </summary>
            public void Import(SavedVariables.Variables variables)
            {
                DrawDistance = variables.DrawDistance;

                AmbientOcclusion = variables.AmbientOcclusion;
                EyeAdaptation = variables.EyeAdaptation;
                Bloom = variables.Bloom;

                AnisotropicFiltering = variables.AnisotropicFiltering;

                ShaderQuality = (EShaderQuality) variables.ShaderQuality;

                SunShadowDistance = (ESunShadowQuality) variables.SunShadowDistance;
                SunShadowQuality = (ESunShadowQuality) variables.SunShadowQuality;

                LightScattering = variables.LightScattering;

                AmbientReflections = variables.AmbientReflections;

                AntiAliasing = variables.AntiAliasing;
                DepthOfField = variables.DepthOfField;

                Ragdoll = (ERagdoll) variables.Ragdoll;
            }

            /// <summary>
            /// Mirror of Import; it does not call Serialize, which Apply does right after.
            /// </summary>
            public void Export(SavedVariables.Variables variables)
            {
                variables.AmbientOcclusion = AmbientOcclusion;
                variables.EyeAdaptation = EyeAdaptation;
                variables.Bloom = Bloom;

                variables.AnisotropicFiltering = AnisotropicFiltering;

                variables.ShaderQuality = (int) ShaderQuality;

                variables.SunShadowDistance = (int) SunShadowDistance;
                variables.SunShadowQuality = (int) SunShadowQuality;

                variables.LightScattering = LightScattering;

                variables.AmbientReflections = AmbientReflections;

                variables.AntiAliasing = AntiAliasing;
                variables.DepthOfField = DepthOfField;

                variables.DrawDistance = DrawDistance;

                variables.Ragdoll = (int) Ragdoll;
            }
        }

        /// <summary>
        /// Changes the active state only when it differs. Hiding the page also calls Reload, which
        /// replaces the statics with the saved values, so edits not passed through Apply are
        /// dropped.
        /// </summary>
        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);
            if (!state)
                Reload();
        }

        /// <summary>
        /// Destroys the page's GameObject; the static settings stay as they are.
        /// </summary>
        public void Clear()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Instance wrapper around the static Apply, for callers that must target a component
        /// instance, such as a UI event binding.
        /// </summary>
        public void InstanceApply()
        {
            Apply();
        }

        /// <summary>
        /// Refreshes the saved variables through ReloadSettings, then overwrites the display
        /// statics and ActiveSettings from them. Nothing reaches the renderer until Apply runs.
        /// </summary>
        public static void Reload()
        {
            SavedVariables.Variables variables = SavedVariables.Get;
            variables.ReloadSettings();

            FullScreen = variables.FullScreen;
            ScreenResolution.x = variables.ResolutionX;
            ScreenResolution.y = variables.ResolutionY;
            VSync = variables.VSync;
            FieldOfView = variables.FieldOfView;

            // Import overwrites every ActiveSettings field, so no earlier edit survives.
            ActiveSettings.Import(variables);
        }

        /// <summary>
        /// Fullscreen uses the chosen resolution; windowed passes the current Screen size back, so
        /// only the mode and the saved refresh rate change.
        /// </summary>
        public static void ApplyResolution()
        {
            if (FullScreen)
                Screen.SetResolution(ScreenResolution.x, ScreenResolution.y, FullScreen, SavedVariables.Get.RefreshRate);
            else
                Screen.SetResolution(Screen.width, Screen.height, FullScreen, SavedVariables.Get.RefreshRate);
        }

        /// <summary>
        /// Saves first, then applies: the statics and ActiveSettings are copied into the saved
        /// variables and Serialize is called before any renderer state is touched.
        /// </summary>
        public static void Apply()
        {
            Camera camera = Camera.main;

            SavedVariables.Variables variables = SavedVariables.Get;
            
            variables.FullScreen = FullScreen;
            variables.ResolutionX = ScreenResolution.x;
            variables.ResolutionY = ScreenResolution.y;
            variables.VSync = VSync;
            variables.FieldOfView = FieldOfView;

            ActiveSettings.Export(variables);

            variables.Serialize();

            float density;
            int meshAmount;

            // Maps draw distance to a minimum mesh buffer count and a scattering density, with
            // fewer buffers and higher density for nearer distances. Example: 512 gives 16 buffers
            // and density 0.0035.
            switch (variables.DrawDistance)
            {
                case 32:
                case 64:
                case 128:
                    meshAmount = 5;
                    density = 0.007f;
                    break;

                case 256:
                    meshAmount = 10;
                    density = 0.005f;
                    break;

                case 512:
                    meshAmount = 16;
                    density = 0.0035f;
                    break;

                case 1024:
                case 2048:
                case 4096:
                case 8192:
                    meshAmount = 32;
                    density = 0.0027f;
                    break;

                // Any other value is logged and treated like 256.
                default:
                    Log.WriteWarning("Unexpected draw distance: {0}", variables.DrawDistance);
                    meshAmount = 10;
                    density = 0.005f;
                    break;
            }

            // Math.Max means this method only ever raises the limit: going from 1024, which gives
            // 32, down to 128 leaves it at 32.
            ChunkManager.MaxAliveMeshBufferCount = Math.Max(meshAmount, ChunkManager.MaxAliveMeshBufferCount);
            // The value is d·√3.3, about 1.82·d, the cube diagonal √3·d widened by √1.1. Example:
            // d = 256 gives √216268.8 ≈ 465.05.
            camera.farClipPlane = Math.Sqrt(1.1f * variables.DrawDistance * variables.DrawDistance * 3); // Giving a little margin above the skybox.

            QualitySettings.anisotropicFiltering = ActiveSettings.AnisotropicFiltering ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable;

            ApplyResolution();
            SetShaderQuality(ActiveSettings.ShaderQuality);

            SetShadowDistance(ActiveSettings.SunShadowDistance);
            SetShadowQuality(ActiveSettings.SunShadowQuality);

            // In the main menu a VSync of 0 is raised to 1; in game the stored value is used as
            // is.
            QualitySettings.vSyncCount = SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.MainMenu ? Math.Max(1, VSync) : VSync;

            camera.fieldOfView = FieldOfView;

            #region Horizon

            // Scattering is optional on the camera; when present it gets the LightScattering flag
            // and the density from the draw distance table.
            TOD_Scattering scattering = camera.GetComponent<TOD_Scattering>();
            if (scattering != null)
            {
                scattering.enabled = ActiveSettings.LightScattering;
                scattering.GlobalDensity = density;
            }

            #endregion


            #region Post-processing

            PostProcessingBehaviour postProcessingBehaviour = camera.GetComponent<PostProcessingBehaviour>();
            if (postProcessingBehaviour != null)
            {
                // Instantiate makes a copy of the current profile, so the edits below change the
                // copy, and assigning it back at the end swaps it in without altering the profile
                // the camera had before.
                PostProcessingProfile profile = Instantiate(postProcessingBehaviour.profile);

                profile.ambientOcclusion.enabled = ActiveSettings.AmbientOcclusion;
                // The settings are value copies: they are edited and then assigned back, or the
                // change is lost.
                AmbientOcclusionModel.Settings aoSettings = profile.ambientOcclusion.settings;
                aoSettings.intensity = variablesClient.AmbientOcclusionIntensity;
                profile.ambientOcclusion.settings = aoSettings;

                profile.eyeAdaptation.enabled = ActiveSettings.EyeAdaptation;

                profile.bloom.enabled = ActiveSettings.Bloom;
                // Bloom intensity sits two structs deep, so the inner settings are written into
                // the outer ones and the outer ones into the profile, in that order.
                BloomModel.Settings bloomSettings = profile.bloom.settings;
                BloomModel.BloomSettings bloomBloomSettings = bloomSettings.bloom;
                bloomBloomSettings.intensity = variablesClient.BloomIntensity;
                bloomSettings.bloom = bloomBloomSettings;
                profile.bloom.settings = bloomSettings;

                profile.depthOfField.enabled = ActiveSettings.DepthOfField;

                // None turns the effect off and leaves its stored settings alone; any other value
                // enables it and picks TAA or FXAA.
                if (ActiveSettings.AntiAliasing == EAntiAliasingType.None)
                {
                    profile.antialiasing.enabled = false;
                }
                else
                {
                    profile.antialiasing.enabled = true;

                    AntialiasingModel.Settings aaSettings = profile.antialiasing.settings;

                    if (ActiveSettings.AntiAliasing == EAntiAliasingType.TAA)
                    {
                        aaSettings.method = AntialiasingModel.Method.Taa;
                    }
                    else
                    {
                        aaSettings.method = AntialiasingModel.Method.Fxaa;

                        AntialiasingModel.FxaaSettings fxaaSettings = aaSettings.fxaaSettings;

                        // Only the three FXAA members can reach this switch, since None and TAA
                        // were handled above.
                        switch (ActiveSettings.AntiAliasing)
                        {
                            case EAntiAliasingType.FXAALow:
                                fxaaSettings.preset = AntialiasingModel.FxaaPreset.ExtremePerformance;
                                break;

                            case EAntiAliasingType.FXAAMedium:
                                fxaaSettings.preset = AntialiasingModel.FxaaPreset.Default;
                                break;

                            case EAntiAliasingType.FXAAHigh:
                                fxaaSettings.preset = AntialiasingModel.FxaaPreset.ExtremeQuality;
                                break;
                        }

                        aaSettings.fxaaSettings = fxaaSettings;
                    }

                    profile.antialiasing.settings = aaSettings;
                }

                postProcessingBehaviour.profile = profile;
            }

            #endregion


            #region Reflections

            TOD_Sky sky = TOD_Sky.Instance;
            if (sky != null)
            {
                // Scales the sky to just inside the far clip plane; with draw distance 256 the
                // scale is about 465.05 − 5 = 460.05.
                sky.transform.localScale = Vector3.one * ((float) camera.farClipPlane - 5.0f);

                // Within each group the entries go from IndividualFaces time slicing with a longer
                // UpdateInterval (5, then 1 for Skybox), through IndividualFaces at 0, to
                // AllFacesAtOnce and then NoTimeSlicing. An out-of-range value matches no case and
                // leaves the reflection settings as they were.
                switch (ActiveSettings.AmbientReflections)
                {
                    case EAmbientReflectionType.None:
                        sky.Reflection.Mode = TOD_ReflectionType.None;
                        break;

                    case EAmbientReflectionType.SkyboxVerySlow:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.IndividualFaces;
                        sky.Reflection.UpdateInterval = 5.0f;
                        break;
                    }
                    case EAmbientReflectionType.SkyboxSlow:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.IndividualFaces;
                        sky.Reflection.UpdateInterval = 1.0f;
                        break;
                    }
                    case EAmbientReflectionType.SkyboxFrequent:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.IndividualFaces;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                    case EAmbientReflectionType.SkyboxVeryFrequent:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                    case EAmbientReflectionType.SkyboxConstant:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                    case EAmbientReflectionType.TerrainFrequent:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome", "StaticClose");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.IndividualFaces;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                    case EAmbientReflectionType.TerrainVeryFrequent:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome", "StaticClose");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                    case EAmbientReflectionType.TerrainConstant:
                    {
                        sky.Reflection.Mode = TOD_ReflectionType.Cubemap;
                        sky.Reflection.CullingMask = LayerMask.GetMask("SkyDome", "StaticClose");
                        sky.Reflection.TimeSlicing = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                        sky.Reflection.UpdateInterval = 0.0f;
                        break;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Turns a shadow level into QualitySettings.shadowDistance in world units, from 445 at
        /// Maximum down to 32 at Off; a value outside the enum changes nothing.
        /// </summary>
        private static void SetShadowDistance(ESunShadowQuality level)
        {
            switch (level)
            {
                case ESunShadowQuality.Maximum:
                    QualitySettings.shadowDistance = 445f;
                    break;

                case ESunShadowQuality.VeryHigh:
                    QualitySettings.shadowDistance = 356f;
                    break;

                case ESunShadowQuality.High:
                    QualitySettings.shadowDistance = 220f;
                    break;

                case ESunShadowQuality.Medium:
                    QualitySettings.shadowDistance = 136f;
                    break;

                case ESunShadowQuality.Low:
                    QualitySettings.shadowDistance = 84f;
                    break;

                case ESunShadowQuality.VeryLow:
                    QualitySettings.shadowDistance = 52f;
                    break;

                // Off still sets a distance; shadows are switched off by SetShadowQuality instead.
                case ESunShadowQuality.Off:
                    QualitySettings.shadowDistance = 32f;
                    break;
            }
        }

        /// <summary>
        /// Each level passes a fixed set of eight flags to ShaderFeatures.SetStates; the sets
        /// differ only in the first and third flags, with NormalsHeight setting both, Normals only
        /// the third and None neither.
        /// </summary>
        private static void SetShaderQuality(EShaderQuality level)
        {
            switch (level)
            {
                case EShaderQuality.NormalsHeight:
                    ShaderFeatures.SetStates(true, false, true, true, true, true, true, true);
                    break;

                case EShaderQuality.Normals:
                    ShaderFeatures.SetStates(false, false, true, true, true, true, true, true);
                    break;

                case EShaderQuality.None:
                    ShaderFeatures.SetStates(false, false, false, true, true, true, true, true);
                    break;

                // Reached by an out-of-range value, for example an unknown integer loaded by
                // Import; SetStates is not called, so the current shader feature states stay.
                default:
                    Log.WriteError("Unexpected shader quality: {0}", level);
                    break;
            }
        }

        /// <summary>
        /// Sets sun shadow bias, cascade splits, resolution and type together. Maximum, VeryHigh
        /// and High share four cascades and soft shadows and differ in bias and resolution; Medium
        /// and Low use two cascades with hard shadows; VeryLow and Off use none, Off also setting
        /// LightShadows.None.
        /// </summary>
        private static void SetShadowQuality(ESunShadowQuality level)
        {
            switch (level)
            {
                case ESunShadowQuality.Maximum:
                    SetBias(0.1f);
                    // Splits are fractions of the shadow distance; with a distance of 445 they
                    // fall near 24.9, 64.9 and 169.1.
                    SetCascades(0.056f, 0.1459f, 0.38f);
                    TimeCycle.SetShadowResolution(LightShadowResolution.VeryHigh);
                    TimeCycle.SetShadows(LightShadows.Soft);
                    break;

                case ESunShadowQuality.VeryHigh:
                    SetBias(0.15f);
                    SetCascades(0.056f, 0.1459f, 0.38f);
                    TimeCycle.SetShadowResolution(LightShadowResolution.High);
                    TimeCycle.SetShadows(LightShadows.Soft);
                    break;

                case ESunShadowQuality.High:
                    SetBias(0.2f);
                    SetCascades(0.056f, 0.1459f, 0.38f);
                    TimeCycle.SetShadowResolution(LightShadowResolution.Medium);
                    TimeCycle.SetShadows(LightShadows.Soft);
                    break;

                case ESunShadowQuality.Medium:
                    SetBias(0.1f);
                    // One split at 0.38: with Medium's shadow distance of 136 the near cascade
                    // ends at about 51.7.
                    SetCascades(0.38f);
                    TimeCycle.SetShadowResolution(LightShadowResolution.Medium);
                    TimeCycle.SetShadows(LightShadows.Hard);
                    break;

                case ESunShadowQuality.Low:
                    SetBias(0.1f);
                    SetCascades(0.38f);
                    TimeCycle.SetShadowResolution(LightShadowResolution.Low);
                    TimeCycle.SetShadows(LightShadows.Hard);
                    break;

                case ESunShadowQuality.VeryLow:
                    SetBias(0.1f);
                    SetCascades();
                    TimeCycle.SetShadowResolution(LightShadowResolution.Low);
                    TimeCycle.SetShadows(LightShadows.Hard);
                    break;

                case ESunShadowQuality.Off:
                    SetBias(0.1f);
                    SetCascades();
                    TimeCycle.SetShadowResolution(LightShadowResolution.Low);
                    TimeCycle.SetShadows(LightShadows.None);
                    break;
            }
        }

        private static void SetBias(float bias)
        {
            TimeCycle.SetShadowBias(bias);
        }

        /// <summary>
        /// The overloads set the cascade count from their argument count: no argument gives 0, one
        /// split gives 2, three splits give 4.
        /// </summary>
        private static void SetCascades()
        {
            QualitySettings.shadowCascades = 0;
        }

        private static void SetCascades(float a)
        {
            QualitySettings.shadowCascades = 2;
            QualitySettings.shadowCascade2Split = a;
        }

        /// <summary>
        /// The three values become shadowCascade4Split; each shown caller passes them in rising
        /// order.
        /// </summary>
        private static void SetCascades(float a, float b, float c)
        {
            QualitySettings.shadowCascades = 4;
            QualitySettings.shadowCascade4Split = new Vector3(a, b, c);
        }
    }
}
