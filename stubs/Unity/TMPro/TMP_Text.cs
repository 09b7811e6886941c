// Stand-in for TextMesh Pro's TMPro.TMP_Text (engine not rebuilt): base of UI and world-space text; keeps its text,
// font and style settings; nothing is drawn, and preferred sizes are a plain estimate from text length and font size.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.Left;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_enableVertexGradient;
        [SerializeField] private VertexGradient m_fontColorGradient = new VertexGradient(Color.white, Color.white, Color.white, Color.white);

        public virtual string text
        {
            get => m_text;
            set { m_text = value ?? ""; SetVerticesDirty(); SetLayoutDirty(); }
        }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }

        // Without an explicit material the text uses its font's own material.
        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null);
            set => m_sharedMaterial = value;
        }

        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool enableVertexGradient { get => m_enableVertexGradient; set => m_enableVertexGradient = value; }
        public VertexGradient colorGradient { get => m_fontColorGradient; set => m_fontColorGradient = value; }

        // Estimate: the widest line, counting visible characters (rich-text tags skipped) at about half the font size each.
        public float preferredWidth
        {
            get
            {
                int widest = 0, count = 0;
                bool inTag = false;
                foreach (char ch in m_text)
                {
                    if (ch == '<') inTag = true;
                    else if (ch == '>' && inTag) inTag = false;
                    else if (ch == '\n') { if (count > widest) widest = count; count = 0; }
                    else if (!inTag) count++;
                }
                if (count > widest) widest = count;
                return widest * m_fontSize * 0.5f;
            }
        }

        // There is no mesh; the text is already current.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
}
