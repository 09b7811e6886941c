// Stand-in for Unity's Renderer and SpriteRenderer (engine not rebuilt): keep what is drawn and how
// (sprite, colour, sorting, enabled) for the game's code to read back; nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_enabled = true;
        [SerializeField] private int m_sortingOrder;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_sprite;
        [SerializeField] private Color m_color = Color.white;

        public Sprite sprite { get => m_sprite; set => m_sprite = value; }
        public Color color { get => m_color; set => m_color = value; }
    }
}
