using System;
using System.Collections.Generic;
using TMPro;
using LorlaVo.Utilities;
using UnityEngine.UI;
using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// View script for a single milestone card in the carousel.
    /// Displays milestone info, rewards, claim button, and state visuals.
    /// Supports scaling and dimming based on carousel position.
    /// </summary>
    public class CarouselMilestoneView : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private RectTransform containerRect;
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("Scale Settings")]
        [SerializeField] private float centerScale = 1.0f;
        [SerializeField] private float sideScale = 0.85f;

        [Header("Track Type Background")]
        [SerializeField] private Sprite basicTrackBackgroundSprite;
        [SerializeField] private Sprite insideTrackBackgroundSprite;

        [Header("Milestone Info")]
        [SerializeField] private TextMeshProUGUI milestoneNumberText;
        [SerializeField] private TextMeshProUGUI requiredPointsText;

        [Header("Rewards Container")]
        [SerializeField] private Transform rewardsContainer;
        [SerializeField] private GameObject rewardItemPrefab;

        [Header("Pack Display (for pack rewards)")]
        [SerializeField] private GameObject packDisplayContainer; // Container for pack display (hides rewardsContainer when showing pack)
        [SerializeField] private Image packDisplayImage; // Full-size image displaying the pack
        [SerializeField] private TextMeshProUGUI packAmountText; // Amount text for pack (e.g., "x1")

        [Header("Claim Button")]
        [SerializeField] private Button claimButton;
        [SerializeField] private TextMeshProUGUI claimButtonText;
        [SerializeField] private Image claimButtonBackground;
        [Header("Claim Button - Available State Assets")]
        [SerializeField] private Sprite claimAvailableButtonSprite;
        [SerializeField] private Material claimAvailableFontMaterial;
        private Sprite _defaultClaimButtonSprite;
        private Material _defaultClaimFontMaterial;
        private Color _defaultClaimFontColor;
        private float _defaultClaimFontSize;
        private bool _claimDefaultsCached;
        private Vector2? _packBaseAnchoredPosition;

        [Header("State Visuals")]
        [SerializeField] private GameObject lockedOverlay; // Semi-transparent overlay for locked state
        [SerializeField] private Image backgroundImage; // Card background

        [Header("Milestone Background (Current Indicator)")]
        [SerializeField] private Image milestoneBackgroundImage; // Background image that changes when milestone becomes current
        [SerializeField] private Sprite lightsOnSprite; // New background sprite when milestone is current
        [SerializeField] private Sprite lightsOffSprite; // Default background sprite when milestone is not current

        // Data
        private MilestoneData milestoneData;
        private CarouselPosition currentPosition = CarouselPosition.Hidden;
        private bool hasInsideTrack;
        private float _dimFactor = 1f;

        // Spawned reward items
        private List<GameObject> spawnedRewardItems = new List<GameObject>();

        /// <summary>
        /// Event fired when the claim button is clicked.
        /// Includes the milestone number.
        /// </summary>
        public Action<int> OnClaimClicked;

        /// <summary>
        /// Initializes the milestone view with data.
        /// Populates all UI elements based on milestone state and player path.
        /// </summary>
        public void Initialize(MilestoneData data, bool playerHasInsideTrack)
        {
            milestoneData = data;
            hasInsideTrack = playerHasInsideTrack;

            // Ensure CanvasGroup blocks raycasts (needed so the button underneath can receive clicks)
            if (canvasGroup != null && !canvasGroup.blocksRaycasts)
            {
                // The canvas group must block raycasts or the claim button inside it would never
                // get taps. This is set only when it is off, and never turned back off here.
                canvasGroup.blocksRaycasts = true;
            }

            // Set milestone number - format to 4 characters with thousands separators
            if (milestoneNumberText != null)
            {
                // The number goes through the shared formatter with a limit of 4, the same call
                // used for points and reward amounts.
                milestoneNumberText.text = UtilitiesManager.FormatNumber(data.milestoneNumber, 4);
            }

            // Hide required points text
            if (requiredPointsText != null)
            {
                // Required points are hidden on the card. The Locked state shows them on the claim
                // button instead.
                requiredPointsText.gameObject.SetActive(false);
            }

            // Set background based on track type
            UpdateTrackTypeVisuals();

            // Spawn reward items (or show pack display if pack reward)
            SpawnRewardItems();

            // Cache default claim button visuals before any state updates
            if (!_claimDefaultsCached && claimButtonBackground != null)
            {
                // The default button look is cached here on the first call, before UpdateClaimState runs.
                // RestoreDefaultClaimButtonStyle reads these fields, so the cache must exist
                // before the first state is applied or Locked and Claimed would restore empty
                // values.
                _defaultClaimButtonSprite = claimButtonBackground.sprite;
            }

            if (!_claimDefaultsCached && claimButtonText != null)
            {
                // The shared material is cached and restored, not an instance, so switching states
                // does not create a copy of the font material on every change.
                _defaultClaimFontMaterial = claimButtonText.fontSharedMaterial;
                _defaultClaimFontColor = claimButtonText.color;
                _defaultClaimFontSize = claimButtonText.fontSize;
            }
            _claimDefaultsCached = true;

            // Set initial claim state visuals
            UpdateClaimState(data.claimState);

            // Wire up claim button
            if (claimButton != null)
            {
                // Listeners are cleared before adding, so calling Initialize again on a reused
                // card still fires HandleClaimClicked once per tap.
                claimButton.onClick.RemoveAllListeners();
                claimButton.onClick.AddListener(HandleClaimClicked);
            }
            else
            {
                Log.E($"[CarouselMilestoneView] claimButton is NULL! Cannot wire up click handler for milestone {data.milestoneNumber}");
            }
        }

        /// <summary>
        /// Sets the carousel position and updates scale/dim accordingly.
        /// </summary>
        public void SetCarouselPosition(CarouselPosition position, bool animate = true)
        {
            currentPosition = position;
            // Hidden uses sideScale as well. Only alpha tells Hidden apart from Side.
            float targetScale = position == CarouselPosition.Center ? centerScale : sideScale;
            float targetAlpha = position == CarouselPosition.Hidden ? 0f : 1f;

            // Apply claimed dimming during transitions so it doesn't pop back to full opacity
            targetAlpha *= _dimFactor;

            if (animate && gameObject.activeInHierarchy)
            {
                // The coroutine starts from the current scale and alpha, so a transition begun
                // mid-animation continues from where the card is. Inactive objects cannot run
                // coroutines, so they take the instant path below.
                StartCoroutine(AnimateScale(targetScale, targetAlpha));
            }
            else
            {
                transform.localScale = Vector3.one * targetScale;
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = targetAlpha;
                }
            }
        }

        /// <summary>
        /// Updates the claim state visuals (locked/available/claimed).
        /// Updates button text and dims the view if claimed.
        /// </summary>
        public void UpdateClaimState(ClaimState state)
        {
            // The new state is written into the data object itself, so anything else holding the
            // same MilestoneData reference sees the change.
            if (milestoneData != null)
                milestoneData.claimState = state;

            // Update locked overlay
            if (lockedOverlay != null)
            {
                // The overlay shows for the Locked state and also for any state when the user is
                // locked out of this milestone's track, so an Available card can still look
                // covered.
                lockedOverlay.SetActive(state == ClaimState.Locked || (milestoneData?.isLockedForUser ?? false));
            }

            // Update claim button based on state
            if (claimButton != null && claimButtonText != null)
            {
                switch (state)
                {
                    case ClaimState.Locked:
                        // A Locked card shows the points required on its button, formatted like
                        // the milestone number. It shows "0" when no data has been set.
                        claimButtonText.text = milestoneData != null ? UtilitiesManager.FormatNumber(milestoneData.requiredPoints, 4) : "0";
                        // Don't disable the button - it's part of the carousel behavior
                        // Only disable if it should genuinely be non-interactive
                        RestoreDefaultClaimButtonStyle();
                        break;
                    case ClaimState.Available:
                        // A user-locked milestone in the Available state reads "LOCKED" and keeps
                        // the default style. Only an unlocked Available card gets the highlighted
                        // sprite and font.
                        bool isLocked = milestoneData?.isLockedForUser == true;
                        claimButtonText.text = isLocked ? "LOCKED" : "CLAIM";
                        // Always enable the button - it's part of the carousel behavior
                        // Overlay will handle visual restrictions for locked tracks
                        if (isLocked)
                        {
                            RestoreDefaultClaimButtonStyle();
                        }
                        else
                        {
                            if (claimAvailableButtonSprite != null && claimButtonBackground != null)
                            {
                                claimButtonBackground.sprite = claimAvailableButtonSprite;
                                claimButtonBackground.color = Color.white; // Ensure no color tint
                            }

                            // The size and colour are fixed for the Available look. The other
                            // states put back the values cached in Initialize.
                            claimButtonText.fontSize = 20f;
                            claimButtonText.color = new Color(1f, 0.996f, 0.937f, 1f);
                            if (claimAvailableFontMaterial != null)
                            {
                                claimButtonText.fontSharedMaterial = claimAvailableFontMaterial;
                            }
                        }
                        break;
                    case ClaimState.Claimed:
                        claimButtonText.text = "CLAIMED";
                        // Keep claimed button enabled so it can still contribute to carousel interactions
                        RestoreDefaultClaimButtonStyle();
                        break;
                }
            }

            // Dim view if claimed
            _dimFactor = state == ClaimState.Claimed ? 0.5f : 1.0f;

            if (canvasGroup != null)
            {
                // This writes the dim factor straight to alpha and ignores the carousel position.
                // A later SetCarouselPosition call combines the two again, for example a claimed
                // Side card gives 1 × 0.5 = 0.5.
                canvasGroup.alpha = _dimFactor;
            }
        }

        /// <summary>
        /// Gets the milestone data.
        /// </summary>
        public MilestoneData GetMilestoneData()
        {
            return milestoneData;
        }

        /// <summary>
        /// Sets the scale of this milestone view (for carousel effects).
        /// Used by MilestoneCarousel to manually adjust scale.
        /// </summary>
        public void SetScale(float scale)
        {
            // This sets only scale. It leaves currentPosition and alpha untouched, so a later
            // SetCarouselPosition can override it.
            transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Sets whether this milestone is highlighted as the current milestone.
        /// Changes background image to indicate the current milestone when lights are on.
        /// </summary>
        public void SetHighlighted(bool highlighted)
        {
            UpdateMilestoneBackgroundImage(highlighted);
        }

        /// <summary>
        /// Gets the center scale multiplier.
        /// </summary>
        public float CenterScale => centerScale;

        /// <summary>
        /// Gets the side scale multiplier.
        /// </summary>
        public float SideScale => sideScale;

        /// <summary>
        /// Updates the milestone background image based on whether this is the current milestone.
        /// </summary>
        private void UpdateMilestoneBackgroundImage(bool isCurrentMilestone)
        {
            if (milestoneBackgroundImage == null)
            {
                return;
            }

            if (isCurrentMilestone && lightsOnSprite != null)
            {
                milestoneBackgroundImage.sprite = lightsOnSprite;
                milestoneBackgroundImage.enabled = true;
            }
            else if (!isCurrentMilestone && lightsOffSprite != null)
            {
                milestoneBackgroundImage.sprite = lightsOffSprite;
                milestoneBackgroundImage.enabled = true;
            }
            else
            {
                // If sprites aren't assigned, just enable/disable the image component
                milestoneBackgroundImage.enabled = (lightsOnSprite != null || lightsOffSprite != null);
            }
        }

        /// <summary>
        /// Updates the background sprite based on the milestone's track type (Basic vs Inside Track).
        /// </summary>
        private void UpdateTrackTypeVisuals()
        {
            if (milestoneData == null)
            {
                return;
            }

            bool isInsideTrack = milestoneData.trackType == TrackType.InsideTrack;

            // The method exits after the warning, so a card without a background image keeps its
            // prefab look.
            if (backgroundImage == null)
            {
                Log.W($"[CarouselMilestoneView] backgroundImage is NULL for milestone {milestoneData.milestoneNumber}!");
                return;
            }

            // Lazy-load inside track sprite when needed
            if (isInsideTrack && insideTrackBackgroundSprite == null)
            {
                // The loaded sprite is stored in the serialized field, so the resource is loaded
                // at most once for each view instance.
                insideTrackBackgroundSprite = Resources.Load<Sprite>("Assets by Pages/The Book/New/the-book-inside-track_148x200 1");
            }

            Sprite targetSprite = isInsideTrack ? insideTrackBackgroundSprite : basicTrackBackgroundSprite;

            if (targetSprite != null)
            {
                backgroundImage.sprite = targetSprite;
                // The tint is reset to white so the sprite's own colours show unchanged.
                backgroundImage.color = Color.white; // Ensure no color tint
            }
        }

        /// <summary>
        /// Spawns reward UI items for this milestone.
        /// If the reward is a pack type, displays the pack image instead.
        /// </summary>
        private void SpawnRewardItems()
        {
            // Clear existing reward items
            foreach (var item in spawnedRewardItems)
            {
                if (item != null)
                    Destroy(item);
            }
            spawnedRewardItems.Clear();

            // Hide pack display by default
            if (packDisplayContainer != null)
            {
                packDisplayContainer.SetActive(false);
            }

            // On this early return the rewards container keeps whatever active state it had. Only
            // the pack container has been reset above.
            if (milestoneData?.rewards == null || rewardsContainer == null || rewardItemPrefab == null)
                return;

            // Check if any reward is a pack type - if so, only show the pack (not other rewards)
            RewardData packReward = null;
            foreach (var reward in milestoneData.rewards)
            {
                // Only the first pack among the rewards is used. When a pack is present, every
                // other reward on this milestone is left out of the display.
                if (reward.type == RewardType.EnvelopePack || reward.type == RewardType.HoldallPack || reward.type == RewardType.BriefcasePack)
                {
                    packReward = reward;
                    break; // Use first pack found
                }
            }

            // If this is a pack milestone, show only the pack as a full-size image
            if (packReward != null && packDisplayContainer != null && packDisplayImage != null)
            {
                // Show pack display container
                packDisplayContainer.SetActive(true);
                
                // Hide regular rewards container
                if (rewardsContainer != null)
                {
                    rewardsContainer.gameObject.SetActive(false);
                }

                // Load and display pack image based on reward type
                string packIconPath = GetPackIconPath(packReward.type);
                Sprite packSprite = Resources.Load<Sprite>(packIconPath);
                
                if (packSprite != null)
                {
                    packDisplayImage.sprite = packSprite;
                    packDisplayImage.enabled = true;
                    
                    // Maintain original aspect ratio - set width based on sprite's natural aspect ratio
                    // For holdall and briefcase, use fixed dimensions
                    if (packReward.type == RewardType.HoldallPack || packReward.type == RewardType.BriefcasePack)
                    {
                        // Holdall and briefcase packs use a fixed 90 by 74 box, so their sprite
                        // proportions are not kept.
                        packDisplayImage.rectTransform.sizeDelta = new Vector2(90f, 74f);
                    }
                    else
                    {
                        float aspectRatio = packSprite.rect.width / packSprite.rect.height;
                        // Other packs keep their proportions at a height of 74. For example, a 120
                        // by 160 sprite gives 74 × 0.75 = 55.5 wide.
                        packDisplayImage.rectTransform.sizeDelta = new Vector2(74f * aspectRatio, 74f);
                    }
                    
                    // Align with the badge by adjusting the Y position slightly downward
                    if (_packBaseAnchoredPosition == null)
                        _packBaseAnchoredPosition = packDisplayImage.rectTransform.anchoredPosition;
                    Vector2 currentPos = _packBaseAnchoredPosition.Value;
                    // The offset is applied to the stored base position, so repeated runs with a
                    // pack keep the image 20 units below its original place.
                    packDisplayImage.rectTransform.anchoredPosition = new Vector2(currentPos.x, currentPos.y - 20f);
                }

                // Set amount text
                if (packAmountText != null)
                {
                    // Amounts of 1 or less, including zero and negative, all show as "x1".
                    packAmountText.text = packReward.amount > 1 ? $"x{packReward.amount}" : "x1";
                }

                // Don't spawn regular reward items when showing pack
                return;
            }

            // Not a pack milestone - show regular rewards
            if (rewardsContainer != null)
            {
                rewardsContainer.gameObject.SetActive(true);
            }

            // Otherwise, spawn regular reward items
            foreach (var reward in milestoneData.rewards)
            {
                // Each spawned item is tracked in spawnedRewardItems, so the next spawn and
                // OnDestroy can remove it.
                GameObject rewardItem = Instantiate(rewardItemPrefab, rewardsContainer);
                RewardItemView rewardView = rewardItem.GetComponent<RewardItemView>();
                
                if (rewardView != null)
                {
                    rewardView.Initialize(reward);
                }
                else
                {
                    // Fallback: try to set icon and amount directly
                    Image iconImage = rewardItem.GetComponentInChildren<Image>();
                    TextMeshProUGUI amountText = rewardItem.GetComponentInChildren<TextMeshProUGUI>();
                    
                    if (amountText != null)
                    {
                        amountText.text = FormatRewardAmount(reward);
                    }
                }

                spawnedRewardItems.Add(rewardItem);
            }
        }

        /// <summary>
        /// Gets the sprite resource path for a pack reward type.
        /// </summary>
        private string GetPackIconPath(RewardType rewardType)
        {
            switch (rewardType)
            {
                case RewardType.EnvelopePack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_envelope_160x210";
                case RewardType.HoldallPack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_holdall_160x210";
                case RewardType.BriefcasePack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_briefcase_160x210";
                default:
                    // Reward types that are not packs fall back to the envelope image path.
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_envelope_160x210"; // Fallback
            }
        }

        /// <summary>
        /// Formats reward amount for display.
        /// </summary>
        private string FormatRewardAmount(RewardData reward)
        {
            if (reward == null)
                return "";

            switch (reward.type)
            {
                case RewardType.Chips:
                    return UtilitiesManager.FormatNumber(reward.amount, 4);
                case RewardType.Gems:
                    return UtilitiesManager.FormatNumber(reward.amount, 4);
                case RewardType.ActionPoints:
                    return $"{reward.amount} AP";
                case RewardType.EnvelopePack:
                case RewardType.HoldallPack:
                case RewardType.BriefcasePack:
                    // For packs, show the amount with an "x" prefix
                    return $"x{reward.amount}";
                default:
                    // For other types, show just the number (like "1" for collectable items)
                    return reward.amount > 0 ? UtilitiesManager.FormatNumber(reward.amount, 4) : "1";
            }
        }

        /// <summary>
        /// Restores the original claim button sprite and font for states that aren't "Available".
        /// </summary>
        private void RestoreDefaultClaimButtonStyle()
        {
            if (claimButtonBackground != null && _defaultClaimButtonSprite != null)
            {
                claimButtonBackground.sprite = _defaultClaimButtonSprite;
            }

            if (claimButtonText != null)
            {
                if (_defaultClaimFontMaterial != null)
                {
                    claimButtonText.fontSharedMaterial = _defaultClaimFontMaterial;
                }
                claimButtonText.color = _defaultClaimFontColor;
                claimButtonText.fontSize = _defaultClaimFontSize;
            }
        }

        /// <summary>
        /// Handles claim button click.
        /// Triggers event for parent component to handle claim logic.
        /// </summary>
        private void HandleClaimClicked()
        {
            // Taps before Initialize do nothing, so listeners never get a milestone number taken
            // from missing data.
            if (milestoneData == null)
            {
                Log.W("[CarouselMilestoneView] HandleClaimClicked - milestoneData is null!");
                return;
            }

            // Sound and haptics run only when their singletons exist. The claim event fires even
            // if neither does.
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            HapticsManager.Instance?.TriggerSelectionFeedback();

            // This view does not change state itself on a claim. The listener decides and calls
            // UpdateClaimState.
            OnClaimClicked?.Invoke(milestoneData.milestoneNumber);
        }

        /// <summary>
        /// Animates the scale and alpha changes for smooth transitions.
        /// </summary>
        private System.Collections.IEnumerator AnimateScale(float targetScale, float targetAlpha)
        {
            float duration = 0.2f;
            float elapsed = 0f;
            Vector3 startScale = transform.localScale;
            // Without a canvas group the alpha start is taken as 1 and only scale animates.
            float startAlpha = canvasGroup != null ? canvasGroup.alpha : 1f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // SmoothStep clamps its input, so the last frame's overshoot past 0.2 s stays at
                // the target and does not go beyond it.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                
                // Animate scale
                transform.localScale = Vector3.Lerp(startScale, Vector3.one * targetScale, t);
                
                // Animate alpha (dimming)
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
                }
                
                yield return null;
            }

            // The end values are set exactly after the loop, so frame timing cannot leave scale or
            // alpha slightly short.
            transform.localScale = Vector3.one * targetScale;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = targetAlpha;
            }
        }

        /// <summary>
        /// Shows reward animation when gems or chips are claimed.
        /// Animates "+X Flash", "+X Chips" or "+X Action Points" text near the claimed reward.
        /// </summary>
        public void ShowRewardAnimation(List<RewardData> rewards)
        {
            if (rewards == null || rewards.Count == 0)
                return;

            // Build animation text from all rewards
            string animationText = FormatRewardAnimationText(rewards);
            
            // The coroutine runs on this view. Deactivating or destroying the card stops it and
            // leaves the text object where it was.
            StartCoroutine(RewardAnimationCoroutine(animationText));
        }

        /// <summary>
        /// Formats reward text for animation.
        /// </summary>
        private string FormatRewardAnimationText(List<RewardData> rewards)
        {
            List<string> parts = new List<string>();

            foreach (var reward in rewards)
            {
                switch (reward.type)
                {
                    case RewardType.Chips:
                        parts.Add($"+{UtilitiesManager.FormatNumber(reward.amount, 4)} Chips");
                        break;
                    case RewardType.Gems:
                        parts.Add($"+{UtilitiesManager.FormatNumber(reward.amount, 4)} Flash");
                        break;
                    case RewardType.ActionPoints:
                        // Action points are shown raw and are not passed through the number
                        // formatter.
                        parts.Add($"+{reward.amount} AP");
                        break;
                    case RewardType.EnvelopePack:
                        parts.Add($"+{reward.amount} Envelope Pack");
                        break;
                    case RewardType.HoldallPack:
                        parts.Add($"+{reward.amount} Holdall Pack");
                        break;
                    case RewardType.BriefcasePack:
                        parts.Add($"+{reward.amount} Briefcase Pack");
                        break;
                    default:
                        // For other types, show just the amount if positive
                        if (reward.amount > 0)
                        {
                            parts.Add($"+{UtilitiesManager.FormatNumber(reward.amount, 4)}");
                        }
                        break;
                }
            }

            // Rewards of unlisted types with no positive amount add nothing. If every reward is
            // like that, the animation plays with empty text.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Coroutine for reward animation.
        /// </summary>
        private System.Collections.IEnumerator RewardAnimationCoroutine(string text)
        {
            // Create animation text object as a child of this view
            GameObject animTextObj = new GameObject("RewardAnimation");
            // Passing false keeps the new object's local values, so the anchor settings below
            // place it relative to this card.
            animTextObj.transform.SetParent(transform, false);

            TextMeshProUGUI animText = animTextObj.AddComponent<TextMeshProUGUI>();
            animText.text = text;
            animText.fontSize = 24;
            animText.alignment = TextAlignmentOptions.Center;
            animText.color = new Color(0.878f, 0.792f, 0.235f, 1f); // Gold color
            animText.enableWordWrapping = false;
            animText.overflowMode = TextOverflowModes.Overflow;

            // Position at the center of this view
            RectTransform animRect = animTextObj.GetComponent<RectTransform>();
            animRect.anchorMin = new Vector2(0.5f, 0.5f);
            animRect.anchorMax = new Vector2(0.5f, 0.5f);
            animRect.pivot = new Vector2(0.5f, 0.5f);
            // A 300 by 50 box with no wrapping and Overflow mode lets longer combined reward text
            // spill past the box instead of being cut.
            animRect.sizeDelta = new Vector2(300f, 50f);
            animRect.anchoredPosition = Vector2.zero;

            Vector2 startPos = animRect.anchoredPosition;
            float elapsed = 0f;

            // Phase 1: Scale up (1.0 -> 1.5)
            float scaleInDuration = 0.3f;
            while (elapsed < scaleInDuration)
            {
                elapsed += Time.deltaTime;
                // On the final frame t can go slightly above 1. Vector3.Lerp clamps it, so the
                // scale stops at exactly 1.5 and then 1.
                float t = elapsed / scaleInDuration;
                
                animRect.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.5f, t);
                
                yield return null;
            }

            // Phase 2: Quick bounce back to 1.0
            elapsed = 0f;
            float bounceDuration = 0.2f;
            while (elapsed < bounceDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / bounceDuration;
                
                // Bounce back
                animRect.localScale = Vector3.Lerp(Vector3.one * 1.5f, Vector3.one, t);
                
                yield return null;
            }

            // Phase 3: Slow upward drift (50px)
            elapsed = 0f;
            float driftDuration = 0.5f;
            while (elapsed < driftDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / driftDuration;
                
                // Linear upward movement
                float yOffset = Mathf.Lerp(startPos.y, startPos.y + 50f, t);
                animRect.anchoredPosition = new Vector2(startPos.x, yOffset);
                
                yield return null;
            }

            // Phase 4: Fade out
            elapsed = 0f;
            float fadeDuration = 0.3f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / fadeDuration;
                
                // Only the text alpha fades. The card's canvas group is not touched.
                animText.alpha = Mathf.Lerp(1f, 0f, t);
                
                yield return null;
            }

            // Destroy animation object
            Destroy(animTextObj);
        }

        /// <summary>
        /// Cleanup when destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (claimButton != null)
            {
                // The same handler added in Initialize is removed, so a button that outlives this
                // card keeps no reference to it.
                claimButton.onClick.RemoveListener(HandleClaimClicked);
            }

            // Spawned items are children of rewardsContainer and go with this object anyway. This
            // loop also empties the list.
            foreach (var item in spawnedRewardItems)
            {
                if (item != null)
                    Destroy(item);
            }
            spawnedRewardItems.Clear();
        }
    }
}
