// Stand-in for UnityEngine.Screen, Display, Cursor: a 1920x1080 screen with no window.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked }

    public struct RefreshRate
    {
        internal uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        internal int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// Always 1920x1080 at 60 Hz here; Unity reports the display's actual mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = Display.main.systemWidth,
            height = Display.main.systemHeight,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            // Applied at once here; Unity switches resolution only when the current frame ends.
            width = w;
            height = h;
            fullScreenMode = mode;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
