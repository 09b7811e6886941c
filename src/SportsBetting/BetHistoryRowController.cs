/*
 * Fills one bet-history row from a SportsBetData record: Setup writes the fixture, the selection,
 * the stake with odds, and an outcome line whose text and color depend on the bet's status. Each
 * label is optional, and a null reference simply leaves that part of the row untouched.
 */
using TMPro;
using UnityEngine;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.SportsBetting
{
    public class BetHistoryRowController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI fixtureLabel;
        [SerializeField] private TextMeshProUGUI selectionLabel;
        [SerializeField] private TextMeshProUGUI stakeOddsLabel;
        [SerializeField] private TextMeshProUGUI outcomeLabel;

        [Header("Outcome Colors")]
        [SerializeField] private Color wonColor = new Color(0f, 0.65f, 0.45f);
        [SerializeField] private Color lostColor = new Color(0.85f, 0.25f, 0.20f);
        [SerializeField] private Color neutralColor = new Color(1f, 1f, 1f);

        /// <summary>
        /// Odds always show two decimals, so 2.5 renders as "2.50". The fixture line is uppercased,
        /// so home "Lions" and away "Bears" give "LIONS VS BEARS".
        /// </summary>
        public void Setup(SportsBetData bet)
        {
            if (fixtureLabel != null)
                fixtureLabel.text = $"{bet.homeTeam} VS {bet.awayTeam}".ToUpper();

            if (selectionLabel != null)
                selectionLabel.text = FormatSelection(bet);

            if (stakeOddsLabel != null)
                stakeOddsLabel.text = $"{UtilitiesManager.FormatNumberWithCommas(bet.stake)} @ {bet.oddsDecimal:0.00}";

            if (outcomeLabel != null)
                ApplyOutcome(bet);
        }

        /// <summary>
        /// Any selectionCode other than exactly "home" or "away", including null or a different
        /// letter case, falls through to "DRAW".
        /// </summary>
        private string FormatSelection(SportsBetData bet)
        {
            switch (bet.selectionCode)
            {
                case "home": return $"{bet.homeTeam} TO WIN".ToUpper();
                case "away": return $"{bet.awayTeam} TO WIN".ToUpper();
                default: return "DRAW";
            }
        }

        /// <summary>
        /// Called only when outcomeLabel is set. For "won", payout is shown, falling back to
        /// potentialPayout when payout is null.
        /// </summary>
        private void ApplyOutcome(SportsBetData bet)
        {
            switch (bet.status)
            {
                case "won":
                    outcomeLabel.text = $"WON {UtilitiesManager.FormatNumberWithCommas(bet.payout ?? bet.potentialPayout)}";
                    outcomeLabel.color = wonColor;
                    break;
                case "lost":
                    outcomeLabel.text = "LOST";
                    outcomeLabel.color = lostColor;
                    break;
                case "void":
                    outcomeLabel.text = "VOID - STAKE REFUNDED";
                    outcomeLabel.color = neutralColor;
                    break;
                default:
                    // pending: show "IN PLAY" once the match has started, else the potential payout.
                    bool inPlay = bet.commenceTime.ToUniversalTime() <= System.DateTime.UtcNow;
                    outcomeLabel.text = inPlay ? "IN PLAY" : $"PAYS {UtilitiesManager.FormatNumberWithCommas(bet.potentialPayout)}";
                    outcomeLabel.color = neutralColor;
                    break;
            }
        }
    }
}
