// Stand-in for TextMesh Pro's style types (engine not rebuilt): FontStyles, TextAlignmentOptions, TextOverflowModes
// and VertexGradient (the four corner colours of a text gradient).
using System;
using UnityEngine;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Underline = 4 }

    public enum TextAlignmentOptions { Left, Center, MidlineLeft }

    public enum TextOverflowModes { Overflow }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }
    }
}
