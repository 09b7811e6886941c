using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Keeps the rect at a fixed reference aspect but shrinks (never grows) it to fit
    /// its parent's bounds. Use on a modal panel under a Canvas Scaler with Match-mode 0,
    /// whose artwork was designed at a fixed width/height ratio — the rect stays true to
    /// the art while sitting wholly on-screen even in letterboxed strips (a plain
    /// Width-match layout can grow past the bottom edge in a short landscape strip).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class UniformScaleFitter : MonoBehaviour
    {
        private RectTransform rectTransform;
        private Vector2 lastParentSize = Vector2.zero;
        private void Awake()    { rectTransform = GetComponent<RectTransform>(); }
        private void OnEnable() { Apply(); }

        // Self-heal: when the parent RectTransform resolves to a different pixel size
        // than we last evaluated against, re-apply (mirrors AspectRatioFitter's pattern).
        private void Update()
        {
            var parent = rectTransform != null ? rectTransform.parent as RectTransform : null;
            if (parent != null && parent.rect.size != lastParentSize) Apply();
        }

        private void Apply()
        {
            if (rectTransform == null) return;
            var parent = rectTransform.parent as RectTransform;
            if (parent == null) return;
            Vector2 baseSize = rectTransform.sizeDelta;
            Vector2 parentSize = parent.rect.size;
            // Zero-sized rects or parents are skipped. lastParentSize stays unchanged, so Update
            // keeps retrying until a real size is set.
            if (baseSize.x <= 0f || baseSize.y <= 0f || parentSize.x <= 0f || parentSize.y <= 0f) return;
            // Scale uniformly by the tighter axis so the rect fits on both. Example: a 1000x600
            // rect under an 800x600 parent scales by min(0.8, 1.0) = 0.8. The scale is capped
            // at 1, so a larger parent never makes the rect grow.
            float scale = Mathf.Min(1f, Mathf.Min(parentSize.x / baseSize.x, parentSize.y / baseSize.y));
            rectTransform.localScale = new Vector3(scale, scale, 1f);
            // Record the parent size only after applying, so Update stops re-running until the
            // parent's size changes.
            lastParentSize = parentSize;
        }
    }
}
