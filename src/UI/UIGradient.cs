using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Applies a vertical or horizontal gradient effect to UI graphics.
    /// Includes public API for dynamic color changes at runtime.
    /// </summary>
    [AddComponentMenu("UI/Effects/UI Gradient")]
    [RequireComponent(typeof(Image))]
    public class UIGradient : BaseMeshEffect
    {
        #region Fields

        [Header("Settings")]
        [SerializeField] private GradientDirection direction = GradientDirection.Vertical;
        [Header("Gradient Colors")]
        [SerializeField] private Color topColor = Color.white;
        [SerializeField] private Color bottomColor = Color.white;
        [SerializeField] private bool useGraphicAlpha = true;

        #endregion

        #region Public API

        /// <summary>
        /// Gets or sets the top (end) color of the gradient.
        /// </summary>
        public Color TopColor
        {
            get => topColor;
            set
            {
                topColor = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets the bottom (start) color of the gradient.
        /// </summary>
        public Color BottomColor
        {
            get => bottomColor;
            set
            {
                bottomColor = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Sets both gradient colors at once for better performance.
        /// </summary>
        /// <param name="bottom">The bottom (start) color.</param>
        /// <param name="top">The top (end) color.</param>
        public void SetColors(Color bottom, Color top)
        {
            bottomColor = bottom;
            topColor = top;
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Gets or sets the gradient direction.
        /// </summary>
        public GradientDirection Direction
        {
            get => direction;
            set
            {
                direction = value;
                if (graphic != null)
                {
                    graphic.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Sets the gradient direction, colors, and refreshes the visual at once.
        /// Useful at runtime to rotate or adjust the gradient without a scene file edit.
        /// </summary>
        /// <param name="startColor">The first color applied within the gradient sweep.</param>
        /// <param name="endColor">The last color applied within the gradient sweep.</param>
        /// <param name="gradientDirection">The orientation of the gradient sweep.</param>
        public void SetGradient(Color startColor, Color endColor, GradientDirection gradientDirection)
        {
            // The start color maps to the minimum coordinate (bottom or left) and the end color to
            // the maximum.
            bottomColor = startColor;
            topColor = endColor;
            direction = gradientDirection;
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        #endregion

        #region BaseMeshEffect Implementation

        /// <summary>
        /// Modifies the mesh vertices to apply the gradient effect.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0)
            {
                return;
            }

            var vertices = new List<UIVertex>();
            vh.GetUIVertexStream(vertices);

            // Find min/max bounds
            float minPos = float.MaxValue;
            float maxPos = float.MinValue;

            for (int i = 0; i < vertices.Count; i++)
            {
                // A horizontal gradient treats bottomColor as the left color and topColor as the
                // right color.
                float pos = direction == GradientDirection.Horizontal 
                    ? vertices[i].position.x 
                    : vertices[i].position.y;
                
                if (pos < minPos) minPos = pos;
                if (pos > maxPos) maxPos = pos;
            }

            // Apply gradient to each vertex
            float totalSize = maxPos - minPos;
            // Guards the division when every vertex has the same coordinate. Then t is 0
            // everywhere and only bottomColor shows.
            if (totalSize <= 0) totalSize = 1f;

            for (int i = 0; i < vertices.Count; i++)
            {
                var vertex = vertices[i];
                float pos = direction == GradientDirection.Horizontal 
                    ? vertex.position.x 
                    : vertex.position.y;
                
                float t = (pos - minPos) / totalSize;
                
                // Interpolate color
                Color gradientColor = Color.Lerp(bottomColor, topColor, t);
                
                // Optionally blend with original alpha
                if (useGraphicAlpha)
                {
                    // Vertex colors are 0–255 bytes, so dividing by 255 scales the gradient alpha
                    // by the graphic's own alpha. Example: a vertex alpha of 128 halves it.
                    gradientColor.a *= vertex.color.a / 255f;
                }
                
                vertex.color = gradientColor;
                vertices[i] = vertex;
            }

            // The mesh is rebuilt from a triangle stream. GetUIVertexStream expands the shared
            // vertices into per-triangle lists, so the vertex count can grow.
            vh.Clear();
            vh.AddUIVertexTriangleStream(vertices);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Defines the gradient direction.
        /// </summary>
        public enum GradientDirection
        {
            Vertical,
            Horizontal
        }

        #endregion
    }
}
