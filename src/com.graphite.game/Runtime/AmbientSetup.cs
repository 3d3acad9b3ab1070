using UnityEngine;
using UnityEngine.Rendering;

namespace Graphite.Game
{
    /// <summary>
    /// Lights the game by a flat ambient colour, and rewrites the ambient probe to
    /// match it so the two cannot diverge.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class AmbientSetup : MonoBehaviour
    {
        /// <summary>The flat ambient colour.</summary>
        public Color ambient = new Color(0.43f, 0.43f, 0.43f);

        /// <summary>
        /// Execution order -200 runs this Awake before scripts at the default order, so the
        /// lighting is already set when they start.
        /// </summary>
        void Awake() => Apply();
        /// <summary>
        /// Inspector edits during play show at once. Edit mode is left alone.
        /// </summary>
        void OnValidate() { if (Application.isPlaying) Apply(); }

        void Apply()
        {
            RenderSettings.ambientMode  = AmbientMode.Flat;   // flat path reads ambientLight
            RenderSettings.ambientLight = ambient;
            // Replace the ambient probe with one built from the same colour.
            var sh = new SphericalHarmonicsL2();
            sh.AddAmbientLight(ambient.linear);
            RenderSettings.ambientProbe = sh;
        }
    }
}
