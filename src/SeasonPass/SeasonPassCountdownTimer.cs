/*
 * Shows how long is left in the season on a label, plus a day number set once by Initialize.
 * Update redraws at most once a second while active, and each redraw subtracts DateTime.UtcNow
 * from the stored end time. Initialize arms the timer and draws at once. Stop disarms it, and so
 * does the first redraw that finds no time left, which also raises OnSeasonEnded. Text is only
 * reassigned when the string changes.
 */
using UnityEngine;
using TMPro;
using System;
using LorlaVo.Managers;

namespace LorlaVo.SeasonPass
{
    public class SeasonPassCountdownTimer : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI countdownText;
        [SerializeField] private TextMeshProUGUI dayNumberText;
        
        private DateTime seasonEndTime;
        private bool isActive = false;
        private float nextUpdateTime = 0f;
        /// <summary>
        /// Last string written to countdownText; null forces the next redraw to write even
        /// identical text.
        /// </summary>
        private string lastDisplayedText;

        // Colors for countdown
        private static readonly Color BlackColor = new Color(0f, 0f, 0f, 1f);
        private static readonly Color RedColor = new Color(1f, 0f, 0f, 1f);

        public event Action OnSeasonEnded;

        void Update()
        {
            if (isActive && Time.time >= nextUpdateTime)
            {
                // Time.time is scaled game time, so redraws pause while Time.timeScale is zero.
                nextUpdateTime = Time.time + 1f;
                UpdateCountdownDisplay();
            }
        }

        /// <summary>
        /// Initialize the countdown timer with season pass data
        /// </summary>
        public void Initialize(DateTime endTime, int currentDay, int totalDays)
        {
            seasonEndTime = endTime;
            isActive = true;
            
            // Reset cache to ensure first update works
            lastDisplayedText = null;
            // Zero makes the next Update redraw immediately instead of waiting out an old
            // schedule.
            nextUpdateTime = 0f;
            
            // Update day number
            if (dayNumberText != null)
            {
                dayNumberText.text = UtilitiesManager.FormatNumber(currentDay, 4);
            }
            
            UpdateCountdownDisplay();
        }

        /// <summary>
        /// Stop the countdown timer
        /// </summary>
        public void Stop()
        {
            isActive = false;
            lastDisplayedText = null; // Reset cache when stopping
        }

        /// <summary>
        /// Get remaining time until season reset
        /// </summary>
        public TimeSpan GetRemainingTime()
        {
            TimeSpan remaining = seasonEndTime - DateTime.UtcNow;
            return remaining.TotalSeconds > 0 ? remaining : TimeSpan.Zero;
        }

        private void UpdateCountdownDisplay()
        {
            // With no countdownText this returns before the end check, so isActive stays true and
            // OnSeasonEnded is never raised.
            if (countdownText == null) return;

            TimeSpan remaining = GetRemainingTime();

            if (remaining.TotalSeconds <= 0)
            {
                string ended = "Season Ended";
                if (lastDisplayedText != ended)
                {
                    countdownText.text = ended;
                    lastDisplayedText = ended;
                }
                // Clearing isActive means Update no longer calls this method, so OnSeasonEnded is
                // raised once per arming. Initialize re-arms it and redraws at once, so an end
                // time already past raises the event again from inside Initialize.
                isActive = false;
                OnSeasonEnded?.Invoke();
                return;
            }

            // Change color based on time remaining
            string displayText;
            // Example: 53h left shows "2 days to go", and 47h shows "1 day to go" because Days
            // truncates. 23h 59m shows "23h 59m", 45 minutes shows "45m", and under a minute shows
            // "0m".
            if (remaining.TotalHours >= 24)
            {
                // 24+ hours: display days, use black
                int days = remaining.Days;
                displayText = days == 1 ? $"1 day to go" : $"{days} days to go";
                countdownText.color = BlackColor;
            }
            else
            {
                // Less than 24 hours: display hours and minutes, use red
                int hours = remaining.Hours;
                int minutes = remaining.Minutes;

                if (hours > 0)
                {
                    displayText = $"{hours}h {minutes}m";
                }
                else
                {
                    displayText = $"{minutes}m";
                }
                countdownText.color = RedColor;
            }

            if (displayText != lastDisplayedText)
            {
                countdownText.text = displayText;
                lastDisplayedText = displayText;
            }
        }

        /// <summary>
        /// Test countdown with accelerated time (for testing purposes)
        /// </summary>
        [ContextMenu("Set Test Countdown (1 hour)")]
        public void SetTestCountdown()
        {
            // Neither the text cache nor the schedule is reset, so the new countdown appears on
            // the next one-second tick.
            seasonEndTime = DateTime.UtcNow.AddHours(1);
            isActive = true;
        }
    }
}
