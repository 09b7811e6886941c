using System;
using System.Collections;
using TMPro;
using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.Poker.UI.Seats
{
    /// <summary>
    /// Controls the action label displayed above player seats.
    /// Handles showing poker action text (CHECK, FOLD, BET, etc.) with auto-hide.
    /// </summary>
    public class SeatActionLabelController : MonoBehaviour
    {
        #region Events

        /// <summary>
        /// Fired when the fold animation should be played (card toss).
        /// </summary>
        public event Action OnFoldShown;

        #endregion

        #region Serialized Fields

        [Header("Action Label")]
        [SerializeField] private GameObject actionLabelContainer;
        [SerializeField] private TextMeshProUGUI actionLabel;

        [Header("Settings")]
        [Tooltip("Time in seconds before action labels auto-hide")]
        [SerializeField] private float actionAutoHideDelay = 2f;

        #endregion

        #region Private Fields

        private Coroutine actionHideCoroutine;

        #endregion

        #region Public API

        /// <summary>
        /// Gets the current action label text, or empty string if not showing.
        /// </summary>
        public string CurrentActionText =>
            actionLabel != null ? actionLabel.text : string.Empty;

        #endregion

        #region Public API

        /// <summary>
        /// Shows an action label with auto-hide.
        /// </summary>
        /// <param name="action">The action type (CHECK, FOLD, BET, etc.)</param>
        /// <param name="amount">Optional amount to display for BET/RAISE/CALL</param>
        public void ShowAction(string action, long amount = 0)
        {
            if (actionLabelContainer == null || actionLabel == null) return;

            // Cancel any existing auto-hide coroutine
            if (actionHideCoroutine != null)
            {
                StopCoroutine(actionHideCoroutine);
                actionHideCoroutine = null;
            }

            actionLabelContainer.SetActive(true);

            // The match ignores case; action must not be null, or ToUpper throws.
            string actionText = action.ToUpper();
            string displayText;

            switch (actionText)
            {
                case "FOLD":
                    displayText = "FOLD";
                    // The fold toss is signalled when the label is shown, so listeners run before
                    // the text is set.
                    OnFoldShown?.Invoke();
                    break;

                case "CHECK":
                    displayText = "CHECK";
                    break;

                case "CALL":
                    displayText = amount > 0 ? $"CALL\n{FormatChips(amount)}" : "CALL";
                    break;

                case "BET":
                    displayText = amount > 0 ? $"BET\n{FormatChips(amount)}" : "BET";
                    break;

                case "RAISE":
                    displayText = amount > 0 ? $"RAISE\n{FormatChips(amount)}" : "RAISE";
                    break;

                // Both spellings are accepted and shown as the same label.
                case "ALL_IN":
                case "ALLIN":
                    displayText = "ALL IN";
                    break;

                default:
                    // Unknown actions are shown in upper case, as received.
                    displayText = actionText;
                    break;
            }

            actionLabel.text = displayText;

            // Each call restarts the timer, so the most recent action always gets the full delay.
            actionHideCoroutine = StartCoroutine(AutoHideAfterDelay());
        }

        /// <summary>
        /// Winner label display is disabled; the pot display shows winnings.
        /// </summary>
        /// <param name="amount">The win amount</param>
        /// <param name="labelPrefix">Optional hand description</param>
        public void ShowWinnerLabel(long amount, string labelPrefix = null)
        {
        }

        /// <summary>
        /// Shows a sit-out status label (SAT OUT or WAITING).
        /// Does not auto-hide - caller must hide explicitly.
        /// </summary>
        /// <param name="status">Status text to display (e.g., "SAT OUT" or "WAITING")</param>
        public void ShowSitOutStatus(string status)
        {
            if (actionLabelContainer == null || actionLabel == null) return;

            if (actionHideCoroutine != null)
            {
                StopCoroutine(actionHideCoroutine);
                actionHideCoroutine = null;
            }

            actionLabelContainer.SetActive(true);
            // No hide timer is started here, so the status stays until HideAction or
            // HideSitOutStatus is called.
            actionLabel.text = status;
        }

        /// <summary>
        /// Immediately hides the action label.
        /// </summary>
        public void HideAction()
        {
            if (actionHideCoroutine != null)
            {
                StopCoroutine(actionHideCoroutine);
                actionHideCoroutine = null;
            }

            if (actionLabelContainer != null)
            {
                actionLabelContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Clears the action label (alias for HideAction).
        /// </summary>
        public void ClearActionLabel()
        {
            HideAction();
        }

        /// <summary>
        /// Hides sit-out status only if currently showing it.
        /// </summary>
        public void HideSitOutStatus()
        {
            if (actionLabel == null) return;

            string text = actionLabel.text;
            // Compares against the exact text given to ShowSitOutStatus, so other status strings
            // are not hidden here.
            if (text == "SAT OUT" || text == "WAITING")
            {
                HideAction();
            }
        }

        /// <summary>
        /// Resets state for new hand.
        /// </summary>
        public void ResetForNewHand()
        {
            HideAction();
        }

        #endregion

        #region Private Methods

        private IEnumerator AutoHideAfterDelay()
        {
            yield return new WaitForSeconds(actionAutoHideDelay);

            if (actionLabelContainer != null)
            {
                actionLabelContainer.SetActive(false);
            }

            // Cleared so that a later stop does not target a coroutine that has already finished.
            actionHideCoroutine = null;
        }

        private string FormatChips(long chips)
        {
            return UtilitiesManager.FormatNumber(chips, 4);
        }

        #endregion
    }
}
