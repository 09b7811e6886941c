using System.Collections.Generic;
using DG.Tweening;
using LorlaVo.Data;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Poker.UI.Seats
{
    /// <summary>
    /// Controls hole card display on a poker seat.
    /// Handles showing/hiding cards, revealing at showdown, and card animations.
    /// </summary>
    public class SeatCardController : MonoBehaviour
    {
        #region Serialized Fields

        [Header("Hole Cards")]
        [SerializeField] private GameObject holeCardsContainer;
        [SerializeField] private Image card1Image;
        [SerializeField] private Image card2Image;

        [Header("Card Sprites")]
        [SerializeField] private CardSpriteDatabase cardSpriteDatabase;

        [Header("Fold Animation Settings")]
        [Tooltip("Duration of the fold card toss animation")]
        [SerializeField] private float foldAnimationDuration = 1.0f;
        [Tooltip("How far left the cards move during fold (in local units)")]
        [SerializeField] private float foldMoveDistance = 150f;
        [Tooltip("Rotation angle for the fold toss effect (degrees)")]
        [SerializeField] private float foldRotationAngle = 45f;
        [Tooltip("Number of spins during the fold animation")]
        [SerializeField] private float foldSpinRotations = 1f;
        [Tooltip("How far up the cards move during fold (in local units)")]
        [SerializeField] private float foldMoveUpDistance = 0f;

        #endregion

        #region Private Fields

        private bool isFoldAnimationPlaying = false;
        private Vector3 card1OriginalPosition;
        private Vector3 card2OriginalPosition;
        private Quaternion card1OriginalRotation;
        private Quaternion card2OriginalRotation;
        private bool cardOriginalPositionsCached = false;

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns true if fold animation is currently playing.
        /// </summary>
        public bool IsFoldAnimationPlaying => isFoldAnimationPlaying;

        /// <summary>
        /// Returns true if the hole cards container is visible.
        /// </summary>
        public bool AreCardsVisible => holeCardsContainer != null && holeCardsContainer.activeSelf;

        /// <summary>
        /// Returns true if cards are currently raised for showdown highlight.
        /// </summary>
        public bool IsRaisedForShowdown { get; private set; }

        #endregion

        #region Public API

        /// <summary>
        /// Shows the player's hole cards.
        /// </summary>
        /// <param name="cards">The cards to display</param>
        /// <param name="showFaceUp">True to show card faces, false to show card back</param>
        public void ShowCards(List<Card> cards, bool showFaceUp)
        {
            if (holeCardsContainer == null)
            {
                Log.E("[SeatCardController] ShowCards FAILED - holeCardsContainer is NULL!");
                return;
            }

            // Fewer than two cards hides the seat instead of showing a half-filled hand.
            if (cards == null || cards.Count < 2)
            {
                Log.W("[SeatCardController] ShowCards - no valid cards, hiding");
                HideCards();
                return;
            }

            // Undoes any rotation, offset or fade left by a fold toss before the seat is reused;
            // this does nothing until the first fold has cached the positions.
            ResetCardPositions();
            holeCardsContainer.SetActive(true);

            if (showFaceUp)
            {
                SetCardSprite(card1Image, cards[0]);
                SetCardSprite(card2Image, cards[1]);
            }
            else
            {
                SetCardBackSprite(card1Image);
                SetCardBackSprite(card2Image);
            }

            // Clears the dimmed tint left by SetDimmed.
            if (card1Image != null) card1Image.color = Color.white;
            if (card2Image != null) card2Image.color = Color.white;
        }

        /// <summary>
        /// Hides the hole cards.
        /// </summary>
        public void HideCards()
        {
            if (holeCardsContainer != null)
            {
                holeCardsContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Sets the card dimmed state (for folded player).
        /// </summary>
        public void SetDimmed(bool dimmed)
        {
            // Halves the RGB values while keeping alpha at 1, so the cards stay fully opaque.
            var color = dimmed ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;

            if (card1Image != null) card1Image.color = color;
            if (card2Image != null) card2Image.color = color;
        }

        /// <summary>
        /// Plays the fold animation - cards toss to the left.
        /// </summary>
        public void PlayFoldAnimation()
        {
            if (holeCardsContainer == null)
            {
                return;
            }

            if (card1Image == null || card2Image == null)
            {
                return;
            }

            // A second fold while one is playing would restart the tween from mid-flight
            // positions.
            if (isFoldAnimationPlaying)
            {
                return;
            }

            isFoldAnimationPlaying = true;

            // The rest pose is cached on the first fold, before any tween moves the cards; later
            // calls keep that first pose.
            CacheCardOriginalPositions();
            ResetCardPositions();

            holeCardsContainer.SetActive(true);

            var card1RT = card1Image.GetComponent<RectTransform>();
            var card2RT = card2Image.GetComponent<RectTransform>();

            if (card1RT == null || card2RT == null)
            {
                isFoldAnimationPlaying = false;
                return;
            }

            // complete: true jumps any running tweens to their end, so the reset pose is not
            // overwritten by a leftover tween.
            card1RT.DOKill(complete: true);
            card2RT.DOKill(complete: true);

            card1Image.DOKill(complete: true);
            card2Image.DOKill(complete: true);

            // The move is added to the cached rest pose: with the defaults (150, 0), each card
            // ends 150 units to the left.
            var moveDirection = Vector3.left * foldMoveDistance + Vector3.up * foldMoveUpDistance;

            Vector3 card1EndPos = card1OriginalPosition + moveDirection;
            Vector3 card2EndPos = card2OriginalPosition + moveDirection;

            // 45 + 1*360 = 405 degrees, added to the current rotation by LocalAxisAdd; card 2
            // turns 0.8 of that (324 degrees) so the two cards separate.
            float card1EndRotation = foldRotationAngle + (foldSpinRotations * 360f);
            float card2EndRotation = foldRotationAngle + (foldSpinRotations * 360f);

            var card1Sequence = DOTween.Sequence();

            card1Sequence.Append(card1RT.DOLocalMove(card1EndPos, foldAnimationDuration).SetEase(Ease.OutQuad));
            card1Sequence.Join(card1RT.DOLocalRotate(new Vector3(0, 0, card1EndRotation), foldAnimationDuration, RotateMode.LocalAxisAdd).SetEase(Ease.OutQuad));
            card1Sequence.Join(card1Image.DOFade(0f, foldAnimationDuration * 1f).SetEase(Ease.InQuad));
            // Linking to the GameObject kills the tween when the seat is destroyed.
            card1Sequence.SetLink(gameObject).SetTarget(this);

            var card2Sequence = DOTween.Sequence();

            card2Sequence.Append(card2RT.DOLocalMove(card2EndPos, foldAnimationDuration).SetEase(Ease.OutQuad));
            card2Sequence.Join(card2RT.DOLocalRotate(new Vector3(0, 0, card2EndRotation* .8f), foldAnimationDuration, RotateMode.LocalAxisAdd).SetEase(Ease.OutQuad));
            card2Sequence.Join(card2Image.DOFade(0f, foldAnimationDuration * 1f).SetEase(Ease.InQuad));
            card2Sequence.SetLink(gameObject).SetTarget(this);

            // Only card1's sequence resets state; both sequences share the same duration, so card2
            // has finished by then as well.
            card1Sequence.OnComplete(() =>
            {
                if (holeCardsContainer != null)
                {
                    holeCardsContainer.SetActive(false);
                }
                ResetCardPositions();
                isFoldAnimationPlaying = false;
            });
        }

        /// <summary>
        /// Resets hole card positions to original state for reuse.
        /// </summary>
        public void ResetCardPositions()
        {
            if (!cardOriginalPositionsCached)
            {
                return;
            }

            if (card1Image != null)
            {
                var card1RT = card1Image.GetComponent<RectTransform>();
                if (card1RT != null)
                {
                    card1RT.localPosition = card1OriginalPosition;
                    card1RT.localRotation = card1OriginalRotation;
                }
                // Only alpha is restored, so a dimmed tint survives the reset.
                card1Image.color = new Color(card1Image.color.r, card1Image.color.g, card1Image.color.b, 1f);
            }

            if (card2Image != null)
            {
                var card2RT = card2Image.GetComponent<RectTransform>();
                if (card2RT != null)
                {
                    card2RT.localPosition = card2OriginalPosition;
                    card2RT.localRotation = card2OriginalRotation;
                }
                card2Image.color = new Color(card2Image.color.r, card2Image.color.g, card2Image.color.b, 1f);
            }
        }

        /// <summary>
        /// Resets state for new hand.
        /// </summary>
        public void ResetForNewHand()
        {
            // Stops any running fold sequences without firing their OnComplete.
            DOTween.Kill(this);
            ResetCardPositions();
            ResetCardsZOrder();
            // Cleared directly because the killed fold's OnComplete will not run.
            isFoldAnimationPlaying = false;
            HideCards();
        }

        /// <summary>
        /// Raises hole cards above the blur overlay for showdown.
        /// Sets high sort order on the hole cards Canvas so they render above blur.
        /// </summary>
        public void RaiseCardsToFront()
        {
            if (holeCardsContainer == null)
                return;

            // Avoid redundant calls
            if (IsRaisedForShowdown)
                return;

            // Add Canvas to hole cards container for sorting override
            var canvas = holeCardsContainer.GetComponent<Canvas>();
            if (canvas == null)
                canvas = holeCardsContainer.AddComponent<Canvas>();

            // The override is what lets this nested Canvas sort apart from its parent; without it,
            // sortingOrder has no effect.
            canvas.overrideSorting = true;

            // Blur is at 0, cards need to be higher.
            canvas.sortingOrder = 1;

            // Need GraphicRaycaster for UI elements under a Canvas to receive raycasts
            if (holeCardsContainer.GetComponent<GraphicRaycaster>() == null)
                holeCardsContainer.AddComponent<GraphicRaycaster>();

            IsRaisedForShowdown = true;
        }

        /// <summary>
        /// Resets hole cards to normal sort order after showdown.
        /// Disables Canvas sorting override to restore original stacking order.
        /// </summary>
        public void ResetCardsZOrder()
        {
            if (holeCardsContainer == null)
                return;

            // Only reset if we raised them
            if (!IsRaisedForShowdown)
                return;

            // Restore original sorting by disabling the Canvas override
            var canvas = holeCardsContainer.GetComponent<Canvas>();
            // The Canvas and GraphicRaycaster stay attached and are reused the next time the cards
            // are raised.
            if (canvas != null)
            {
                canvas.overrideSorting = false;
                canvas.sortingOrder = 0;
            }

            IsRaisedForShowdown = false;
        }

        #endregion

        #region Private Methods

        private void CacheCardOriginalPositions()
        {
            if (cardOriginalPositionsCached)
            {
                return;
            }

            if (card1Image != null)
            {
                var card1RT = card1Image.GetComponent<RectTransform>();
                if (card1RT != null)
                {
                    card1OriginalPosition = card1RT.localPosition;
                    card1OriginalRotation = card1RT.localRotation;
                }
            }

            if (card2Image != null)
            {
                var card2RT = card2Image.GetComponent<RectTransform>();
                if (card2RT != null)
                {
                    card2OriginalPosition = card2RT.localPosition;
                    card2OriginalRotation = card2RT.localRotation;
                }
            }

            cardOriginalPositionsCached = true;
        }

        private void SetCardSprite(Image cardImage, Card card)
        {
            if (cardImage == null || cardSpriteDatabase == null)
            {
                return;
            }

            var sprite = cardSpriteDatabase.GetSprite(card);
            if (sprite != null)
            {
                cardImage.sprite = sprite;
            }
            else
            {
                Log.W($"[SeatCardController] Card sprite not found: {card.GetSpriteKey()}");
            }
        }

        private void SetCardBackSprite(Image cardImage)
        {
            if (cardImage == null || cardSpriteDatabase == null)
            {
                return;
            }

            // Always uses card back 1.
            var cardBack = cardSpriteDatabase.GetCardBack(1);
            if (cardBack != null)
            {
                cardImage.sprite = cardBack;
            }
        }

        #endregion
    }
}
