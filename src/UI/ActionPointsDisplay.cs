/*
 * Shows the player's action points as formatted text on the same object. The value is refreshed
 * from the EventBus update event while enabled and read from PlayerDataManager at each enable.
 */
using UnityEngine;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Displays Action Points in the UI
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class ActionPointsDisplay : MonoBehaviour
    {
        private TextMeshProUGUI actionPointsText;

        private void Awake()
        {
            actionPointsText = GetComponent<TextMeshProUGUI>();
            if (actionPointsText == null)
            {
                Log.E("[ActionPointsDisplay] TextMeshProUGUI component not found!");
            }
        }

        /// <summary>
        /// It subscribes first and then writes the current value, so the label is correct right
        /// away, even if no update event comes.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to Action Points updates
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnActionPointsUpdated += UpdateActionPointsDisplay;
            }

            // Update display with current value
            UpdateActionPointsDisplay(PlayerDataManager.Instance.ActionPoints);
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                // Removing the handler on disable matches the subscription in OnEnable, so a
                // disabled label is not updated.
                EventBus.Instance.OnActionPointsUpdated -= UpdateActionPointsDisplay;
            }
        }

        private void UpdateActionPointsDisplay(int newActionPoints)
        {
            if (actionPointsText != null)
            {
                actionPointsText.text = UtilitiesManager.FormatNumber(newActionPoints);
            }
        }
    }
}
