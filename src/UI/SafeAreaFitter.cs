using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Resizes a RectTransform's ANCHORS to match the device safe area (notch, status bar,
    /// rounded corners, gesture bar). Anchors are in 0-1 space, so this is self-calibrating:
    /// no hand-tuned pixel insets, and it survives orientation change and foldable fold.
    ///
    /// Attach to ONE panel per subtree (e.g. "SafeAreaRoot") that sits under a full-screen
    /// parent. The panel's children then live inside the safe rect. Standard aspect-ratio
    /// anchoring still works on the inner children, so layouts stay proportional.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class SafeAreaFitter : MonoBehaviour
    {
        [Tooltip("If false, the fitter applies once on enable and stops watching for changes. Leave true for orientation/fold support.")]
        [SerializeField] private bool watchForChanges = true;

        [Tooltip("Skip horizontal (left/right) safe-area insets. Default ON: side cutouts (Pixel hole-punch in landscape) shift centered content and crowd right-anchored UI. Vertical-only insetting handles Razr-style bottom-cutoff without that side effect.")]
        [SerializeField] private bool skipHorizontalInsets = true;

        [Tooltip("Skip vertical (top/bottom) safe-area insets. Default OFF: needed for Razr-class foldables where the gesture bar / fold-line clips the bottom of the screen.")]
        [SerializeField] private bool skipVerticalInsets = false;

        private RectTransform rectTransform;
        private Rect lastSafeArea = new Rect(0f, 0f, 0f, 0f);
        private Vector2Int lastScreenSize = Vector2Int.zero;
        private ScreenOrientation lastOrientation = ScreenOrientation.AutoRotation;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            Apply();
        }

        private void Update()
        {
            // When off, anchors are set only in OnEnable; disabling and re-enabling the object
            // re-applies them once.
            if (!watchForChanges)
                return;

            if (Screen.safeArea != lastSafeArea
                || Screen.width != lastScreenSize.x
                || Screen.height != lastScreenSize.y
                || Screen.orientation != lastOrientation)
            {
                Apply();
            }
        }

        private void Apply()
        {
            if (rectTransform == null)
                return;

            // Guard against the empty-screen frame seen during state transitions.
            if (Screen.width <= 0 || Screen.height <= 0)
                return;

            Rect safeArea = Screen.safeArea;
            // Screen.safeArea is in pixels. For example, on 1080x2340 with safe area (0, 63, 1080,
            // 2187), the y anchors below become 63/2340 = 0.027 and 2250/2340 = 0.962.
            Vector2 anchorMin = safeArea.position;
            Vector2 anchorMax = safeArea.position + safeArea.size;

            anchorMin.x /= Screen.width;
            anchorMin.y /= Screen.height;
            anchorMax.x /= Screen.width;
            anchorMax.y /= Screen.height;

            // Mask off the unwanted axes BEFORE validating, so the check below
            // judges the anchors that will actually be applied.
            if (skipHorizontalInsets)
            {
                // With horizontal insets skipped, side cutouts overlap the content instead of
                // narrowing it.
                anchorMin.x = 0f;
                anchorMax.x = 1f;
            }

            if (skipVerticalInsets)
            {
                anchorMin.y = 0f;
                anchorMax.y = 1f;
            }

            // Only apply inside a valid 0-1 range with positive area.
            if (anchorMin.x >= 0f
                && anchorMin.y >= 0f
                && anchorMax.x > anchorMin.x
                && anchorMax.y > anchorMin.y)
            {
                rectTransform.anchorMin = anchorMin;
                rectTransform.anchorMax = anchorMax;
                // Zeroed so the rect matches the anchor rect exactly; any offsets left over from
                // the editor would otherwise grow or shrink it.
                rectTransform.offsetMin = Vector2.zero;
                rectTransform.offsetMax = Vector2.zero;
            }

            // Record the inputs even when this frame left the anchors untouched
            // (an invalid candidate), so Update does not re-apply every frame
            // for a screen state that has not changed.
            lastSafeArea = safeArea;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            lastOrientation = Screen.orientation;
        }
    }
}
