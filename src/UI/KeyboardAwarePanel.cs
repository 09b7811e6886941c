using UnityEngine;
using TMPro;

namespace LorlaVo.UI
{
    /// <summary>
    /// Lifts a panel up when the soft keyboard appears, so the active input field
    /// stays on screen.
    ///
    /// Watches the focused TMP_InputField (no hard wiring needed) plus
    /// TouchScreenKeyboard.visible / .area to measure how much to lift, then
    /// animates smoothly back down when the keyboard hides.
    ///
    /// Attach to the panel that contains the form. Assign `panel`, or leave it empty
    /// to lift this object's own RectTransform. Disabling the panel snaps the offset
    /// back so reopening it never shows it floating in the middle of the screen.
    /// </summary>
    [DisallowMultipleComponent]
    public class KeyboardAwarePanel : MonoBehaviour
    {
        [Header("Targets")]
        [Tooltip("The RectTransform to move up. Defaults to this object's RectTransform.")]
        [SerializeField] private RectTransform panel;
        [Tooltip("Input fields that should trigger the lift. If empty, all TMP_InputFields in children are used.")]
        [SerializeField] private TMP_InputField[] inputFields;
        [Tooltip("Canvas used to convert screen px -> canvas units. Auto-found from parents if null.")]
        [SerializeField] private Canvas canvas;

        [Header("Tuning")]
        [Tooltip("Extra gap (canvas units) kept between the keyboard top and the lifted panel.")]
        [SerializeField] private float extraPadding = 24f;
        [Tooltip("Lerp speed of the lift / settle animation.")]
        [SerializeField] private float moveSpeed = 14f;
        [Tooltip("Fallback keyboard height as a fraction of screen height, used when the OS " +
                 "doesn't report a size.")]
        [Range(0.3f, 0.6f)]
        [SerializeField] private float fallbackKeyboardFraction = 0.45f;
        [Tooltip("Maximum lift in canvas units (0 = uncapped). Use to stop the panel " +
                 "sliding off the top on tall keyboards.")]
        [SerializeField] private float maxLift = 0f; // 0 = no cap

        // Cached: the panel's anchoredPosition while NOT lifted, so the lift / returning
        // is always applied as an absolute offset off a known rest position and never
        // accumulates across frames. Reset to restingPos when disabled so reopening the
        // panel doesn't inherit a stale offset and sit in the middle of the screen.
        private Vector2 restingPos;
        private bool capturedResting = false;
        private float currentOffset;

        private void Awake()
        {
            // A null panel means this object's own RectTransform; on a non-UI object the cast
            // yields null and Update does nothing.
            if (panel == null) panel = transform as RectTransform;
            if (canvas == null) canvas = GetComponentInParent<Canvas>();
            // Includes inactive children so fields enabled later still trigger the lift.
            if (inputFields == null || inputFields.Length == 0) inputFields = GetComponentsInChildren<TMP_InputField>(true);
        }

        private void OnEnable()
        {
            // Rest position is captured once on first enable; a layout change to the panel's
            // position afterwards is not picked up.
            if (!capturedResting && panel != null) { restingPos = panel.anchoredPosition; capturedResting = true; }
            currentOffset = 0f;
            if (panel != null) panel.anchoredPosition = restingPos;
        }

        private void OnDisable()
        {
            // Snap back so the next OnEnable doesn't lerp up from the old offset or
            // leave the panel floating clear of its rest position.
            currentOffset = 0f;
            if (panel != null && capturedResting) panel.anchoredPosition = restingPos;
        }

        private void Update()
        {
            if (panel == null) return;

            bool lift = ShouldLift();
            // Example: 900 px reported keyboard at canvas scale 2 gives 450 units, plus 24
            // padding, a target lift of 474.
            float targetOffset = lift ? (KeyboardHeightCanvasUnits() + extraPadding) : 0f;
            if (maxLift > 0f) targetOffset = Mathf.Min(targetOffset, maxLift);

            // Unscaled time keeps the animation running while the game is paused with timeScale 0.
            // The factor is not clamped, so a frame longer than 1/moveSpeed seconds jumps straight
            // to the target.
            currentOffset = Mathf.Lerp(currentOffset, targetOffset, Time.unscaledDeltaTime * moveSpeed);
            // anchoredPosition is in canvas units, so a raw offset works directly.
            panel.anchoredPosition = new Vector2(restingPos.x, restingPos.y + currentOffset);
        }

        /// <summary>True while the soft keyboard is up AND one of our input fields owns focus.</summary>
        private bool ShouldLift()
        {
            if (!TouchScreenKeyboard.visible) return false;
            if (inputFields == null) return false;
            for (int i = 0; i < inputFields.Length; i++)
            {
                var f = inputFields[i];
                if (f != null && f.isFocused) return true;
            }
            return false;
        }

        /// <summary>
        /// Keyboard height converted to canvas units. Prefers the OS-reported area;
        /// falls back to a screen fraction when the reported height is bogus.
        /// </summary>
        private float KeyboardHeightCanvasUnits()
        {
            float px = 0f;

            Rect area = TouchScreenKeyboard.area;
            // Heights of 1 px or less, or the full screen or more, are treated as unreported and
            // replaced with the screen-fraction fallback.
            if (area.height > 1f && area.height < Screen.height) px = area.height;

            if (px <= 0f) px = Screen.height * fallbackKeyboardFraction;

            // A missing canvas or zero scale factor falls back to 1 so the division never divides
            // by zero.
            float scale = (canvas != null && canvas.scaleFactor > 0f) ? canvas.scaleFactor : 1f;
            return px / scale;
        }
    }
}
