// Stand-in for the Unity engine: Screen, a 1920x1080 desktop window unless -screen-width and
// -screen-height say otherwise. SetResolution records the new size at once.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height;
    }
    public struct RefreshRate { public uint numerator; public uint denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public static class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.Windowed;
        const int MonitorW = 1920, MonitorH = 1080;

        public static int width => w;
        public static int height => h;
        /// <summary>
        /// Fixed at 96 here. Unity reports the display's DPI, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, w, h);
        public static ScreenOrientation orientation { get => w >= h ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait; set { } }
        public static FullScreenMode fullScreenMode { get => mode; set => mode = value; }
        public static bool fullScreen { get => mode != FullScreenMode.Windowed; set => mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        /// <summary>
        /// A fixed 1920x1080 at 60 Hz here, whatever SetResolution or the arguments set. Unity
        /// reports the monitor's current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = MonitorW, height = MonitorH, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };
        public static int sleepTimeout { get; set; }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            w = Math.Max(1, width); h = Math.Max(1, height); mode = fullscreenMode;
        }
        public static void SetResolution(int width, int height, bool fullscreen)
            => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        internal static void InitFromArgs(string[] args)
        {
            w = 1920; h = 1080; mode = FullScreenMode.Windowed;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-screen-width" && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var a)) w = a;
                if (args[i] == "-screen-height" && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b)) h = b;
                if (args[i] == "-screen-fullscreen") mode = args[i + 1] == "1" ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            }
        }
    }
}
