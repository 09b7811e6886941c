// Stand-in for TextMesh Pro's TMPro.TMP_FontAsset (engine not rebuilt): a font asset that holds its default material.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField] private Material m_Material;

        public Material material { get => m_Material; set => m_Material = value; }
    }
}
