/*
 * Fills three day rows of a login-streak panel with a sliding window over a fixed seven-day reward
 * table, driven by the completed-day count from PlayerDataManager. RefreshData picks the first day
 * of the window. For each row it then looks up the reward and writes the day and reward text. It
 * chooses a marker sprite and tick mark from whether that day is completed, is the next day to
 * claim, or comes later. FormatReward builds the reward text and adds a unit for each reward type.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Controller for the Login Streak promotion panel.
    /// Shows a rolling 3-day window from the 7-day cycle.
    /// </summary>
    public class LoginStreakPromoPanelController : MonoBehaviour
    {
        /// <summary>
        /// Serialized UI references for one visible day; any field may be left unassigned and is
        /// then skipped.
        /// </summary>
        [System.Serializable]
        public class LoginStreakDayRow
        {
            public Image markerImage;
            public TextMeshProUGUI dayLabel;
            public TextMeshProUGUI rewardLabel;    // e.g. "1,000 Chips"
            public GameObject tickMark;
        }

        [Header("Day Rows (3 slots)")]
        [SerializeField] private LoginStreakDayRow[] dayRows;

        [Header("Sprites")]
        [SerializeField] private Sprite completedDaySprite;
        [SerializeField] private Sprite incompleteDaySprite;
        [SerializeField] private Sprite currentDaySprite;

        /// <summary>
        /// Seven rewards indexed by day minus one; RefreshData reads indexes up to six, since the
        /// window never starts after day five.
        /// </summary>
        private static readonly StreakReward[] STREAK_REWARDS = new[]
        {
            new StreakReward { day = 1, rewardType = "chips",         amount = 1000  },
            new StreakReward { day = 2, rewardType = "chips",         amount = 2000  },
            new StreakReward { day = 3, rewardType = "gems",          amount = 800   },
            new StreakReward { day = 4, rewardType = "chips",         amount = 2000  },
            new StreakReward { day = 5, rewardType = "action_points", amount = 2000  },
            new StreakReward { day = 6, rewardType = "gems",          amount = 1200  },
            new StreakReward { day = 7, rewardType = "chips",         amount = 5000  },
        };

        private struct StreakReward
        {
            public int day;
            public string rewardType;
            public int amount;
        }

        public void RefreshData()
        {
            // Falls back to zero completed days when no PlayerDataManager instance exists, which
            // shows days 1 to 3 with day 1 as the current day.
            int daysCompleted = PlayerDataManager.Instance?.LoginStreakDaysCompleted ?? 0;

            // Left endpoint: one day behind the current day, clamped so the 3-day window
            // stays visible at both the start and end of the cycle.
            int leftmostDay = Mathf.Max(1, daysCompleted - 1);
            // Example: 3 completed days gives a window of days 2 to 4, with 2 and 3 completed and
            // 4 current; 0 gives days 1 to 3; 6 or more gives days 5 to 7.
            leftmostDay = Mathf.Min(leftmostDay, 5);

            // At most three rows are filled even if more are assigned; extra rows are left as they
            // are.
            for (int i = 0; i < dayRows.Length && i < 3; i++)
            {
                LoginStreakDayRow row = dayRows[i];
                int actualDay = leftmostDay + i;  // slots 1→3 map to consecutive days
                StreakReward reward = STREAK_REWARDS[actualDay - 1];
                bool isCompleted = actualDay <= daysCompleted;
                bool isCurrentDay = actualDay == daysCompleted + 1;

                SetRowVisible(row, true);

                if (row.dayLabel != null)
                    row.dayLabel.text = $"Day {reward.day}";

                if (row.rewardLabel != null)
                    row.rewardLabel.text = FormatReward(reward.rewardType, reward.amount);

                if (row.markerImage != null)
                {
                    // Completed takes priority over current. The next day to claim uses the
                    // current-day sprite only when one is assigned, and otherwise falls back to
                    // the incomplete sprite like later days.
                    if (isCompleted)
                        row.markerImage.sprite = completedDaySprite;
                    else if (isCurrentDay && currentDaySprite != null)
                        row.markerImage.sprite = currentDaySprite;
                    else
                        row.markerImage.sprite = incompleteDaySprite;
                }

                if (row.tickMark != null)
                    row.tickMark.SetActive(isCompleted);
            }
        }

        private void SetRowVisible(LoginStreakDayRow row, bool visible)
        {
            if (row.markerImage != null) row.markerImage.gameObject.SetActive(visible);
            if (row.dayLabel != null) row.dayLabel.gameObject.SetActive(visible);
            if (row.rewardLabel != null) row.rewardLabel.gameObject.SetActive(visible);
            // The tick mark is switched off here whatever visible says; RefreshData turns it back
            // on afterwards only for completed days.
            if (row.tickMark != null) row.tickMark.SetActive(false);
        }

        private string FormatReward(string rewardType, int amount)
        {
            // N0 adds group separators from the current culture, e.g. 2000 becomes "2,000" in an
            // English culture.
            string amountStr = amount.ToString("N0");
            switch (rewardType)
            {
                case "chips":         return $"{amountStr} Chips";
                case "gems":          return $"{amountStr} Flash";
                case "action_points": return $"{amountStr} AP";
                // Unknown reward types show just the number with no unit.
                default:              return amountStr;
            }
        }
    }
}
