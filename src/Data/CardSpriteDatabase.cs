using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using LorlaVo.Managers;

namespace LorlaVo.Data
{
    /// <summary>
    /// Playing-card art shared by poker, blackjack and the CRM card games. Sprites are looked up
    /// by the key Card.GetSpriteKey gives ("10_of_hearts", "card_back1") in the PlayingCards
    /// sprite atlas, which is loaded through SpriteAtlasLoader when the asset is enabled.
    /// Lookups return null until the atlas has loaded.
    /// </summary>
    [CreateAssetMenu(fileName = "CardSpriteDatabase", menuName = "LorlaVo/Card Sprite Database")]
    public class CardSpriteDatabase : ScriptableObject
    {
        private SpriteAtlas cardAtlas;
        private bool atlasLoading;
        // An atlas hands out a new sprite copy per GetSprite call, so each key is fetched once.
        private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        private void OnEnable()
        {
            // Assets are also enabled in the editor outside play mode, where no loader may run.
            if (Application.isPlaying)
            {
                RequestAtlas();
            }
        }

        public Sprite GetSprite(LorlaVo.Blackjack.Data.Card card)
        {
            return GetSpriteByKey(card.GetSpriteKey());
        }

        public Sprite GetSprite(LorlaVo.Poker.Data.Card card)
        {
            return GetSpriteByKey(card.GetSpriteKey());
        }

        /// <summary>
        /// Face sprite for a rank and suit as the server names them, e.g. ("Q", "hearts").
        /// </summary>
        public Sprite GetSprite(string rank, string suit)
        {
            return GetSpriteByKey($"{rank}_of_{suit}");
        }

        /// <summary>
        /// Back sprite of the given design, e.g. 1 for "card_back1".
        /// </summary>
        public Sprite GetCardBack(int variant)
        {
            return GetSpriteByKey($"card_back{variant}");
        }

        private Sprite GetSpriteByKey(string key)
        {
            if (spriteCache.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }

            if (cardAtlas == null)
            {
                // A failed load is retried on the next lookup.
                RequestAtlas();
                return null;
            }

            Sprite sprite = cardAtlas.GetSprite(key);
            if (sprite != null)
            {
                spriteCache[key] = sprite;
            }
            return sprite;
        }

        private void RequestAtlas()
        {
            if (cardAtlas != null || atlasLoading) return;

            atlasLoading = true;
            SpriteAtlasLoader.Instance.LoadAtlas(SpriteAtlasLoader.ATLAS_CARDS, atlas =>
            {
                atlasLoading = false;
                cardAtlas = atlas;
            });
        }
    }
}
