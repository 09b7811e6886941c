using UnityEngine;

namespace LorlaVo.Slots.UI
{
    /// <summary>Keeps the icon header clear of the pays box while staying as large as the
    /// space allows: scales the cluster down (anchored right, so the right edge stays put)
    /// just enough that its left edge respects the minLeftEdge bound as the panel width
    /// changes.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class SlotIconHeaderFitter : MonoBehaviour
    {
        private RectTransform rt;
        private RectTransform parentRt;

        [Tooltip("Canvas-space x the cluster's left edge must not cross — the pays box ends at 641, this leaves a small gap.")]
        [SerializeField] private float minLeftEdge = 646f;
        private float appliedParentWidth = -1f;

        private void OnEnable()
        {
            rt = (RectTransform)transform;
            parentRt = rt.parent as RectTransform;
            // Resetting the cached width forces a refit on the first frame after enabling.
            appliedParentWidth = -1f;
        }

        private void LateUpdate()
        {
            if (parentRt == null)
            {
                return;
            }
            float parentWidth = parentRt.rect.width;
            // The fit is recomputed only when the parent width changes, so the cluster's
            // localScale is not rewritten every frame.
            if (Mathf.Approximately(parentWidth, appliedParentWidth))
            {
                return;
            }
            appliedParentWidth = parentWidth;

            // Right parent edge sits at canvas x = parentWidth + anchoredPosition.x,
            // so the left edge sits at parentWidth + anchoredPosition.x - width*scale.
            // Solve for the largest scale keeping the left edge at minLeftEdge.
            float fitScale = Mathf.Clamp((parentWidth + rt.anchoredPosition.x - minLeftEdge) / rt.rect.width, 0.5f, 1f);
            transform.localScale = new Vector3(fitScale, fitScale, 1f);
        }
    }
}
