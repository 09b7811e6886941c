using System;
using UnityEngine;
using TMPro;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the login streak popup that appears when a player claims their daily reward.
    /// Shows the day's marker (Complete/Incomplete), a tick if claimed, and the reward text.
    /// </summary>
    public class LoginStreakPopupController : MonoBehaviour
    {
        private TextMeshProUGUI rewardLabel;
        private TextMeshProUGUI titleLabel;
        private RectTransform rectTransform;
        private Sprite dayCompleteSprite;
        private Sprite dayIncompleteSprite;
        private Coroutine displayCoroutine;

        /// <summary>The 7 day marker images.</summary>
        private UnityEngine.UI.Image[] dayMarkers = new UnityEngine.UI.Image[7];

        /// <summary>The 7 day tick objects.</summary>
        private GameObject[] dayTicks = new GameObject[7];

        public event Action OnPopupDismissed;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();

            // Load sprite references
            dayCompleteSprite = Resources.Load<Sprite>("Assets by Pages/LoginStreak/DayComplete");
            // Both sprites are only logged when missing, not fatal; markers then get a null
            // sprite.
            dayIncompleteSprite = Resources.Load<Sprite>("Assets by Pages/LoginStreak/DayIncomplete");

            if (dayCompleteSprite == null || dayIncompleteSprite == null)
            {
                Log.E("[LoginStreakPopup] Failed to load DayComplete/DayIncomplete sprites from Resources");
            }

            // Find labels
            titleLabel = transform.Find("Title")?.GetComponent<TextMeshProUGUI>();
            // The null-conditional lets a missing child leave the label null, and every later use
            // checks for that.
            rewardLabel = transform.Find("Reward")?.GetComponent<TextMeshProUGUI>();

            // Find day markers and ticks for each day
            for (int i = 0; i < 7; i++)
            {
                string dayNumber = $"Day{i + 1}";
                var dayContainer = transform.Find(dayNumber);
                if (dayContainer == null)
                {
                    Log.W($"[LoginStreakPopup] Could not find child: {dayNumber}");
                    // A missing day container leaves both slots null for that day, and Show skips
                    // them.
                    continue;
                }

                var markerChild = dayContainer.Find("MarkerImage");
                if (markerChild != null)
                {
                    dayMarkers[i] = markerChild.GetComponent<UnityEngine.UI.Image>();
                }

                var tickChild = dayContainer.Find("Tick");
                if (tickChild != null)
                {
                    dayTicks[i] = tickChild.gameObject;
                }
            }
        }

        /// <summary>
        /// Show the popup with specific day and reward information.
        /// </summary>
        /// <param name="dayJustClaimed">Which day was just claimed (1-7)</param>
        /// <param name="totalDaysCompleted">How many days are now marked complete</param>
        /// <param name="rewardType">Type of reward: chips, gems, or action_points</param>
        /// <param name="rewardAmount">Amount of reward</param>
        public void Show(int dayJustClaimed, int totalDaysCompleted, string rewardType, long rewardAmount)
        {
            gameObject.SetActive(true);

            // Update title
            if (titleLabel != null)
            {
                titleLabel.text = $"Day {dayJustClaimed} Login Reward!";
            }

            // Update all day markers up to totalDaysCompleted
            for (int i = 0; i < 7; i++)
            {
                // Day i+1 is complete when it is at most totalDaysCompleted; for example 3 marks
                // Day1 to Day3. Zero marks none, and 7 or more marks all.
                bool isComplete = (i + 1) <= totalDaysCompleted;

                if (dayMarkers[i] != null)
                {
                    dayMarkers[i].sprite = isComplete ? dayCompleteSprite : dayIncompleteSprite;
                }

                if (dayTicks[i] != null)
                {
                    dayTicks[i].SetActive(isComplete);
                }
            }

            // Update reward text
            if (rewardLabel != null)
            {
                string rewardText = FormatRewardText(rewardType, rewardAmount);
                rewardLabel.text = rewardText;

                // Start with zero scale for pop animation
                rewardLabel.transform.localScale = Vector3.zero;
            }

            // Stop any existing coroutine
            if (displayCoroutine != null)
            {
                StopCoroutine(displayCoroutine);
            }
            // Restarting from scratch means a second Show while one is running resets the slide
            // and the four-second hold.
            displayCoroutine = StartCoroutine(DisplayAnimation());
        }

        /// <summary>
        /// Format the reward text based on reward type and amount.
        /// </summary>
        private string FormatRewardText(string rewardType, long rewardAmount)
        {
            // N0 uses the current culture's group separator and no decimals, so 12500 shows as
            // 12,500 in an English culture.
            string amountStr = rewardAmount.ToString("N0"); // Add comma separators

            switch (rewardType)
            {
                case "gems":
                    return $"+{amountStr} Flash";
                case "action_points":
                    return $"+{amountStr} Action Points";
                case "chips":
                // Any unknown or null reward type falls through to the Chips wording.
                default:
                    return $"+{amountStr} Chips";
            }
        }

        /// <summary>
        /// Animation coroutine: slide in from the top, bounce, hold, slide back out and dismiss.
        /// </summary>
        private System.Collections.IEnumerator DisplayAnimation()
        {
            float popupHeight = 170f;
            // Only y is driven; x is kept from the current position, so horizontal placement stays
            // where the layout set it.
            Vector2 startPos = new Vector2(rectTransform.anchoredPosition.x, popupHeight); // Start off-screen at top
            Vector2 endPos = new Vector2(rectTransform.anchoredPosition.x, 0f);            // Final position on screen
            rectTransform.anchoredPosition = startPos;

            // SLIDE IN ANIMATION (0.3s)
            float elapsed = 0f;
            float slideDuration = 0.3f;

            while (elapsed < slideDuration)
            {
                elapsed += Time.deltaTime;
                // The clamp keeps the lerp from overshooting on a long frame.
                float t = Mathf.Clamp01(elapsed / slideDuration);

                // Ease out cubic
                float easeOut = 1f - Mathf.Pow(1f - t, 3f);
                rectTransform.anchoredPosition = Vector2.Lerp(startPos, endPos, easeOut);
                yield return null;
            }

            rectTransform.anchoredPosition = endPos;

            // POP-IN BOUNCE ANIMATION on reward text (starts after slide)
            if (rewardLabel != null)
            {
                elapsed = 0f;
                float bounceDuration = 0.4f;

                while (elapsed < bounceDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / bounceDuration);

                    // Bounce curve: overshoot then settle
                    float scale;
                    // The first 60% of 0.4s, about 0.24s, grows to 1.15; the last 40% settles to
                    // 1. At t = 0.3, popT is 0.5 and scale is 0.575.
                    if (t < 0.6f)
                    {
                        // Pop up from 0 to 1.15
                        float popT = t / 0.6f;
                        scale = Mathf.Lerp(0f, 1.15f, popT);
                    }
                    else
                    {
                        // Settle back from 1.15 to 1.0
                        float settleT = (t - 0.6f) / 0.4f;
                        scale = Mathf.Lerp(1.15f, 1f, settleT);
                    }

                    rewardLabel.transform.localScale = Vector3.one * scale;
                    yield return null;
                }

                rewardLabel.transform.localScale = Vector3.one;
            }

            // Hold on screen for 4 seconds
            yield return new WaitForSeconds(4f);

            // SLIDE OUT ANIMATION (0.3s) and dismiss
            elapsed = 0f;
            // The slide duration is reused on the way out; the final position is not snapped,
            // since the object is deactivated next anyway.
            while (elapsed < slideDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / slideDuration);

                // Ease in cubic (accelerates)
                float easeIn = t * t * t;
                rectTransform.anchoredPosition = Vector2.Lerp(endPos, startPos, easeIn);
                yield return null;
            }

            gameObject.SetActive(false);
            // Cleared before the event fires, so a handler that calls Show again starts a new
            // coroutine without stopping a finished one.
            displayCoroutine = null;

            // Notify that popup is dismissed
            OnPopupDismissed?.Invoke();
        }

        private void OnDestroy()
        {
            if (displayCoroutine != null)
            {
                StopCoroutine(displayCoroutine);
            }
        }
    }
}
