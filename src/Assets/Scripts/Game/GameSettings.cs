/*
 * Each player option is stored in PlayerPrefs under a "graphite." key, and its setter pushes the
 * new value straight into the live system that uses it: input, camera, audio, sketch rendering,
 * graphics quality, display or frame pacing. Getters read the stored value with a default, and
 * most index-style getters clamp into their tables, so a stale stored number still selects a valid
 * entry. Apply reads every pushed setting back into those systems and is meant to run after load.
 * Display and frame-rate settings are stored as indices; ApplyDisplay and ApplyFrameRate turn them
 * into concrete resolutions, vsync divisors and frame targets. Only some setters call
 * PlayerPrefs.Save immediately.
 */
using Graphite.AI;
using Graphite.Rendering;
using UnityEngine;

namespace Graphite.Game
{
    /// Persistent player settings (controls, video, audio, post-processing).
    public static class GameSettings
    {
        /// <summary>
        /// This setter and the next three follow the same pattern: write the pref, then mirror it
        /// into a static on the consuming system, so a change takes effect without a full Apply.
        /// </summary>
        public static float Sensitivity
        {
            get => PlayerPrefs.GetFloat("graphite.sensitivity", 1f);
            set { PlayerPrefs.SetFloat("graphite.sensitivity", value); GInput.Sensitivity = value; }
        }
        public static bool InvertY
        {
            get => PlayerPrefs.GetInt("graphite.inverty", 0) == 1;
            set { PlayerPrefs.SetInt("graphite.inverty", value ? 1 : 0); GInput.InvertY = value; }
        }
        public static float FieldOfView
        {
            get => PlayerPrefs.GetFloat("graphite.fov", 72f);
            set { PlayerPrefs.SetFloat("graphite.fov", value); PlayerCamera.FovSetting = value; }
        }

        public static float Volume
        {
            get => PlayerPrefs.GetFloat("graphite.volume", 1f);
            set { PlayerPrefs.SetFloat("graphite.volume", value); AudioListener.volume = value; }
        }
        /// 0 = potato (max speed), then low/medium/high/ultra. Existing players keep their
        /// old 3-step pick until they touch the dropdown (new key takes over from there).
        public static int Graphics
        {
            // The new key wins; otherwise the old 3-step value is shifted up by one, so an old 0
            // becomes 1 (low) and an old 2 becomes 3 (high), and with neither key the default is 3
            // (high); the result is clamped to 0..4.
            get => Mathf.Clamp(
                PlayerPrefs.HasKey("graphite.graphics2") ? PlayerPrefs.GetInt("graphite.graphics2")
                : PlayerPrefs.HasKey("graphite.graphics") ? PlayerPrefs.GetInt("graphite.graphics") + 1 : 3,
                0, GraphicsQuality.Names.Length - 1);
            // Save immediately.
            set { PlayerPrefs.SetInt("graphite.graphics2", value); PlayerPrefs.Save(); GraphicsQuality.Apply(value); }
        }

