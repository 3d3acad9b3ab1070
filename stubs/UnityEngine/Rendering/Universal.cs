// Stand-in for URP's UniversalRenderPipelineAsset, ScriptableRendererData, ScriptableRendererFeature and
// UniversalAdditionalCameraData: the pipeline settings the game tunes, kept with URP's limits.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Only None is defined in this stub, unlike URP's enum, which also has FXAA and SMAA.
    /// </summary>
    public enum AntialiasingMode { None }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_RenderScale = 1f, m_ShadowDistance = 50f;
        int m_MaxLights = 4, m_Cascades = 4;

        internal static UniversalRenderPipelineAsset CreateDefault()
        {
            var a = CreateInstance<UniversalRenderPipelineAsset>();
            a.name = "UniversalRenderPipelineAsset";
            a.rendererDataList = new[] { CreateInstance<ScriptableRendererData>() };
            return a;
        }

        public ScriptableRendererData[] rendererDataList { get; internal set; } = new ScriptableRendererData[0];
        public bool supportsHDR { get; set; } = true;
        public bool supportsCameraOpaqueTexture { get; set; }
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public float shadowDistance { get => m_ShadowDistance; set => m_ShadowDistance = Mathf.Max(0f, value); }
        public int maxAdditionalLightsCount { get => m_MaxLights; set => m_MaxLights = Mathf.Clamp(value, 0, 8); }
        public int shadowCascadeCount { get => m_Cascades; set => m_Cascades = Mathf.Clamp(value, 1, 4); }
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        // URP creates the feature's passes when the asset is loaded (OnEnable): here, when it is made.
        protected ScriptableRendererFeature() => Create();

        internal bool isActive { get; private set; } = true;

        public abstract void Create();
        public void SetActive(bool active) => isActive = active;
    }
}
