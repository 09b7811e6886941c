/*
 * Pops up a slide-and-fade banner when a player is knocked out of an SNG, naming the player and
 * their finishing place. Initialize subscribes to the client's elimination and reconnect events
 * and records the banner's on-screen position, plus a hidden position slideDistance away along y.
 * Each elimination stops the running banner coroutine and starts a new one that fills the labels,
 * slides and fades in, holds, and then slides and fades out. currentNotification tracks that one
 * sequence, so only one banner animates at a time. A reconnect hides the banner at once.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using LorlaVo.Managers;
using System.Collections;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Displays elimination notifications.
    /// Shows "[PlayerName] eliminated [Nth]" with slide-in/fade-out animation.
    /// </summary>
    public class EliminationNotificationController : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private GameObject notificationContainer;
        [SerializeField] private CanvasGroup canvasGroup;
        /// <summary>
        /// Its anchoredPosition at Initialize time becomes the on-screen position, so the banner
        /// must already sit where it should appear when Initialize runs.
        /// </summary>
        [SerializeField] private RectTransform containerRect;

        [Header("Content")]
        [SerializeField] private TextMeshProUGUI playerNameLabel;
        [SerializeField] private TextMeshProUGUI positionLabel;
        [SerializeField] private TextMeshProUGUI eliminatedLabel;

        [Header("Self Elimination")]
        [SerializeField] private TextMeshProUGUI selfEliminationLabel;

        [Header("Animation Settings")]
        [SerializeField] private float slideInDuration = 0.3f;
        [SerializeField] private float displayDuration = 3f;
        [SerializeField] private float slideOutDuration = 0.3f;
        [SerializeField] private float slideDistance = 200f;
        /// <summary>
        /// Replaces displayDuration as the hold time when the eliminated player is the local one.
        /// </summary>
        [SerializeField] private float selfDisplayDuration = 5f; // Longer for self-elimination

        // State
        private SNGWebSocketClient webSocketClient;
        private bool isInitialized;
        /// <summary>
        /// The running banner sequence, or null when none is running; ShowElimination and Hide stop
        /// it, and the sequence clears it itself when it finishes.
        /// </summary>
        private Coroutine currentNotification;
        private Vector2 hiddenPosition;
        private Vector2 shownPosition;

        /// <summary>
        /// Initialize the elimination notification controller.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient)
        {
            webSocketClient = wsClient;

            if (webSocketClient != null)
            {
                // Subscribe to player eliminated events
                webSocketClient.OnPlayerEliminated.AddListener(HandlePlayerEliminated);

                // Subscribe to reconnect event to clear stale notifications
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            }

            // Set up animation positions
            if (containerRect != null)
            {
                shownPosition = containerRect.anchoredPosition;
                // The hidden position is offset by slideDistance on y, for example a banner shown
                // at (0, -50) with the default 200 hides at (0, 150).
                hiddenPosition = new Vector2(shownPosition.x, shownPosition.y + slideDistance);
            }

            // Hide by default
            if (notificationContainer != null)
            {
                notificationContainer.SetActive(false);
            }

            isInitialized = true;
        }

        /// <summary>
        /// Clean up event subscriptions.
        /// </summary>
        void OnDestroy()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnPlayerEliminated.RemoveListener(HandlePlayerEliminated);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
            }

            if (currentNotification != null)
            {
                StopCoroutine(currentNotification);
            }
        }

        /// <summary>
        /// Handle reconnect event and clear any stale notifications.
        /// </summary>
        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // Clear any active notifications to avoid duplicates from replay
            Hide();
        }

        #region Event Handlers

        private void HandlePlayerEliminated(SNGPlayerEliminatedMessage msg)
        {
            // The message's playerId is compared with the local player's id as a string, and the
            // result switches both the wording and the hold time of the banner.
            string myPlayerId = GetMyPlayerId();
            bool isSelf = msg.playerId == myPlayerId;

            ShowElimination(msg.playerName, msg.finishPosition, isSelf);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Show an elimination notification.
        /// </summary>
        public void ShowElimination(string playerName, int position, bool isSelf = false)
        {
            // Cancel any existing notification
            if (currentNotification != null)
            {
                // Stopping mid-animation leaves position and alpha where they were; the new
                // sequence sets both back to hidden and transparent before it slides in.
                StopCoroutine(currentNotification);
            }

            currentNotification = StartCoroutine(ShowNotificationCoroutine(playerName, position, isSelf));
        }

        /// <summary>
        /// Hide the notification immediately.
        /// </summary>
        public void Hide()
        {
            // Stops the sequence without running the slide-out, so the container is simply
            // deactivated; the next banner resets position and alpha.
            if (currentNotification != null)
            {
                StopCoroutine(currentNotification);
                currentNotification = null;
            }

            if (notificationContainer != null)
            {
                notificationContainer.SetActive(false);
            }
        }

        #endregion

        #region Animation Coroutine

        private IEnumerator ShowNotificationCoroutine(string playerName, int position, bool isSelf)
        {
            // Update labels
            if (playerNameLabel != null)
            {
                // For the local player the name becomes YOU and the wording is upper case; the
                // extra label is shown only for self.
                playerNameLabel.text = isSelf ? "YOU" : playerName;
            }

            if (positionLabel != null)
            {
                positionLabel.text = GetOrdinal(position);
            }

            if (eliminatedLabel != null)
            {
                eliminatedLabel.text = isSelf ? "ELIMINATED" : "eliminated";
            }

            if (selfEliminationLabel != null)
            {
                selfEliminationLabel.gameObject.SetActive(isSelf);
                if (isSelf)
                {
                    selfEliminationLabel.text = "Better luck next time!";
                }
            }

            // Show container
            if (notificationContainer != null)
            {
                notificationContainer.SetActive(true);
            }

            // Start from hidden position
            if (containerRect != null)
            {
                // Position and alpha are reset before the slide, so a banner cut off by
                // ShowElimination or Hide starts again from the hidden state.
                containerRect.anchoredPosition = hiddenPosition;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            // Slide in
            yield return SlideAndFade(hiddenPosition, shownPosition, 0f, 1f, slideInDuration);

            // Hold
            float holdTime = isSelf ? selfDisplayDuration : displayDuration;
            // The hold uses scaled time, so the defaults give about 0.3 + 3 + 0.3 seconds for
            // other players and 0.3 + 5 + 0.3 for self.
            yield return new WaitForSeconds(holdTime);

            // Slide out
            yield return SlideAndFade(shownPosition, hiddenPosition, 1f, 0f, slideOutDuration);

            // Hide container
            if (notificationContainer != null)
            {
                notificationContainer.SetActive(false);
            }

            // Clearing the handle lets Hide and ShowElimination see that nothing is running.
            currentNotification = null;
        }

        /// <summary>
        /// Moves the container and fades the canvas group together over the given duration with
        /// ease-out timing, then writes the exact end values; a duration of zero or less skips the
        /// loop and jumps straight to them.
        /// </summary>
        private IEnumerator SlideAndFade(Vector2 fromPos, Vector2 toPos, float fromAlpha, float toAlpha, float duration)
        {
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamped so the last frame, where elapsed passes duration, does not overshoot.
                float t = Mathf.Clamp01(elapsed / duration);
                float easedT = EaseOutQuad(t);

                if (containerRect != null)
                {
                    containerRect.anchoredPosition = Vector2.Lerp(fromPos, toPos, easedT);
                }

                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, easedT);
                }

                yield return null;
            }

            // Ensure final values
            if (containerRect != null)
            {
                containerRect.anchoredPosition = toPos;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = toAlpha;
            }
        }

        /// <summary>
        /// Quadratic ease-out that is fast at first and slows toward the end, for example t = 0.5
        /// gives 0.75.
        /// </summary>
        private float EaseOutQuad(float t)
        {
            return 1f - (1f - t) * (1f - t);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Convert position number to ordinal string (1st, 2nd, 3rd, etc.)
        /// </summary>
        private string GetOrdinal(int position)
        {
            // Positions 1 to 3 get their own suffixes, and every other value takes th, for example
            // 4 gives 4th.
            switch (position)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                default: return $"{position}th";
            }
        }

        private string GetMyPlayerId()
        {
            // Both the singleton and its current data are checked before the id is read; otherwise
            // an empty string is returned.
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                return PlayerDataManager.Instance.CurrentPlayerData.id.ToString();
            }
            return "";
        }

        #endregion
    }
}
