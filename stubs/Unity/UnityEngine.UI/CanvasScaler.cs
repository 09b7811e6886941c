// Stand-in for Unity's UnityEngine.UI.CanvasScaler and GraphicRaycaster (engine not rebuilt): keep their settings;
// the scaler does not rescale anything; the raycaster hit-tests graphic rectangles in world units.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        // Walks the canvas in drawing order and reports each raycast-target graphic whose world rectangle
        // holds the point, with its drawing index (higher is in front).
        internal void Raycast(Vector2 point, Action<int, GameObject> hit)
        {
            int index = 0;
            Walk(transform, point, hit, ref index);
        }

        private static void Walk(Transform t, Vector2 point, Action<int, GameObject> hit, ref int index)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var g in t.GetComponents<CanvasGroup>())
                if (g.enabled && !g.blocksRaycasts) return;
            var graphic = t.GetComponent<Graphic>();
            if (graphic != null && graphic.isActiveAndEnabled && graphic.raycastTarget && Contains(graphic.rectTransform, point))
                hit(index, t.gameObject);
            index++;
            foreach (Transform child in t) Walk(child, point, hit, ref index);
        }

        private static bool Contains(RectTransform rt, Vector2 point)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float xMin = Mathf.Min(corners[0].x, corners[2].x), xMax = Mathf.Max(corners[0].x, corners[2].x);
            float yMin = Mathf.Min(corners[0].y, corners[2].y), yMax = Mathf.Max(corners[0].y, corners[2].y);
            return point.x >= xMin && point.x <= xMax && point.y >= yMin && point.y <= yMax;
        }
    }
}
