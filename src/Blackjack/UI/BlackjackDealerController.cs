using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.Core;
using LorlaVo.Blackjack.Audio;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Controller for the dealer's hand display
    /// Manages dealer card slots, hole card reveal logic, and hand value display
    /// </summary>
    public class BlackjackDealerController : MonoBehaviour
    {
        [Header("Card Display")]
        [SerializeField] private Transform cardContainer;
        [SerializeField] private BlackjackCardController[] cardSlots = new BlackjackCardController[10]; // Pre-created card slots

        [SerializeField] private float cardSpacing = -60f;

        [Header("Dealer Info")]
        [SerializeField] private TextMeshProUGUI dealerNameLabel;
        [SerializeField] private Image dealerAvatar;

        [Header("Hand Value Display")]
        [SerializeField] private GameObject handValueContainer;
        [SerializeField] private TextMeshProUGUI handValueLabel;
        [SerializeField] private Image handValueBackground;

        [Header("Visual Settings")]
        [SerializeField] private Color normalValueColor = Color.white;
        [SerializeField] private Color bustColor = Color.red;
        [SerializeField] private Color blackjackColor = new Color(1f, 0.84f, 0f); // Gold

        [Header("Timing/Suspense")]
        [SerializeField] private float holeCardRevealDelay = 1.0f; // Delay before revealing hole card for suspense
        [SerializeField] private float dealerHitDelay = 0.8f; // Delay before dealer hits
        [SerializeField] private float cardFlipDuration = 0.5f; // Duration of card flip animation (should match BlackjackCardController)
        [SerializeField] private float finalOutcomeDelay = 0.5f; // Final pause before announcing winner

        [Header("Audio")]
        [SerializeField] private BlackjackAudioController audioController;

        // Internal State
        private List<Card> dealerHand = new List<Card>();
        private int cardCount = 0;
        private Queue<Card> pendingDealerHits = new Queue<Card>(); // Queue of cards waiting to be dealt
        private bool holeCardRevealed = false;

        // Animation tracking
        private bool isRevealingHoleCard = false;
        private float holeCardRevealStartTime = 0f;
        private Coroutine revealCoroutine;
        private int pendingCardAnimations = 0; // Track number of pending card animations
        private bool isDealerTurnActive = false; // Don't check completion until dealer turn starts
        private bool dealerTurnComplete = false; // Set to true when EndDealerTurn is called
        private Coroutine finalDelayCoroutine = null; // Track final delay coroutine to prevent multiple starts
        private bool isProcessingDealerHit = false; // Track if we're currently processing a dealer hit coroutine

        /// <summary>Event fired when all dealer animations are complete (cards + final delay)</summary>
        public event System.Action OnAllAnimationsComplete;

        void Awake()
        {
            if (dealerNameLabel != null)
            {
                dealerNameLabel.text = "DEALER";
            }

            ClearHand();
        }

        /// <summary>
        /// Set the entire dealer hand (with hole card handling)
        /// </summary>
        public void SetHand(List<Card> cards, bool forceHoleCardHidden = false)
        {
            // The list is copied, so later changes to the caller's list do not change the hand
            // shown here.
            dealerHand = new List<Card>(cards);
            cardCount = cards.Count;
            holeCardRevealed = false;

            // Hide the second card when requested and the dealer has 2+ cards
            if (forceHoleCardHidden && dealerHand.Count > 1)
            {
                // Card is copied out, changed and stored back. This assumes Card is a value type;
                // setting the field on the indexer result directly would not compile.
                Card card = dealerHand[1];
                card.hidden = true;
                dealerHand[1] = card;
            }

            // Check if hand actually has a hidden card
            bool hasHiddenCard = false;
            foreach (Card card in dealerHand)
            {
                if (card.hidden)
                {
                    hasHiddenCard = true;
                    break;
                }
            }

            // If no hidden cards at all, mark as revealed
            if (!hasHiddenCard)
            {
                // With no face-down card, the full total is shown at once instead of only the up
                // card's value.
                holeCardRevealed = true;
            }

            DisplayCards();
            UpdateHandValue();
        }

        /// <summary>
        /// Update dealer's hand data for dealer's turn without re-setting cards
        /// This preserves the hole card state
        /// </summary>
        public void UpdateHandDataForDealerTurn(List<Card> cards)
        {
            dealerHand = new List<Card>(cards);
            cardCount = cards.Count;

            // CRITICAL: Force hole card (index 1) to remain hidden using BlackjackCardController flag
            if (dealerHand.Count > 1 && cardSlots.Length > 1 && cardSlots[1] != null)
            {
                Card dealerCard = dealerHand[1];
                dealerCard.hidden = true;
                dealerHand[1] = dealerCard;
                cardSlots[1].SetCard(dealerCard); // Ensure card controller is in hide state
            }

            holeCardRevealed = false;
        }

        /// <summary>
        /// Add a single card to the dealer's hand
        /// Queues the card and processes animation sequentially
        /// </summary>
        public void AddCard(Card card)
        {
            // Track that we have a pending card animation
            pendingCardAnimations++;

            // Add card to shared queue for sequential processing
            pendingDealerHits.Enqueue(card);

            // Only start processing if not already running
            if (!isProcessingDealerHit)
            {
                StartCoroutine(ProcessDealerHitQueue());
            }
        }

        private IEnumerator ProcessDealerHitQueue()
        {
            isProcessingDealerHit = true;

            while (pendingDealerHits.Count > 0)
            {
                Card card = pendingDealerHits.Dequeue();
                // Waiting on the inner coroutine deals each card fully (delay, flip, total) before
                // the next card starts.
                yield return StartCoroutine(AddCardWithDelay(card));
            }

            isProcessingDealerHit = false;
            CheckAllAnimationsComplete();
        }

        private IEnumerator AddCardWithDelay(Card card)
        {
            // Only wait for hole card completion if we're currently revealing it
            if (isRevealingHoleCard)
            {
                // Calculate how much of the hole card reveal time has elapsed
                float elapsedTime = Time.time - holeCardRevealStartTime;
                float totalHoleCardTime = GetTotalHoleCardRevealTime();
                // Only the unused part of the reveal budget is waited. For example, with the
                // defaults the budget is 1.0 + 0.5 + 0.5 = 2.0 s; a hit queued 1.2 s into the
                // reveal waits 0.8 s and then dealerHitDelay.
                float remainingTime = totalHoleCardTime - elapsedTime;

                // Only wait for the REMAINING time, not the full time
                if (remainingTime > 0f)
                {
                    yield return new WaitForSeconds(remainingTime);
                }

                // Note: holeCardRevealed and card state are set after delay in RevealHoleCardWithDelay
            }

            // Now apply the dealing delay (even if hole card wasn't revealed)
            yield return new WaitForSeconds(dealerHitDelay);

            // Deal the new card face down first
            Card hiddenCard = card;
            hiddenCard.hidden = true;

            // Add card to hand
            dealerHand.Add(hiddenCard);
            cardCount = dealerHand.Count;

            // Play card deal sound
            if (audioController != null)
            {
                audioController.PlayCardDeal();
            }

            // Update the appropriate card slot
            if (cardCount <= cardSlots.Length)
            {
                // The card is placed face down first, so RevealCard below has something to flip.
                cardSlots[cardCount - 1].SetCard(hiddenCard);
            }

            // Wait a beat for card to settle before flip
            yield return new WaitForSeconds(0.3f);

            // Flip the card
            Card visibleCard = card;
            visibleCard.hidden = false;
            dealerHand[cardCount - 1] = visibleCard;

            // Play card flip sound
            if (audioController != null)
            {
                audioController.PlayCardFlip();
            }

            // Reveal the card with animation
            if (cardCount <= cardSlots.Length)
            {
                cardSlots[cardCount - 1].RevealCard();
            }

            // Wait for flip animation + delay before updating the total
            yield return new WaitForSeconds(cardFlipDuration + 0.15f);

            UpdateHandValue();

            // Decrement pending animation counter
            pendingCardAnimations--;
            CheckAllAnimationsComplete();
        }

        /// <summary>
        /// Reveal the hole card (dealer's second card) with timing and audio
        /// </summary>
        public void RevealHoleCard()
        {
            if (holeCardRevealed)
                return; // Already revealed

            // DON'T reveal yet - just mark that we're about to reveal after delay

            // Track that we're revealing the hole card now
            isRevealingHoleCard = true;
            // AddCardWithDelay uses this start time to work out how much of the reveal is still
            // left to wait.
            holeCardRevealStartTime = Time.time;

            // Track that we have a pending hole card animation
            pendingCardAnimations++;

            // Start delayed reveal
            if (revealCoroutine != null)
            {
                StopCoroutine(revealCoroutine);
                pendingCardAnimations--; // The stopped reveal will not count itself down
            }
            revealCoroutine = StartCoroutine(RevealHoleCardWithDelay());
        }

        /// <summary>
        /// Get the total time needed for hole card reveal animation
        /// </summary>
        public float GetTotalHoleCardRevealTime()
        {
            // This must match the waits in RevealHoleCardWithDelay, which are holeCardRevealDelay,
            // then the flip plus 0.15 s. The extra 0.5 s here is longer than that 0.15 s, so
            // queued hits start slightly after the total appears.
            return holeCardRevealDelay + cardFlipDuration + 0.5f; // 0.5f for final display before Total
        }

        private IEnumerator RevealHoleCardWithDelay()
        {
            // Wait before revealing (suspense)
            yield return new WaitForSeconds(holeCardRevealDelay);

            // Find the hidden hole card and show it
            bool cardWasRevealed = false;
            for (int i = 0; i < dealerHand.Count; i++)
            {
                // The first hidden card is revealed, whatever its index, not always slot 1.
                if (dealerHand[i].hidden)
                {
                    cardWasRevealed = true;

                    // Update card data
                    Card card = dealerHand[i];
                    card.hidden = false;
                    dealerHand[i] = card;

                    // Play card flip sound
                    if (audioController != null)
                    {
                        audioController.PlayCardFlip();
                    }

                    // Update card display with animation
                    if (i < cardSlots.Length && cardSlots[i] != null)
                    {
                        cardSlots[i].RevealCard(); // Revealing card
                    }
                    else
                    {
                        Log.E($"[BlackjackDealerController] CardSlot {i} is null or out of range!");
                    }
                    break; // Only reveal one card
                }
            }

            if (!cardWasRevealed)
            {
                Log.W("[BlackjackDealerController] No hidden card found in dealer hand!");
            }

            // Mark as revealed
            holeCardRevealed = true;

            // Wait for flip animation + delay before updating the total
            yield return new WaitForSeconds(cardFlipDuration + 0.15f);

            UpdateHandValue();

            // Clear reveal state
            isRevealingHoleCard = false;
            revealCoroutine = null;

            // Decrement pending animation counter
            pendingCardAnimations--;
            CheckAllAnimationsComplete();
        }

        /// <summary>
        /// Start dealer turn - enables completion checking
        /// </summary>
        public void StartDealerTurn()
        {
            isDealerTurnActive = true;
            dealerTurnComplete = false;
        }

        /// <summary>
        /// Mark dealer turn as complete - this triggers the final delay coroutine
        /// But animations may still be playing, so we need to wait
        /// </summary>
        public void EndDealerTurn()
        {
            dealerTurnComplete = true;
            CheckAllAnimationsComplete();
        }

        private void CheckAllAnimationsComplete()
        {
            bool animationsComplete = (pendingCardAnimations <= 0 &&
                                       !isRevealingHoleCard &&
                                       !isProcessingDealerHit &&
                                       pendingDealerHits.Count == 0);
            // Before StartDealerTurn is called, the turn counts as done, so animations that finish
            // outside the dealer's turn still fire the completion event.
            bool turnComplete = dealerTurnComplete || !isDealerTurnActive;

            if (animationsComplete && turnComplete)
            {
                // Reset the counter to prevent negative values
                pendingCardAnimations = 0;

                // Only start the final delay coroutine once (prevent race conditions)
                if (finalDelayCoroutine == null)
                {
                    // Only one final delay can run at a time. It is cleared inside
                    // FinalDelayBeforeOutcomes just before the event fires.
                    finalDelayCoroutine = StartCoroutine(FinalDelayBeforeOutcomes());
                }
            }
        }

        /// <summary>
        /// Final delay before outcomes are announced - adds suspense
        /// </summary>
        private IEnumerator FinalDelayBeforeOutcomes()
        {
            // Final pause before announcing the winner (fixed delay, not affected by animation speed)
            yield return new WaitForSeconds(finalOutcomeDelay);

            // Reset state
            isDealerTurnActive = false;
            dealerTurnComplete = false;
            finalDelayCoroutine = null; // Allow new coroutine after this one completes

            // All animations complete - notify listeners
            OnAllAnimationsComplete?.Invoke();
        }

        /// <summary>
        /// Check if any animations are currently playing.
        /// Includes final delay to match the animation budget.
        /// </summary>
        public bool IsAnimating()
        {
            // This stays true through the final delay, until FinalDelayBeforeOutcomes clears the
            // turn flag.
            return isDealerTurnActive || pendingCardAnimations > 0 || isRevealingHoleCard || isProcessingDealerHit || pendingDealerHits.Count > 0 || finalDelayCoroutine != null;
        }

        /// <summary>
        /// Display all cards at their positions (using CardSlots)
        /// </summary>
        private void DisplayCards()
        {
            for (int i = 0; i < cardSlots.Length; i++)
            {
                if (i < dealerHand.Count)
                {
                    // Set card data (CardSlot handles its own positioning via prefab)
                    cardSlots[i].SetCard(dealerHand[i]);
                }
                else
                {
                    // Clear unused slots
                    cardSlots[i].Clear();
                }
            }
        }

        /// <summary>
        /// Position a card with horizontal offset
        /// </summary>
        private void PositionCard(RectTransform cardRect, int index)
        {
            Vector2 offset = new Vector2(index * cardSpacing, 0);
            cardRect.anchoredPosition = offset;
        }

        /// <summary>
        /// Update hand value display
        /// </summary>
        private void UpdateHandValue()
        {
            if (handValueLabel == null)
                return;

            int value = BlackjackHandEvaluator.CalculateHandValue(dealerHand);

            // After hole card is revealed, show valued dealer hand
            if (holeCardRevealed)
            {
                // Normal dealer hand display after hole card is revealed
                handValueLabel.text = BlackjackHandEvaluator.GetHandValueDisplay(dealerHand);

                // Set color based on hand status
                if (handValueBackground != null)
                {
                    // Bust is checked before blackjack, so a hand over 21 always shows the bust
                    // colour.
                    if (value > 21)
                    {
                        handValueBackground.color = bustColor;
                    }
                    else if (BlackjackHandEvaluator.IsBlackjack(dealerHand))
                    {
                        handValueBackground.color = blackjackColor;
                    }
                    else
                    {
                        handValueBackground.color = normalValueColor;
                    }
                }
            }
            else
            {
                // Before hole card revealed, show only the face-up card value
                if (dealerHand.Count > 0 && !dealerHand[0].hidden)
                {
                    // Show the face-up card value (raw value, not hand total)
                    handValueLabel.text = $"{dealerHand[0].GetValue()}";
                }
                else
                {
                    handValueLabel.text = "?";
                }

                // Use normal color before reveal
                if (handValueBackground != null)
                {
                    handValueBackground.color = normalValueColor;
                }
            }

            // Show or hide the container
            if (handValueContainer != null)
            {
                handValueContainer.SetActive(dealerHand.Count > 0);
            }
        }

        /// <summary>
        /// Clear the dealer's hand
        /// </summary>
        public void ClearHand()
        {
            dealerHand.Clear();
            cardCount = 0;
            holeCardRevealed = false;
            // Queued cards are dropped and running deal and reveal coroutines are stopped, so
            // nothing from the old hand is added after the clear.
            StopAllCoroutines();
            revealCoroutine = null;
            isRevealingHoleCard = false;
            pendingCardAnimations = 0;
            if (finalDelayCoroutine != null)
            {
                finalDelayCoroutine = StartCoroutine(FinalDelayBeforeOutcomes());
            }
            pendingDealerHits.Clear(); // Clear any queued hits
            isProcessingDealerHit = false; // Reset coroutine guard

            // Clear all card slots
            foreach (BlackjackCardController cardSlot in cardSlots)
            {
                if (cardSlot != null)
                {
                    cardSlot.Clear();
                }
            }

            if (handValueContainer != null)
            {
                handValueContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Set dealer name (can be customized per dealer personality)
        /// </summary>
        public void SetDealerName(string name)
        {
            if (dealerNameLabel != null)
            {
                dealerNameLabel.text = name;
            }
        }

        /// <summary>
        /// Get current hand (read-only)
        /// </summary>
        public List<Card> GetHand()
        {
            // This returns the live list. A caller that changes it changes the dealer's hand
            // directly.
            return dealerHand;
        }

        /// <summary>
        /// Get hand value
        /// </summary>
        public int GetHandValue()
        {
            return BlackjackHandEvaluator.CalculateHandValue(dealerHand);
        }

        /// <summary>
        /// Check if hand is blackjack
        /// </summary>
        public bool HasBlackjack()
        {
            return BlackjackHandEvaluator.IsBlackjack(dealerHand);
        }

        /// <summary>
        /// Check if hand is bust
        /// </summary>
        public bool IsBust()
        {
            return BlackjackHandEvaluator.IsBust(dealerHand);
        }
    }
}
