// Stand-in for Unity's UnityEngine.Screen (engine not rebuilt): a phone-sized 1080x1920 portrait window
// with no notch; SetResolution changes the size the game reads.
namespace UnityEngine
{
    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed,
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1080;
        public static int height { get; private set; } = 1920;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 3840, height = 2160, name = "Stand-in display" };

        /// <summary>
        /// The new size applies at once, whereas Unity switches only when the current frame
        /// finishes, so Screen.width there keeps its old value until then.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
