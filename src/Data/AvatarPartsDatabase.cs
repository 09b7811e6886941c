using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Data
{
    /// <summary>
    /// Catalogue of every avatar part: its slot (type), rarity, trade value and card text, and how
    /// AvatarDisplayNode draws it (layer count, per-layer sprite, blend mode, front/back position
    /// and hair region, hair and category hiding, per-character art). Characters carry the face
    /// and body sprite keys they expand into.
    /// </summary>
    [CreateAssetMenu(fileName = "AvatarPartsDatabase", menuName = "LorlaVo/Avatar Parts Database")]
    public class AvatarPartsDatabase : ScriptableObject
    {
        public AvatarPartData[] parts;

        // Built on the first lookup, from parts as they are then.
        [NonSerialized] private Dictionary<string, AvatarPartData> partsById;

        /// <summary>
        /// The part with this id, or null when the catalogue has none.
        /// </summary>
        public AvatarPartData GetPartData(string partId)
        {
            if (string.IsNullOrEmpty(partId) || parts == null) return null;

            if (partsById == null)
            {
                partsById = new Dictionary<string, AvatarPartData>();
                foreach (var part in parts)
                {
                    if (part != null && !string.IsNullOrEmpty(part.id))
                    {
                        partsById[part.id] = part;
                    }
                }
            }

            return partsById.TryGetValue(partId, out var data) ? data : null;
        }

        /// <summary>
        /// Parts whose rarity key starts with the given rarity, ignoring case, so "common" gives the
        /// commonblue and commonred parts and "rare" gives only rare ones. Never null.
        /// </summary>
        public AvatarPartData[] GetPartsByRarity(string rarity)
        {
            if (parts == null || string.IsNullOrEmpty(rarity)) return new AvatarPartData[0];

            return Array.FindAll(parts, part => part != null && part.rarity != null &&
                part.rarity.StartsWith(rarity, StringComparison.OrdinalIgnoreCase));
        }

        [Serializable]
        public class AvatarPartData
        {
            public string id;
            public string displayName;
            public string nameView;
            /// <summary>
            /// Avatar slot the part is worn in ("hair", "clothinglayer1", "character", ...).
            /// </summary>
            public string type;
            /// <summary>
            /// basic, commonblue, commonred, uncommonbrown, uncommongreen, rare or ultrarare.
            /// </summary>
            public string rarity;
            /// <summary>
            /// Gems paid for trading in one copy; 0 for parts that cannot be traded.
            /// </summary>
            public long tradeValue;
            public string flavourText;
            public int season;
            public bool starterItem;

            public string nftOrigin;
            public string series;
            public int quantity;
            public bool early_bird;

            [Header("Rendering")]
            public int layerCount = 1;
            /// <summary>
            /// Per-layer settings, layers[0] for layer 1. Missing entries use the defaults.
            /// </summary>
            public LayerData[] layers;
            public bool hidesHair;
            /// <summary>
            /// Hair regions this part hides when it does not hide all hair.
            /// </summary>
            public string[] hidesHairRegions;
            /// <summary>
            /// Slots hidden while this part is worn.
            /// </summary>
            public string[] hidesCategories;
            /// <summary>
            /// Sprite keys get the worn character's art key appended.
            /// </summary>
            public bool perCharacter;

            [Header("Character")]
            public string faceSprite;
            public string bodySprite;

            /// <summary>
            /// Sprite key of a layer (1-based), or null when the layer names none.
            /// </summary>
            public string GetLayerSprite(int layerIndex)
            {
                string sprite = GetLayer(layerIndex)?.sprite;
                return string.IsNullOrEmpty(sprite) ? null : sprite;
            }

            /// <summary>
            /// Blend mode of a layer (1-based), or null when the layer names none.
            /// </summary>
            public string GetLayerBlendMode(int layerIndex)
            {
                string blendMode = GetLayer(layerIndex)?.blendMode;
                return string.IsNullOrEmpty(blendMode) ? null : blendMode;
            }

            /// <summary>
            /// "back" for a layer drawn behind the body; anything else draws in front.
            /// </summary>
            public string GetLayerPosition(int layerIndex)
            {
                return GetLayer(layerIndex)?.position;
            }

            /// <summary>
            /// Hair region a layer (1-based) belongs to, or null.
            /// </summary>
            public string GetLayerRegion(int layerIndex)
            {
                return GetLayer(layerIndex)?.region;
            }

            private LayerData GetLayer(int layerIndex)
            {
                if (layers == null || layerIndex < 1 || layerIndex > layers.Length) return null;
                return layers[layerIndex - 1];
            }
        }

        [Serializable]
        public class LayerData
        {
            public string sprite;
            public string blendMode;
            public string position;
            public string region;
        }
    }
}
