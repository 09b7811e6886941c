/*
 * Drives the on-screen view of one blackjack seat: its cards, running hand value, bet chips,
 * streak badge, highlight border, result text and the box sprite that reflects the seat's state.
 * Callers push data in through SetHand or AddCard, SetBet or UpdateBetDisplay, SetStreak,
 * SetActive and ShowOutcome. The component keeps the hand list, bet and streak count so later
 * calls can reuse them; ShowOutcome, for example, prints the stored bet as the loss and picks the
 * streak sprite from the stored count. ClearHand, ClearBet, HideOutcome and Reset return parts of
 * the view to empty. The box state after HideOutcome or Reset depends on whether a bet is still
 * stored, so the order of ClearBet and those calls changes the result.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.Core;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack.UI
{
    public class BlackjackHandController : MonoBehaviour
    {
        [Header("Hand Configuration")]
        [SerializeField] private int handIndex = 0;
        
        [Header("Hand Info Display")]
        [SerializeField] private GameObject handInfo;
        [SerializeField] private TextMeshProUGUI handInfoText;
        
        [Header("Card Display")]
        [SerializeField] private Transform cardContainer;
        /// <summary>
        /// Pre-placed card views filled in order, so card i goes to slot i. With the default ten
        /// slots, cards past the tenth still count toward the hand value but are not drawn.
        /// </summary>
        [SerializeField] private BlackjackCardController[] cardSlots = new BlackjackCardController[10];
        [SerializeField] private float cardSpacing = -60f;
        
        [Header("Bet Display")]
        [SerializeField] private GameObject betArea;
        [SerializeField] private TextMeshProUGUI betAmountLabel;
        [Header("Hand Value Display")]
        [SerializeField] private GameObject handValueContainer;
        [SerializeField] private TextMeshProUGUI handValueLabel;
        [SerializeField] private Image handValueBackground;
        
        [Header("Streak Display")]
        [SerializeField] private BlackjackStreakController streakController;
        
        [Header("Outcome Display")]
        [SerializeField] private GameObject outcomePanel;
        [SerializeField] private TextMeshProUGUI outcomeLabel;
        [SerializeField] private TextMeshProUGUI payoutLabel;
        
        [Header("Chip Display")]
        [SerializeField] private ChipStackDisplay chipStackDisplayComponent;
        
        /// <summary>
        /// Simple chip icons, lit from the start of the array; GetChipCount decides how many, from
        /// zero up to five.
        /// </summary>
        [SerializeField] private Image[] chipImages = new Image[5];
        
        [Header("Additional UI Elements to Hide")]
        [SerializeField] private GameObject chipStackDisplay;
        [SerializeField] private GameObject playerScore;
        [SerializeField] private GameObject multiplierLabel;
        [SerializeField] private GameObject betAmountDisplay;
        
        [Header("Highlight")]
        [SerializeField] private Image highlightBorder;
        [SerializeField] private Color activeColor = Color.yellow;
        /// <summary>
        /// The alpha of this color is also the alpha the border settles at when the seat is
        /// deselected.
        /// </summary>
        [SerializeField] private Color inactiveColor = new Color(1f, 1f, 1f, 0.3f);
        
        [Header("Box State Sprites")]
        [SerializeField] private Image boxImage;
        [SerializeField] private Sprite boxNotInUseSprite;
        [SerializeField] private Sprite boxUnselectedSprite;
        [SerializeField] private Sprite boxSelectedSprite;
        [SerializeField] private Sprite boxWinSprite;
        [SerializeField] private Sprite boxBlackjackSprite;
        [SerializeField] private Sprite boxLoseSprite;
        [SerializeField] private Sprite boxPushSprite;
        [SerializeField] private Sprite boxStreakSprite;
        
        // State colors
        private static readonly Color WinColor = new Color(0.024f, 0.631f, 0.482f); // #06a17b - Teal
        private static readonly Color TieColor = new Color(0.933f, 0.773f, 0.251f); // #eec540 - Yellow
        private static readonly Color LoseColor = new Color(0.937f, 0.345f, 0.310f); // #ef584f - Red/Orange
        private static readonly Color DefaultInfoColor = new Color(1f, 0.996f, 0.937f); // #fffeef - Light cream
        
        // State for box sprite changes
        public enum BoxState
        {
            NotInUse,
            Unselected,
            Selected,
            Win,
            BlackjackWin,
            Lose,
            Push,
            Streak
        }
        
        /// <summary>
        /// After SetHand this is the very list the caller passed, not a copy, so AddCard and
        /// ClearHand also change that caller's list.
        /// </summary>
        private List<Card> currentHand = new List<Card>();
        /// <summary>
        /// Written by SetBet and zeroed by ClearBet. ShowOutcome uses it for the loss text and the
        /// net payout, and HideOutcome and Reset use it to choose between Unselected and NotInUse.
        /// </summary>
        private long currentBet;
        private int currentValue;
        private bool isActive;
        private int cardCount;
        /// <summary>
        /// Written by SetStreak and read only by ShowOutcome, to swap the win sprite for the streak
        /// sprite.
        /// </summary>
        private int currentStreakCount;
        
        /// <summary>
        /// Gives the seat its empty look before any data arrives. Bet, value, outcome, streak,
        /// chips and score are hidden, the info text is blanked but its object is left on so
        /// outcome text can appear later, and every card slot is cleared.
        /// </summary>
        void Awake()
        {
            // Start hidden - only active player spot shows it
            if (betArea != null)
            {
                betArea.SetActive(false);
            }
            if (handValueContainer != null)
            {
                handValueContainer.SetActive(false);
            }
            if (outcomePanel != null)
            {
                outcomePanel.SetActive(false);
            }
            if (streakController != null)
            {
                streakController.Hide();
            }
            if (chipStackDisplay != null)
            {
                chipStackDisplay.SetActive(false);
            }
            if (playerScore != null)
            {
                playerScore.SetActive(false);
            }
            if (betAmountDisplay != null)
            {
                betAmountDisplay.SetActive(false);
            }
            // Hide chips
            foreach (var chipImage in chipImages)
            {
                if (chipImage != null)
                {
                    chipImage.gameObject.SetActive(false);
                }
            }
            // Keep handInfo active with empty text
            if (handInfo != null)
            {
                handInfo.SetActive(true);
                if (handInfoText != null)
                {
                    handInfoText.text = "";
                    handInfoText.color = DefaultInfoColor;
                }
            }
            
            // Clear any pre-placed cards in the scene
            foreach (var slot in cardSlots)
            {
                if (slot != null)
                {
                    slot.Clear(); // Start with cards face down or empty
                }
            }
            
            // Container should always stay active - individual components manage their visibility
            gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Sets the hand cards
        /// </summary>
        public void SetHand(List<Card> cards)
        {
            // Stores the caller's list itself. A null list throws at the Count read that follows.
            currentHand = cards;
            cardCount = cards.Count;
            
            // Clear hand info text when cards are present
            if (handInfo != null && handInfoText != null && cards.Count > 0)
            {
                // Clear outcome text, keep it ready for outcome display
                handInfoText.text = "";
                handInfoText.color = DefaultInfoColor;
            }
            
            // Calculate hand value
            currentValue = BlackjackHandEvaluator.CalculateHandValue(cards);
            
            // Update hand value display
            UpdateHandValue();
            
            // Update card slots
            for (int i = 0; i < cardSlots.Length; i++)
            {
                // Walks every slot, not only the new cards, so slots past the new count are
                // cleared. A 2-card hand shown after a 5-card one therefore leaves no stale cards
                // in slots 2 to 4.
                if (i < cards.Count)
                {
                    if (cardSlots[i] != null)
                    {
                        cardSlots[i].SetCard(cards[i]);
                    }
                    else
                    {
                        // A missing slot is logged and skipped, so the remaining cards are still
                        // drawn.
                        Log.E($"[BlackjackHandController] Card slot {i} is NULL for hand {handIndex}!");
                    }
                }
                else
                {
                    if (cardSlots[i] != null)
                    {
                        cardSlots[i].Clear(); // Don't destroy, just clear - slots are pre-placed in scene
                    }
                }
            }
            
            // Show/hide value container based on whether there are cards
            if (handValueContainer != null)
            {
                // An empty list hides both the value box and the score, the same look Awake and
                // ClearHand leave behind.
                handValueContainer.SetActive(cards.Count > 0);
            }
            
            // Show playerScore only when there are cards
            if (playerScore != null)
            {
                playerScore.SetActive(cards.Count > 0);
            }
        }
        
        /// <summary>
        /// Adds a card to the hand
        /// </summary>
        public void AddCard(Card card)
        {
            // Appends to the stored list, which after SetHand is also the caller's list.
            currentHand.Add(card);
            cardCount = currentHand.Count;
            
            // Update the next available card slot
            if (cardCount <= cardSlots.Length)
            {
                int slotIndex = cardCount - 1;
                cardSlots[slotIndex].SetCard(card);
            }
            
            // Recalculate hand value
            currentValue = BlackjackHandEvaluator.CalculateHandValue(currentHand);
            // Unlike SetHand, this never turns handValueContainer on. The value box appears only
            // if an earlier SetHand call with cards already showed it.
            UpdateHandValue();
            
            // Make playerScore visible when cards are added
            if (playerScore != null && currentHand.Count > 0)
            {
                playerScore.SetActive(true);
            }
        }
        
        void PositionCard(RectTransform cardRect, int index)
        {
            Vector2 position = new Vector2(index * cardSpacing, 0);
            cardRect.anchoredPosition = position;
        }
        
        /// <summary>
        /// Text and background color both come from the evaluator using the full card list. Without
        /// a label neither one is updated, even if the background exists.
        /// </summary>
        void UpdateHandValue()
        {
            if (handValueLabel == null)
            {
                return;
            }
            
            handValueLabel.text = BlackjackHandEvaluator.GetHandValueDisplay(currentHand);
            
            if (handValueBackground != null)
            {
                handValueBackground.color = BlackjackHandEvaluator.GetHandValueColor(currentHand);
            }
        }
        
        /// <summary>
        /// Updates the bet display
        /// </summary>
        public void SetBet(long amount)
        {
            // Stores the amount even when it is zero or negative. Only amounts above zero make
            // betArea and betAmountDisplay visible.
            currentBet = amount;
            
            if (betAmountLabel != null)
            {
                betAmountLabel.text = UtilitiesManager.FormatNumber(amount);
            }
            
            // Always show betArea when we have a bet
            if (betArea != null)
            {
                betArea.SetActive(amount > 0);
            }
            
            // Show betAmountDisplay only when there's a bet
            if (betAmountDisplay != null)
            {
                betAmountDisplay.SetActive(amount > 0);
            }
            
            // Update chip stack display
            if (chipStackDisplayComponent != null)
            {
                chipStackDisplayComponent.UpdateChipStack(amount);
            }
            
            // Display appropriate chip based on amount
            for (int i = 0; i < chipImages.Length; i++)
            {
                if (chipImages[i] != null)
                {
                    // Lights icons 0 through count-1. A bet of 750 gives 3, so icons 0 to 2 show
                    // and icons 3 and 4 are hidden.
                    chipImages[i].gameObject.SetActive(i < GetChipCount(amount));
                }
            }
        }
        
        /// <summary>
        /// Maps a bet to a number of icons by threshold: 0 gives 0, 1 to 99 gives 1, 100 to 499
        /// gives 2, 500 to 999 gives 3, 1000 to 4999 gives 4, and 5000 or more gives 5. A negative
        /// amount passes the first check, falls below 100 and gives 1.
        /// </summary>
        int GetChipCount(long amount)
        {
            if (amount == 0) return 0;
            if (amount < 100) return 1;
            if (amount < 500) return 2;
            if (amount < 1000) return 3;
            if (amount < 5000) return 4;
            return 5;
        }
        
        /// <summary>
        /// Updates streak display
        /// </summary>
        public void SetStreak(int streakCount, bool multiplierActive)
        {
            // Stored so ShowOutcome can choose the streak sprite later. A count of zero makes a
            // win use the plain win sprite.
            currentStreakCount = streakCount;
            
            if (streakController != null)
            {
                streakController.SetStreak(streakCount, multiplierActive);
            }
        }
        
        /// <summary>
        /// Sets active state (for multi-hand play)
        /// </summary>
        public void SetActive(bool active)
        {
            // This is a method of this component, not GameObject.SetActive. It only changes the
            // highlight and the box sprite and never hides the object.
            isActive = active;
            
            if (highlightBorder != null)
            {
                // Stops the previous pulse or fade before starting a new one, so two tweens never
                // drive the alpha at once.
                highlightBorder.DOKill();
                
                if (active)
                {
                    // Starts at the full active color. The tween then fades alpha to 0.5 and back
                    // in half-second steps, looping endlessly (-1) until SetActive(false),
                    // ShowOutcome or OnDestroy kills it.
                    highlightBorder.color = activeColor;
                    // Pulsing animation
                    highlightBorder.DOFade(0.5f, 0.5f)
                        .SetEase(Ease.InOutSine)
                        .SetLoops(-1, LoopType.Yoyo);
                }
                else
                {
                    highlightBorder.DOFade(inactiveColor.a, 0.2f);
                    highlightBorder.color = inactiveColor;
                }
            }
            
            // Update box state based on active state
            if (active)
            {
                // Selecting or deselecting replaces any outcome or NotInUse sprite with Selected
                // or Unselected.
                SetBoxState(BoxState.Selected);
            }
            else
            {
                SetBoxState(BoxState.Unselected);
            }
        }
        
        /// <summary>
        /// Sets the box state and updates the sprite
        /// </summary>
        public void SetBoxState(BoxState state)
        {
            // Without a box image nothing happens. A state whose sprite field is empty leaves the
            // sprite already shown in place.
            if (boxImage == null) return;
            
            Sprite spriteToUse = null;
            switch (state)
            {
                case BoxState.NotInUse:
                    spriteToUse = boxNotInUseSprite;
                    break;
                case BoxState.Unselected:
                    spriteToUse = boxUnselectedSprite;
                    break;
                case BoxState.Selected:
                    spriteToUse = boxSelectedSprite;
                    break;
                case BoxState.Win:
                    spriteToUse = boxWinSprite;
                    break;
                case BoxState.BlackjackWin:
                    spriteToUse = boxBlackjackSprite;
                    break;
                case BoxState.Lose:
                    spriteToUse = boxLoseSprite;
                    break;
                case BoxState.Push:
                    spriteToUse = boxPushSprite;
                    break;
                case BoxState.Streak:
                    spriteToUse = boxStreakSprite;
                    break;
            }
            
            if (spriteToUse != null)
            {
                boxImage.sprite = spriteToUse;
            }
        }
        
        /// <summary>
        /// Shows outcome with payout information
        /// </summary>
        public void ShowOutcome(HandOutcome outcome, long payout)
        {
            // Kill any existing animations
            if (highlightBorder != null)
            {
                // Ends the selection pulse once the hand is settled. The border keeps whatever
                // color and alpha it had at that moment.
                highlightBorder.DOKill();
            }
            
            // Update handInfo text instead of using the complex panel
            if (handInfo != null && handInfoText != null)
            {
                handInfo.SetActive(true);
                
                // Only handInfoText carries the result. An outcome not matched here leaves the
                // text, color and box sprite unchanged.
                switch (outcome)
                {
                    // A win picks the streak sprite from the count stored by the last SetStreak
                    // call, so SetStreak must run before ShowOutcome for the streak sprite to
                    // appear.
                    case HandOutcome.Win:
                        // A win shows the payout figure as given, while a loss or bust shows the
                        // stored bet, so the loss text is only correct if SetBet ran for this
                        // hand.
                        handInfoText.text = "+" + UtilitiesManager.FormatNumberCompact(payout);
                        handInfoText.color = WinColor;
                        // Use streak sprite if streak is active, otherwise win sprite
                        SetBoxState(currentStreakCount > 0 ? BoxState.Streak : BoxState.Win);
                        AnimateOutcomeText(true);
                        break;
                        
                    case HandOutcome.Lose:
                        // Lose and Bust both show the stored bet as the amount lost and ignore
                        // payout.
                        handInfoText.text = "-" + UtilitiesManager.FormatNumberCompact(currentBet);
                        handInfoText.color = LoseColor;
                        SetBoxState(BoxState.Lose);
                        AnimateOutcomeText(false);
                        break;
                        
                    case HandOutcome.Push:
                        handInfoText.text = "PUSH";
                        handInfoText.color = TieColor;
                        SetBoxState(BoxState.Push);
                        AnimateOutcomeText(false);
                        break;
                        
                    case HandOutcome.Blackjack:
                        // Blackjack uses the same green payout text as a win, but with its own
                        // sprite and a pop-in animation.
                        handInfoText.text = "+" + UtilitiesManager.FormatNumberCompact(payout);
                        handInfoText.color = WinColor;
                        SetBoxState(BoxState.BlackjackWin);
                        // Blackjack gets a special animation
                        AnimateBlackjackOutcome();
                        break;
                        
                    case HandOutcome.Bust:
                        handInfoText.text = "-" + UtilitiesManager.FormatNumberCompact(currentBet);
                        handInfoText.color = LoseColor;
                        SetBoxState(BoxState.Lose);
                        // Bust gets a dramatic animation
                        AnimateBustOutcome();
                        break;
                }
            }
            
            // Keep payout label for compatibility
            if (payoutLabel != null)
            {
                // Shows the net result, payout minus bet. With a bet of 100, a payout of 250 reads
                // +150, 0 reads -100 and 100 reads ±0, so this math treats payout as the total
                // returned, stake included.
                if (payout > currentBet)
                {
                    payoutLabel.text = "+" + UtilitiesManager.FormatNumber(payout - currentBet);
                    payoutLabel.color = WinColor;
                }
                else if (payout < currentBet)
                {
                    payoutLabel.text = "-" + UtilitiesManager.FormatNumber(currentBet - payout);
                    payoutLabel.color = LoseColor;
                }
                else
                {
                    payoutLabel.text = "±0";
                    payoutLabel.color = TieColor;
                }
                // Shown on every call while the label exists, and hidden again only by
                // HideOutcome.
                payoutLabel.gameObject.SetActive(true);
            }
        }
        
        /// <summary>
        /// Hides outcome display
        /// </summary>
        public void HideOutcome()
        {
            // Blanks the text but leaves handInfo itself active, as Awake does. The box returns to
            // Unselected if a bet is still stored and to NotInUse otherwise, so calling ClearBet
            // first yields NotInUse.
            if (handInfoText != null)
            {
                handInfoText.text = "";
                handInfoText.color = DefaultInfoColor;
            }
            
            if (outcomePanel != null)
            {
                outcomePanel.SetActive(false);
            }
            
            if (payoutLabel != null)
            {
                payoutLabel.gameObject.SetActive(false);
            }
            
            // Reset box state to default
            SetBoxState(currentBet > 0 ? BoxState.Unselected : BoxState.NotInUse);
        }
        
        /// <summary>
        /// Clears the hand
        /// </summary>
        public void ClearHand()
        {
            // Clears the stored list in place, which also empties the list given to SetHand. Bet,
            // outcome text, score and box sprite are left as they are.
            currentHand.Clear();
            cardCount = 0;
            currentValue = 0;
            
            // Clear card slots (don't destroy - they're pre-placed in scene)
            foreach (var slot in cardSlots)
            {
                if (slot != null)
                {
                    slot.Clear();
                }
            }
            
            // Container stays active - individual components manage visibility
            if (handValueContainer != null)
            {
                handValueContainer.SetActive(false);
            }
            
            gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Clears the bet
        /// </summary>
        public void ClearBet()
        {
            // Zeroes the bet and hides the bet visuals, but leaves betAmountDisplay and the box
            // sprite alone. Call HideOutcome or Reset afterwards to move the box to NotInUse.
            currentBet = 0;
            
            if (betArea != null)
            {
                betArea.SetActive(false);
            }
            
            if (betAmountLabel != null)
            {
                // Reset to 0 while betArea is hidden, so the label reads correctly if it is shown
                // before the next SetBet.
                betAmountLabel.text = "0";
            }
            
            if (chipStackDisplayComponent != null)
            {
                chipStackDisplayComponent.ClearChips();
            }
            
            foreach (var chipImage in chipImages)
            {
                if (chipImage != null)
                {
                    chipImage.gameObject.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Resets the entire hand
        /// </summary>
        public void Reset()
        {
            // Reset never clears currentBet, so HideOutcome and the final SetBoxState leave a seat
            // that still has a bet Unselected and an empty seat NotInUse. betArea and the chip
            // icons stay as the last SetBet or ClearBet left them.
            ClearHand();
            HideOutcome();
            
            // Hide all elements to start fresh gameplay
            if (chipStackDisplay != null)
            {
                chipStackDisplay.SetActive(false);
            }
            if (playerScore != null)
            {
                playerScore.SetActive(false);
            }
            if (betAmountDisplay != null)
            {
                betAmountDisplay.SetActive(false);
            }
            // Container should always stay active - components manage their own visibility
            gameObject.SetActive(true);
            
            // Reset handInfo
            if (handInfo != null)
            {
                handInfo.SetActive(true); // Keep it active but clear text
                if (handInfoText != null)
                {
                    handInfoText.text = "";
                    handInfoText.color = DefaultInfoColor;
                }
            }
            
            // Reset box to unselected - but don't activate if no bet is placed yet
            SetBoxState(currentBet > 0 ? BoxState.Unselected : BoxState.NotInUse);
        }
        
        /// <summary>
        /// Hides all hand elements
        /// </summary>
        void HideAll()
        {
            Reset();
            if (handValueContainer != null)
            {
                handValueContainer.SetActive(false);
            }
            if (betArea != null)
            {
                betArea.SetActive(false);
            }
            if (outcomePanel != null)
            {
                outcomePanel.SetActive(false);
            }
            if (highlightBorder != null)
            {
                highlightBorder.color = inactiveColor;
            }
        }
        
        /// <summary>
        /// Gets the current hand
        /// </summary>
        public List<Card> GetHand()
        {
            // Returns the stored list itself. Changes a caller makes to it alter this hand without
            // redrawing the cards or updating the value.
            return currentHand;
        }
        
        /// <summary>
        /// Gets the current bet
        /// </summary>
        public long GetBet()
        {
            return currentBet;
        }
        
        /// <summary>
        /// Gets the hand index
        /// </summary>
        public int GetHandIndex()
        {
            return handIndex;
        }
        
        /// <summary>
        /// Updates the bet display (for network updates)
        /// </summary>
        public void UpdateBetDisplay(long betAmount)
        {
            // Zero or negative amounts go to ClearBet, so SetBet only ever sees positive bets on
            // this path. A value of 0, for example, hides the chips and zeroes currentBet.
            if (betAmount > 0)
            {
                SetBet(betAmount);
            }
            else
            {
                ClearBet();
            }
        }
        
        /// <summary>
        /// DOKill and the scale reset stop an earlier punch that is still running from leaving the
        /// text enlarged when the next one starts. A win punches by 0.3 and any other outcome by
        /// 0.15, over 0.3 seconds.
        /// </summary>
        void AnimateOutcomeText(bool isWin)
        {
            if (handInfoText == null) return;
            
            RectTransform rectTransform = handInfoText.rectTransform;
            rectTransform.DOKill();
            
            // Reset to normal scale
            rectTransform.localScale = Vector3.one;
            
            // Quick punch scale animation
            float punchStrength = isWin ? 0.3f : 0.15f;
            rectTransform.DOPunchScale(Vector3.one * punchStrength, 0.3f, 8, 0.5f);
        }
        
        /// <summary>
        /// Grows from zero to 1.3 with overshoot in 0.2 s, settles at 1 in 0.15 s, then punches by
        /// 0.15 for 0.3 s, about 0.65 s in all. The box punch is not part of the sequence and runs
        /// at the same time.
        /// </summary>
        void AnimateBlackjackOutcome()
        {
            if (handInfoText == null) return;
            
            RectTransform rectTransform = handInfoText.rectTransform;
            rectTransform.DOKill();
            
            // Start small
            rectTransform.localScale = Vector3.zero;
            
            // Blackjack deserves a special animation - pop in with bounce
            Sequence sequence = DOTween.Sequence();
            
            // Scale up with bounce
            sequence.Append(rectTransform.DOScale(1.3f, 0.2f).SetEase(Ease.OutBack));
            sequence.Append(rectTransform.DOScale(1f, 0.15f));
            
            // Add punch for extra emphasis
            sequence.Append(rectTransform.DOPunchScale(Vector3.one * 0.15f, 0.3f, 5, 0.5f));
            
            // Also punch the box for blackjack
            if (boxImage != null)
            {
                boxImage.rectTransform.DOPunchScale(Vector3.one * 0.08f, 0.4f, 6, 0.3f);
            }
        }
        
        /// <summary>
        /// Shake and punch start together and overlap. With fadeOut true the shake dies down toward
        /// the end of its 0.3 s, and the scale is reset first so the punch starts from normal size.
        /// </summary>
        void AnimateBustOutcome()
        {
            if (handInfoText == null) return;
            
            RectTransform rectTransform = handInfoText.rectTransform;
            rectTransform.DOKill();
            
            // Reset scale
            rectTransform.localScale = Vector3.one;
            
            // Bust is dramatic - shake and punch
            rectTransform.DOShakePosition(0.3f, 5f, 12, 90f, false, true);
            rectTransform.DOPunchScale(Vector3.one * 0.2f, 0.25f, 6, 0.4f);
        }
        
        // Cleanup on destroy
        void OnDestroy()
        {
            // Kills tweens on all three targets, so the endless border pulse and any running
            // punches stop when the object is destroyed.
            if (highlightBorder != null)
            {
                highlightBorder.DOKill();
            }
            
            if (handInfoText != null)
            {
                handInfoText.rectTransform.DOKill();
            }
            
            if (boxImage != null)
            {
                boxImage.rectTransform.DOKill();
            }
        }
    }
}
