/*
 * Shows the player's gem balance in the attached TextMeshPro text, formatted by
 * UtilitiesManager.FormatNumber with 4 as its second argument. While enabled it follows the event
 * bus's gem-balance event. Each enable also writes the current balance from PlayerDataManager, so
 * the text is right before any event arrives.
 */
using UnityEngine;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class GemBalanceDisplay : MonoBehaviour
    {
        private TextMeshProUGUI gemText;
        
        void Awake()
        {
            gemText = GetComponent<TextMeshProUGUI>();
            
            if (gemText == null)
            {
                Log.E("[GemBalanceDisplay] TextMeshProUGUI component not found!");
            }
        }

        void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnGemBalanceUpdated += UpdateGemDisplay;
            }
            
            // Initialize with current gems on enable
            UpdateGemDisplay(PlayerDataManager.Instance.Gems);
        }
        
        void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                // Unsubscribing on disable stops the bus from calling into a disabled or destroyed
                // display.
                EventBus.Instance.OnGemBalanceUpdated -= UpdateGemDisplay;
            }
        }
        
        /// <summary>
        /// Updates the gem display text with formatted gem amount
        /// </summary>
        private void UpdateGemDisplay(long newGems)
        {
            if (gemText != null)
            {
                gemText.text = UtilitiesManager.FormatNumber(newGems, 4);
            }
        }
    }
}
