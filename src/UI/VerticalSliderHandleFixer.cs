using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Fixes the vertical settings slider's handle when its RectTransform has
    /// stretch X anchors (e.g. a left-aligned handle that sticks out past the track, or a centered
    /// handle that renders to the right of the track instead). Conflicts with Unity's own drag
    /// math, which assumes a non-stretched, width-0 handle, so this fights it on purpose: it
    /// re-collapses both X anchors back to the left edge in LateUpdate and re-applies a fixed,
    /// serialized width/height plus a tunable X offset. Runs in Edit mode too, so you can nudge
    /// the Inspector values and watch the scene tweak live instead of re-entering Play mode.
    /// Attach once per slider.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    public class VerticalSliderHandleFixer : MonoBehaviour
    {
        [SerializeField] private float handleWidth  = 60f;
        [SerializeField] private float handleHeight = 32f;
        [Tooltip("Horizontal offset from the left anchor. Set this to visually center the handle on the track.")]
        [SerializeField] private float handleXOffset = -26f;

        private RectTransform rectTransform;

        private void OnEnable()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// This runs in LateUpdate so the anchors and size are rewritten after the Slider has
        /// placed its handle earlier in the frame. Without it, the Slider's layout would win.
        /// </summary>
        private void LateUpdate()
        {
            if (rectTransform == null) return;

            // Keep this as a non-stretched vertical-fill handle. Collapse X anchors to the left edge.
            var min = rectTransform.anchorMin;
            var max = rectTransform.anchorMax;
            // Only the X anchors collapse. The Y anchors are left as set, so the Slider still
            // moves the handle vertically.
            min.x = 0;
            max.x = 0;
            rectTransform.anchorMin = min;
            rectTransform.anchorMax = max;

            rectTransform.sizeDelta = new Vector2(handleWidth, handleHeight);

            var pos = rectTransform.anchoredPosition;
            // With both X anchors at 0, this offset is measured from the track's left edge.
            // Example: -26 puts the handle's pivot 26 units left of it.
            pos.x = handleXOffset;
            rectTransform.anchoredPosition = pos;
        }
    }
}
