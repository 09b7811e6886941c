using TMPro;
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Displays the current player's name, updating whenever it changes in PlayerDataManager.
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class PlayerNameDisplay : MonoBehaviour
    {
        private TextMeshProUGUI nameText;

        private void Awake()
        {
            nameText = GetComponent<TextMeshProUGUI>();
            
            if (nameText == null)
            {
                Log.E("[PlayerNameDisplay] TextMeshProUGUI component not found!");
            }
        }

        private void OnEnable()
        {
            // Subscribe to the player name updated event
            if (EventBus.Instance != null)
            {
                // Subscribe before the initial read so a name change after enable is not missed.
                EventBus.Instance.OnPlayerNameUpdated += UpdateNameDisplay;
            }

            // Initial update in case the name is already set
            UpdateNameDisplay(PlayerDataManager.Instance != null ? PlayerDataManager.Instance.DisplayName : null);
        }

        private void OnDisable()
        {
            // Unsubscribe from the event
            if (EventBus.Instance != null)
            {
                // Paired with OnEnable so the EventBus holds no reference to a disabled label.
                EventBus.Instance.OnPlayerNameUpdated -= UpdateNameDisplay;
            }
        }

        /// <summary>
        /// Updates the displayed player name.
        /// </summary>
        /// <param name="newName">The new player name to display.</param>
        private void UpdateNameDisplay(string newName)
        {
            // Null only if the required component was missing in Awake.
            if (nameText != null)
            {
                // Display the name if available, otherwise fallback
                nameText.text = string.IsNullOrEmpty(newName) ? "Player" : newName;
            }
        }
    }
}
