/*
 * Fills a reward popup from a leaderboard reward notification, fades it in, and routes dismissal
 * back to a popup manager. A caller is expected to call Initialize with the manager and then Setup
 * with the reward. Setup writes the title, rank number and medal, prize sprite and label, and a
 * random quote, and only then starts the fade coroutine, so the content is already in place when
 * it becomes visible. The dismiss button and the background button lead to the same handler, which
 * asks the manager to hide the popup or, without a manager, deactivates this object itself.
 * Sprites come from Resources paths held as constants, and a missing sprite or unknown reward type
 * hides the affected element instead of showing a blank one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the leaderboard reward popup UI.
    /// Displays player rank, leaderboard type, and prize information.
    /// </summary>
    public class LeaderboardRewardPopupController : MonoBehaviour
    {
        /// <summary>
        /// Acts as a second dismiss target: Awake wires it to the same click handler as the dismiss
        /// button, so a tap on the background closes the popup.
        /// </summary>
        [Header("Background")]
        [SerializeField] private Button backgroundBlurButton;

        [Header("Header")]
        [SerializeField] private TextMeshProUGUI leaderboardTypeLabel;

        [Header("Rank Display")]
        [SerializeField] private TextMeshProUGUI rankLabel;
        [SerializeField] private Image rankIcon;
        [SerializeField] private Image rankBackground;

        [Header("Prize Display")]
        [SerializeField] private Image prizeImage;
        [SerializeField] private TextMeshProUGUI prizeLabel;

        [Header("Quote Display")]
        [SerializeField] private TextMeshProUGUI quoteLabel;

        [Header("Dismiss Button")]
        [SerializeField] private Button dismissButton;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.3f;
        [SerializeField] private float scalePopDuration = 0.2f;
        /// <summary>
        /// Optional; when unassigned the popup appears without fading, but the timing loop still
        /// runs and the ping still plays at its end.
        /// </summary>
        [SerializeField] private CanvasGroup canvasGroup;

        // Resource paths for medals
        private const string MEDAL_FIRST_PATH = "Assets by Pages/Leaderboards/RewardPopup/leaderboard-medal_first_32px 1";
        private const string MEDAL_SECOND_PATH = "Assets by Pages/Leaderboards/RewardPopup/leaderboard-medal_second_32px 1";
        private const string MEDAL_THIRD_PATH = "Assets by Pages/Leaderboards/RewardPopup/leaderboard-medal_third_32px 1";
        private const string MEDAL_GENERIC_PATH = "Assets by Pages/Leaderboards/RewardPopup/leaderboard-medal_generic";

        // Resource paths for rewards
        private const string CHIPS_REWARD_PATH = "Assets by Pages/Leaderboards/JiraFinal/leaderboard-reward_chips";
        private const string GEMS_REWARD_PATH = "Assets by Pages/Leaderboards/JiraFinal/leaderboard-reward_flash_gems";
        private const string ENVELOPE_PACK_PATH = "Assets by Pages/Leaderboards/JiraFinal/packs_envelope_160x210";
        private const string HOLDALL_PACK_PATH = "Assets by Pages/Leaderboards/JiraFinal/packs_holdall_160x210";
        private const string BRIEFCASE_PACK_PATH = "Assets by Pages/Leaderboards/JiraFinal/packs_briefcase_160x210";

        // Motivational quotes
        private static readonly string[] QUOTES = new string[]
        {
            "Tales will be told of you one day, but not today...",
            "A winner is merely a lapsed loser...",
            "Listen to your heart and your feet will follow...",
            "A fall is nothing but an inspection of the ground you will win on..."
        };

        /// <summary>
        /// Set only through Initialize; OnDismissClicked falls back to deactivating this object
        /// when it is still null.
        /// </summary>
        private LeaderboardRewardPopupManager manager;
        /// <summary>
        /// Exposed through CurrentReward so callers can read which reward is shown; Setup replaces
        /// it only for non-null input.
        /// </summary>
        private LeaderboardRewardNotification currentReward;
        private RectTransform popupPanelRect;

        public LeaderboardRewardNotification CurrentReward => currentReward;

        private void Awake()
        {
            popupPanelRect = GetComponentInChildren<RectTransform>();

            // Setup button listeners
            if (dismissButton != null)
            {
                // Both buttons share one handler, and OnDestroy removes exactly these two
                // listeners.
                dismissButton.onClick.AddListener(OnDismissClicked);
            }

            if (backgroundBlurButton != null)
            {
                backgroundBlurButton.onClick.AddListener(OnDismissClicked);
            }
        }

        private void OnDestroy()
        {
            // Stop all coroutines to prevent "coroutine couldn't be started" error during shutdown
            StopAllCoroutines();

            // Remove button listeners
            if (dismissButton != null)
            {
                dismissButton.onClick.RemoveListener(OnDismissClicked);
            }

            if (backgroundBlurButton != null)
            {
                backgroundBlurButton.onClick.RemoveListener(OnDismissClicked);
            }
        }

        public void Initialize(LeaderboardRewardPopupManager popupManager)
        {
            manager = popupManager;
        }

        /// <summary>
        /// Setup the popup with reward data.
        /// </summary>
        public void Setup(LeaderboardRewardNotification reward)
        {
            // A null reward leaves every label, sprite and currentReward as they were and starts
            // no animation.
            if (reward == null)
            {
                Log.E("[LeaderboardRewardPopup] Cannot setup with null reward");
                return;
            }

            // Data is assigned first and the fade starts last, so the popup does not fade in over
            // old content; StartCoroutine needs this GameObject to be active, so Setup should be
            // called once the popup is shown.
            currentReward = reward;

            // Setup leaderboard type label
            if (leaderboardTypeLabel != null)
            {
                leaderboardTypeLabel.text = reward.GetDisplayTitle();
            }

            // Setup rank display
            SetupRankDisplay(reward.finalRank);

            // Setup prize display
            SetupPrizeDisplay(reward.rewardType, reward.rewardAmount);

            // Setup random quote
            SetupRandomQuote();

            // Play show animation
            StartCoroutine(PlayShowAnimation());
        }

        private void SetupRankDisplay(int rank)
        {
            // Set rank number
            if (rankLabel != null)
            {
                rankLabel.text = rank.ToString();
            }

            // Set rank background medal
            SetupRankBackground(rank);
        }

        private void SetupRankBackground(int rank)
        {
            if (rankBackground == null) return;

            // Determine which medal sprite to use
            string spritePath = null;
            // Ranks 1 to 3 get their own medal; any other value, including 0 or a negative rank,
            // falls to the generic medal.
            switch (rank)
            {
                case 1:
                    spritePath = MEDAL_FIRST_PATH;
                    break;
                case 2:
                    spritePath = MEDAL_SECOND_PATH;
                    break;
                case 3:
                    spritePath = MEDAL_THIRD_PATH;
                    break;
                default:
                    spritePath = MEDAL_GENERIC_PATH;
                    break;
            }

            // Load and set sprite
            Sprite medalSprite = Resources.Load<Sprite>(spritePath);
            // A missing sprite hides the whole background rather than leaving the previous medal
            // or an empty image visible.
            if (medalSprite != null)
            {
                rankBackground.sprite = medalSprite;
                rankBackground.gameObject.SetActive(true);
            }
            else
            {
                Log.W($"[LeaderboardRewardPopup] Failed to load medal sprite: {spritePath}");
                rankBackground.gameObject.SetActive(false);
            }
        }

        private void SetupPrizeDisplay(string rewardType, int rewardAmount)
        {
            string spritePath = null;
            string labelText = null;
            // Stays zero for unknown types, but it is only applied when a sprite loads, which
            // needs a known type.
            Vector2 prizeImageSize = Vector2.zero;

            // Determine sprite and label based on reward type
            switch (rewardType)
            {
                // Matching is exact and case-sensitive; a null or unrecognised rewardType goes to
                // default, leaving spritePath and labelText null so both the image and the label
                // are hidden below.
                case "envelope_pack":
                    spritePath = ENVELOPE_PACK_PATH;
                    // Packs read as a count, e.g. rewardAmount 3 gives "3x Envelope Pack".
                    labelText = $"{rewardAmount}x Envelope Pack";
                    prizeImageSize = new Vector2(82, 108);
                    break;

                case "holdall_pack":
                    spritePath = HOLDALL_PACK_PATH;
                    labelText = $"{rewardAmount}x Holdall Pack";
                    prizeImageSize = new Vector2(132, 108);
                    break;

                case "briefcase_pack":
                    spritePath = BRIEFCASE_PACK_PATH;
                    labelText = $"{rewardAmount}x Briefcase Pack";
                    prizeImageSize = new Vector2(132, 108);
                    break;

                case "gems":
                    spritePath = GEMS_REWARD_PATH;
                    // N0 inserts the current culture's group separators with no decimals, e.g.
                    // 12500 gives "12,500 Flash" under an English culture.
                    labelText = $"{rewardAmount:N0} Flash";
                    prizeImageSize = new Vector2(100, 100);
                    break;

                case "chips":
                    spritePath = CHIPS_REWARD_PATH;
                    labelText = $"{rewardAmount:N0} Chips";
                    prizeImageSize = new Vector2(118, 74);
                    break;

                default:
                    Log.W($"[LeaderboardRewardPopup] Unknown reward type: {rewardType}");
                    break;
            }

            // Set prize image
            if (prizeImage != null)
            {
                if (!string.IsNullOrEmpty(spritePath))
                {
                    Sprite prizeSprite = Resources.Load<Sprite>(spritePath);
                    if (prizeSprite != null)
                    {
                        prizeImage.sprite = prizeSprite;
                        // With preserveAspect on, the sprite keeps its proportions inside the
                        // per-type box set next, e.g. 118 by 74 for chips.
                        prizeImage.preserveAspect = true;
                        prizeImage.rectTransform.sizeDelta = prizeImageSize;
                        prizeImage.gameObject.SetActive(true);
                    }
                    else
                    {
                        Log.W($"[LeaderboardRewardPopup] Failed to load prize sprite: {spritePath}");
                        prizeImage.gameObject.SetActive(false);
                    }
                }
                else
                {
                    prizeImage.gameObject.SetActive(false);
                }
            }

            // Set prize label
            if (prizeLabel != null)
            {
                if (!string.IsNullOrEmpty(labelText))
                {
                    prizeLabel.text = labelText;
                    prizeLabel.gameObject.SetActive(true);
                }
                else
                {
                    prizeLabel.gameObject.SetActive(false);
                }
            }
        }

        private void SetupRandomQuote()
        {
            if (quoteLabel == null) return;

            // The int overload of Random.Range excludes the maximum, so the index runs from 0 to
            // QUOTES.Length - 1, here 0 to 3.
            int randomIndex = Random.Range(0, QUOTES.Length);
            quoteLabel.text = QUOTES[randomIndex];
        }

        private System.Collections.IEnumerator PlayShowAnimation()
        {
            // Reset alpha
            if (canvasGroup != null)
            {
                // Starting at zero hides the freshly filled content until the fade begins.
                canvasGroup.alpha = 0f;
            }

            float elapsed = 0f;

            // Fade in panel
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // t can pass 1 on the last frame, e.g. a duration of 0.3 with frames of 0.1 and
                // 0.25 gives about 1.17, but Mathf.Lerp clamps t to 0..1.
                float t = elapsed / fadeInDuration;

                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
                }

                yield return null;
            }

            // Ensure panel is at full alpha
            if (canvasGroup != null)
            {
                // Needed when fadeInDuration is zero or less, because the loop then never runs and
                // alpha would stay at 0.
                canvasGroup.alpha = 1f;
            }

            // Play sound effect
            if (AudioManager.Instance != null)
            {
                // The ping plays once the fade ends, not when Setup is called.
                AudioManager.Instance.PlaySFX("short-ping2", 1f);
            }
        }

        /// <summary>
        /// Each click plays the sound and then hands hiding entirely to the manager when one is
        /// set.
        /// </summary>
        private void OnDismissClicked()
        {
            // Play click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk", 1f);
            }

            // Hide popup immediately
            if (manager != null)
            {
                manager.OnPopupDismissed();
            }
            else
            {
                Log.W("[LeaderboardRewardPopup] No manager reference - hiding popup directly");
                // Deactivating the object also stops the fade coroutine if it is still running.
                gameObject.SetActive(false);
            }
        }
    }
}
