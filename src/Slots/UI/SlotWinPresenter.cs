using System.Collections;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Slots.UI
{
    /// <summary>
    /// Owns all of the slot backdrop's win dressing: the payline indicator tint, the win
    /// count-up label, and the BIG WIN full-screen banner.
    /// </summary>
    public class SlotWinPresenter : MonoBehaviour
    {
        [SerializeField] private Image paylineIndicator;        // tinted / flashed while a win is presenting
        [SerializeField] private TextMeshProUGUI winLabel;      // count-up win text inside the result box
        [Tooltip("Banner root (toggled on/off). May be a full-screen container with a blur overlay.")]
        [SerializeField] private RectTransform bigWinBanner;    // full-screen BIG WIN overlay, off by default
        [Tooltip("Artwork inside the banner that gets the scale punch. Defaults to a child named 'Box'; leave empty and childless to punch the whole banner root.")]
        [SerializeField] private RectTransform bigWinContent;
        [SerializeField] private TextMeshProUGUI bigWinLabel;   // count-up win text inside that banner
        [SerializeField] private float countUpDuration = 0.9f;
        [Tooltip("Tally duration for the BIG WIN banner amount (countUpDuration only drives the ResultBox label).")]
        [SerializeField] private float bannerCountUpDuration = 2f;
        [SerializeField] private float bigWinHoldSeconds = 1.6f;

        [Header("Banner lights")]
        [Tooltip("Banner box art alternates between these while the banner is up. Loaded from Resources if left unassigned.")]
        [SerializeField] private Sprite bigWinLightsOnSprite;
        [SerializeField] private Sprite bigWinLightsOffSprite;
        [Tooltip("Seconds between lights-on/lights-off swaps while the banner is visible.")]
        [SerializeField] private float bigWinBlinkSeconds = 0.3f;

        // Resources load paths for the two banner-light sprites.
        private const string BigWinLightsPath = "Assets by Pages/LuckySaddleSlot/JiraFinal/BigWin/";
        private const string BigWinLightsOnSpritePath = BigWinLightsPath + "slot_luckysaddles_bigwin-popup-lights-on_360x128";
        private const string BigWinLightsOffSpritePath = BigWinLightsPath + "slot_luckysaddles_bigwin-popup-lights-off_360x128";

        private Color paylineBaseColor = Color.white;
        private Coroutine activeRoutine;
        private Image bigWinBoxImage;        // Image component of bigWinContent, cached for the light-blink swap
        private Coroutine bannerLightsRoutine;
        private bool winLoopActive;          // true while our looping win sound plays (see StopWinLoop)

        private void Awake()
        {
            if (paylineIndicator != null) paylineBaseColor = paylineIndicator.color;
            // Looks for an art child named "Box" before falling back to punching the whole root.
            if (bigWinContent == null && bigWinBanner != null) bigWinContent = bigWinBanner.Find("Box") as RectTransform;
            if (bigWinContent == null) bigWinContent = bigWinBanner;  // punch the whole banner root if there's no art child
            // Must follow the bigWinContent fallback, since box-image caching depends on whether
            // the content is distinct from the root.
            CacheBannerLightArt();
            // Starts hidden and records nothing else, so the payline base colour must be captured
            // before this resets it.
            HideAll();
        }

        /// <summary>
        /// Caches the banner box image + the two light-blink sprites. If the light sprites
        /// can't be found, the banner just keeps its static art (logged).
        /// </summary>
        private void CacheBannerLightArt()
        {
            // When the content is the banner root itself there is no separate box image to swap,
            // so lights stay off.
            if (bigWinContent != null && bigWinContent != bigWinBanner)
                bigWinBoxImage = bigWinContent.GetComponent<Image>();

            if (bigWinLightsOnSprite == null)
                bigWinLightsOnSprite = Resources.Load<Sprite>(BigWinLightsOnSpritePath);
            if (bigWinLightsOffSprite == null)
                bigWinLightsOffSprite = Resources.Load<Sprite>(BigWinLightsOffSpritePath);

            // The warning only fires when a box image exists, since without one the sprites would
            // never be used.
            if (bigWinBoxImage != null && (bigWinLightsOnSprite == null || bigWinLightsOffSprite == null))
                Log.W($"[{nameof(SlotWinPresenter)}] Big win light sprites not found under {BigWinLightsPath} — banner keeps its static art.");
        }

        private void OnDisable()
        {
            // Disabling stops the win routine mid-way; release our looping sound so it doesn't play on.
            StopWinLoop();
        }

        public void HideAll()
        {
            if (activeRoutine != null) StopCoroutine(activeRoutine);
            activeRoutine = null;
            StopBannerLights();
            StopWinLoop();
            if (winLabel != null) winLabel.gameObject.SetActive(false);
            if (bigWinBanner != null) bigWinBanner.gameObject.SetActive(false);
            // Resets the punch scale so an interrupted win does not leave the banner shrunk for
            // the next reveal.
            if (bigWinContent != null) bigWinContent.localScale = Vector3.one;
            if (paylineIndicator != null) paylineIndicator.color = paylineBaseColor;
        }

        public void ShowWin(long winAmount, bool isBigWin, string winSfxId, bool loopWinSfx, System.Action onComplete)
        {
            if (activeRoutine != null) HideAll();
            activeRoutine = StartCoroutine(WinRoutine(winAmount, isBigWin, winSfxId, loopWinSfx, onComplete));
        }

        /// <summary>
        /// 'loopWinSfx' plays the win sound as a loop for the banner's whole visibility; it is
        /// always released by StopWinLoop when the banner goes.
        /// </summary>
        private IEnumerator WinRoutine(long winAmount, bool isBigWin, string winSfxId, bool loopWinSfx, System.Action onComplete)
        {
            // A big win with no banner assigned takes the regular path, and its sound then plays
            // once.
            bool bannerPlayed = isBigWin && bigWinBanner != null;

            // Play the win sound: looping while the banner is up when requested, else once.
            if (!string.IsNullOrEmpty(winSfxId))
            {
                if (loopWinSfx && bannerPlayed)
                {
                    // Flagged only here, so StopWinLoop stops the shared looping channel only when
                    // this presenter started it.
                    AudioManager.Instance?.PlayLoopingSFX(winSfxId, 1f);
                    winLoopActive = true;
                }
                else
                    AudioManager.Instance?.PlaySFX(winSfxId, 1f);
            }

            if (bannerPlayed)
            {
                bigWinBanner.gameObject.SetActive(true);
                StartBannerLights();
                if (bigWinLabel != null) bigWinLabel.text = UtilitiesManager.FormatNumber(0, 4);

                // Runs at least 0.35 s so the punch always completes even if the tally duration is
                // set shorter.
                var bannerAnimSeconds = Mathf.Max(0.35f, bannerCountUpDuration);  // punch completes in 0.35s; the tally runs for the full bannerCountUpDuration
                for (var t = 0f; t < bannerAnimSeconds;)
                {
                    t += Time.deltaTime;
                    var punch = Mathf.Clamp01(t / 0.35f);
                    // Punch the banner artwork, not the whole root: the root may be a full-screen
                    // container presented with the dimming/blur overlay, and scaling that crops it.
                    if (bigWinContent != null)
                        bigWinContent.localScale = Vector3.one * (0.4f + 0.6f * (1f + 0.25f * Mathf.Sin(punch * Mathf.PI)) * punch);
                    if (bigWinLabel != null)
                    {
                        // A bannerCountUpDuration of zero divides by zero here.
                        var c = Mathf.Clamp01(t / bannerCountUpDuration);
                        bigWinLabel.text = UtilitiesManager.FormatNumber(Mathf.RoundToInt(winAmount * c), 4);
                    }
                    yield return null;
                }
                if (bigWinContent != null) bigWinContent.localScale = Vector3.one;
                if (bigWinLabel != null) bigWinLabel.text = UtilitiesManager.FormatNumber(winAmount, 4);
                // The lights keep blinking and the loop keeps playing through the hold, and both
                // stop just before the banner hides.
                yield return new WaitForSeconds(bigWinHoldSeconds);
                StopBannerLights();
                StopWinLoop();
                bigWinBanner.gameObject.SetActive(false);
            }

            // Always reveal the box's own WIN label (even when the BIG WIN banner played).
            if (winLabel != null)
            {
                winLabel.gameObject.SetActive(true);
                if (bannerPlayed)
                {
                    // The banner already tallied up the full amount, so the box label shows the
                    // final value rather than restarting at 0.
                    winLabel.text = UtilitiesManager.FormatNumber(winAmount, 4);
                }
                // The payline flashes for countUpDuration even after a banner, when the label is
                // already final.
                for (var t = 0f; t < 1f;)
                {
                    t += Time.deltaTime / countUpDuration;
                    var a = Mathf.Clamp01(t);
                    if (!bannerPlayed) winLabel.text = UtilitiesManager.FormatNumber(Mathf.RoundToInt(winAmount * a), 4);
                    if (paylineIndicator != null)
                    {
                        // Oscillates about twice per second between the base colour and white.
                        var flash = 0.5f + 0.5f * Mathf.Sin(Time.time * 12f);
                        paylineIndicator.color = Color.Lerp(paylineBaseColor, Color.white, flash);
                    }
                    yield return null;
                }
                if (!bannerPlayed) winLabel.text = UtilitiesManager.FormatNumber(winAmount, 4);
            }

            // Short pause after the reveal before the payline resets and the caller is notified.
            yield return new WaitForSeconds(0.4f);

            if (paylineIndicator != null) paylineIndicator.color = paylineBaseColor;
            // Cleared before onComplete so the callback can start a new ShowWin without this
            // routine being stopped.
            activeRoutine = null;
            onComplete?.Invoke();
        }

        /// <summary>
        /// Releases the looping win sound. Every place that hides the banner calls this too,
        /// no matter which path the reveal takes.
        /// </summary>
        private void StopWinLoop()
        {
            // Guard keeps a second call, e.g. HideAll after the routine already stopped it, from
            // cutting off another looping sound.
            if (!winLoopActive) return;
            winLoopActive = false;
            AudioManager.Instance?.StopLoopingSFX();
        }

        // ---------------------------------------------------------------- banner lights

        /// <summary>Blinks the banner's lights by swapping just its box image while the banner is up.</summary>
        private void StartBannerLights()
        {
            // Without a box image and both sprites the banner keeps its static art.
            if (bigWinBoxImage == null || bigWinLightsOnSprite == null || bigWinLightsOffSprite == null) return;
            if (bannerLightsRoutine != null) StopCoroutine(bannerLightsRoutine);
            bannerLightsRoutine = StartCoroutine(BannerLightsRoutine());
        }

        private void StopBannerLights()
        {
            if (bannerLightsRoutine != null) StopCoroutine(bannerLightsRoutine);
            bannerLightsRoutine = null;
        }

        private IEnumerator BannerLightsRoutine()
        {
            var lit = true;
            while (true)
            {
                // Starts lit, so the first frame of the banner shows the lights-on art.
                bigWinBoxImage.sprite = lit ? bigWinLightsOnSprite : bigWinLightsOffSprite;
                lit = !lit;
                yield return new WaitForSeconds(bigWinBlinkSeconds);
            }
        }
    }
}
