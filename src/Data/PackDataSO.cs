using System;
using UnityEngine;

namespace LorlaVo.Data
{
    /// <summary>
    /// Gem prices of the packs sold in the shop, shipped as Resources/PackDataSO.
    /// </summary>
    [CreateAssetMenu(fileName = "PackDataSO", menuName = "LorlaVo/Pack Data")]
    public class PackDataSO : ScriptableObject
    {
        public PackTypeData[] packs;

        [Serializable]
        public class PackTypeData
        {
            /// <summary>
            /// "envelope", "holdall" or "briefcase".
            /// </summary>
            public string packType;
            /// <summary>
            /// Price in gems.
            /// </summary>
            public int cost;
        }
    }
}
