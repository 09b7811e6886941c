// Stand-in for Unity's UnityEngine.UI.ScrollRect (engine not rebuilt): keeps content/viewport, scroll settings
// and a normalized position; moving the position places the content inside the viewport, nothing scrolls by input.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        /// <summary>
        /// Velocity is only stored and cleared in this stub and never moves the content, whereas
        /// Unity's ScrollRect applies it every frame with inertia.
        /// </summary>
        private Vector2 m_Velocity;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public void StopMovement() => m_Velocity = Vector2.zero;

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        // Position of the content's lower-left corner inside the viewport, as a 0..1 share of the slack.
        private float GetNormalized(int axis)
        {
            if (m_Content == null) return 0f;
            Rect view = ViewRect.rect, c = ContentRectInView();
            float slack = c.size[axis] - view.size[axis];
            if (slack <= 0f) return view.min[axis] > c.min[axis] ? 1f : 0f;
            return (view.min[axis] - c.min[axis]) / slack;
        }

        private void SetNormalized(float value, int axis)
        {
            if (m_Content == null) return;
            Rect view = ViewRect.rect, c = ContentRectInView();
            float slack = c.size[axis] - view.size[axis];
            float target = view.min[axis] - value * slack;
            float offset = target - c.min[axis];
            if (Mathf.Abs(offset) < 0.0001f) return;
            var p = m_Content.anchoredPosition;
            p[axis] += offset;
            m_Content.anchoredPosition = p;
            // This stub raises onValueChanged at once from the setter, while Unity's ScrollRect
            // raises it from its next LateUpdate.
            m_OnValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
        }

        private Rect ContentRectInView()
        {
            Rect r = m_Content.rect;
            Vector3 a = ViewRect.InverseTransformPoint(m_Content.TransformPoint(new Vector3(r.xMin, r.yMin)));
            Vector3 b = ViewRect.InverseTransformPoint(m_Content.TransformPoint(new Vector3(r.xMax, r.yMax)));
            return new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }
    }
}
