/*
 * Shows the local player's hand-strength description from the current table state. It hides the
 * label when the player has no seat, has folded, lacks two visible hole cards, or the state gives
 * no description. It recomputes on every table-state update, clears at hand start and on the
 * player's own fold, and clears two seconds after a hand ends through Invoke. The state manager is
 * the one passed to Initialize, or otherwise the SNGGameStateManager singleton. A flag guards
 * subscription against duplicates, and handlers are removed only in OnDestroy.
 */
using UnityEngine;
using TMPro;
using LorlaVo.Poker.Data;
using LorlaVo.Managers;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.SNG;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controller for displaying player's hand strength based on hole cards and community cards.
    /// Shows a concise text label like "Pair of Aces" without card names.
    /// </summary>
    public class PokerHandStrengthController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI handStrengthLabel;
        [SerializeField] private GameObject handStrengthContainer;

        // State manager references
        private ClientGameStateManager gameStateManager;
        private bool isInitialized = false;
        /// <summary>
        /// Set only after the handlers are actually added, so a call made before EventBus exists
        /// can retry later.
        /// </summary>
        private bool isSubscribed = false;

        /// <summary>
        /// Initialize the controller with game state manager
        /// </summary>
        public void Initialize(ClientGameStateManager stateManager = null)
        {
            gameStateManager = stateManager;
            isInitialized = true;
            // Clearing before subscribing means the label stays hidden until the next table-state
            // event.
            ClearDisplay();
            SubscribeToEvents();
        }

        private void OnEnable()
        {
            if (!isInitialized)
            {
                // Unlike Initialize, this path does not clear the display or set a manager.
                isInitialized = true;
            }
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            // Cancels a pending delayed clear; the handlers stay subscribed while the object is
            // disabled.
            CancelInvoke();
        }

        private void OnDestroy()
        {
            CancelInvoke();
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            // Returning before the flag is set keeps a later call able to subscribe.
            if (EventBus.Instance == null) return;
            if (isSubscribed) return;
            isSubscribed = true;

            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken += HandlePlayerAction;
        }

        private void UnsubscribeFromEvents()
        {
            if (!isSubscribed) return;
            // The flag is reset even if EventBus is gone, because its handlers can no longer be
            // removed.
            isSubscribed = false;

            if (EventBus.Instance == null) return;

            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken -= HandlePlayerAction;
        }

        private void HandleTableStateUpdated(System.Collections.Generic.Dictionary<string, object> tableData)
        {
            // The payload is ignored, and everything is re-read from the state manager.
            UpdateHandStrengthDisplay();
        }

        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            // Cancel any pending clear from previous hand
            CancelInvoke(nameof(ClearDisplay));
            // Clears immediately, so the previous hand's label does not linger into the new one.
            ClearDisplay();
        }

        private void HandleHandEnded(int handNumber, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> winners)
        {
            // Delay clear to allow Hand XX/XX label to settle
            Invoke(nameof(ClearDisplay), 2.0f);
        }

        private void HandlePlayerAction(string playerId, string action, long amount, int seatIndex)
        {
            // -1 means no seat is known, which blocks the fold check below.
            int mySeatIndex = -1;

            if (gameStateManager != null)
            {
                mySeatIndex = gameStateManager.MySeatIndex;
            }
            else if (SNGGameStateManager.Instance != null)
            {
                mySeatIndex = SNGGameStateManager.Instance.MySeatIndex;
            }

            // If this player folded, clear hand strength display
            if (mySeatIndex >= 0 && seatIndex == mySeatIndex && action.ToLower() == "fold")
            {
                ClearDisplay();
            }
        }

        /// <summary>
        /// Update hand strength display based on current state
        /// </summary>
        private void UpdateHandStrengthDisplay()
        {
            if (handStrengthLabel == null)
            {
                return;
            }

            int mySeatIndex = -1;
            // Stays default if no manager exists, but that path returns before it is read.
            PokerTableState tableState = default;
            PlayerSeatState mySeatState = null;

            if (gameStateManager != null)
            {
                mySeatIndex = gameStateManager.MySeatIndex;
                tableState = gameStateManager.CurrentTableState;
                mySeatState = gameStateManager.GetMySeatState();
            }
            else if (SNGGameStateManager.Instance != null)
            {
                var sng = SNGGameStateManager.Instance;
                mySeatIndex = sng.MySeatIndex;
                tableState = sng.CurrentTableState;
                mySeatState = sng.GetMySeatState();
            }
            else
            {
                ClearDisplay();
                return;
            }

            // A negative index means the player is not seated and has nothing to show.
            if (mySeatIndex < 0)
            {
                ClearDisplay();
                return;
            }

            // Only show if player is not folded
            if (mySeatState != null && mySeatState.folded)
            {
                ClearDisplay();
                return;
            }

            // Check if we have valid hole cards
            if (mySeatState == null || mySeatState.holeCards == null || mySeatState.holeCards.Count < 2)
            {
                ClearDisplay();
                return;
            }

            // Check if cards are hidden
            var cards = mySeatState.holeCards;
            // Both of the first two cards must be face-up; any further cards are not checked.
            if (cards[0].IsHidden || cards[1].IsHidden)
            {
                ClearDisplay();
                return;
            }

            // Get player's hand strength from state manager
            var strength = tableState.playerHandStrength;
            // The description is taken from the table state as sent, not computed locally.
            if (strength != null && !string.IsNullOrEmpty(strength.description))
            {
                SetDisplay(strength.description);
            }
            else
            {
                ClearDisplay();
            }
        }

        /// <summary>
        /// Set the hand strength text display
        /// </summary>
        private void SetDisplay(string text)
        {
            if (handStrengthLabel != null)
            {
                handStrengthLabel.text = text;
            }

            if (handStrengthContainer != null)
            {
                handStrengthContainer.SetActive(true);
            }
        }

        /// <summary>
        /// Clear the hand strength display
        /// </summary>
        public void ClearDisplay()
        {
            if (handStrengthLabel != null)
            {
                handStrengthLabel.text = "";
            }

            if (handStrengthContainer != null)
            {
                handStrengthContainer.SetActive(false);
            }
        }
    }
}
