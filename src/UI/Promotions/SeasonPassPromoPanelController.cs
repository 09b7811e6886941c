/*
 * Shows the player's Season Pass milestone target and a pip-based progress bar toward it, and
 * opens the Season Pass scene from a button. RefreshData creates one SeasonPassAPIClient the first
 * time it runs, then starts a two-step chain. The season data handler stores the player's points
 * in cachedPlayerProgress and requests milestones. The milestone handler then picks the target and
 * previous thresholds and calls UpdateDisplay. Each handler removes itself after firing, and
 * OnDisable removes both, so a late response does not update a hidden panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.SeasonPass;
using LorlaVo.Utilities;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Controller for the Season Pass promotion panel.
    /// Fetches season pass data and milestones from the backend and shows
    /// the current player's AP progress toward the next milestone.
    /// </summary>
    public class SeasonPassPromoPanelController : MonoBehaviour
    {
        [Header("Milestone Display")]
        [SerializeField] private Image milestoneBackground;
        [SerializeField] private TextMeshProUGUI milestoneNumberText;
        [SerializeField] private Sprite highlightedMilestoneSprite;
        [SerializeField] private Sprite defaultMilestoneSprite;

        [Header("Progress Bar Pips")]
        [SerializeField] private Image[] pips;
        [SerializeField] private Sprite fullPipSprite;
        [SerializeField] private Sprite emptyPipSprite;

        [Header("Navigation")]
        [SerializeField] private Button goButton;

        private SeasonPassAPIClient seasonPassAPI;
        /// <summary>
        /// Carries the player's points from the season data response to the milestone handler,
        /// which runs later.
        /// </summary>
        private int cachedPlayerProgress;

        private void OnEnable()
        {
            if (goButton != null)
                goButton.onClick.AddListener(OnGoPressed);
        }

        private void OnDisable()
        {
            if (goButton != null)
                goButton.onClick.RemoveListener(OnGoPressed);

            UnsubscribeAPI();
        }

        public void RefreshData()
        {
            EnsureAPIClient();

            // Chain: fetch season pass data first, then milestones
            seasonPassAPI.OnSeasonPassDataReceived.AddListener(HandleSeasonPassData);
            seasonPassAPI.LoadSeasonPassData();
        }

        private void EnsureAPIClient()
        {
            if (seasonPassAPI != null) return;

            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[SeasonPassPromoPanel] APIConfig not found in Resources");
                return;
            }
            seasonPassAPI = new SeasonPassAPIClient(config);
        }

        private void HandleSeasonPassData(SeasonPassData data)
        {
            seasonPassAPI.OnSeasonPassDataReceived.RemoveListener(HandleSeasonPassData);
            cachedPlayerProgress = data.playerProgress;

            seasonPassAPI.OnMilestonesReceived.AddListener(HandleMilestones);
            seasonPassAPI.LoadMilestones();
        }

        private void HandleMilestones(List<MilestoneData> milestones)
        {
            seasonPassAPI.OnMilestonesReceived.RemoveListener(HandleMilestones);

            // A null or empty milestone list leaves the display as it was.
            if (milestones == null || milestones.Count == 0) return;

            // Find the first milestone the player hasn't reached yet
            int targetMilestone = milestones[^1].milestoneNumber;
            // The defaults treat the last milestone as the target, for the case where none is
            // Locked.
            int targetAP = milestones[^1].requiredPoints;
            // Threshold of the milestone before the target, or 0 when the target is the first one.
            int previousAP = 0;

            // The first Locked milestone becomes the target; e.g. thresholds 100, 250, 500 with
            // the second Locked give target 250 and previous 100. If none is Locked, the last pass
            // sets previous to the second-to-last threshold, or to 0 for a single milestone.
            for (int i = 0; i < milestones.Count; i++)
            {
                if (milestones[i].claimState == ClaimState.Locked)
                {
                    targetMilestone = milestones[i].milestoneNumber;
                    targetAP = milestones[i].requiredPoints;
                    previousAP = i > 0 ? milestones[i - 1].requiredPoints : 0;
                    break;
                }
                // All reached — measure from the milestone before the last one
                if (i == milestones.Count - 1)
                    previousAP = i > 0 ? milestones[i - 1].requiredPoints : 0;
            }

            UpdateDisplay(targetMilestone, cachedPlayerProgress, previousAP, targetAP);
        }

        private void UpdateDisplay(int milestoneNumber, int playerAP, int previousAP, int targetAP)
        {
            if (milestoneNumberText != null)
                milestoneNumberText.text = milestoneNumber.ToString();

            // The highlighted sprite is applied whenever it is assigned, whatever the target.
            if (milestoneBackground != null && highlightedMilestoneSprite != null)
                milestoneBackground.sprite = highlightedMilestoneSprite;

            float progress = 0f;
            // Progress is the share of the gap between the previous and target thresholds; e.g.
            // 175 points between 100 and 250 gives 0.5. A zero or negative gap leaves 0, and
            // Clamp01 caps points below the previous or above the target.
            if (targetAP > previousAP)
                progress = (float)(playerAP - previousAP) / (targetAP - previousAP);
            progress = Mathf.Clamp01(progress);

            // Light up pips proportionally
            if (pips != null && pips.Length > 0)
            {
                // Flooring lights a pip only when its whole share is reached: with four pips, 0.5
                // lights two, 0.74 still lights two, and 1 lights all four.
                int pipsToLight = Mathf.FloorToInt(progress * pips.Length);
                for (int i = 0; i < pips.Length; i++)
                {
                    if (pips[i] != null)
                        pips[i].sprite = i < pipsToLight ? fullPipSprite : emptyPipSprite;
                }
            }
        }

        private void UnsubscribeAPI()
        {
            // Nothing to remove if the client was never created.
            if (seasonPassAPI == null) return;
            seasonPassAPI.OnSeasonPassDataReceived.RemoveListener(HandleSeasonPassData);
            seasonPassAPI.OnMilestonesReceived.RemoveListener(HandleMilestones);
        }

        private void OnGoPressed()
        {
            AmplitudeManager.Instance?.TrackEvent("promotion_panel_tapped", new Dictionary<string, object>
            {
                { "promo_type", "season-pass" }
            });
            SceneTransitionManager.Instance?.GoToSeasonPassScene();
        }
    }
}
