// Stand-in for Unity's UnityEngine.Sprite (engine not rebuilt): a blank placeholder that keeps its name,
// size (rect), pivot and pixels-per-unit; no image data.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        [SerializeField] private Texture2D m_texture;
        [SerializeField] private Rect m_rect;
        [SerializeField] private Vector2 m_pivot;
        [SerializeField] private float m_pixelsPerUnit = 100f;

        private Sprite() { }

        public Texture2D texture => m_texture;
        public Rect rect => m_rect;
        /// <summary>Pivot in pixels, as in Unity.</summary>
        public Vector2 pivot => new Vector2(m_pivot.x * m_rect.width, m_pivot.y * m_rect.height);
        public float pixelsPerUnit => m_pixelsPerUnit;
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_rect.width / m_pixelsPerUnit, m_rect.height / m_pixelsPerUnit, 0f);
                var center = new Vector3((0.5f - m_pivot.x) * size.x, (0.5f - m_pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>pivot is normalised (0..1), as in Unity's Sprite.Create.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                name = texture != null ? texture.name : "",
                m_texture = texture,
                m_rect = rect,
                m_pivot = pivot,
                m_pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f
            };
        }

        /// <summary>For asset loaders of the stand-in: a blank sprite of the given name and pixel size.</summary>
        internal static Sprite Placeholder(string name, float width = 100f, float height = 100f)
        {
            var texture = new Texture2D((int)width, (int)height) { name = name };
            var sprite = Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
