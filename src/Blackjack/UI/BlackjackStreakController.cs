using UnityEngine;
using TMPro;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Streak indicator of one player hand: the count of consecutive wins and, once the server
    /// reports it, the active payout multiplier.
    /// </summary>
    public class BlackjackStreakController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI streakCountLabel;
        [SerializeField] private GameObject multiplierIndicator;

        /// <summary>
        /// Shows the streak; a count of 0 hides the indicator.
        /// </summary>
        public void SetStreak(int streakCount, bool multiplierActive)
        {
            if (streakCount <= 0)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);

            if (streakCountLabel != null)
                streakCountLabel.text = streakCount.ToString();

            if (multiplierIndicator != null)
                multiplierIndicator.SetActive(multiplierActive);
        }

        public void Hide()
        {
            if (multiplierIndicator != null)
                multiplierIndicator.SetActive(false);
            gameObject.SetActive(false);
        }
    }
}
