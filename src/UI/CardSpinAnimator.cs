using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Slot-style spin on an item card: flicks through catalogue parts, slowing down, and lands
    /// on the item the pack actually gave. Added to a card for one reveal and removed after.
    /// </summary>
    public class CardSpinAnimator : MonoBehaviour
    {
        /// <summary>
        /// Card art of one rarity, loaded once per pack open and shared by every spin.
        /// </summary>
        public class RaritySpinArt
        {
            public Sprite Background;
            public Sprite RarityBox;
            public Sprite Dot;
            public Sprite DescriptionBorder;
        }

        private struct SpinFrame
        {
            public string Id;
            public string DisplayName;
            public string Rarity;
            public long TradeValue;
        }

        private TMP_Text itemNameLabel;
        private TMP_Text rarityDotLabel;
        private TMP_Text rarityValueLabel;
        private TMP_Text tradeValueLabel;
        private Image rarityBackground;
        private Image rarityBoxBackground;
        private Image itemDot;
        private Image itemDescriptionBorder;
        private Image itemIcon;
        private Dictionary<string, RaritySpinArt> rarityArt;

        // Held by reference: the caller fills it after BuildSpinSequence and before PlaySpin.
        private Dictionary<string, Sprite> icons;
        private readonly List<SpinFrame> sequence = new List<SpinFrame>();

        public void Initialize(
            TMP_Text itemNameLabel,
            TMP_Text rarityDotLabel,
            TMP_Text rarityValueLabel,
            TMP_Text tradeValueLabel,
            Image rarityBackground,
            Image rarityBoxBackground,
            Image itemDot,
            Image itemDescriptionBorder,
            Image itemIcon,
            Dictionary<string, RaritySpinArt> rarityArt)
        {
            this.itemNameLabel = itemNameLabel;
            this.rarityDotLabel = rarityDotLabel;
            this.rarityValueLabel = rarityValueLabel;
            this.tradeValueLabel = tradeValueLabel;
            this.rarityBackground = rarityBackground;
            this.rarityBoxBackground = rarityBoxBackground;
            this.itemDot = itemDot;
            this.itemDescriptionBorder = itemDescriptionBorder;
            this.itemIcon = itemIcon;
            this.rarityArt = rarityArt;
        }

        /// <summary>
        /// Builds the frames of the spin: random parts from the pool, then nearMissCount parts
        /// rarer than the landed item (nearMissHighRarityCount of them rare or ultrarare, placed
        /// last), then the landed item itself.
        /// </summary>
        public void BuildSpinSequence(
            AvatarPartsDatabase.AvatarPartData[] pool,
            AvatarItemData finalItem,
            int sequenceLength,
            int nearMissCount,
            int nearMissHighRarityCount,
            Dictionary<string, Sprite> preloadedIcons)
        {
            sequence.Clear();
            icons = preloadedIcons;

            var candidates = new List<AvatarPartsDatabase.AvatarPartData>();
            if (pool != null)
            {
                foreach (var part in pool)
                {
                    if (part != null && !string.IsNullOrEmpty(part.id)) candidates.Add(part);
                }
            }

            int fillerCount = candidates.Count > 0 ? Mathf.Max(0, sequenceLength - 1) : 0;
            int nearMisses = Mathf.Clamp(nearMissCount, 0, fillerCount);
            int highNearMisses = Mathf.Clamp(nearMissHighRarityCount, 0, nearMisses);

            int finalRank = GetRarityRank(finalItem?.rarity);
            var rarer = candidates.FindAll(p => GetRarityRank(p.rarity) > finalRank);
            var topTier = rarer.FindAll(p => GetRarityRank(p.rarity) >= RareRank);

            string previousId = null;
            for (int i = 0; i < fillerCount; i++)
            {
                List<AvatarPartsDatabase.AvatarPartData> source = candidates;
                int nearMissIndex = i - (fillerCount - nearMisses);
                if (nearMissIndex >= 0)
                {
                    // The high-rarity near misses come last, right before the landing.
                    bool high = nearMissIndex >= nearMisses - highNearMisses;
                    source = high && topTier.Count > 0 ? topTier : (rarer.Count > 0 ? rarer : candidates);
                }

                var part = PickPart(source, previousId, finalItem?.id);
                sequence.Add(new SpinFrame
                {
                    Id = part.id,
                    DisplayName = part.displayName,
                    Rarity = part.rarity,
                    TradeValue = part.tradeValue
                });
                previousId = part.id;
            }

            if (finalItem != null)
            {
                sequence.Add(new SpinFrame
                {
                    Id = finalItem.id,
                    DisplayName = finalItem.displayName,
                    Rarity = finalItem.rarity,
                    TradeValue = finalItem.tradeValue
                });
            }
        }

        /// <summary>
        /// Ids of every part the spin shows, each once, so their icons can be loaded first.
        /// </summary>
        public IEnumerable<string> GetRequiredIconPartIds()
        {
            var ids = new List<string>();
            foreach (var frame in sequence)
            {
                if (!string.IsNullOrEmpty(frame.Id) && !ids.Contains(frame.Id)) ids.Add(frame.Id);
            }
            return ids;
        }

        /// <summary>
        /// Plays the frames with a pause that grows from startTickDelay to endTickDelay, scaled
        /// so the whole spin takes spinDuration, and a tick sound on each frame. Ends showing the
        /// landed item.
        /// </summary>
        public IEnumerator PlaySpin(float spinDuration, float startTickDelay, float endTickDelay, string tickSfxId, float tickVolume)
        {
            int count = sequence.Count;
            if (count == 0) yield break;

            // One pause after each frame but the last; t*t keeps the early frames fast and
            // slows down toward the landing.
            var delays = new float[count - 1];
            float total = 0f;
            for (int i = 0; i < delays.Length; i++)
            {
                float t = delays.Length > 1 ? (float)i / (delays.Length - 1) : 1f;
                delays[i] = Mathf.Max(0f, Mathf.Lerp(startTickDelay, endTickDelay, t * t));
                total += delays[i];
            }
            float scale = spinDuration > 0f && total > 0f ? spinDuration / total : 1f;

            for (int i = 0; i < count; i++)
            {
                ShowFrame(sequence[i]);

                if (AudioManager.Instance != null)
                    AudioManager.Instance.PlaySFX(tickSfxId, tickVolume);

                if (i < delays.Length)
                    yield return new WaitForSeconds(delays[i] * scale);
            }
        }

        private void ShowFrame(SpinFrame frame)
        {
            string rarity = frame.Rarity?.ToLower() ?? "basic";

            if (itemNameLabel != null)
                itemNameLabel.text = frame.DisplayName;

            if (tradeValueLabel != null)
                tradeValueLabel.text = UtilitiesManager.FormatNumber(frame.TradeValue);

            if (rarityDotLabel != null)
                rarityDotLabel.text = GetRarityDotText(rarity);

            // Same text colours as the card itself: dark on the light ultrarare art, light
            // otherwise.
            if (ColorUtility.TryParseHtmlString(rarity == "ultrarare" ? "#130F21" : "#FFFEEF", out Color textColor))
            {
                if (rarityDotLabel != null) rarityDotLabel.color = textColor;
                if (rarityValueLabel != null) rarityValueLabel.color = textColor;
                if (tradeValueLabel != null) tradeValueLabel.color = textColor;
            }

            if (rarityArt != null && rarityArt.TryGetValue(rarity, out var art) && art != null)
            {
                SetSprite(rarityBackground, art.Background);
                SetSprite(rarityBoxBackground, art.RarityBox);
                SetSprite(itemDot, art.Dot);
                SetSprite(itemDescriptionBorder, art.DescriptionBorder);
            }

            if (itemIcon != null)
            {
                // A part whose icon did not load shows no icon rather than the previous frame's.
                if (icons != null && frame.Id != null && icons.TryGetValue(frame.Id, out var icon) && icon != null)
                {
                    itemIcon.sprite = icon;
                    itemIcon.color = Color.white;
                }
                else
                {
                    itemIcon.color = new Color(1f, 1f, 1f, 0f);
                }
            }
        }

        private static void SetSprite(Image image, Sprite sprite)
        {
            if (image == null || sprite == null) return;
            image.sprite = sprite;
            image.color = Color.white;
        }

        /// <summary>
        /// A random part from the source, avoiding the previous frame's part and the landed item
        /// whenever the source has anything else.
        /// </summary>
        private static AvatarPartsDatabase.AvatarPartData PickPart(
            List<AvatarPartsDatabase.AvatarPartData> source, string previousId, string finalId)
        {
            var choices = source.FindAll(p => p.id != previousId && p.id != finalId);
            if (choices.Count == 0) choices = source;
            return choices[Random.Range(0, choices.Count)];
        }

        private const int RareRank = 5;

        private static int GetRarityRank(string rarity)
        {
            switch (rarity?.ToLower())
            {
                case "basic": return 0;
                case "commonblue": return 1;
                case "commonred": return 2;
                case "uncommonbrown": return 3;
                case "uncommongreen": return 4;
                case "rare": return 5;
                case "ultrarare": return 6;
                default: return 0;
            }
        }

        private static string GetRarityDotText(string rarity)
        {
            switch (rarity)
            {
                case "commonblue":
                case "commonred": return "C";
                case "uncommonbrown":
                case "uncommongreen": return "UC";
                case "rare": return "R";
                case "ultrarare": return "UR";
                default: return "B";
            }
        }
    }
}
