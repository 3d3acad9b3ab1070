// Stand-in for UnityEngine.RenderSettings, QualitySettings and UnityEngine.Rendering's GraphicsSettings,
// RenderPipelineManager, SupportedRenderingFeatures, SphericalHarmonicsL2: the values the game sets, and the
// per-frame rendering callback raised after LateUpdate (no frame is drawn).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Light sun { get; set; }
    }

    public enum ShadowQuality { Disable, All = 2 }

    public static class QualitySettings
    {
        static int s_VSync = 1;

        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static RenderPipelineAsset renderPipeline { get; set; }

        public static int vSyncCount
        {
            get => s_VSync;
            set => s_VSync = Mathf.Clamp(value, 0, 4);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat = 3 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // The project's pipeline: URP with one renderer (features are added by whoever builds the scene).
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = UniversalRenderPipelineAsset.CreateDefault();
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        static RenderPipelineManager() => EngineLoop.LateUpdated += Render;

        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;

        // Each frame, after LateUpdate: the cameras that would render.
        static void Render()
        {
            if (beginContextRendering == null) return;
            var cams = Camera.s_All.FindAll(c => c.isActiveAndEnabled);
            cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            beginContextRendering(default, cams);
        }
    }

    public class SupportedRenderingFeatures
    {
        public static SupportedRenderingFeatures active { get; set; } = new SupportedRenderingFeatures();
        public bool rendersUIOverlay { get; set; }
    }

    // Nine coefficients per colour channel; ambient light lands in the constant term.
    public struct SphericalHarmonicsL2
    {
        [InlineArray(27)]
        struct Coefficients
        {
            float _c0;
        }

        Coefficients m_C;

        public void AddAmbientLight(Color color)
        {
            m_C[0] += color.r;
            m_C[9] += color.g;
            m_C[18] += color.b;
        }
    }
}