        /// 0 = fullscreen, 1 = borderless windowed, 2 = windowed.
        public static readonly string[] DisplayModeNames = { "fullscreen", "borderless", "windowed" };
        /// Resolution steps as fractions of the native screen size, biggest first.
        static readonly float[] ResolutionSteps = { 1f, 0.9f, 0.8f, 0.75f, 1f / 1.5f, 0.6f, 0.5f, 0.4f };
        public static Vector2Int NativeResolution
        {
            get
            {
                int w = Display.main.systemWidth, h = Display.main.systemHeight;
                // caps the native size at a fixed pixel budget
                const float budget = 5.4e6f;
                // One factor scales both sides, so the aspect ratio is kept and the area stays
                // under the budget. For example, 3840x2160 is about 8.29e6 pixels, giving k ≈
                // 0.807 and 3098x1743, while 1920x1080 is under budget, so k = 1; Max(1, ...)
                // keeps a zero-size report from dividing by zero.
                float k = Mathf.Min(1f, Mathf.Sqrt(budget / Mathf.Max(1f, (float)w * h)));
                return new Vector2Int(Mathf.RoundToInt(w * k), Mathf.RoundToInt(h * k));
            }
        }
        public static Vector2Int ResolutionAt(int i)
        {
            var n = NativeResolution;
            // An out-of-range index falls back to the first or last step rather than throwing.
            float f = ResolutionSteps[Mathf.Clamp(i, 0, ResolutionSteps.Length - 1)];
            // Halving, rounding and doubling gives the nearest even number; for example, 1743 *
            // 0.9 = 1568.7 halves to 784.35, which rounds to 784, giving 1568.
            return new Vector2Int(Mathf.RoundToInt(n.x * f / 2f) * 2, Mathf.RoundToInt(n.y * f / 2f) * 2); // width/height stay even
        }
        public static string[] ResolutionNames
        {
            get
            {
                var names = new string[ResolutionSteps.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    var r = ResolutionAt(i);
                    // The non-breaking space keeps "native" and the size on one line in the
                    // dropdown.
                    names[i] = i == 0 ? $"native\u00A0{r.x}x{r.y}" : $"{r.x}x{r.y}";
                }
                return names;
            }
        }
        public static int DisplayMode
        {
            // Clamped to 0..2 to match DisplayModeNames.
            get => Mathf.Clamp(PlayerPrefs.GetInt("graphite.displaymode", 0), 0, 2);
            set
            {
                PlayerPrefs.SetInt("graphite.displaymode", value);
                if (value != 2) PlayerPrefs.SetInt("graphite.lastfullmode", value); // exiting windowed restores this
                PlayerPrefs.Save(); ApplyDisplay();
            }
        }
        public static int Resolution
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt("graphite.resolution", 0), 0, ResolutionSteps.Length - 1);
            set { PlayerPrefs.SetInt("graphite.resolution", value); PlayerPrefs.Save(); ApplyDisplay(); }
        }
        /// <summary>
        /// Resolution here comes from the clamped getter, so it is never -1 and always goes through
        /// the budgeted NativeResolution.
        /// </summary>
        public static void ApplyDisplay() => ApplyDisplay(DisplayMode, Resolution);
        /// >= 0: an index into the resolution steps.
        /// -1: the display's full system resolution.
        /// Windowed is shrunk to fit within 85% of the screen.
        public static void ApplyDisplay(int mode, int resolution)
        {
            // In the editor, display changes are ignored entirely.
            if (Application.isEditor) return;
            // Only an explicit -1 bypasses the pixel budget and uses the raw system size.
            Vector2Int res = resolution < 0 ? new Vector2Int(Display.main.systemWidth, Display.main.systemHeight) : ResolutionAt(resolution);
            // On the macOS player, fullscreen maps to FullScreenWindow and borderless to
            // MaximizedWindow; elsewhere they map to ExclusiveFullScreen and FullScreenWindow.
            bool mac = Application.platform == RuntimePlatform.OSXPlayer;
            switch (mode)
            {
                case 0: Screen.SetResolution(res.x, res.y, mac ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen); break;
                case 1: Screen.SetResolution(res.x, res.y, mac ? FullScreenMode.MaximizedWindow : FullScreenMode.FullScreenWindow); break;
                default:
                    int sw = Display.main.systemWidth, sh = Display.main.systemHeight;
                    // For example, on a 1920x1080 screen a 1920x1080 window gets f = 0.85 and
                    // becomes 1632x918, while 1280x720 fits already, so f = 1 leaves it unchanged.
                    float f = Mathf.Min(1f, Mathf.Min(sw * 0.85f / res.x, sh * 0.85f / res.y));
                    Screen.SetResolution(Mathf.RoundToInt(res.x * f), Mathf.RoundToInt(res.y * f), FullScreenMode.Windowed);
                    break;
            }
        }

        public static bool VSync
        {
            get => PlayerPrefs.GetInt("graphite.vsync", 1) == 1;
            set { PlayerPrefs.SetInt("graphite.vsync", value ? 1 : 0); ApplyFrameRate(); }
        }
        /// Software frame cap when vsync is off (0 = unlimited).
        public static readonly int[] FrameCaps = { 30, 60, 120, 144, 0 };
        public static readonly string[] FrameCapNames = { "30", "60", "120", "144", "uncapped" };
        public static int FrameCap
        {
            // The default index is the last entry, which means uncapped.
            get => Mathf.Clamp(PlayerPrefs.GetInt("graphite.framecap", FrameCaps.Length - 1), 0, FrameCaps.Length - 1);
            set { PlayerPrefs.SetInt("graphite.framecap", value); ApplyFrameRate(); }
        }
        /// <summary>
        /// The getter never reads prefs; SetShowFps and Apply are the only places that set it.
        /// </summary>
        public static bool ShowFps { get; private set; }
        public static void SetShowFps(bool value) { PlayerPrefs.SetInt("graphite.showfps", value ? 1 : 0); ShowFps = value; }
        static void ApplyFrameRate()
        {
            int cap = FrameCaps[FrameCap];
            int refresh = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
            // A refresh rate that rounds to 0 or below falls back to 60.
            if (refresh <= 0) refresh = 60;
            // The divisor is clamped to 1..4: 144 Hz with a 60 cap gives 2.4, so 2 (72 fps); 240
            // Hz with a 30 cap gives 8, clamped to 4 (60 fps); and a cap at or above refresh, or
            // uncapped, gives 1.
            if (VSync)
            {
                // Divide vsync down to the cap (60 Hz display, 30 cap -> present every 2
                // refreshes) so target-frame-rate pacing is bypassed.
                QualitySettings.vSyncCount = cap > 0 && cap < refresh
                    ? Mathf.Clamp(Mathf.RoundToInt(refresh / (float)cap), 1, 4) : 1;
                Application.targetFrameRate = -1; // vsync owns pacing
                // The governor is told the rate vsync will actually deliver, for example 144 / 2 =
                // 72.
                PerformanceGovernor.TargetFps = refresh / (float)QualitySettings.vSyncCount;
            }
            else
            {
                QualitySettings.vSyncCount = 0;
                // Uncapped maps to -1, which leaves the engine's frame rate unlimited.
                Application.targetFrameRate = cap > 0 ? cap : -1;
                PerformanceGovernor.TargetFps = cap; // 0 when uncapped
            }
        }

        /// 0 = auto (PerformanceGovernor steers it), then fixed scales up to native 100%.
        public static readonly float[] RenderScales = { 0f, 0.25f, 0.33f, 0.5f, 0.67f, 0.75f, 0.85f, 1f };
        public static readonly string[] RenderScaleNames = { "auto", "25%", "33%", "50%", "67%", "75%", "85%", "100%" };
        public static int RenderScaleIndex
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt("graphite.renderscale", 0), 0, RenderScales.Length - 1);
            // Index 0 passes a scale of 0f to the governor, the auto entry of the table.
            set { PlayerPrefs.SetInt("graphite.renderscale", value); PlayerPrefs.Save(); PerformanceGovernor.SetManualScale(RenderScales[value]); }
        }

        public static float Boil
        {
            get => PlayerPrefs.GetFloat("graphite.boil", 1f);
            set { PlayerPrefs.SetFloat("graphite.boil", value); SketchGlobals.BoilSetting = value; }
        }
        public static bool OnTwos
        {
            get => PlayerPrefs.GetInt("graphite.ontwos", 1) == 1;
            set { PlayerPrefs.SetInt("graphite.ontwos", value ? 1 : 0); Mannequin.AnimateOnTwos = value; }
        }
        /// Per-run override of the gore setting; null = the player's own setting.
        public static bool? GoreOverride;
        /// Off by default.
        public static bool Gore
        {
            // While GoreOverride is non-null it wins, and the setter only writes the stored pref
            // without clearing the override, so the getter keeps returning the override until it
            // is set back to null.
            get => GoreOverride ?? PlayerPrefs.GetInt("graphite.gore", 0) == 1;
            set { PlayerPrefs.SetInt("graphite.gore", value ? 1 : 0); PlayerPrefs.Save(); } // save now, same as Graphics
        }
        public static bool ImpactFrames
        {
            get => PlayerPrefs.GetInt("graphite.impactframes", 1) == 1;
            // Nothing is pushed here; readers must query this property when they need it.
            set => PlayerPrefs.SetInt("graphite.impactframes", value ? 1 : 0);
        }

        /// <summary>Pushes the current settings into the live systems.</summary>
        public static void Apply()
        {
            // Apply does not call ApplyDisplay, so display mode and resolution must be applied
            // separately; Gore and ImpactFrames are also skipped because they are read on demand.
            GInput.Sensitivity = Sensitivity;
            GInput.InvertY = InvertY;
            PlayerCamera.FovSetting = FieldOfView;
            AudioListener.volume = Volume;
            SketchGlobals.BoilSetting = Boil;
            Mannequin.AnimateOnTwos = OnTwos;
            // ShowFps is loaded directly from the pref, because its property has no getter-side
            // read of its own.
            ShowFps = PlayerPrefs.GetInt("graphite.showfps", 0) == 1;
            ApplyFrameRate();
            GraphicsQuality.Apply(Graphics);
            PerformanceGovernor.SetManualScale(RenderScales[RenderScaleIndex]);
        }
    }
}
