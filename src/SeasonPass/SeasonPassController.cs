using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.Haptics;

namespace LorlaVo.SeasonPass
{
    public class SeasonPassController : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI seasonLabelText; // Shows season name (e.g., "Season 1", "Default Season")
        [SerializeField] private TextMeshProUGUI playerPointsText; // Shows player's AP (Action Points)
        [SerializeField] private Button claimAllButton;
        [SerializeField] private Button switchToStoryButton; // "Switch to the Story" button
        [SerializeField] private Button resetViewButton; // Button to snap back to current milestone

        [Header("Carousel Components")]
        [SerializeField] private SeasonPassCarouselManager carouselManager;
        [SerializeField] private SeasonPassProgressBar progressBar;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        [Header("Inside Track")]
        [SerializeField] private Button insideTrackButton;
        [SerializeField] private GameObject insideTrackPopup; // Popup shown when "GO INSIDE TRACK" is pressed

        [Header("Legacy Components (Optional)")]
        [SerializeField] private bool useLegacyScrollView = false;
        
        private SeasonPassAPIClient seasonPassAPI;
        private SeasonPassCountdownTimer countdownTimer;
        private SeasonPassScrollManager scrollManager;
        private SeasonPassMilestoneLayoutManager layoutManager;
        private List<SeasonPassMilestoneController> milestoneControllers = new List<SeasonPassMilestoneController>();
        
        private SeasonPassData seasonPassData;
        private List<MilestoneData> milestoneDataList = new List<MilestoneData>();
        private int currentMilestoneIndex;
        private int nextMilestoneToUnlockIndex; // The milestone where we start the journey next time (first "dirty" locked milestone)
        private bool hasInitializedCarousel;

        void OnEnable()
        {
            // Subscribe to events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnSeasonPassMilestoneClaimed += OnMilestoneClaimed;
                EventBus.Instance.OnSeasonPassDataUpdated += OnSeasonPassDataUpdated;
                EventBus.Instance.OnInsideTrackPurchased += HandleInsideTrackPurchased;
            }

