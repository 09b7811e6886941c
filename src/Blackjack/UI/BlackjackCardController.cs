using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using LorlaVo.Blackjack.Data;
using LorlaVo.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Controller for a single blackjack card
    /// Handles card display, flip animations, and visual states
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class BlackjackCardController : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private Image cardImage;

        [Header("Card Sprites")]
        [SerializeField] private CardSpriteDatabase cardSpriteDatabase;

        [Header("Card Back")]
        [SerializeField] private int cardBackVariant = 1;

        [Header("Animation")]
        [SerializeField] private float flipDuration = 0.5f;
        [SerializeField] private bool use3DFlipEffect = true;

        [Header("Card Data")]
        private Card currentCard;
        private bool isRevealed;

        private void Awake()
        {
            if (cardImage == null)
            {
                cardImage = GetComponent<Image>();
            }
        }

        /// <summary>
        /// Set the card to display
        /// </summary>
        public void SetCard(Card card)
        {
            currentCard = card;
            isRevealed = !card.hidden;
            gameObject.SetActive(true);
            ApplyCardSprite();
        }

        /// <summary>
        /// Reveal the card with flip animation
        /// </summary>
        public void RevealCard()
        {
            // A card that is already face up is left alone, so a second reveal never starts
            // another flip on top of the first.
            if (isRevealed) return;

            isRevealed = true;
            // The copy of the card held here is updated as well, because ApplyCardSprite shows the
            // face only when both flags agree.
            currentCard.hidden = false;

            if (use3DFlipEffect)
            {
                // 3D flip animation: rotate to 90 degrees, swap sprite, rotate to 0
                transform.DORotate(new Vector3(0, 90, 0), flipDuration / 2f)
                    .SetEase(Ease.InQuad)
                    .OnComplete(() =>
                    {
                        // Swap sprite at midpoint
                        ApplyCardSprite();
                        // Complete rotation
                        transform.rotation = Quaternion.Euler(0, -90, 0);
                        // The card is set to -90 degrees before turning back to 0, so the new face
                        // turns in from the edge instead of the rotation running backwards. Each
                        // half takes flipDuration / 2, so 0.5 gives two turns of 0.25 seconds.
                        transform.DORotate(Vector3.zero, flipDuration / 2f)
                            .SetEase(Ease.OutQuad);
                    });
            }
            else
            {
                // Simple scale flip animation
                transform.DOScaleX(0, flipDuration / 2f)
                    .OnComplete(() =>
                    {
                        // Swap sprite at midpoint
                        ApplyCardSprite();
                        // Scale back up
                        transform.DOScaleX(1, flipDuration / 2f);
                    });
            }
        }

        /// <summary>
        /// Hide the card (show card back)
        /// </summary>
        public void HideCard()
        {
            if (!isRevealed) return;

            isRevealed = false;
            currentCard.hidden = true;
            ApplyCardSprite();
        }

        /// <summary>
        /// Clear the card display
        /// </summary>
        public void Clear()
        {
            if (cardImage != null)
            {
                cardImage.enabled = false;
                cardImage.sprite = null;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Apply the correct card sprite from the database
        /// </summary>
        private void ApplyCardSprite()
        {
            if (cardImage == null || cardSpriteDatabase == null)
                return;

            Sprite sprite;
            // The face needs both the local flag and the card's own hidden flag. A card passed to
            // SetCard with hidden set stays face down until RevealCard clears both.
            if (isRevealed && !currentCard.hidden)
            {
                // Show card face
                sprite = cardSpriteDatabase.GetSprite(currentCard);
            }
            else
            {
                // Show card back
                sprite = cardSpriteDatabase.GetCardBack(cardBackVariant);
            }

            if (sprite != null)
            {
                cardImage.sprite = sprite;
                cardImage.enabled = true;
            }
            else
            {
                // When no sprite is found the image is still enabled and keeps its previous
                // sprite, so the card does not vanish from the table.
                Log.W($"[BlackjackCardController] Card sprite not found: {currentCard.GetSpriteKey()}");
                cardImage.enabled = true;
            }
        }

        /// <summary>
        /// Set card back variant (for customization)
        /// </summary>
        public void SetCardBackVariant(int variant)
        {
            cardBackVariant = variant;
            // A face-up card is not redrawn here. The new back shows the next time the card is
            // hidden.
            if (!isRevealed)
            {
                ApplyCardSprite();
            }
        }

        /// <summary>
        /// Get the card rank (for UI display)
        /// </summary>
        public string GetCardRank()
        {
            // A face-down card reports "?", so the UI cannot give away a hidden rank or suit.
            return isRevealed ? currentCard.rank : "?";
        }

        /// <summary>
        /// Get the card suit (for UI display)
        /// </summary>
        public string GetCardSuit()
        {
            return isRevealed ? currentCard.suit : "?";
        }

        /// <summary>
        /// Killing tweens tied to this transform stops a flip callback from running on a destroyed
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            // Kill animations to prevent memory leaks
            transform.DOKill();
        }
    }
}
