/*
 * Shows up to five community card images for a poker table and keeps them in step with whichever
 * state manager is present: a ClientGameStateManager passed to Initialize, or otherwise the
 * SNGGameStateManager singleton. Card-update events go through ProcessCommunityCards, which
 * animates only the cards beyond those already shown; each one fades and scales in face-down, then
 * flips to its face. Table-state events redraw without animation, and only when the card count
 * differs. The scale, colour and anchored position of each image are captured so they can be
 * restored between deals. currentCards is shared by both event paths, and a new hand clears the
 * images and stops any running animation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Poker.Data;
using LorlaVo.Managers;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.SNG;
using LorlaVo.Data;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controller for community cards display in poker
    /// Handles showing flop, turn, and river cards
    /// </summary>
    public class PokerCommunityCardsController : MonoBehaviour
    {
        [Header("Card Images")]
        [SerializeField] private Image[] cardImages = new Image[5]; // 0-2: Flop, 3: Turn, 4: River

        [Header("Card Sprites")]
        [SerializeField] private CardSpriteDatabase cardSpriteDatabase;

        [Header("In-Place Animation Settings")]
        [Tooltip("Initial scale when card appears (0.8 = slight pop-in effect, 1 = no scale change)")]
        [SerializeField, Range(0f, 1f)] private float initialScale = 0.8f;
        [Header("Animation Settings")]
        [SerializeField] private float cardDealDuration = 0.3f;
        /// <summary>
        /// The wait runs after every dealt card, including the last, so the completion event comes
        /// that much later.
        /// </summary>
        [SerializeField] private float cardDealDelay = 0.15f;
        /// <summary>
        /// Total flip time, split evenly between the shrink half and the grow half.
        /// </summary>
        [SerializeField] private float cardFlipDuration = 0.2f;
        [SerializeField] private AnimationCurve dealCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        // Reference to game state manager and cards
        private List<Card> currentCards = new List<Card>();
        private ClientGameStateManager gameStateManager;
        /// <summary>
        /// Lets OnEnable skip capture and clear once Initialize or an earlier OnEnable has done
        /// them.
        /// </summary>
        private bool isInitialized = false;
        private bool isAnimating = false;

        // SNG support
        private List<Card> sngCommunityCards = new List<Card>();
        
        // Store initial anchored positions to avoid accumulation across deals
        private Vector2[] initialCardAnchoredPositions;
        /// <summary>
        /// Restored by ClearCards so a card interrupted mid-animation does not keep a partial scale
        /// or alpha.
        /// </summary>
        private Vector3[] initialCardScales;
        private Color[] initialCardColors;
        
        /// <summary>
        /// Initialize the controller with game state manager
        /// </summary>
        public void Initialize(ClientGameStateManager stateManager = null)
        {
            // A null manager is allowed; the handlers then fall back to the SNG singleton.
            gameStateManager = stateManager;
            
            // Capture first so that ClearCards has scales and colours to restore.
            CaptureInitialPositions();
            
            ClearCards();
            isInitialized = true;
            // SubscribeToEvents unsubscribes first, so calling it after OnEnable leaves a single
            // handler per event.
            SubscribeToEvents();
        }

        private void OnEnable()
        {
            if (!isInitialized)
            {
                CaptureInitialPositions();
                ClearCards();
                isInitialized = true;
            }
            
            // Runs on every enable and pairs with the unsubscribe in OnDisable.
            SubscribeToEvents();
        }
        
        private void CaptureInitialPositions()
        {
            // The arrays are rebuilt on each call, replacing earlier values; entries for null
            // images keep default values.
            initialCardAnchoredPositions = new Vector2[cardImages.Length];
            initialCardScales = new Vector3[cardImages.Length];
            initialCardColors = new Color[cardImages.Length];
            for (int i = 0; i < cardImages.Length; i++)
            {
                if (cardImages[i] != null)
                {
                    initialCardAnchoredPositions[i] = cardImages[i].rectTransform.anchoredPosition;
                    initialCardScales[i] = cardImages[i].rectTransform.localScale;
                    initialCardColors[i] = cardImages[i].color;
                }
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            // Removing before adding keeps repeated calls from stacking duplicate handlers.
            UnsubscribeFromEvents();
            
            // With no EventBus nothing is subscribed, and there is no retry until the next enable
            // or Initialize.
            if (EventBus.Instance == null) return;

            EventBus.Instance.OnCommunityCardsUpdated += HandleCommunityCardsUpdated;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
        }

        private void UnsubscribeFromEvents()
        {
            if (EventBus.Instance == null) return;

            EventBus.Instance.OnCommunityCardsUpdated -= HandleCommunityCardsUpdated;
            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
        }

        /// <summary>
        /// The event payload is not used; the cards and phase are read from the state manager
        /// instead.
        /// </summary>
        private void HandleCommunityCardsUpdated(List<Dictionary<string, object>> cardsData)
        {
            List<Card> communityCards = null;
            string phase = "unknown";
            
            // Try simple state manager first
            if (gameStateManager != null)
            {
                // The injected manager takes priority over the SNG singleton, and the ?? keeps the
                // list non-null.
                communityCards = gameStateManager.CurrentTableState.communityCards ?? new List<Card>();
                phase = gameStateManager.CurrentTableState.gamePhase;
            }
            // Try SNG state manager
            else if (SNGGameStateManager.Instance != null)
            {
                var sngManager = SNGGameStateManager.Instance;
                communityCards = sngManager.CurrentTableState.communityCards ?? new List<Card>();
                phase = sngManager.CurrentTableState.gamePhase;
            }

            // Because of the ?? fallbacks, this is reached only when neither manager exists.
            if (communityCards == null)
            {
                Utilities.Log.W("[PokerCommunityCardsController] No state manager available for community cards");
                return;
            }

            // Process cards directly from what we know
            ProcessCommunityCards(communityCards, phase);
        }

        /// <summary>
        /// Beyond the null check, tableData is not used; the cards come from the state manager.
        /// </summary>
        private void HandleTableStateUpdated(Dictionary<string, object> tableData)
        {
            if (tableData == null) return;

            // Try simple state manager first
            List<Card> communityCards = null;
            if (gameStateManager != null)
            {
                communityCards = gameStateManager.CurrentTableState.communityCards;
            }
            // Try SNG state manager
            else if (SNGGameStateManager.Instance != null)
            {
                communityCards = SNGGameStateManager.Instance.CurrentTableState.communityCards;
            }
            
            if (communityCards == null)
            {
                communityCards = new List<Card>();
            }

            // Only counts are compared, so a same-sized list with different cards is not redrawn.
            // For example, with 3 shown and 4 in state, all 4 snap in without animation, and
            // ClearCards stops any running deal. If this event arrives first, a later card update
            // sees equal counts and does not animate.
            if (communityCards.Count != currentCards.Count)
            {
                if (communityCards.Count > 0)
                {
                    SetCardsImmediate(communityCards);
                }
                else
                {
                    ClearCards();
                }
            }
        }

        private void ProcessCommunityCards(List<Card> newCards, string phase)
        {
            // When the new count is less than or equal to the old count, nothing is animated or
            // hidden here; only currentCards is replaced.
            int oldCount = currentCards.Count;
            int newCount = newCards.Count;

            // If we have new cards, animate them
            if (newCount > oldCount)
            {
                var cardsToAnimate = new List<Card>();
                // For example, with old 3 and new 4, only newCards[3] (the turn) is animated,
                // starting at slot 3.
                for (int i = oldCount; i < newCount; i++)
                {
                    cardsToAnimate.Add(newCards[i]);
                }

                // A second call while a deal is running starts another coroutine that runs
                // alongside the first.
                StartCoroutine(DealCardsAnimation(cardsToAnimate, oldCount, phase));
            }

            // This is updated before the animation finishes, so later count comparisons already
            // see the new cards.
            currentCards = new List<Card>(newCards);
        }

        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            ClearCards();
        }

        /// <summary>
        /// Clear all community cards
        /// </summary>
        public void ClearCards()
        {
            // This also halts nested DealSingleCard and FlipCard coroutines, so isAnimating is
            // reset here and no completion event fires.
            StopAllCoroutines();
            isAnimating = false;
            
            currentCards.Clear();
            
            // Hide all card images
            for (int i = 0; i < cardImages.Length; i++)
            {
                if (cardImages[i] != null)
                {
                    // Scales are only available after CaptureInitialPositions. The colour array is
                    // created alongside them, so the same guard covers both.
                    if (initialCardScales != null && i < initialCardScales.Length)
                    {
                        cardImages[i].rectTransform.localScale = initialCardScales[i];
                        cardImages[i].color = initialCardColors[i];
                    }
                    // The anchored position is not reset here; DealSingleCard restores it when a
                    // card is next dealt.
                    cardImages[i].gameObject.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Set cards immediately without animation (for reconnection state restoration)
        /// </summary>
        public void SetCardsImmediate(List<Card> cards)
        {
            // Clearing first stops any deal animation and hides slots that the new list does not
            // reach.
            ClearCards();
            // The list is copied so later changes to the caller's list do not affect what is
            // tracked as shown.
            currentCards = new List<Card>(cards ?? new List<Card>());
            
            for (int i = 0; i < currentCards.Count && i < cardImages.Length; i++)
            {
                ShowCard(i, currentCards[i]);
            }
        }
        
        /// <summary>
        /// Check if currently animating
        /// </summary>
        public bool IsAnimating => isAnimating;

        /// <summary>
        /// Animate dealing cards in place (no movement, just scale/fade effect)
        /// </summary>
        private IEnumerator DealCardsAnimation(List<Card> cards, int startIndex, string phase)
        {
            // Cleared at the end or by ClearCards if the coroutine is stopped.
            isAnimating = true;

            for (int i = 0; i < cards.Count; i++)
            {
                int cardIndex = startIndex + i;
                // Cards that would land past the last slot are dropped.
                if (cardIndex >= cardImages.Length) break;

                // Animate this card in place
                yield return StartCoroutine(DealSingleCard(cardIndex, cards[i]));

                // Wait after each card
                yield return new WaitForSeconds(cardDealDelay);
            }

            // Reached only if the coroutine was not stopped. Completion is then reported under
            // "community_cards" with -1.
            isAnimating = false;
            
            // Trigger queue event
            EventBus.Instance?.TriggerUIAnimationCompleted("community_cards", -1);
        }

        /// <summary>
        /// Deal a single card - fade in + pop scale effect, NO movement
        /// </summary>
        private IEnumerator DealSingleCard(int index, Card card)
        {
            // A missing slot ends this card's coroutine at once, and the deal loop then moves on
            // to its delay.
            if (index >= cardImages.Length || cardImages[index] == null) yield break;

            var cardImage = cardImages[index];
            var cardRect = cardImage.rectTransform;
            
            // Reset position to initial to prevent accumulation across rounds
            if (initialCardAnchoredPositions != null && index < initialCardAnchoredPositions.Length)
            {
                // Resets position, since nothing else in this class moves the card.
                cardRect.anchoredPosition = initialCardAnchoredPositions[index];
            }
            
            // Setup initial state - card back with slight scale and invisible
            cardImage.gameObject.SetActive(true);
            // The back is set before the card becomes visible, so its face is not seen until the
            // flip.
            SetCardBackSprite(index);
            
            // Start slightly scaled down and invisible
            var originalScale = cardRect.localScale;
            // The card starts from its current scale, which ClearCards normally resets to the
            // captured value.
            cardRect.localScale = originalScale * initialScale;
            
            var originalColor = cardImage.color;
            // Alpha starts at 0 while the RGB values of the current colour are kept.
            cardImage.color = new Color(originalColor.r, originalColor.g, originalColor.b, 0f);

            // Fade in + scale to full size (pop-in effect)
            float elapsed = 0f;
            // A zero or negative duration skips the loop, and the card jumps straight to its final
            // state.
            while (elapsed < cardDealDuration)
            {
                elapsed += Time.deltaTime;
                // On the last frame elapsed can overshoot the duration, and the exact end values
                // are set after the loop.
                float t = dealCurve.Evaluate(elapsed / cardDealDuration);
                
                // Scale from initial scale to full size (1.0)
                float scale = Mathf.Lerp(initialScale, 1f, t);
                cardRect.localScale = originalScale * scale;
                
                // Fade in alpha
                cardImage.color = new Color(originalColor.r, originalColor.g, originalColor.b, t);
                
                yield return null;
            }

            // Ensure final state
            cardRect.localScale = originalScale;
            // Restores the colour exactly, including alpha, after curve-driven fading.
            cardImage.color = originalColor;

            // Flip card (scale X to 0, change sprite, scale back)
            yield return StartCoroutine(FlipCard(index, card));
        }

        /// <summary>
        /// Flip card in place using scale transformation
        /// </summary>
        private IEnumerator FlipCard(int index, Card card)
        {
            if (index >= cardImages.Length || cardImages[index] == null) yield break;

            var cardImage = cardImages[index];
            var rectTransform = cardImage.rectTransform;
            
            float elapsed = 0f;
            // X is driven between an absolute 1 and 0, while Y and Z keep their starting values.
            Vector3 startScale = rectTransform.localScale;
            
            // First half: scale X from 1 to 0
            while (elapsed < cardFlipDuration / 2)
            {
                elapsed += Time.deltaTime;
                // For example, with a 0.2 s flip, each half lasts 0.1 s, so t reaches 1 after
                // about 0.1 s.
                float t = elapsed / (cardFlipDuration / 2);
                
                float scaleX = Mathf.Lerp(1f, 0f, t);
                rectTransform.localScale = new Vector3(scaleX, startScale.y, startScale.z);
                
                yield return null;
            }

            // Change sprite at 90 degrees
            SetCardFaceSprite(index, card);
            
            // Second half: scale X from 0 to 1
            elapsed = 0f;
            while (elapsed < cardFlipDuration / 2)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / (cardFlipDuration / 2);
                
                float scaleX = Mathf.Lerp(0f, 1f, t);
                rectTransform.localScale = new Vector3(scaleX, startScale.y, startScale.z);
                
                yield return null;
            }

            // Ensure final scale
            rectTransform.localScale = startScale;
        }

        /// <summary>
        /// Show a card immediately without animation
        /// </summary>
        private void ShowCard(int index, Card card)
        {
            // Used for immediate restores; scale and colour are whatever ClearCards last reset
            // them to.
            if (index >= cardImages.Length || cardImages[index] == null) return;

            var cardImage = cardImages[index];
            cardImage.gameObject.SetActive(true);
            SetCardFaceSprite(index, card);
        }

        /// <summary>
        /// Set card face sprite using the card sprite database
        /// </summary>
        private void SetCardFaceSprite(int index, Card card)
        {
            // Without a database, the method returns silently and the image keeps its current
            // sprite.
            if (index >= cardImages.Length || cardImages[index] == null || cardSpriteDatabase == null) return;

            var cardImage = cardImages[index];
            var sprite = cardSpriteDatabase.GetSprite(card);
            if (sprite != null)
            {
                cardImage.sprite = sprite;
            }
            else
            {
                // When the lookup fails, the previous sprite stays visible, and a warning is
                // logged with the card's key.
                Utilities.Log.W($"[PokerCommunityCardsController] Card sprite not found: {card.GetSpriteKey()}");
            }
        }

        /// <summary>
        /// Set card back sprite for face-down cards
        /// </summary>
        private void SetCardBackSprite(int index)
        {
            if (index >= cardImages.Length || cardImages[index] == null || cardSpriteDatabase == null) return;

            var cardImage = cardImages[index];
            var sprite = cardSpriteDatabase.GetCardBack(1);
            // A missing back sprite is skipped silently, leaving whatever sprite was there.
            if (sprite != null)
            {
                cardImage.sprite = sprite;
            }
        }
    }
}