            // Re-enabling after Start: OnDisable removed these listeners, so add them again
            if (seasonPassAPI != null)
            {
                seasonPassAPI.OnSeasonPassDataReceived.AddListener(HandleSeasonPassDataReceived);
                seasonPassAPI.OnMilestonesReceived.AddListener(HandleMilestonesReceived);
                seasonPassAPI.OnMilestoneClaimSuccess.AddListener(HandleMilestoneClaimSuccess);
                seasonPassAPI.OnSeasonPassError.AddListener(HandleSeasonPassError);
                if (carouselManager != null)
                {
                    carouselManager.OnCurrentMilestoneChanged += HandleCarouselMilestoneChanged;
                    carouselManager.OnMilestoneClaimRequested += HandleMilestoneClaimRequested;
                }
                claimAllButton.onClick.AddListener(OnClaimAllButtonClicked);
                switchToStoryButton.onClick.AddListener(OnSwitchToStoryButtonClicked);
                resetViewButton.onClick.AddListener(OnResetViewButtonClicked);
                if (insideTrackButton != null)
                {
                    insideTrackButton.onClick.AddListener(OnInsideTrackButtonPressed);
                }
            }
        }
        
        void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnSeasonPassMilestoneClaimed -= OnMilestoneClaimed;
                EventBus.Instance.OnSeasonPassDataUpdated -= OnSeasonPassDataUpdated;
                EventBus.Instance.OnInsideTrackPurchased -= HandleInsideTrackPurchased;
            }
            
            // Remove listeners
            if (claimAllButton != null)
            {
                claimAllButton.onClick.RemoveListener(OnClaimAllButtonClicked);
            }
            
            if (switchToStoryButton != null)
            {
                switchToStoryButton.onClick.RemoveListener(OnSwitchToStoryButtonClicked);
            }
            
            if (resetViewButton != null)
            {
                resetViewButton.onClick.RemoveListener(OnResetViewButtonClicked);
            }
            
            if (insideTrackButton != null)
            {
                insideTrackButton.onClick.RemoveListener(OnInsideTrackButtonPressed);
            }
            
            if (carouselManager != null)
            {
                carouselManager.OnCurrentMilestoneChanged -= HandleCarouselMilestoneChanged;
                carouselManager.OnMilestoneClaimRequested -= HandleMilestoneClaimRequested;
            }
            
            // Unsubscribe from helper events
            if (seasonPassAPI != null)
            {
                seasonPassAPI.OnSeasonPassDataReceived.RemoveListener(HandleSeasonPassDataReceived);
                seasonPassAPI.OnMilestonesReceived.RemoveListener(HandleMilestonesReceived);
                seasonPassAPI.OnMilestoneClaimSuccess.RemoveListener(HandleMilestoneClaimSuccess);
                seasonPassAPI.OnSeasonPassError.RemoveListener(HandleSeasonPassError);
            }
        }
        
        /// <summary>
        /// Start runs once, after the first OnEnable. When APIConfig cannot be found, it shows
        /// sample data and returns before any API client exists or any button listener is added.
        /// Every later use of seasonPassAPI in this class assumes that this path was not taken.
        /// </summary>
        void Start()
        {
            // Track Season Pass view
            AmplitudeManager.Instance?.TrackEvent("season_pass_viewed");

            // Load APIConfig from Resources if not assigned
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
                if (apiConfig == null)
                {
                    Log.E("[SeasonPassController] APIConfig not found in Resources folder!");
                    LoadDefaultSeasonPassData();
                    return;
                }
            }
            
            // Play season pass ambience track
            if (AudioManager.Instance != null)
            {
                // Ambience is restarted only when nothing is playing or a different track is
                // playing, so returning to this screen does not restart a loop that is already
                // running. Music is stopped first so that the two do not overlap.
                if (!AudioManager.Instance.IsAmbiencePlaying() || AudioManager.Instance.GetCurrentAmbienceTrack() != "powerpump_ambience")
                {
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic(true);
                    }
                    AudioManager.Instance.PlayAmbience("powerpump_ambience", true);
                }
            }

            // Initialize helpers
            InitializeHelpers();

            // Setup button listeners
            claimAllButton.onClick.AddListener(OnClaimAllButtonClicked);
            switchToStoryButton.onClick.AddListener(OnSwitchToStoryButtonClicked);
            resetViewButton.onClick.AddListener(OnResetViewButtonClicked);
            if (insideTrackButton != null)
            {
                insideTrackButton.onClick.AddListener(OnInsideTrackButtonPressed);
            }
            
            // Load season pass data from backend
            seasonPassAPI.LoadSeasonPassData();
        }
        
        /// <summary>
        /// Initialize all helper components
        /// </summary>
        private void InitializeHelpers()
        {
            // Create API client
            seasonPassAPI = new SeasonPassAPIClient(apiConfig);
            // These listeners are removed in OnDisable and added again in OnEnable.
            seasonPassAPI.OnSeasonPassDataReceived.AddListener(HandleSeasonPassDataReceived);
            seasonPassAPI.OnMilestonesReceived.AddListener(HandleMilestonesReceived);
            seasonPassAPI.OnMilestoneClaimSuccess.AddListener(HandleMilestoneClaimSuccess);
            seasonPassAPI.OnSeasonPassError.AddListener(HandleSeasonPassError);
            
            // Get countdown timer
            countdownTimer = GetComponent<SeasonPassCountdownTimer>();
            if (countdownTimer == null)
            {
                Log.W("[SeasonPassController] SeasonPassCountdownTimer component not found!");
            }

            // Get carousel manager
            if (carouselManager == null)
            {
                carouselManager = GetComponentInChildren<SeasonPassCarouselManager>();
            }

            if (carouselManager != null)
            {
                carouselManager.OnCurrentMilestoneChanged += HandleCarouselMilestoneChanged;
                carouselManager.OnMilestoneClaimRequested += HandleMilestoneClaimRequested;
            }
            else
            {
                Log.W("[SeasonPassController] SeasonPassCarouselManager not found!");
            }
            
            // Get progress bar
            if (progressBar == null)
            {
                progressBar = GetComponentInChildren<SeasonPassProgressBar>();
            }

            // Legacy components (if using old scroll view)
            if (useLegacyScrollView)
            {
                scrollManager = GetComponent<SeasonPassScrollManager>();
                layoutManager = GetComponent<SeasonPassMilestoneLayoutManager>();
            }
        }
        
        /// <summary>
        /// Initialize season pass with data
        /// </summary>
        private void InitializeSeasonPass()
        {
            // Update season UI
            UpdateSeasonUI();
            
            // Initialize carousel
            if (carouselManager != null && !useLegacyScrollView)
            {
                // On the first build, the carousel is centred on the next milestone to unlock. On
                // later rebuilds, which happen after every successful claim reloads the data, it
                // keeps the index the player is currently looking at. This stops the view from
                // jumping back after each claim.
                if (!hasInitializedCarousel)
                {
                    carouselManager.Initialize(milestoneDataList, seasonPassData.hasInsideTrack, nextMilestoneToUnlockIndex);
                    hasInitializedCarousel = true;
                }
                else
                {
                    int targetIndex = carouselManager.GetCurrentIndex();
                    carouselManager.Initialize(milestoneDataList, seasonPassData.hasInsideTrack, targetIndex);
                }
                
                // Sync currentMilestoneIndex after initialization
                currentMilestoneIndex = carouselManager.GetCurrentIndex();
                
                // Update progress bar
                UpdateProgressBar();
            }
            // Legacy scroll view mode
            else if (layoutManager != null && useLegacyScrollView)
            {
                // This branch runs only when the legacy flag is set and a layout manager exists.
                // With the legacy flag off, a missing carousel manager means no milestones are
                // shown at all.
                milestoneControllers = layoutManager.SpawnMilestones(milestoneDataList, seasonPassData.hasInsideTrack);
                
                if (scrollManager != null)
                {
                    scrollManager.UpdateContentWidth(milestoneDataList.Count);
                    scrollManager.PositionCarAtMilestone(currentMilestoneIndex);
                    scrollManager.ScrollToMilestone(currentMilestoneIndex, false);
                }
            }
            
            // Initialize countdown timer
            if (countdownTimer != null)
            {
                countdownTimer.Initialize(seasonPassData.resetTime, seasonPassData.currentDay, seasonPassData.totalDays);
            }
        }
        
        /// <summary>
        /// Update progress bar with current data
        /// </summary>
        private void UpdateProgressBar()
        {
            if (progressBar == null || milestoneDataList.Count == 0) return;

            // Example: with nextMilestoneToUnlockIndex = 3, the bar spans from milestone [2] to
            // milestone [3]. At index 0 there is no previous milestone, so null is passed. An
            // index equal to Count produces a null next milestone.
            MilestoneData prevMilestone = nextMilestoneToUnlockIndex > 0 ? milestoneDataList[nextMilestoneToUnlockIndex - 1] : null;
            MilestoneData nextMilestone = (nextMilestoneToUnlockIndex < milestoneDataList.Count) ? milestoneDataList[nextMilestoneToUnlockIndex] : null;
            
            progressBar.Initialize(seasonPassData.playerProgress, prevMilestone, nextMilestone);
        }

        /// <summary>
        /// Update season UI elements
        /// </summary>
        private void UpdateSeasonUI()
        {
            if (seasonLabelText != null)
            {
                seasonLabelText.text = seasonPassData.seasonName;
            }
            
            if (playerPointsText != null)
            {
                // Example: a playerProgress of 150 is shown as "150 AP".
                playerPointsText.text = $"{seasonPassData.playerProgress} AP";
            }
        }
        
        /// <summary>
        /// Handle carousel navigation changes
        /// </summary>
        private void HandleCarouselMilestoneChanged(int newIndex)
        {
            currentMilestoneIndex = newIndex;
        }
        
        /// <summary>
        /// Handle claim request from carousel
        /// </summary>
        private void HandleMilestoneClaimRequested(int milestoneNumber)
        {
            // The carousel reports a milestoneNumber, but ClaimMilestone expects a list index, so
            // the number is mapped to an index here. An unknown number is ignored.
            int dataIndex = milestoneDataList.FindIndex(m => m.milestoneNumber == milestoneNumber);
            if (dataIndex >= 0) ClaimMilestone(dataIndex);
        }
        
        /// <summary>
        /// Handle season pass data received from API
        /// </summary>
        private void HandleSeasonPassDataReceived(SeasonPassData data)
        {
            // This handler runs again after every successful claim and after an Inside Track
            // purchase. Each time it runs, it re-requests milestones and rebuilds the carousel.
            seasonPassData = data;
            
            // Update SeasonPassMilestonePopupManager with current action points
            if (SeasonPassMilestonePopupManager.Instance != null)
            {
                SeasonPassMilestonePopupManager.Instance.SetCurrentActionPoints(data.playerProgress);
            }
            
            // Load milestones after season pass data
            seasonPassAPI.LoadMilestones();
        }
        
        /// <summary>
        /// Handle milestones received from API
        /// </summary>
        private void HandleMilestonesReceived(List<MilestoneData> milestones)
        {
            milestoneDataList = milestones;
            
            // Calculate unified journey start point
            nextMilestoneToUnlockIndex = CalculateNextMilestoneToUnlock();
            
            // Backend has already calculated claim_state for each milestone
            // Just calculate current position for carousel centering
            currentMilestoneIndex = CalculateCurrentMilestone(seasonPassData.playerProgress);
            
            UpdateSeasonPassManagerUnclaimedCount();
            
            // Initialize milestone thresholds for popup system
            if (SeasonPassMilestonePopupManager.Instance != null)
            {
                SeasonPassMilestonePopupManager.Instance.SetMilestoneThresholds(milestones);
            }
            
            // Initialize the season pass UI
            InitializeSeasonPass();
        }
        
        /// <summary>
        /// Handle successful milestone claim
        /// </summary>
        private void HandleMilestoneClaimSuccess(int milestoneNumber)
        {
            AudioManager.Instance?.PlaySFX("special-achievement3");

            // Request in-app review at a moment of positive emotion (peak-end rule)
            InAppReviewManager.Instance?.TryRequestReview($"season_pass_milestone_{milestoneNumber}");

            int dataIndex = milestoneDataList.FindIndex(m => m.milestoneNumber == milestoneNumber);
            if (dataIndex >= 0)
            {
                // ClaimMilestone has usually already marked this milestone Claimed optimistically.
                // Setting it again makes the state correct for claims that did not go through
                // ClaimMilestone.
                milestoneDataList[dataIndex].claimState = ClaimState.Claimed;
                
                // Update carousel UI
                if (carouselManager != null)
                {
                    carouselManager.UpdateMilestoneState(milestoneNumber, ClaimState.Claimed);
                    
                    var rewards = milestoneDataList[dataIndex].rewards;
                    if (rewards != null && rewards.Count > 0)
                    {
                        carouselManager.ShowRewardAnimation(milestoneNumber, rewards);
                    }
                }
                
                // Update legacy UI if present
                if (useLegacyScrollView && dataIndex < milestoneControllers.Count)
                {
                    milestoneControllers[dataIndex].UpdateClaimState(ClaimState.Claimed);
                }

                // Decrement returning-user badge by 1 (local immediate update)
                SeasonPassManager.Instance?.DecrementUnclaimedCount();
            }
            else
            {
                Log.W($"[SeasonPassController] Could not find milestone with number {milestoneNumber} in local data");
            }
            
            // Reload season pass data to get updated progress and any backend changes
            // This will update playerProgress, which may change claim states of other milestones
            seasonPassAPI.LoadSeasonPassData();
            
            // Refresh inventory so rewarded items are available immediately in Outfit tab
            InventoryManager.Instance?.FetchInventory();
        }
        
        /// <summary>
        /// Handle season pass API error
        /// </summary>
        private void HandleSeasonPassError(string errorMessage)
        {
            Log.E($"[SeasonPassController] API error: {errorMessage}");

            // Only fall back to defaults if we have no data at all
            if (seasonPassData == null)
            {
                LoadDefaultSeasonPassData();
            }
        }
        
        /// <summary>
        /// Claim all available milestones
        /// </summary>
        private void OnClaimAllButtonClicked()
        {
            // Provide audio feedback
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            int claimedCount = 0;
            
            // ClaimMilestone can refuse an Available milestone that is locked for the user, but
            // the count still includes it. Haptics can therefore fire even when nothing was
            // actually claimed.
            for (int i = 0; i < milestoneDataList.Count; i++)
            {
                if (milestoneDataList[i].claimState == ClaimState.Available)
                {
                    ClaimMilestone(i);
                    claimedCount++;
                }
            }

            if (claimedCount > 0)
            {
                // Trigger haptic feedback for success
                HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);
            }
        }
        
        /// <summary>
        /// Handle Inside Track button press - shows popup
        /// </summary>
        private void OnInsideTrackButtonPressed()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            
            if (insideTrackPopup != null)
            {
                insideTrackPopup.SetActive(true);
            }
            else
            {
                Log.W("[SeasonPassController] InsideTrack popup not assigned in Inspector");
            }
        }

        /// <summary>
        /// Handle "Switch to the Story" button click
        /// </summary>
        private void OnSwitchToStoryButtonClicked()
        {
            // Provide audio feedback
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
        }
        
        /// <summary>
        /// Reset carousel view to current milestone
        /// </summary>
        private void OnResetViewButtonClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            
            if (carouselManager != null && !useLegacyScrollView)
            {
                carouselManager.NavigateToCurrentTarget(true);
            }
            else if (scrollManager != null)
            {
                scrollManager.ScrollToMilestone(currentMilestoneIndex, true);
            }
        }
        
        /// <summary>
        /// Handle milestone claimed event from event bus
        /// </summary>
        private void OnMilestoneClaimed(int milestoneIndex)
        {
            // The event payload is passed straight through as a list index, not as a
            // milestoneNumber. Out-of-range values are rejected inside ClaimMilestone.
            ClaimMilestone(milestoneIndex);
        }
        
        /// <summary>
        /// Handle season pass data updated event
        /// </summary>
        private void OnSeasonPassDataUpdated(SeasonPassData newData)
        {
            seasonPassData = newData;
            UpdateSeasonUI();
        }
        
        /// <summary>
        /// Handle Inside Track purchase - unlock locally and reload from backend
        /// </summary>
        private void HandleInsideTrackPurchased()
        {
            if (seasonPassData != null)
            {
                // Setting the flag locally gives an immediate effect. The reload that follows is
                // what rebuilds milestones with the server's lock states.
                seasonPassData.hasInsideTrack = true;
            }
            
            if (seasonPassAPI != null)
            {
                seasonPassAPI.LoadSeasonPassData();
            }
        }
        
        /// <summary>
        /// Claim a specific milestone
        /// </summary>
        private void ClaimMilestone(int milestoneIndex)
        {
            // The index is a position in milestoneDataList, not a milestoneNumber. In the sample
            // data, number = index + 1.
            if (milestoneIndex < 0 || milestoneIndex >= milestoneDataList.Count)
            {
                Log.E($"[SeasonPassController] Invalid milestone index: {milestoneIndex}");
                return;
            }
            
            MilestoneData milestone = milestoneDataList[milestoneIndex];
            
            // Validate claim
            if (milestone.claimState != ClaimState.Available)
            {
                Log.W($"[SeasonPassController] Milestone {milestoneIndex} is not available to claim");
                return;
            }
            
            if (milestone.isLockedForUser)
            {
                Log.W($"[SeasonPassController] Milestone {milestoneIndex} is locked (requires Inside Track)");
                return;
            }
            
            // Trigger haptic feedback
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);
            
            // Update local state immediately for responsive UI
            milestone.claimState = ClaimState.Claimed;
            
            // Update carousel UI
            if (carouselManager != null)
            {
                carouselManager.UpdateMilestoneState(milestone.milestoneNumber, ClaimState.Claimed);
            }
            
            // Award rewards locally
            if (milestone.rewards != null && milestone.rewards.Count > 0)
            {
                foreach (var reward in milestone.rewards)
                {
                    // Balances are credited on the client as well as being sent to the server.
                    // Reward types other than Chips and Gems are not credited here.
                    AwardReward(reward);
                }
            }
            
            // Send request to backend
            seasonPassAPI.ClaimMilestone(milestone.milestoneNumber);
        }
        
        /// <summary>
        /// Award reward to player
        /// </summary>
        private void AwardReward(RewardData reward)
        {
            if (reward == null) return;

            switch (reward.type)
            {
                case RewardType.Chips:
                    PlayerDataManager.Instance?.AddBalance(reward.amount);
                    break;

                case RewardType.Gems:
                    PlayerDataManager.Instance?.AddGems(reward.amount);
                    break;
            }
        }
        
        /// <summary>
        /// Calculate current milestone based on player progress
        /// </summary>
        private int CalculateCurrentMilestone(int playerProgress)
        {
            // This assumes the list is sorted by requiredPoints in ascending order, and it stops
            // at the first milestone not yet reached. With an empty list, or when even the first
            // threshold is not reached, it returns 0. Example: with 150 AP and thresholds 10, 20,
            // … 300, it returns index 14.
            int currentMilestone = 0;
            
            for (int i = 0; i < milestoneDataList.Count; i++)
            {
                if (playerProgress >= milestoneDataList[i].requiredPoints)
                {
                    currentMilestone = i;
                }
                else
                {
                    break;
                }
            }
            
            return currentMilestone;
        }
        
        /// <summary>
        /// Update SeasonPassManager unclaimed count from current milestone data
        /// </summary>
        private void UpdateSeasonPassManagerUnclaimedCount()
        {
            if (SeasonPassManager.Instance == null) return;

            int availableCount = 0;
            foreach (MilestoneData milestone in milestoneDataList)
            {
                // Milestones locked for the user are excluded even when the server marks them
                // Available, because those milestones cannot be claimed here.
                if (milestone.claimState == ClaimState.Available && !milestone.isLockedForUser)
                {
                    availableCount++;
                }
            }
            SeasonPassManager.Instance.SetUnclaimedCount(availableCount);
        }

        /// <summary>
        /// Calculate where the "journey" should START (The first "dirty" locked milestone, 
        /// or the last available milestone if nothing is locked).
        /// </summary>
        private int CalculateNextMilestoneToUnlock()
        {
            int lastAvailableIndex = -1;
            
            for (int i = 0; i < milestoneDataList.Count; i++)
            {
                MilestoneData m = milestoneDataList[i];
                
                // If locked, this is the first destination for the next packet (Unified Journey Rule)
                if (m.claimState == ClaimState.Locked) 
                {
                    // The journey starts at the first Locked milestone, regardless of any
                    // Available milestones that come after it.
                    return i;
                }
                
                // Track the latest available milestone in case everything is claimed
                if (m.claimState == ClaimState.Available)
                {
                    lastAvailableIndex = i;
                }
            }
            
            // If we hit here, everything from the start to the end is claimed or available.
            // The next journey starts at the last available milestone (to let you claim it),
            // or at the very end if everything is claimed.
            if (lastAvailableIndex >= 0) return lastAvailableIndex;

            // If every milestone is Claimed, this returns the last index. For an empty list it
            // returns 0, which the progress bar treats as having no previous milestone and no next
            // milestone.
            return milestoneDataList.Count > 0 ? milestoneDataList.Count - 1 : 0;
        }

        /// <summary>
        /// Load default season pass data for testing without backend
        /// </summary>
        private void LoadDefaultSeasonPassData()
        {
            // Create default season pass data
            seasonPassData = new SeasonPassData
            {
                seasonId = "DefaultSeason",
                seasonName = "Default Season",
                season_number = 1,
                currentDay = 1,
                totalDays = 32,
                resetTime = DateTime.UtcNow.AddDays(32),
                playerProgress = 150, // Player has 150 AP
                hasInsideTrack = false
            };
            
            // Create 30 default milestones
            milestoneDataList.Clear();
            // In the sample data, the milestone at i points costs (i+1)*10. Every third milestone
            // (i = 2, 5, 8, …) is on the Inside Track and locked without a purchase. Example: with
            // 150 AP, indices 0 to 14 are reached, so Basic milestones among them are Available
            // and the others are Locked.
            for (int i = 0; i < 30; i++)
            {
                int milestoneNumber = (i + 1) * 10;
                bool isCompletedByAP = seasonPassData.playerProgress >= milestoneNumber;
                TrackType trackType = (i % 3 == 2) ? TrackType.InsideTrack : TrackType.Basic;
                bool isLocked = (trackType == TrackType.InsideTrack) && !seasonPassData.hasInsideTrack;
                
                // Create rewards list
                var rewards = new List<RewardData>
                {
                    new RewardData 
                    { 
                        type = RewardType.Chips, 
                        iconName = "chip_icon", 
                        amount = 100 * (i + 1), 
                        displayOrder = 0 
                    }
                };
                
                // Add gems at certain milestones
                if (i % 5 == 0)
                {
                    // Gems are added at i = 0, 5, 10, …, with an amount of 5 + i. Example: i = 10
                    // gives 15 gems.
                    rewards.Add(new RewardData 
                    { 
                        type = RewardType.Gems, 
                        iconName = "gem_icon", 
                        amount = 5 + i, 
                        displayOrder = 1 
                    });
                }
                
                MilestoneData milestone = new MilestoneData
                {
                    milestoneIndex = i,
                    milestoneNumber = i + 1,
                    requiredPoints = milestoneNumber,
                    actionPointsRequired = milestoneNumber,
                    trackType = trackType,
                    claimState = (isCompletedByAP && !isLocked) ? ClaimState.Available : ClaimState.Locked,
                    isLockedForUser = isLocked,
                    rewards = rewards,
                    basicReward = rewards.Count > 0 ? rewards[0] : null,
                    insideReward = rewards.Count > 1 ? rewards[1] : null
                };
                
                milestoneDataList.Add(milestone);
            }
            
            // Calculate unified journey start
            nextMilestoneToUnlockIndex = CalculateNextMilestoneToUnlock();
            // These values must be set before InitializeSeasonPass, which reads both indices.
            currentMilestoneIndex = CalculateCurrentMilestone(seasonPassData.playerProgress);
            
            // Initialize the season pass UI
            InitializeSeasonPass();
        }
    }
}
