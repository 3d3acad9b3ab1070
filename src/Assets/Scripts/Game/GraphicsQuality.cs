using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Graphite.Game
{
    /// <summary>What "graphics quality" actually does: one level that sets the pixel budget,
    /// whether the adaptive scaler runs, sun shadows (distance, resolution, cascades),
    /// crease shading and SSAO.</summary>
    public static class GraphicsQuality
    {
        /// <summary>
        /// A pixels value of 0 or less means no budget. The potato flag also turns off sun shadows,
        /// additional lights and HDR.
        /// </summary>
        struct Preset { public float pixels; public bool adaptive; public float shadowDistance; public int shadowResolution; public int cascades; public bool ssao; public bool potato; }
        static readonly Preset[] Presets =
        {
            new Preset { pixels = 3.3e5f, adaptive = false, shadowDistance = 0f,   shadowResolution = 256,  cascades = 1, ssao = false, potato = true }, // nothing to scale: fixed pixel budget
            new Preset { pixels = 1.5e6f, adaptive = true,  shadowDistance = 40f,  shadowResolution = 1024, cascades = 1, ssao = false },
            new Preset { pixels = 2.2e6f, adaptive = true,  shadowDistance = 70f,  shadowResolution = 2048, cascades = 4, ssao = true },
            new Preset { pixels = 3.0e6f, adaptive = true,  shadowDistance = 95f,  shadowResolution = 4096, cascades = 4, ssao = true },
            new Preset { pixels = 0f,     adaptive = false, shadowDistance = 130f, shadowResolution = 4096, cascades = 4, ssao = true }, // full
        };
        public static readonly string[] Names = { "potato", "low", "medium", "high", "ultra" };
        /// Shown under the dropdown - not cosmetic flavor, this is what each lever actually costs.
        public static readonly string[] Descriptions =
        {
            "as fast as it goes: tiny drawing, no shadows, no lights, no extras",
            "light hatching load, short soft shadows, no crease shading",
            "balanced - sharper drawing, crease shading on",
            "crisp drawing, long sharp shadows (recommended)",
            "native resolution, longest shadows - heavy",
        };
        /// <summary>
        /// The default of 3 (high) matches the GameSettings default.
        /// </summary>
        public static int Current { get; private set; } = 3;

        /// <summary>True on the potato preset.</summary>
        public static bool Potato { get; private set; }
        static bool _wasPotato;
        /// <summary>Fires at the end of every Apply().</summary>
        public static event Action Changed;
        public static void Apply(int level)
        {
            // Out-of-range levels clamp to potato or ultra.
            Current = Mathf.Clamp(level, 0, Presets.Length - 1);
            var p = Presets[Current];
            Potato = p.potato;
            // Ultra's zero budget is passed as float.MaxValue, so its resolution is never capped
            // by pixel count.
            PerformanceGovernor.Configure(p.pixels <= 0f ? float.MaxValue : p.pixels, p.adaptive);

            QualitySettings.shadows = p.potato ? ShadowQuality.Disable : ShadowQuality.All;
            _wasPotato = p.potato;
            // directional lights drop shadows on potato; the camera's draw distance follows
            ApplyScene();
            // Fires before the editor return and before the pipeline asset is edited. Listeners
            // therefore also run in the editor, and they see Current and Potato updated but the
            // URP values not yet.
            Changed?.Invoke();
            if (Application.isEditor) return;

            // The quality level's pipeline is used first, then the default. Without a URP asset,
            // only the global shadow switch and the scene changes take effect.
            var urp = (QualitySettings.renderPipeline ?? GraphicsSettings.defaultRenderPipeline) as UniversalRenderPipelineAsset;
            if (urp == null) return;
            // Potato's 0 distance is raised to 1. Its shadows are already off through
            // QualitySettings.shadows.
            urp.shadowDistance = Mathf.Max(1f, p.shadowDistance);
            // Potato = fastest rig: no HDR, no additional lights, tiny shadowmap,
            // 1 cascade, and no extra opaque-color pass.
            urp.supportsHDR = !p.potato;
            urp.maxAdditionalLightsCount = p.potato ? 0 : 8;
            // Only ever cleared here, so other presets leave the opaque texture flag as it already
            // is.
            if (p.potato) urp.supportsCameraOpaqueTexture = false;
            urp.mainLightShadowmapResolution = p.shadowResolution;
            urp.shadowCascadeCount = p.cascades;
            foreach (var r in urp.rendererDataList)
            {
                if (r == null) continue;
                // Matched by exact runtime type name, so an SSAO feature of another type name is
                // not toggled.
                foreach (var f in r.rendererFeatures)
                    if (f != null && f.GetType().Name == "ScreenSpaceAmbientOcclusion")
                        f.SetActive(p.ssao);
            }
            // the sketch shader's crease signal follows the same setting as SSAO
            Graphite.Rendering.SketchRendererFeature.CreaseNormals = p.ssao;
        }
        public static void ApplyScene()
        {
            // Inactive lights are included, so they too lose and regain shadows.
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // directional shadows off on potato; the original setting is remembered per light
                if (l.type == LightType.Directional)
                {
                    // The first value seen for each light is kept. Later calls restore that value,
                    // not the None set on potato.
                    if (!_shadows.ContainsKey(l)) _shadows[l] = l.shadows;
                    l.shadows = Potato ? LightShadows.None : _shadows[l];
                }
            }
            var cam = Camera.main;
            // potato pulls the main camera's draw distance in
            if (cam != null) cam.farClipPlane = Potato ? 450f : 700f;
        }
        static readonly Dictionary<Light, LightShadows> _shadows = new();
    }
}
