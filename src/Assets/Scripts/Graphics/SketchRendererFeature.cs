using UnityEngine.Rendering.Universal;

namespace Graphite.Rendering
{
    /// <summary>The pencil pass of the renderer: draws the sketch lines over the lit scene. Lives in the
    /// pipeline's renderer data; the perf sweep switches it off to measure what it costs.</summary>
    public class SketchRendererFeature : ScriptableRendererFeature
    {
        public static SketchRendererFeature Instance { get; private set; }

        /// <summary>Creases come from the scene normals too (follows the SSAO setting).</summary>
        public static bool CreaseNormals;

        public override void Create()
        {
            Instance = this;
        }
    }
}
