// Stand-in for Unity's UI mesh effects (engine not rebuilt): BaseMeshEffect, Outline, VertexHelper and
// UIVertex. No mesh is ever built, so effects keep their settings and ModifyMesh is only called by whoever asks.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear() { vertices.Clear(); indices.Clear(); }

        // One vertex per triangle corner, as Unity hands them out.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in indices) stream.Add(vertices[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            int start = vertices.Count;
            vertices.AddRange(stream);
            for (int i = 0; i < stream.Count; i++) indices.Add(start + i);
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        private Graphic m_Graphic;

        protected Graphic graphic => m_Graphic != null ? m_Graphic : m_Graphic = GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Outline : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }

        // No mesh is built, so there is nothing to outline.
        public override void ModifyMesh(VertexHelper vh) { }
    }
}
