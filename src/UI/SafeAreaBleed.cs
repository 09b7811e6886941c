using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Stretches this RectTransform over its parent and pushes its edges
    /// outward by the unsafe band on every side, so a full-bleed backdrop
    /// placed inside a SafeAreaFitter subtree reaches the physical edges of
    /// the screen behind the notch / cutout instead of leaving an empty bar.
    ///
    /// Inverse of SafeAreaFitter: the fitter insets a subtree to the safe
    /// area, the bleed extends one layer back out of it. The unsafe band is
    /// measured in pixels and converted to canvas units through the root
    /// canvas scaleFactor before it is written to offsetMin/offsetMax.
    ///
    /// Survives an orientation change: Update re-applies whenever the safe
    /// area or screen size changes.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class SafeAreaBleed : MonoBehaviour
    {
        RectTransform rectTransform;

        /// The Canvas whose scaleFactor converts pixels to canvas units. Cached
        /// once on Awake instead of re-running GetComponentInParent every frame.
        Canvas rootCanvas;

        // Last-applied safe area and screen size, so Update only re-applies
        // when something actually changed (mirrors SafeAreaFitter.Update's
        // change-guard).
        Rect lastSafeArea = new Rect(0f, 0f, 0f, 0f);
        Vector2Int lastScreenSize = Vector2Int.zero;

        void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            // GetComponentInParent also checks this object. With no Canvas found, Apply falls back
            // to a scale of 1.
            rootCanvas = GetComponentInParent<Canvas>();
            if (rootCanvas != null)
            {
                // The root canvas carries the scaleFactor for the whole hierarchy.
                rootCanvas = rootCanvas.rootCanvas;
            }
        }

        void OnEnable()
        {
            Apply();
        }

        void Update()
        {
            if (Screen.safeArea != lastSafeArea
                || Screen.width != lastScreenSize.x
                || Screen.height != lastScreenSize.y)
            {
                Apply();
            }
        }

        void Apply()
        {
            if (rectTransform == null)
                return;

            // Guard against the empty-screen frame seen during state transitions.
            if (Screen.width <= 0 || Screen.height <= 0)
                return;

            Rect safeArea = Screen.safeArea;

            // Unsafe band in pixels on each side of the screen.
            float leftUnsafe = safeArea.xMin;
            float bottomUnsafe = safeArea.yMin;
            float rightUnsafe = Screen.width - safeArea.xMax;
            float topUnsafe = Screen.height - safeArea.yMax;

            // Pixel -> canvas-unit divisor; without it the bleed would be
            // ~scaleFactor times oversized on every axis.
            float scale = rootCanvas != null && rootCanvas.scaleFactor > 0f
                ? rootCanvas.scaleFactor
                : 1f;

            // Stretch over the parent, then push each edge out by its band.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = new Vector2(-leftUnsafe / scale, -bottomUnsafe / scale);
            rectTransform.offsetMax = new Vector2(rightUnsafe / scale, topUnsafe / scale);

            // Recorded only after a full apply, so the early returns above leave the last values
            // stale and Update retries on the next frame.
            lastSafeArea = safeArea;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
        }
    }
}
