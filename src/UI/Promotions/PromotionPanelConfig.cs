using System;
using UnityEngine;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Lists the available promotion panels.
    /// Create via right-click in Project → LorlaVo → Promotion Panel Config.
    /// </summary>
    [CreateAssetMenu(fileName = "PromotionPanelConfig", menuName = "LorlaVo/Promotion Panel Config")]
    public class PromotionPanelConfig : ScriptableObject
    {
        /// <summary>
        /// One promotion that can be listed. promoType is a plain string key.
        /// </summary>
        [Serializable]
        public class PromotionEntry
        {
            public string promoType;
            public string title;
            public GameObject prefab;
            /// <summary>
            /// When set, the entry is marked as not available yet.
            /// </summary>
            public bool isComingSoon;
        }

        public PromotionEntry[] promotions;
    }
}
