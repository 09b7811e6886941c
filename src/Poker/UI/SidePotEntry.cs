/*
 * Shows one pot as a name label, an amount text and a chip stack visual, all kept in step with a
 * stored amount. Initialize sets the index and clears the display, SetAmount redraws only when the
 * amount changes, and Reset returns the entry to zero and its starting local position for the next
 * hand. Accessors expose the world position, canvas group and chip stack so other code can animate
 * the entry. PotAwardData, declared alongside, groups a pot index, its total and its winners.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.UI;
using LorlaVo.Managers;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Represents a single side pot entry in the SidePotManager.
    /// Contains pot label and chip stack display.
    /// </summary>
    public class SidePotEntry : MonoBehaviour
    {
        /// <summary>
        /// Each serialized reference may be left unassigned; every use checks for null first.
        /// </summary>
        [Header("Display Elements")]
        [SerializeField] private TextMeshProUGUI potLabel;
        [SerializeField] private TextMeshProUGUI amountText;
        [SerializeField] private ChipStackDisplay chipStackDisplay;
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("Visual Settings")]
        [SerializeField] private Color mainPotColor = Color.white;
        [SerializeField] private Color sidePotColor = new Color(1f, 0.9f, 0.7f); // Light orange

        /// <summary>
        /// Index 0 is the main pot; any other value names a side pot.
        /// </summary>
        private int potIndex;
        private long currentAmount;
        private bool isMainPot;

        // Original position for animation
        private Vector3 originalPosition;
        
        #region Properties
        
        public int PotIndex => potIndex;
        public long Amount => currentAmount;
        public bool IsMainPot => isMainPot;
        #endregion

        #region Unity Lifecycle
        
        private void Awake()
        {
            // Captured in Awake, so the position the entry has at load is the one Reset restores
            // after animations move it.
            originalPosition = transform.localPosition;
            
            // Guarantees a CanvasGroup, found on the object or added, so the alpha resets in Show
            // and Reset always have a target.
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }
        }
        #endregion

        #region Public Methods
        
        /// <summary>
        /// Initialize this entry with a pot index
        /// </summary>
        public void Initialize(int index)
        {
            potIndex = index;
            isMainPot = (index == 0);
            currentAmount = 0;
            
            UpdateLabel();
            UpdateAmountDisplay();
            
            // Clear any existing chip display
            if (chipStackDisplay != null)
            {
                // Clears chips without hiding the chip display.
                chipStackDisplay.ClearChips();
            }
        }
        
        /// <summary>
        /// Set the pot amount and update display
        /// </summary>
        public void SetAmount(long amount, bool animate = true)
        {
            // An unchanged amount returns early; since Initialize and Reset leave currentAmount at
            // 0, a following SetAmount(0) changes nothing, including the chip stack's visibility.
            if (amount == currentAmount) 
                return;
            
            currentAmount = amount;
            
            // Update amount text
            UpdateAmountDisplay();
            
            // Update chip stack visual
            if (chipStackDisplay != null)
            {
                // A positive amount redraws the stack; zero or a negative amount clears and hides
                // it.
                if (amount > 0)
                {
                    chipStackDisplay.UpdateChipStack(amount);
                }
                else
                {
                    chipStackDisplay.ClearChips();
                    chipStackDisplay.Hide();
                }
            }
        }
        
        /// <summary>
        /// Show this pot entry
        /// </summary>
        public void Show()
        {
            // Alpha is forced back to 1 in case a fade left it lower.
            gameObject.SetActive(true);
            
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }
        }
        
        /// <summary>
        /// Hide this pot entry
        /// </summary>
        public void Hide()
        {
            // Only deactivates the object; amount, alpha and position stay as they were.
            gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Get world position for animations
        /// </summary>
        public Vector3 GetWorldPosition()
        {
            // World position, so it can serve as an animation target for objects under other
            // parents.
            return transform.position;
        }
        
        /// <summary>
        /// Get the canvas group for fade animations
        /// </summary>
        public CanvasGroup GetCanvasGroup()
        {
            return canvasGroup;
        }
        
        /// <summary>
        /// Get the chip stack display
        /// </summary>
        public ChipStackDisplay GetChipStackDisplay()
        {
            return chipStackDisplay;
        }
        
        /// <summary>
        /// Reset for next hand
        /// </summary>
        public void Reset()
        {
            currentAmount = 0;
            // Undoes any movement made during animations.
            transform.localPosition = originalPosition;
            
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }
            
            if (chipStackDisplay != null)
            {
                chipStackDisplay.ClearChips();
            }
            
            // With the amount at 0, this empties and hides the amount text.
            UpdateAmountDisplay();
        }
        
        /// <summary>
        /// Highlight this pot (for winner animations)
        /// </summary>
        public void SetHighlighted(bool highlighted)
        {
            if (amountText != null)
            {
                // Only the amount text changes style; the label and chips are untouched.
                amountText.fontStyle = highlighted ? FontStyles.Bold : FontStyles.Normal;
            }
        }
        #endregion

        #region Private Methods
        
        private void UpdateLabel()
        {
            if (potLabel == null) return;
            
            if (isMainPot)
            {
                potLabel.text = "Main Pot";
                potLabel.color = mainPotColor;
            }
            else
            {
                // The side pot number is the index itself: index 2 reads "Side Pot 2".
                potLabel.text = $"Side Pot {potIndex}";
                potLabel.color = sidePotColor;
            }
        }
        
        private void UpdateAmountDisplay()
        {
            if (amountText == null) return;
            
            // Zero or negative amounts hide the text; e.g. 1500 is shown through FormatNumber.
            if (currentAmount > 0)
            {
                amountText.text = UtilitiesManager.FormatNumber(currentAmount);
                amountText.gameObject.SetActive(true);
            }
            else
            {
                amountText.text = "";
                amountText.gameObject.SetActive(false);
            }
        }
        #endregion
    }
    
    /// <summary>
    /// Information about a pot award
    /// </summary>
    [System.Serializable]
    public struct PotAwardData
    {
        /// <summary>
        /// Identifies the pot by the same index SidePotEntry uses, with its total and the winners
        /// sharing it.
        /// </summary>
        public int PotIndex;
        public long TotalAmount;
        public System.Collections.Generic.List<PotWinnerInfo> Winners;
        
        /// <summary>
        /// True only with two or more winners; a null or single-entry list is not a split.
        /// </summary>
        public bool IsSplitPot => Winners != null && Winners.Count > 1;
    }
}
