/*
 * Plays the blackjack table's DOTween result effects: a colored banner per hand, a full-screen
 * tint at round end, sweep win or loss banners, and a floating signed balance change. Awake hides
 * every assigned element, so nothing shows until one of the Play methods or AnimateBalanceChange
 * turns it on. Each effect resets the scale, position or alpha it animates before starting. Every
 * serialized reference is optional, and a missing one turns its effect into a no-op.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using LorlaVo.Blackjack.Data;
using LorlaVo.Managers;

namespace LorlaVo.Blackjack.Animation
{
    /// <summary>
    /// Table-wide feedback for results: an outcome banner per hand, a full-screen tint at round
    /// end, sweep banners when every hand won or lost, and a floating balance change.
    /// </summary>
    public class BlackjackFeedbackAnimator : MonoBehaviour
    {
        /// <summary>
        /// These colors are shared across effects: WinColor marks a win banner, a positive tint and
        /// a gain, and LoseColor marks bust or lose, a negative tint and a loss.
        /// </summary>
        private static readonly Color WinColor = new Color(0.024f, 0.631f, 0.482f); // #06a17b - Teal
        private static readonly Color TieColor = new Color(0.933f, 0.773f, 0.251f); // #eec540 - Yellow
        private static readonly Color LoseColor = new Color(0.937f, 0.345f, 0.310f); // #ef584f - Red/Orange
        private static readonly Color BlackjackColor = new Color(1f, 0.843f, 0f);   // #ffd700 - Gold

        [Header("Outcome Banner")]
        [SerializeField] private TextMeshProUGUI outcomeLabel;
        [SerializeField] private float outcomeHoldDuration = 1.0f;

        [Header("Round End Tint")]
        [SerializeField] private Image tintOverlay;
        [SerializeField] private float tintAlpha = 0.25f;
        [SerializeField] private float tintDuration = 0.4f;

        [Header("Sweep Banners")]
        [SerializeField] private GameObject sweepWinBanner;
        [SerializeField] private GameObject sweepLossBanner;
        [SerializeField] private float sweepHoldDuration = 1.5f;

        [Header("Balance Change")]
        [SerializeField] private TextMeshProUGUI balanceChangeLabel;
        [SerializeField] private float balanceChangeRise = 60f;
        [SerializeField] private float balanceChangeDuration = 1.2f;

        [Header("Timing")]
        [SerializeField] private float fadeDuration = 0.3f;

        private void Awake()
        {
            if (outcomeLabel != null) outcomeLabel.gameObject.SetActive(false);
            if (balanceChangeLabel != null) balanceChangeLabel.gameObject.SetActive(false);
            if (sweepWinBanner != null) sweepWinBanner.SetActive(false);
            if (sweepLossBanner != null) sweepLossBanner.SetActive(false);
            // The tint overlay stays active but fully transparent, so later tints only need to
            // fade its alpha.
            if (tintOverlay != null) SetAlpha(tintOverlay, 0f);
        }

        /// <summary>
        /// Banner for one hand's result; wins carry the payout, e.g. "BLACKJACK! +1.5K".
        /// </summary>
        public void PlayOutcomeFeedback(HandOutcome outcome, long payout)
        {
            if (outcomeLabel == null || outcome == HandOutcome.None)
                return;

            switch (outcome)
            {
                case HandOutcome.Blackjack:
                    // Only Blackjack and Win show the payout; Push, Bust and Lose ignore it.
                    outcomeLabel.text = "BLACKJACK! +" + UtilitiesManager.FormatNumberCompact(payout);
                    outcomeLabel.color = BlackjackColor;
                    break;
                case HandOutcome.Win:
                    outcomeLabel.text = "WIN +" + UtilitiesManager.FormatNumberCompact(payout);
                    outcomeLabel.color = WinColor;
                    break;
                case HandOutcome.Push:
                    outcomeLabel.text = "PUSH";
                    outcomeLabel.color = TieColor;
                    break;
                case HandOutcome.Bust:
                    outcomeLabel.text = "BUST";
                    outcomeLabel.color = LoseColor;
                    break;
                case HandOutcome.Lose:
                    outcomeLabel.text = "LOSE";
                    outcomeLabel.color = LoseColor;
                    break;
            }

            PopAndFade(outcomeLabel, outcomeHoldDuration);
        }

        /// <summary>
        /// Full-screen tint for the round: gold with a blackjack among the winning hands, teal for
        /// a net gain, red for a net loss, none for an even round.
        /// </summary>
        public void PlayRoundEndTint(long netChange, bool hasBlackjack)
        {
            // An even round returns before touching the overlay, so no tint plays.
            if (tintOverlay == null || netChange == 0)
                return;

            // hasBlackjack only matters for a net gain: a netChange of -200 with a blackjack still
            // gives the red tint.
            Color tint = netChange > 0 ? (hasBlackjack ? BlackjackColor : WinColor) : LoseColor;
            // The alpha starts at zero so the overlay fades up to tintAlpha and back down. With
            // the defaults that is 0.25 alpha, 0.4 s each way, 0.8 s in total.
            tint.a = 0f;
            tintOverlay.DOKill();
            tintOverlay.color = tint;
            DOTween.Sequence()
                .Append(tintOverlay.DOFade(tintAlpha, tintDuration))
                .Append(tintOverlay.DOFade(0f, tintDuration));
        }

        public void PlaySweepWinEffect()
        {
            PlayBanner(sweepWinBanner);
        }

        public void PlaySweepLossEffect()
        {
            PlayBanner(sweepLossBanner);
        }

        /// <summary>
        /// Floating signed change between two balances, rising and fading over the balance label.
        /// </summary>
        public void AnimateBalanceChange(long fromBalance, long toBalance)
        {
            // For example, going from 10,000 to 9,500 gives -500, shown in LoseColor as "-" plus
            // the compact form of 500.
            long change = toBalance - fromBalance;
            if (balanceChangeLabel == null || change == 0)
                return;

            balanceChangeLabel.text = change > 0
                ? "+" + UtilitiesManager.FormatNumberCompact(change)
                : "-" + UtilitiesManager.FormatNumberCompact(-change);
            Color color = change > 0 ? WinColor : LoseColor;

            Transform t = balanceChangeLabel.transform;
            balanceChangeLabel.DOKill();
            t.DOKill();
            // Resetting the position makes every run rise from the label's local origin to
            // balanceChangeRise (60 by default) above it.
            t.localPosition = Vector3.zero;
            // Alpha is restored to full because the previous run faded the label to zero.
            color.a = 1f;
            balanceChangeLabel.color = color;
            balanceChangeLabel.gameObject.SetActive(true);

            // Join runs the rise and the fade together over balanceChangeDuration, then the label
            // is hidden.
            DOTween.Sequence()
                .Append(t.DOLocalMove(new Vector3(0f, balanceChangeRise, 0f), balanceChangeDuration))
                .Join(balanceChangeLabel.DOFade(0f, balanceChangeDuration))
                .OnComplete(() => balanceChangeLabel.gameObject.SetActive(false));
        }

        private void PlayBanner(GameObject banner)
        {
            if (banner == null)
                return;

            Transform t = banner.transform;
            t.DOKill();
            t.localScale = Vector3.one;
            banner.SetActive(true);

            // The punch returns the banner to its start scale, so DOScale to 1 only holds it for
            // sweepHoldDuration before hiding. With the defaults that is 0.3 s plus 1.5 s.
            DOTween.Sequence()
                .Append(t.DOPunchScale(Vector3.one * 0.2f, fadeDuration))
                .Append(t.DOScale(1f, sweepHoldDuration))
                .OnComplete(() => banner.SetActive(false));
        }

        /// <summary>
        /// Shows a label with a punch, holds it, then fades it out and hides it.
        /// </summary>
        private void PopAndFade(TextMeshProUGUI label, float hold)
        {
            Transform t = label.transform;
            label.DOKill();
            t.DOKill();
            t.localScale = Vector3.one;
            SetAlpha(label, 1f);
            label.gameObject.SetActive(true);

            // Fading to 1 while the alpha is already 1 works as a timed hold. With the defaults,
            // 0.3 s punch, 1.0 s hold and 0.3 s fade give 1.6 s before the label hides.
            DOTween.Sequence()
                .Append(t.DOPunchScale(Vector3.one * 0.2f, fadeDuration))
                .Append(label.DOFade(1f, hold))
                .Append(label.DOFade(0f, fadeDuration))
                .OnComplete(() => label.gameObject.SetActive(false));
        }

        /// <summary>
        /// Only the alpha channel changes; the graphic keeps its RGB color.
        /// </summary>
        private static void SetAlpha(Graphic graphic, float alpha)
        {
            Color c = graphic.color;
            c.a = alpha;
            graphic.color = c;
        }
    }
}
