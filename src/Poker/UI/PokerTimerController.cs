using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Poker.Core;
using LorlaVo.Managers;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controls timer display and updates for the local player's actions.
    /// </summary>
    public class PokerTimerController : MonoBehaviour
    {
        /// <summary>
        /// The whole timer UI is one container toggled on start and stop; the ring fill and the
        /// number live inside it and are only written while a turn runs.
        /// </summary>
        [Header("Timer Display")]
        [SerializeField] private Image timerFillImage;
        [SerializeField] private TextMeshProUGUI timerText;
        [SerializeField] private GameObject timerContainer;

        [Header("Color Settings")]
        [SerializeField] private Color fullTimeColor = new Color(0.2f, 0.8f, 0.2f);   // Green
        [SerializeField] private Color halfTimeColor = new Color(1f, 0.8f, 0.2f);     // Yellow
        [SerializeField] private Color lowTimeColor = new Color(1f, 0.2f, 0.2f);      // Red

        [Header("Threshold Settings")]
        [SerializeField] private float halfTimeThreshold = 0.5f;   // 50% of time remaining
        [SerializeField] private float lowTimeThreshold = 0.25f;   // 25% of time remaining

        [Header("Effects")]
        [SerializeField] private float pulseFrequency = 2f;
        [SerializeField] private float pulseIntensity = 0.1f;

        [Header("Audio")]
        [SerializeField] private string tickSoundKey = "short-tick";
        [SerializeField] private bool playTickSound = true;

        /// <summary>
        /// Set only by Initialize; without it no event can start or stop the timer, and expiry
        /// raises no event.
        /// </summary>
        private ClientGameStateManager gameStateManager;
        /// <summary>
        /// Both caches are reset to -1 on every start, so a new turn always ticks and redraws its
        /// first whole second even if it equals the last one shown.
        /// </summary>
        private int lastTickSecond = -1;
        private int lastDisplayedTimerSeconds = -1;

        private float totalTime;
        // Recomputed every frame from the start timestamp
        private float remainingTime;
        private bool isRunning;
        private bool isInitialized;
        
        // Start timestamp on the client's realtime clock; remaining time is
        // derived from it each frame instead of accumulating frame deltas.
        private float timerStartRealtime;

        #region Initialization
        
        /// <summary>
        /// Initialize the timer controller with required references
        /// </summary>
        public void Initialize(ClientGameStateManager stateManager)
        {
            gameStateManager = stateManager;
            
            // Hide timer initially
            HideTimer();
            
            isInitialized = true;

            // Already enabled: OnEnable ran before there was a state manager to subscribe for.
            if (isActiveAndEnabled)
            {
                SubscribeToEvents();
            }
        }

        private void OnEnable()
        {
            if (isInitialized)
            {
                SubscribeToEvents();
            }
        }
        
        private void OnDisable()
        {
            CancelInvoke();
            UnsubscribeFromEvents();
            StopTimer();
        }
        
        /// <summary>
        /// Subscribe to EventBus events
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventBus.Instance == null) return;
            
            EventBus.Instance.OnActionTimerStarted += HandleActionTimerStarted;
            EventBus.Instance.OnPlayerTurnEnded += HandlePlayerTurnEnded;
            EventBus.Instance.OnBettingRoundEnded += HandleBettingRoundEnded;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
        }
        
        /// <summary>
        /// Unsubscribe from EventBus events
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (EventBus.Instance == null) return;
            
            EventBus.Instance.OnActionTimerStarted -= HandleActionTimerStarted;
            EventBus.Instance.OnPlayerTurnEnded -= HandlePlayerTurnEnded;
            EventBus.Instance.OnBettingRoundEnded -= HandleBettingRoundEnded;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
        }
        #endregion

        #region Event Handlers
        
        /// <summary>
        /// The timer is seat-based: events for other seats are ignored, so only the local player's
        /// turn shows a countdown.
        /// </summary>
        private void HandleActionTimerStarted(string playerId, float timeLimit, int seatIndex)
        {
            // Only start timer for our own player
            if (gameStateManager != null && seatIndex == gameStateManager.MySeatIndex)
            {
                StartTimer(timeLimit);
            }
        }
        
        private void HandlePlayerTurnEnded(string playerId, int seatIndex)
        {
            // Only stop timer for our own player
            if (gameStateManager != null && seatIndex == gameStateManager.MySeatIndex)
            {
                StopTimer();
            }
        }
        
        /// <summary>
        /// Round and hand ends stop the timer for any seat, which clears a countdown left over when
        /// no turn-ended event arrived for our seat.
        /// </summary>
        private void HandleBettingRoundEnded(string phase, long potSize, System.Collections.Generic.List<long> betsCollected)
        {
            StopTimer();
        }
        
        private void HandleHandEnded(int handNumber, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> winners)
        {
            StopTimer();
        }
        
        #endregion

        #region Timer Control
        
        /// <summary>
        /// Start the timer with the specified duration
        /// </summary>
        public void StartTimer(float duration)
        {
            // Stopping first cancels the previous run, so a restart never shows two countdowns.
            StopTimer();
            
            totalTime = duration;
            remainingTime = duration;
            isRunning = true;
            lastTickSecond = -1;
            lastDisplayedTimerSeconds = -1;
            // Realtime keeps counting while Time.timeScale is paused or slowed, so the countdown
            // follows wall time rather than game time.
            timerStartRealtime = Time.realtimeSinceStartup;
            
            ShowTimer();
        }
        
        /// <summary>
        /// Stop the timer
        /// </summary>
        public void StopTimer()
        {
            isRunning = false;
            HideTimer();
        }
        
        /// <summary>
        /// Get the current remaining time
        /// </summary>
        public float GetRemainingTime()
        {
            return remainingTime;
        }
        
        /// <summary>
        /// Check if timer is running
        /// </summary>
        public bool IsRunning => isRunning;
        
        #endregion

        #region Display
        
        private void ShowTimer()
        {
            if (timerContainer != null) timerContainer.SetActive(true);
        }

        private void HideTimer()
        {
            if (timerContainer != null) timerContainer.SetActive(false);
        }
        
        private void Update()
        {
            if (!isRunning) return;

            // Elapsed is realtime now minus the start timestamp
            float elapsed = Time.realtimeSinceStartup - timerStartRealtime;
            // Clamped so a late frame cannot show negative time; e.g. a 20 s limit with 21.3 s
            // elapsed gives 0, not -1.3.
            remainingTime = Mathf.Max(0f, totalTime - elapsed);
            
            UpdateTimerDisplay();
            
            // Play tick sounds for last 5 seconds — once per second (remainingTime
            // decreases every frame, so without the cache the tick fires ~60x/sec
            // and buries the real sound). Compare rounded-up whole seconds.
            int currentTickSecond = Mathf.CeilToInt(remainingTime);
            // Ticks on 5, 4, 3, 2, 1 only; zero is excluded so expiry itself plays no tick.
            if (playTickSound && currentTickSecond <= 5 && currentTickSecond != lastTickSecond && currentTickSecond > 0)
            {
                lastTickSecond = currentTickSecond;
                PlayTickSound();
            }
            
            // Check for timer expiration
            if (remainingTime <= 0f)
            {
                OnTimerExpired();
            }
        }
        
        private void UpdateTimerDisplay()
        {
            // A zero or negative duration gives progress 0, which shows red and avoids a divide by
            // zero.
            float progress = totalTime > 0 ? remainingTime / totalTime : 0f;

            // Update fill image + color
            if (timerFillImage != null)
            {
                timerFillImage.fillAmount = progress;
                timerFillImage.color = GetTimerColor(progress);
            }

            // Update text (whole seconds, rounded up)
            if (timerText != null)
            {
                // Rounded up so 4.2 s still reads 5 and 0 shows only at true expiry; the text is
                // rebuilt only when this whole number changes.
                int displaySeconds = Mathf.CeilToInt(remainingTime);
                if (displaySeconds != lastDisplayedTimerSeconds)
                {
                    lastDisplayedTimerSeconds = displaySeconds;
                    timerText.text = UtilitiesManager.FormatNumber(displaySeconds);
                }
                timerText.color = GetTimerColor(progress);
                
                // Apply pulse effect when time is low
                if (progress < lowTimeThreshold)
                {
                    // Sin of time times frequency times pi gives frequency/2 full cycles per
                    // second; with the defaults (2, 0.1) the scale swings between 0.9 and 1.1 once
                    // a second.
                    float pulse = 1f + Mathf.Sin(Time.time * pulseFrequency * Mathf.PI) * pulseIntensity;
                    timerText.transform.localScale = Vector3.one * pulse;
                }
                else
                {
                    timerText.transform.localScale = Vector3.one;
                }
            }
        }
        
        /// <summary>
        /// Red below the low threshold, then a blend to yellow at the half threshold and to green
        /// at full; with 0.25/0.5, progress 0.375 is halfway between red and yellow.
        /// </summary>
        private Color GetTimerColor(float progress)
        {
            if (progress < lowTimeThreshold)
            {
                return lowTimeColor;
            }
            else if (progress < halfTimeThreshold)
            {
                // Interpolate between low and half time colors
                float t = (progress - lowTimeThreshold) / (halfTimeThreshold - lowTimeThreshold);
                return Color.Lerp(lowTimeColor, halfTimeColor, t);
            }
            else
            {
                // Interpolate between half and full time colors
                float t = (progress - halfTimeThreshold) / (1f - halfTimeThreshold);
                return Color.Lerp(halfTimeColor, fullTimeColor, t);
            }
        }
        #endregion

        #region Audio
        
        private void PlayTickSound()
        {
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(tickSoundKey))
            {
                AudioManager.Instance.PlaySFX(tickSoundKey);
            }
        }
        #endregion

        #region Timer Events
        
        /// <summary>
        /// The event carries the local player's id and seat, since only our own seat's timer is
        /// ever started here.
        /// </summary>
        private void OnTimerExpired()
        {
            isRunning = false;
            
            // Trigger timer expired event
            if (gameStateManager != null)
            {
                EventBus.Instance?.TriggerActionTimerExpired(gameStateManager.MyPlayerId, gameStateManager.MySeatIndex);
            }
            
            // Hide timer after a brief delay
            Invoke(nameof(HideTimer), 0.5f);
        }
        #endregion
    }
}
