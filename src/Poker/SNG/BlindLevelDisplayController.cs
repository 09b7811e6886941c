/*
 * Shows the SNG blind level panel: the current small/big blinds, the level number, the next
 * level's blinds and a countdown to the next level. Initialize connects handlers to the WebSocket
 * client's SNG events. Those handlers write the shared fields currentLevel, smallBlind, bigBlind,
 * secondsRemaining and levelDuration, then call the Update methods that push those fields into the
 * labels and the fill image. Timer ticks recolor the countdown against the warning and critical
 * thresholds and start or stop a looping glow coroutine. Level changes also pulse the blinds label
 * and fire a light haptic. The panel stays hidden until a start or reconnect event arrives.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using LorlaVo.Managers;
using System.Collections;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Displays the current blind level and countdown timer for SNG.
    /// Shows current level, next level blinds, and time until next level.
    /// </summary>
    public class BlindLevelDisplayController : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private GameObject displayContainer;

        [Header("Current Blinds")]
        [SerializeField] private TextMeshProUGUI currentBlindsLabel;
        [SerializeField] private TextMeshProUGUI blindsValueLabel;

        [Header("Timer")]
        [SerializeField] private TextMeshProUGUI timerLabel;
        [SerializeField] private Image timerFillImage;
        [SerializeField] private Image timerWarningGlow;

        [Header("Next Blinds")]
        [SerializeField] private TextMeshProUGUI nextBlindsLabel;

        [Header("Level Indicator")]
        [SerializeField] private TextMeshProUGUI levelLabel;

        [Header("Animation Settings")]
        [SerializeField] private float warningThreshold = 30f; // Show warning at 30 seconds
        /// <summary>
        /// Inclusive as well, and checked before warningThreshold, so it has to stay below
        /// warningThreshold for the warning stage to appear at all.
        /// </summary>
        [SerializeField] private float criticalThreshold = 10f; // Critical glow at 10 seconds
        [SerializeField] private Color normalTimerColor = Color.black;
        [SerializeField] private Color warningTimerColor = new Color(1.0f, 0.8f, 0.2f);
        [SerializeField] private Color criticalTimerColor = new Color(1.0f, 0.3f, 0.3f);

        [Header("Level Change Animation")]
        [SerializeField] private float levelChangePulseDuration = 0.5f;

        // State
        private SNGWebSocketClient webSocketClient;
        private bool isInitialized;
        private int currentLevel;
        /// <summary>
        /// These defaults are shown until a start, reconnect or level-change message overwrites
        /// them, and GetCurrentBlinds returns them before then.
        /// </summary>
        private int smallBlind = 10;
        private int bigBlind = 20;
        /// <summary>
        /// Latest countdown from the server, in whole seconds; only HandleBlindLevelChanged and
        /// HandleBlindTimer write it.
        /// </summary>
        private int secondsRemaining = 120;
        /// <summary>
        /// Denominator for the fill bar; each level change sets it to that level's full length, so
        /// with 120 here and 45 seconds left the bar fills to 0.375.
        /// </summary>
        private int levelDuration = 120;
        /// <summary>
        /// Non-null while the glow loop runs; StartWarningFlash checks it so that a second loop is
        /// not started, and StopWarningFlash clears it.
        /// </summary>
        private Coroutine warningFlashCoroutine;

        /// <summary>
        /// Initialize the blind level display controller.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient)
        {
            // The client is kept so OnDestroy can remove the same listeners; with a null client
            // the panel has no event source and changes only through Show and Hide.
            webSocketClient = wsClient;

            if (webSocketClient != null)
            {
                // Subscribe to SNG events
                webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
                webSocketClient.OnBlindLevelChanged.AddListener(HandleBlindLevelChanged);
                webSocketClient.OnBlindTimer.AddListener(HandleBlindTimer);
                webSocketClient.OnSNGFinished.AddListener(HandleSNGFinished);
            }

            // Hide by default
            if (displayContainer != null)
            {
                // Stays hidden until HandleSNGStarting or HandleSNGReconnected shows it.
                displayContainer.SetActive(false);
            }

            isInitialized = true;
        }

        /// <summary>
        /// Clean up event subscriptions.
        /// </summary>
        void OnDestroy()
        {
            // Removing the handlers stops the client from invoking them after this component is
            // destroyed.
            if (webSocketClient != null)
            {
                webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
                webSocketClient.OnBlindLevelChanged.RemoveListener(HandleBlindLevelChanged);
                webSocketClient.OnBlindTimer.RemoveListener(HandleBlindTimer);
                webSocketClient.OnSNGFinished.RemoveListener(HandleSNGFinished);
            }

            if (warningFlashCoroutine != null)
            {
                StopCoroutine(warningFlashCoroutine);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Takes the first schedule entry as the current level and the second as the next; a single
        /// entry makes the next label read Max Level. With a null or empty schedule the panel is
        /// still shown, but blinds and level keep their earlier values and the next label keeps its
        /// earlier text.
        /// </summary>
        private void HandleSNGStarting(SNGStartingMessage msg)
        {
            // Show the display
            if (displayContainer != null)
            {
                displayContainer.SetActive(true);
            }

            // Parse blind schedule to get initial levels
            if (msg.blindSchedule != null && msg.blindSchedule.Count > 0)
            {
                // Get first level
                currentLevel = 0;
                smallBlind = msg.blindSchedule[0].smallBlind;
                bigBlind = msg.blindSchedule[0].bigBlind;

                // Get second level for "next" display
                if (msg.blindSchedule.Count > 1)
                {
                    UpdateNextBlindsDisplay(msg.blindSchedule[1].smallBlind, msg.blindSchedule[1].bigBlind);
                }
                else
                {
                    UpdateNextBlindsDisplay(0, 0);
                }
            }

            // Runs after the schedule is read so the labels show the new values; the timer is not
            // touched here and waits for the first timer message.
            UpdateBlindsDisplay();
            UpdateLevelDisplay();
        }

        /// <summary>
        /// Handle reconnect event and restore blind level display.
        /// </summary>
        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // Nothing to restore without a blind schedule
            if (msg.blindSchedule == null || msg.blindSchedule.Count == 0)
            {
                return;
            }

            // Find current blind level from reconnect schedule
            ReconnectBlindLevel currentBlind = msg.blindSchedule.Find(b => b.isCurrent);

            // The level number comes from the entry's own level field, whereas HandleSNGStarting
            // always sets level 0.
            if (currentBlind != null)
            {
                currentLevel = currentBlind.level;
                smallBlind = currentBlind.smallBlind;
                bigBlind = currentBlind.bigBlind;

                // Find next blind level
                int currentIndex = msg.blindSchedule.IndexOf(currentBlind);
                // IndexOf finds the same entry Find returned, so the next level is the following
                // list item; if the current entry is last, the label shows Max Level.
                if (currentIndex + 1 < msg.blindSchedule.Count)
                {
                    ReconnectBlindLevel nextBlind = msg.blindSchedule[currentIndex + 1];
                    UpdateNextBlindsDisplay(nextBlind.smallBlind, nextBlind.bigBlind);
                }
                else
                {
                    UpdateNextBlindsDisplay(0, 0);
                }
            }
            else
            {
                // Fallback: use first non-past level
                ReconnectBlindLevel firstNonPast = msg.blindSchedule.Find(b => !b.isPast);
                // Used when no entry is flagged current: the first entry not flagged past becomes
                // current, but the next label keeps its earlier text. If every entry is past, the
                // fields keep their old values and the panel is still shown below.
                if (firstNonPast != null)
                {
                    currentLevel = firstNonPast.level;
                    smallBlind = firstNonPast.smallBlind;
                    bigBlind = firstNonPast.bigBlind;
                }
            }

            // Show display
            if (displayContainer != null)
            {
                displayContainer.SetActive(true);
            }

            UpdateBlindsDisplay();
            UpdateLevelDisplay();
        }

        /// <summary>
        /// This message carries the countdown, unlike the start and reconnect paths, so it sets
        /// both secondsRemaining and levelDuration to the new level's length; the fill bar reflects
        /// that on the next timer message, since no timer update runs here. A null nextLevel shows
        /// Max Level.
        /// </summary>
        private void HandleBlindLevelChanged(SNGBlindLevelChangedMessage msg)
        {
            currentLevel = msg.level;
            smallBlind = msg.smallBlind;
            bigBlind = msg.bigBlind;
            secondsRemaining = msg.nextLevelInSeconds;
            levelDuration = msg.nextLevelInSeconds; // Reset duration

            UpdateBlindsDisplay();
            UpdateLevelDisplay();

            // Update next blinds
            if (msg.nextLevel != null)
            {
                UpdateNextBlindsDisplay(msg.nextLevel.smallBlind, msg.nextLevel.bigBlind);
            }
            else
            {
                UpdateNextBlindsDisplay(0, 0); // Max level
            }

            // Trigger haptics
            if (HapticsManager.Instance != null)
            {
                // A light haptic fires only when the manager singleton exists.
                HapticsManager.Instance.TriggerHaptic(Haptics.HapticIntensity.Light);
            }

            // Animate level change
            StartCoroutine(AnimateLevelChange());
        }

        /// <summary>
        /// Update the countdown until the next blind level.
        /// </summary>
        private void HandleBlindTimer(SNGBlindTimerMessage msg)
        {
            // Only the remaining seconds change here; levelDuration keeps the value from the last
            // level change.
            secondsRemaining = msg.secondsRemaining;
            UpdateTimerDisplay();
        }

        /// <summary>
        /// Only the container is hidden; the stored blind and timer values stay as they are.
        /// </summary>
        private void HandleSNGFinished(SNGFinishedMessage msg)
        {
            // Hide display when SNG ends
            if (displayContainer != null)
            {
                displayContainer.SetActive(false);
            }
        }

        #endregion

        #region UI Updates

        private void UpdateBlindsDisplay()
        {
            if (blindsValueLabel != null)
            {
                // Both values go through FormatBlind so that current and next blinds share one
                // format.
                string formattedSmall = FormatBlind(smallBlind);
                string formattedBig = FormatBlind(bigBlind);
                blindsValueLabel.text = $"{formattedSmall}/{formattedBig}";
            }

            if (currentBlindsLabel != null)
            {
                currentBlindsLabel.text = "Blinds";
            }
        }

        private void UpdateLevelDisplay()
        {
            if (levelLabel != null)
            {
                // Shows currentLevel plus one, so a stored 0 reads Level 1.
                levelLabel.text = $"Level {currentLevel + 1}";
            }
        }

        private void UpdateNextBlindsDisplay(int nextSmall, int nextBig)
        {
            if (nextBlindsLabel != null)
            {
                // A zero or negative value in either argument, which callers pass for the last
                // level, shows Max Level; the label is made active in both branches.
                if (nextSmall > 0 && nextBig > 0)
                {
                    string formattedSmall = FormatBlind(nextSmall);
                    string formattedBig = FormatBlind(nextBig);
                    nextBlindsLabel.text = $"{formattedSmall}/{formattedBig}";
                    nextBlindsLabel.gameObject.SetActive(true);
                }
                else
                {
                    nextBlindsLabel.text = "Max Level";
                    nextBlindsLabel.gameObject.SetActive(true);
                }
            }
        }

        private void UpdateTimerDisplay()
        {
            if (timerLabel != null)
            {
                // Splits whole seconds into minutes and zero-padded seconds, for example 125 gives
                // 2:05 and 9 gives 0:09.
                int minutes = secondsRemaining / 60;
                int seconds = secondsRemaining % 60;
                timerLabel.text = $"{minutes}:{seconds:D2}";

                // Update timer color based on time remaining
                if (secondsRemaining <= criticalThreshold)
                {
                    timerLabel.color = criticalTimerColor;
                    // StartWarningFlash returns early while a glow loop exists, so a glow begun in
                    // the warning stage keeps its warning color and speed into the critical stage
                    // until a normal reading stops it.
                    StartWarningFlash(true);
                }
                else if (secondsRemaining <= warningThreshold)
                {
                    timerLabel.color = warningTimerColor;
                    StartWarningFlash(false);
                }
                else
                {
                    timerLabel.color = normalTimerColor;
                    StopWarningFlash();
                }
            }

            // Update fill bar
            if (timerFillImage != null && levelDuration > 0)
            {
                float fillPercent = (float)secondsRemaining / (float)levelDuration;
                timerFillImage.fillAmount = fillPercent;

                // Color-code the fill bar
                if (secondsRemaining <= criticalThreshold)
                {
                    timerFillImage.color = criticalTimerColor;
                }
                else if (secondsRemaining <= warningThreshold)
                {
                    timerFillImage.color = warningTimerColor;
                }
                else
                {
                    timerFillImage.color = normalTimerColor;
                }
            }
        }

        #endregion

        #region Animations

        /// <summary>
        /// Scales the blinds label to 1.3 times its scale and back, each half taking half of
        /// levelChangePulseDuration, which is 0.25 s up and 0.25 s down with the default 0.5. The
        /// starting scale is read when the coroutine begins and written back at the end.
        /// </summary>
        private IEnumerator AnimateLevelChange()
        {
            // Pulse animation for blinds display
            if (blindsValueLabel == null) yield break;

            Transform labelTransform = blindsValueLabel.transform;
            Vector3 originalScale = labelTransform.localScale;
            Vector3 pulsedScale = originalScale * 1.3f;

            float halfDuration = levelChangePulseDuration / 2f;
            float elapsed = 0f;

            // Scale up
            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                // t can pass 1 on the last frame; Vector3.Lerp clamps it, so the scale never
                // overshoots the target.
                float t = elapsed / halfDuration;
                labelTransform.localScale = Vector3.Lerp(originalScale, pulsedScale, t);
                yield return null;
            }

            // Scale back down
            elapsed = 0f;
            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / halfDuration;
                labelTransform.localScale = Vector3.Lerp(pulsedScale, originalScale, t);
                yield return null;
            }

            // Ensure exact final scale
            labelTransform.localScale = originalScale;
        }

        /// <summary>
        /// The glow starts only when timerWarningGlow is assigned; otherwise warningFlashCoroutine
        /// stays null and the call does nothing.
        /// </summary>
        private void StartWarningFlash(bool critical)
        {
            if (warningFlashCoroutine != null) return; // Already flashing

            if (timerWarningGlow != null)
            {
                timerWarningGlow.gameObject.SetActive(true);
                warningFlashCoroutine = StartCoroutine(WarningFlashCoroutine(critical));
            }
        }

        /// <summary>
        /// Works whether or not a loop is running: it stops and clears the coroutine if there is
        /// one, then hides the glow object.
        /// </summary>
        private void StopWarningFlash()
        {
            if (warningFlashCoroutine != null)
            {
                StopCoroutine(warningFlashCoroutine);
                warningFlashCoroutine = null;
            }

            if (timerWarningGlow != null)
            {
                timerWarningGlow.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Loops until StopWarningFlash or OnDestroy stops it, pulsing the glow in the stage color.
        /// </summary>
        private IEnumerator WarningFlashCoroutine(bool critical)
        {
            Color flashColor = critical ? criticalTimerColor : warningTimerColor;
            float flashSpeed = critical ? 4f : 2f;

            while (true)
            {
                // The sine of Time.time * speed * PI is mapped to 0..1, so speed 2 completes a
                // cycle each second and speed 4 twice a second; halving caps alpha at 0.5.
                float alpha = (Mathf.Sin(Time.time * flashSpeed * Mathf.PI) + 1f) / 2f;
                flashColor.a = alpha * 0.5f;

                if (timerWarningGlow != null)
                {
                    timerWarningGlow.color = flashColor;
                }

                yield return null;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Format blind amount for display.
        /// </summary>
        private string FormatBlind(int amount)
        {
            // Passes every blind value shown here to the shared UtilitiesManager formatter with
            // the same argument 4.
            return UtilitiesManager.FormatNumber(amount, 4);
        }

        /// <summary>
        /// Show the blind level display.
        /// </summary>
        public void Show()
        {
            if (displayContainer != null)
            {
                displayContainer.SetActive(true);
            }
        }

        /// <summary>
        /// Hide the blind level display.
        /// </summary>
        public void Hide()
        {
            // Hide also stops the glow, and Show does not restart it, so the glow returns only on
            // the next timer message in the warning or critical range.
            if (displayContainer != null)
            {
                displayContainer.SetActive(false);
            }
            StopWarningFlash();
        }

        /// <summary>
        /// Get the current small and big blinds.
        /// </summary>
        public (int small, int big) GetCurrentBlinds()
        {
            // Returns the values last written by a start, reconnect or level-change message, or
            // 10/20 before any of them arrives.
            return (smallBlind, bigBlind);
        }

        #endregion
    }
}
