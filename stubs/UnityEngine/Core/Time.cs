// Stand-in for UnityEngine.Time: one clock for game and unscaled time, advanced by the engine loop each frame.
namespace UnityEngine
{
    public static class Time
    {
        static float s_Time, s_Unscaled, s_Delta, s_UnscaledDelta, s_FixedTime;
        static float s_TimeScale = 1f, s_CaptureDelta;
        internal static bool s_InFixed;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        /// <summary>
        /// Here this is the summed unscaled frame time, so it changes only once per frame; Unity's
        /// realtimeSinceStartup reads the real clock and also advances within a frame.
        /// </summary>
        public static float realtimeSinceStartup => s_Unscaled;
        internal static float fixedDeltaTime { get; } = 0.02f;
        internal static float maximumDeltaTime { get; } = 1f / 3f;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = Mathf.Max(0f, value);
        }

        public static float captureDeltaTime
        {
            get => s_CaptureDelta;
            set => s_CaptureDelta = Mathf.Max(0f, value);
        }

        public static int captureFramerate
        {
            get => s_CaptureDelta > 0f ? Mathf.RoundToInt(1f / s_CaptureDelta) : 0;
            set => s_CaptureDelta = value > 0 ? 1f / value : 0f;
        }

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            s_UnscaledDelta = unscaledDelta;
            s_Unscaled += unscaledDelta;
            s_Delta = unscaledDelta * s_TimeScale;
            s_Time += s_Delta;
        }

        internal static void Step() => s_FixedTime += fixedDeltaTime;
    }
}
