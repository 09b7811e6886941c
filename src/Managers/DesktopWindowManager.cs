using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Desktop windows must never stay below the design size (874x402) in windowed
    /// mode. Screen.width/height are physical pixels, so the floor scales with the
    /// display (2x on HiDPI screens, see MAC_HIDPI_DPI_THRESHOLD) and is capped to
    /// a fraction of the display so small screens stay usable.
    /// </summary>
    public class DesktopWindowManager : MonoBehaviour
    {
        // Viewport floor in logical design pixels; scaled by cachedScale.
        private const int MIN_WIDTH = 874;
        private const int MIN_HEIGHT = 402;

        // Upper bound for the floor, as a fraction of the display size.
        private const float MAX_DISPLAY_FRACTION = 0.9f;
        /// <summary>
        /// At or above this dpi the display counts as HiDPI and the floor doubles.
        /// </summary>
        private const float MAC_HIDPI_DPI_THRESHOLD = 140f;

        // Display scale (1x or 2x), re-read every windowed Update.
        private float cachedScale = 1f;

        /// <summary>
        /// Only ever written, so it has no effect on resizing.
        /// </summary>
        private int lastLoggedWidth = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (!UtilitiesManager.IsDesktop()) return;
            var go = new GameObject("DesktopWindowManager");
            go.AddComponent<DesktopWindowManager>();
            DontDestroyOnLoad(go);
        }

        private void Start()
        {
            cachedScale = GetDisplayScale();
        }

        private void Update()
        {
            if (Screen.fullScreenMode != FullScreenMode.Windowed) return;

            // Read again each frame so moving the window to a screen with another dpi changes the
            // floor.
            cachedScale = GetDisplayScale();

            // At 2x the floor is 1748x804 physical pixels.
            int minWidth = Mathf.RoundToInt(MIN_WIDTH * cachedScale);
            int minHeight = Mathf.RoundToInt(MIN_HEIGHT * cachedScale);

            DisplayInfo info = Screen.mainWindowDisplayInfo;
            if (info.width > 0 && info.height > 0)
            {
                // On a 1280x720 display at 2x, the floor is capped at 1152x648 so the window still
                // fits.
                minWidth = Mathf.Min(minWidth, Mathf.RoundToInt(info.width * MAX_DISPLAY_FRACTION));
                minHeight = Mathf.Min(minHeight, Mathf.RoundToInt(info.height * MAX_DISPLAY_FRACTION));
            }

            int w = Screen.width;
            int h = Screen.height;
            // Only a window below the floor is resized, and it is never shrunk, so a call is made
            // only while it is too small.
            if (w >= minWidth && h >= minHeight) return;

            int targetW = Mathf.Max(w, minWidth);
            int targetH = Mathf.Max(h, minHeight);

            Screen.SetResolution(targetW, targetH, FullScreenMode.Windowed);
            if (targetW != lastLoggedWidth)
            {
                lastLoggedWidth = targetW;
            }
        }

        /// <summary>
        /// Display scale factor (1x or 2x) for the minimum window floor:
        /// 2x when Screen.dpi reaches MAC_HIDPI_DPI_THRESHOLD, otherwise 1x
        /// (also when the dpi is unknown).
        /// </summary>
        private static float GetDisplayScale()
        {
            float dpi = Screen.dpi;
            // A dpi of 0 means Unity could not read it, and this falls back to 1x.
            if (dpi <= 0f) return 1f;
            return dpi >= MAC_HIDPI_DPI_THRESHOLD ? 2f : 1f;
        }
    }
}
