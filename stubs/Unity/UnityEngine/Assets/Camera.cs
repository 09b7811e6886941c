// Stand-in for Unity's Camera (engine not rebuilt): keeps its settings and maps viewport/screen points to the
// world with a plain orthographic projection centred on the camera; nothing is rendered.
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] private float m_orthographicSize = 5f;

        /// <summary>The first enabled camera tagged "MainCamera" in an active object, as in Unity.</summary>
        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float orthographicSize { get => m_orthographicSize; set => m_orthographicSize = value; }
        private static int pixelWidth => Screen.width > 0 ? Screen.width : 1;
        private static int pixelHeight => Screen.height > 0 ? Screen.height : 1;
        private static float aspect => (float)pixelWidth / pixelHeight;

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var center = transform.position;
            float halfHeight = m_orthographicSize, halfWidth = m_orthographicSize * aspect;
            return new Vector3(center.x + (position.x - 0.5f) * 2f * halfWidth,
                               center.y + (position.y - 0.5f) * 2f * halfHeight,
                               center.z + position.z);
        }

        private Vector3 WorldToViewportPoint(Vector3 position)
        {
            var center = transform.position;
            float halfHeight = m_orthographicSize, halfWidth = m_orthographicSize * aspect;
            return new Vector3((position.x - center.x) / (2f * halfWidth) + 0.5f,
                               (position.y - center.y) / (2f * halfHeight) + 0.5f,
                               position.z - center.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }
}
