// Stand-in for Unity's UnityEngine.UI.Mask and RectMask2D (engine not rebuilt): keep their settings; nothing is clipped.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;
        [SerializeField] private Vector2Int m_Softness;

        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = value; }
    }
}
