// Stand-in for Unity's Texture, Texture2D and RenderTexture (engine not rebuilt): blank placeholders
// that keep name, size and settings; Texture2D keeps the pixels it is given.
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        [SerializeField] private int m_width;
        [SerializeField] private int m_height;
        [SerializeField] private FilterMode m_filterMode = FilterMode.Bilinear;

        protected Texture() { }

        /// <summary>
        /// Width and height can be set on any texture in this stub, while in Unity the Texture
        /// setters throw and only RenderTexture lets them be set.
        /// </summary>
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get => m_filterMode; set => m_filterMode = value; }
    }

    public class Texture2D : Texture
    {
        [SerializeField] private Color[] m_pixels;

        private Texture2D() { m_pixels = new Color[0]; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new System.ArgumentNullException(nameof(colors));
            if (colors.Length != m_pixels.Length) throw new System.ArgumentException("SetPixels called with invalid number of pixels in the array");
            System.Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>Nothing to upload: no GPU in the stand-in.</summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        [SerializeField] private int m_depth;
        private bool created;

        private RenderTexture() { }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            m_depth = depth;
        }

        public bool IsCreated() => created;
        public bool Create() => created = true;
        public void Release() => created = false;
    }
}
