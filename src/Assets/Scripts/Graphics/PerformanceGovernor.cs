using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Holds a target framerate by trading a little resolution while a firefight is roasting the card.
    ///
    /// A sustained dip (not a single slow window) lowers the render scale one small step; once the game has
    /// been smooth for a while the scale climbs back slowly toward a ceiling derived from the window size.
    /// If a raise is followed by a dip, upward probing stops until the next retarget. Skipped in the editor.
    /// </summary>
    public class PerformanceGovernor : MonoBehaviour
    {
        public static float Scale { get; private set; } = 1f;
        public static float TargetFps = 60f;
        static PerformanceGovernor _instance;
        static float _targetPixels = 3000000f;
        static bool _adaptive = true;
        static float _manual; // >0 only in a benchmark/test run: render at exactly this scale, and don’t move
        UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset _urp;
        float _accum;
        int _frames;
        float _lastChange;
        bool _justRaised;
        bool _locked;
        int _lowWindows;
        float _max = 1f;
        int _w, _h;

        // The deepest step down; lower still on the potato preset.
        static float MinScale => _manual > 0f ? Mathf.Min(0.25f, _manual) : (GraphicsQuality.Potato ? 0.22f : 0.5f);

        /// <summary>Benchmark-harness hook: render at exactly this scale (0 = automatic).</summary>
        public static void SetManualScale(float scale)
        {
            // Clamped to 0..1; 0 returns to automatic control.
            _manual = Mathf.Clamp(scale, 0f, 1f);
            // Before Start has found the URP asset there is nothing to apply; Start will retarget
            // itself.
            if (_instance && _instance.enabled && _instance._urp != null) _instance.Retarget();
        }

        /// <summary>Cloud hook: aim rendered pixel-rate at this budget and whether to shed quality under load.</summary>
        public static void Configure(float targetPixels, bool adaptive)
        {
            _targetPixels = targetPixels;
            _adaptive = adaptive;
            if (_instance && _instance.enabled && _instance._urp != null) _instance.Retarget();
        }

        void Start()
        {
            _instance = this;
            _urp = (QualitySettings.renderPipeline ?? UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline)
                as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            // Once disabled, Update never runs and the static hooks skip Retarget too.
            if (_urp == null || Application.isEditor) { enabled = false; return; }
            Retarget();
        }

        void OnDestroy() { if (_instance == this) _instance = null; }

        // Until the window changes size the pixel count is constant: compute the ceiling from the CURRENT size
        // so the rendered pixel count stays near the budget, then apply it at once.
        // 1080p → the 1.0 cap; 1440p (2560) → ~0.9.
        void Retarget()
        {
            _w = Screen.width; _h = Screen.height;
            // At least 1 pixel, so a zero-size window can't divide by zero.
            float px = Mathf.Max(1f, (float)_w * _h);
            // At 3840×2160 with the default budget, sqrt(3,000,000 / 8,294,400) gives about 0.60.
            _max = _manual > 0f ? _manual : Mathf.Clamp(Mathf.Sqrt(_targetPixels / px), MinScale, 1f);
            Apply(_max);
            _locked = false; _lowWindows = 0;
        }

        void Update()
        {
            if (Screen.width != _w || Screen.height != _h) Retarget();
            // Returns only after the resize check, so window changes are always handled.
            if (!_adaptive || TargetFps <= 0f) return;           // 0 = just stay at the chosen resolution
            if (_manual > 0f) return;                            // benchmark/test run: don’t move from the requested scale
            _accum += Time.unscaledDeltaTime; _frames++;
            if (_accum < 2f) return;                             // evaluate every ~2 s
            float fps = _frames / _accum; _accum = 0; _frames = 0;

            // grace period at the start: shaders are still warming up, so a dip there isn’t yet a verdict
            if (Time.unscaledTime < 6f) return;

            // a dip only counts in a row — one bad window (a muzzle-flash, a swarm appearing) shouldn’t cost you pixels
            _lowWindows = fps < TargetFps * 0.83f ? _lowWindows + 1 : 0;
            if (_lowWindows >= 2 && Scale > MinScale)
            {
                _lowWindows = 0;
                if (_justRaised) _locked = true;                 // raising resolution broke it: stop probing upward
                _justRaised = false;
                Apply(Scale - 0.07f);                            // a small drop per step
            }
            else if (!_locked && fps > TargetFps * 0.975f && Scale < _max && Time.unscaledTime - _lastChange > 10f)
            {
                _justRaised = true;                              // remember: if FPS drops after this raise, back off
                Apply(Scale + 0.05f);                            // and climb back slowly
            }
            else if (Time.unscaledTime - _lastChange > 3f) _justRaised = false; // held it for 3s → the raise held
        }

        /// <summary>
        /// Every change stamps _lastChange, which restarts both the 10 s raise wait and the 3 s
        /// "raise held" timer.
        /// </summary>
        void Apply(float s) { Scale = Mathf.Clamp(s, MinScale, _max); _urp.renderScale = Scale; _lastChange = Time.unscaledTime; }
    }
}
