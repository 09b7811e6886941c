/*
 * Ties one spot on the roulette board to the game manager. Clicks build a RouletteBet from the
 * spot's serialized bet type, numbers, column or dozen and the manager's selected chip value, and
 * right clicks ask the manager to remove a chip using a string key. The spot keeps its own running
 * total. That total changes only through the EventBus bet placed, removed and cleared events
 * received while the component is enabled, or through UpdateBetAmount. Each incoming bet is
 * matched to this spot by type and position, and the total drives a chip stack child that is
 * created on first use and hidden at zero. Placing and removing do nothing unless the manager
 * exists and reports that bets can be placed.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Roulette.Data;
using LorlaVo.Roulette.Core;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Button component for a single betting position on the roulette board
    /// Handles bet placement, visual feedback, and winning highlight
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class RouletteBetSpotButton : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        [Header("Bet Configuration")]
        [SerializeField] private RouletteBetType betType;
        /// <summary>
        /// CreateBet reads only the first entry for Straight, Street, Corner and SixLine, and the
        /// first two for Split. The Corner position key joins every entry, so the whole array
        /// matters there.
        /// </summary>
        [Tooltip("For Straight bets: the single number. For Split/Street/Corner: the numbers covered.")]
        [SerializeField] private int[] numbers;
        [Tooltip("For Column bets (1, 2, or 3)")]
        [SerializeField] private int column;
        [Tooltip("For Dozen bets (1, 2, or 3)")]
        [SerializeField] private int dozen;

        [Header("Visual Feedback")]
        [SerializeField] private Image highlightImage;
        [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0f); // Transparent normally
        [SerializeField] private Color pressedColor = new Color(1f, 1f, 1f, 0.3f); // Slight highlight when pressed

        [Header("Chip Display")]
        [SerializeField] private Transform chipStackAnchor;
        
        private Button button;
        /// <summary>
        /// Stays null until the total first becomes positive, and is then reused for the life of
        /// the spot.
        /// </summary>
        private RouletteChipStackDisplay chipStackDisplay;
        /// <summary>
        /// Local mirror of the amount staked on this spot. RemoveBet refuses to act while it is
        /// zero, and UpdateChipDisplay uses it to size or hide the stack.
        /// </summary>
        private long currentBetAmount = 0;

        private void Awake()
        {
            button = GetComponent<Button>();
            // Button's own click handling reacts to the left button, so left clicks place bets
            // here, while right clicks arrive through OnPointerClick below. The listener is
            // removed again in OnDestroy.
            button.onClick.AddListener(OnButtonClicked);
            
            // Configure button for spot betting
            button.transition = Selectable.Transition.None;
            
            // Set initial highlight state
            if (highlightImage != null)
            {
                // Only the resting color is applied; nothing else in this component changes the
                // highlight image afterwards.
                highlightImage.color = normalColor;
            }
        }

        private void OnEnable()
        {
            // Subscribe to events through EventBus
            if (EventBus.Instance != null)
            {
                // Subscribing here and not in Awake means a disabled spot ignores bet traffic. Its
                // total only catches up through later events or a direct UpdateBetAmount call.
                EventBus.Instance.OnRouletteBetsCleared += HandleBetsCleared;
                EventBus.Instance.OnRouletteBetPlaced += HandleBetPlaced;
                EventBus.Instance.OnRouletteBetRemoved += HandleBetRemoved;
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                // Mirrors the three subscriptions in OnEnable so a disabled or destroyed spot is
                // not kept alive or invoked by the bus.
                EventBus.Instance.OnRouletteBetsCleared -= HandleBetsCleared;
                EventBus.Instance.OnRouletteBetPlaced -= HandleBetPlaced;
                EventBus.Instance.OnRouletteBetRemoved -= HandleBetRemoved;
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(OnButtonClicked);
            }
        }

        /// <summary>
        /// Handle bets cleared event
        /// </summary>
        private void HandleBetsCleared(EventBus.RouletteBetsClearedEvent evt)
        {
            // A cleared event resets every spot, whichever bets it held.
            ClearBets();
        }

        /// <summary>
        /// Handle bet placed event
        /// </summary>
        private void HandleBetPlaced(EventBus.RouletteBetPlacedEvent evt)
        {
            // The bet is dereferenced both for matching and for its amount, so an event without
            // one is ignored.
            if (evt.bet == null) return;
            
            // Check if this button's bet matches the placed bet
            if (DoesBetMatchPosition(evt.bet))
            {
                // The total grows by each matching placement. Two 5-chip bets on the same spot
                // give a total of 10 and a stack sized for 10.
                currentBetAmount += evt.bet.amount;
                UpdateChipDisplay();
            }
        }

        /// <summary>
        /// Handle bet removed event
        /// </summary>
        private void HandleBetRemoved(EventBus.RouletteBetRemovedEvent evt)
        {
            if (evt.bet == null) return;
            
            // Check if this button's bet matches the removed bet
            if (DoesBetMatchPosition(evt.bet))
            {
                currentBetAmount -= evt.bet.amount;
                // Floors the total at zero, so a removal larger than what this spot recorded
                // leaves an empty, hidden stack instead of a negative total.
                if (currentBetAmount < 0) currentBetAmount = 0;
                UpdateChipDisplay();
            }
        }

        /// <summary>
        /// Check if a bet matches this button's position
        /// </summary>
        private bool DoesBetMatchPosition(RouletteBet bet)
        {
            // A type mismatch rejects the bet before any position data is compared. For example, a
            // Street bet never matches a Corner spot, even when both start at the same number.
            if (bet.type != betType) return false;
            
            // Match based on bet type and position
            switch (betType)
            {
                case RouletteBetType.Straight:
                    // Straight spots compare only the first number, and both arrays must have at
                    // least one entry.
                    return numbers != null && numbers.Length > 0 && 
                           bet.numbers != null && bet.numbers.Length > 0 && 
                           numbers[0] == bet.numbers[0];
                           
                case RouletteBetType.Split:
                    if (numbers == null || bet.numbers == null || 
                        numbers.Length < 2 || bet.numbers.Length < 2)
                        return false;
                    // Order matters: a spot configured as 1,2 does not match a bet carrying 2,1.
                    return (numbers[0] == bet.numbers[0] && numbers[1] == bet.numbers[1]);
                    
                case RouletteBetType.Street:
                case RouletteBetType.Corner:
                case RouletteBetType.SixLine:
                    // For multi-number bets, check if first number matches
                    if (numbers == null || bet.numbers == null || 
                        numbers.Length == 0 || bet.numbers.Length == 0)
                        return false;
                    // Street, Corner and SixLine spots are matched on their first number alone.
                    // Any further numbers in the array are not compared.
                    return numbers[0] == bet.numbers[0];
                    
                // FiveNumber matches on type alone, so every FiveNumber bet counts toward this
                // spot.
                case RouletteBetType.FiveNumber:
                    // Five number bet is unique - always matches
                    return true;
                    
                case RouletteBetType.Column:
                    // Column and Dozen compare only the index field, ignoring the numbers array.
                    return column == bet.column;
                    
                case RouletteBetType.Dozen:
                    return dozen == bet.dozen;
                    
                // These even-money types also match on type alone, so one spot of each type
                // collects all bets of that type.
                case RouletteBetType.Red:
                case RouletteBetType.Black:
                case RouletteBetType.Odd:
                case RouletteBetType.Even:
                case RouletteBetType.Low:
                case RouletteBetType.High:
                    // Outside bets of the same type - there's only one of each
                    return true;
                    
                // Types not listed never match, so their events leave the total unchanged.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handle button click to place bet
        /// </summary>
        private void OnButtonClicked()
        {
            PlaceBet();
        }
        
        /// <summary>
        /// Handle right-click to remove bet
        /// </summary>
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only the right button removes. Left clicks are left to the Button's onClick path,
            // which places a bet.
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            {
                RemoveBet();
            }
        }

        /// <summary>
        /// Place bet when clicked
        /// </summary>
        public void PlaceBet()
        {
            // The manager's CanPlaceBets flag gates placement, so clicks outside the betting phase
            // are silently ignored.
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
            {
                return; // Betting phase is locked
            }
            
            // The stake is whatever chip the manager has selected, not a value stored on the spot.
            // Zero or negative means no chip is chosen.
            int selectedChipValue = RouletteGameManager.Instance.SelectedChipValue;
            if (selectedChipValue <= 0)
            {
                return; // No chip selected
            }

            // CreateBet can return null when the numbers array is too short for the type or the
            // type has no case.
            RouletteBet bet = CreateBet(selectedChipValue);
            if (bet != null)
            {
                // The local total is not changed here. It moves only when a matching placed-bet
                // event reaches HandleBetPlaced.
                RouletteGameManager.Instance.PlaceBet(bet);
                HapticsManager.Instance?.TriggerSelectionFeedback();
            }
        }
        
        /// <summary>
        /// Remove last chip from this bet position
        /// </summary>
        public void RemoveBet()
        {
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
            {
                return; // Betting phase is locked
            }
            
            // Uses the local total to skip a manager call when this spot shows no chips.
            if (currentBetAmount <= 0)
            {
                return; // No bet to remove
            }
            
            // Removal is addressed by string key rather than by bet object, so the key must match
            // the form the manager uses for this spot.
            string positionKey = GetPositionKey();
            RouletteGameManager.Instance.RemoveChip(positionKey);
        }

        /// <summary>
        /// Update bet amount display
        /// </summary>
        public void UpdateBetAmount(long newAmount)
        {
            // Overwrites the event-driven total directly and redraws the stack, e.g. to resync a
            // spot that missed events while disabled.
            currentBetAmount = newAmount;
            UpdateChipDisplay();
        }

        /// <summary>
        /// Clear all bets and update display
        /// </summary>
        public void ClearBets()
        {
            currentBetAmount = 0;
            UpdateChipDisplay();
        }

        /// <summary>
        /// Set winning highlight state (for bet result screen)
        /// </summary>
        public void SetWinningHighlight(bool isWinning)
        {
            // Does nothing if no chip stack was ever created, that is, if this spot has never held
            // a positive total.
            if (chipStackDisplay != null)
            {
                chipStackDisplay.SetWinningHighlight(isWinning);
            }
        }

        /// <summary>
        /// Create a bet based on this button's configuration
        /// </summary>
        private RouletteBet CreateBet(int amount)
        {
            // Get board position
            Vector2 boardPosition = GetBoardPosition();
            
            // Stays null when a guard below fails or the type has no case, and PlaceBet then
            // places nothing.
            RouletteBet bet = null;
            
            switch (betType)
            {
                case RouletteBetType.Straight:
                    // Guards on length only; the array itself is expected to be assigned in the
                    // inspector.
                    if (numbers.Length > 0)
                    {
                        bet = RouletteBet.CreateStraight(numbers[0], amount, boardPosition);
                    }
                    break;

                case RouletteBetType.Split:
                    // Split needs two numbers; with only one configured, no bet is created.
                    if (numbers.Length >= 2)
                    {
                        bet = RouletteBet.CreateSplit(numbers[0], numbers[1], amount, boardPosition);
                    }
                    break;

                case RouletteBetType.Street:
                    if (numbers.Length > 0)
                    {
                        bet = RouletteBet.CreateStreet(numbers[0], amount, boardPosition);
                    }
                    break;

                case RouletteBetType.Corner:
                    if (numbers.Length > 0)
                    {
                        bet = RouletteBet.CreateCorner(numbers[0], amount, boardPosition);
                    }
                    break;

                // FiveNumber, Column, Dozen and the outside bets ignore the numbers array
                // entirely.
                case RouletteBetType.FiveNumber:
                    bet = RouletteBet.CreateFiveNumber(amount, boardPosition);
                    break;

                case RouletteBetType.SixLine:
                    if (numbers.Length > 0)
                    {
                        bet = RouletteBet.CreateSixLine(numbers[0], amount, boardPosition);
                    }
                    break;

                case RouletteBetType.Column:
                    bet = RouletteBet.CreateColumn(column, amount, boardPosition);
                    break;

                case RouletteBetType.Dozen:
                    bet = RouletteBet.CreateDozen(dozen, amount, boardPosition);
                    break;

                case RouletteBetType.Red:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.Red, amount, boardPosition);
                    break;

                case RouletteBetType.Black:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.Black, amount, boardPosition);
                    break;

                case RouletteBetType.Odd:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.Odd, amount, boardPosition);
                    break;

                case RouletteBetType.Even:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.Even, amount, boardPosition);
                    break;

                case RouletteBetType.Low:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.Low, amount, boardPosition);
                    break;

                case RouletteBetType.High:
                    bet = RouletteBet.CreateOutsideBet(RouletteBetType.High, amount, boardPosition);
                    break;
            }

            return bet;
        }

        /// <summary>
        /// Get the board position of this button
        /// </summary>
        private Vector2 GetBoardPosition()
        {
            // Try to get RectTransform position
            RectTransform rectTransform = GetComponent<RectTransform>();
            // anchoredPosition is measured from this element's anchors within its parent, so the
            // value depends on the board's layout and not on screen coordinates.
            if (rectTransform != null)
            {
                // Return anchored position relative to parent
                return rectTransform.anchoredPosition;
            }
            
            // Fallback to zero
            return Vector2.zero;
        }
        
        /// <summary>
        /// Get a unique key for this button's position
        /// </summary>
        private string GetPositionKey()
        {
            switch (betType)
            {
                case RouletteBetType.Straight:
                    // Number 37 gets the key straight_00; every other number uses its own value,
                    // e.g. 17 gives straight_17.
                    return numbers[0] == 37 ? "straight_00" : $"straight_{numbers[0]}";
                    
                case RouletteBetType.Split:
                    return $"split_{numbers[0]}_{numbers[1]}";
                    
                case RouletteBetType.Street:
                    return $"street_{numbers[0]}";
                    
                case RouletteBetType.Corner:
                    // Joins every configured number, e.g. 1, 2, 4, 5 gives corner_1_2_4_5.
                    // Matching, by contrast, compares only the first.
                    return $"corner_{string.Join("_", numbers)}";
                    
                case RouletteBetType.FiveNumber:
                    return "five_number";
                    
                case RouletteBetType.SixLine:
                    // The second part is derived, not read from the array: a first number of 1
                    // gives sixline_1_4.
                    return $"sixline_{numbers[0]}_{numbers[0] + 3}";
                    
                case RouletteBetType.Column:
                    return $"column_{column}";
                    
                case RouletteBetType.Dozen:
                    return $"dozen_{dozen}";
                    
                case RouletteBetType.Red:
                    return "red";
                    
                case RouletteBetType.Black:
                    return "black";
                    
                case RouletteBetType.Odd:
                    return "odd";
                    
                case RouletteBetType.Even:
                    return "even";
                    
                case RouletteBetType.Low:
                    return "low";
                    
                case RouletteBetType.High:
                    return "high";
                    
                default:
                    // Types without a case fall back to the GameObject's name as the key.
                    return gameObject.name;
            }
        }
        
        /// <summary>
        /// Update chip display based on current bet amount
        /// </summary>
        private void UpdateChipDisplay()
        {
            // Hide chip stack if no bet
            if (currentBetAmount <= 0)
            {
                // At zero or below, an existing stack is emptied and hidden but kept for reuse. If
                // none exists yet, nothing is created.
                if (chipStackDisplay != null)
                {
                    chipStackDisplay.ClearChips();
                    chipStackDisplay.gameObject.SetActive(false);
                }
                return; // No chips to display
            }
            
            // Create chip stack display if needed
            if (chipStackDisplay == null)
            {
                // Create container for chip stack
                GameObject chipStackObj = new GameObject("ChipStack");
                // The stack goes under the chip anchor when one is assigned, otherwise under the
                // button itself.
                Transform parent = chipStackAnchor != null ? chipStackAnchor : transform;
                // Passing false keeps the new object's local transform, so the zero anchored
                // position set below is relative to the chosen parent.
                chipStackObj.transform.SetParent(parent, false);
                
                RectTransform chipRect = chipStackObj.AddComponent<RectTransform>();
                // Center anchors and pivot with zero size and offset place the stack exactly at
                // the parent's center.
                chipRect.anchorMin = new Vector2(0.5f, 0.5f);
                chipRect.anchorMax = new Vector2(0.5f, 0.5f);
                chipRect.pivot = new Vector2(0.5f, 0.5f);
                chipRect.anchoredPosition = Vector2.zero;
                chipRect.sizeDelta = Vector2.zero;
                
                // Added after the RectTransform so the display component sits on a UI-ready
                // object.
                chipStackDisplay = chipStackObj.AddComponent<RouletteChipStackDisplay>();
            }
            
            // Show and update chip stack
            chipStackDisplay.gameObject.SetActive(true);
            // Reactivates a stack hidden by an earlier zero total, then hands it the full current
            // amount rather than the latest change.
            chipStackDisplay.UpdateChipStack(currentBetAmount);
        }
    }
}
