/*
 * Shows one task row in a task list, in one of two modes. Setup is the basic mode: it fills in the
 * description, progress and reward, and hides every level widget. SetupWithLevels reads the
 * current level from the task definition. From that level it works out the lock state and whether
 * a reward is waiting, and shows a collect button. UpdateProgress and SetRewardPending can be
 * called later to refresh the row. A collect tap goes through DailyActionManager.CollectReward. On
 * success the row advances to the returned level and shows that level's reward. The fields
 * isLocked, rewardPending and currentLevel are shared across these paths and decide whether the
 * button shows.
 */
using LorlaVo.Haptics;
using LorlaVo.API;
using LorlaVo.Managers;
using System;
using LorlaVo.Utilities;
using Log = LorlaVo.Utilities.Log;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Compact task item for the TaskStack overlay.
    /// Shows task description, reward amount, and progress.
    /// Level-based tasks also show a level indicator, a lock icon and a collect button.
    /// </summary>
    public class CompactTaskItem : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TMP_Text descriptionLabel;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField] private UnityEngine.UI.Slider progressSlider;
        [SerializeField] private Image completedIcon;
        /// <summary>
        /// When this is not assigned, UpdateCompletedVisuals finds or adds a CanvasGroup the first
        /// time it runs.
        /// </summary>
        [SerializeField] private CanvasGroup canvasGroup;  // For fading completed tasks

        [Header("Reward Display")]
        [SerializeField] private TMP_Text rewardLabel;
        [SerializeField] private Image rewardIcon;

        [Header("Sprites")]
        [SerializeField] private Sprite chipsIcon;
        [SerializeField] private Sprite gemsIcon;
        [SerializeField] private Sprite actionPointsIcon;

        [Header("Level System")]
        [SerializeField] private TMP_Text levelLabel;
        [SerializeField] private Button collectButton;
        [SerializeField] private GameObject lockIcon;

        private string taskId;
        private bool isCompleted;
        private bool isLevelTask;
        private int currentLevel = 1;
        private int totalLevels = 5;
        private bool rewardPending;
        private bool isLocked;
        private TaskInfo taskInfo;

        /// <summary>
        /// Populate the task item with data
        /// </summary>
        /// <param name="id">Task ID</param>
        /// <param name="description">Task description from description field</param>
        /// <param name="currentReps">Current repetitions count (already date-filtered)</param>
        /// <param name="requiredReps">Required repetitions to complete</param>
        /// <param name="rewardType">Type of reward (chips, gems, action_points)</param>
        /// <param name="rewardAmount">Amount of reward</param>
        /// <param name="completed">Whether task is 100% completed</param>
        public void Setup(string id, string description, int currentReps, int requiredReps,
                         string rewardType, long rewardAmount, bool completed)
        {
            this.taskId = id;
            // Storing the flag before UpdateProgress means that method sees no change and leaves
            // the icon and fade alone. Setup then applies them itself a few lines below.
            this.isCompleted = completed;

            // Set description (always use description field)
            if (descriptionLabel != null)
            {
                descriptionLabel.text = description;
            }

            // Set progress
            UpdateProgress(currentReps, requiredReps, completed);

            // Set reward
            if (rewardLabel != null)
            {
                rewardLabel.text = FormatReward(rewardType, rewardAmount);
            }

            // Set reward icon
            if (rewardIcon != null)
            {
                rewardIcon.sprite = GetRewardIcon(rewardType);
            }

            // Show/hide completed checkmark
            if (completedIcon != null)
            {
                completedIcon.gameObject.SetActive(completed);
            }

            // Visual state for completed tasks (fade out, etc)
            UpdateCompletedVisuals(completed);

            // Hide level elements in basic mode
            isLevelTask = false;
            // Basic mode hides the level label, collect button and lock icon, so an item earlier
            // set up with levels does not keep showing them.
            if (levelLabel != null) levelLabel.gameObject.SetActive(false);
            if (collectButton != null) collectButton.gameObject.SetActive(false);
            if (lockIcon != null) lockIcon.SetActive(false);
        }

        /// <summary>
        /// Setup task item for level-based tasks with collect button and level indicator.
        /// </summary>
        public void SetupWithLevels(string id, TaskInfo task, API.TaskProgress progress, bool hasInsideTrack)
        {
            this.taskId = id;
            this.taskInfo = task;
            this.isLevelTask = true;
            // A level of 0 or below is treated as level 1. For example, current_level 0 looks up
            // level 1's requirements.
            this.currentLevel = progress.current_level > 0 ? progress.current_level : 1;
            this.totalLevels = task.levels?.Count ?? 5;
            this.rewardPending = progress.reward_pending;

            TaskLevelInfo currentLevelInfo = task.GetLevel(currentLevel);
            // Without level info the method returns before any label, button or lock icon is
            // touched, so the row keeps whatever it showed before.
            if (currentLevelInfo == null) return;

            // The row is locked only when this level needs the inside track and the player does
            // not have it.
            this.isLocked = currentLevelInfo.requires_inside_track && !hasInsideTrack;
            this.isCompleted = progress.completed;

            // Auto-set rewardPending if progress is complete and reward not yet collected
            if (!rewardPending && !isLocked && progress.current_repetitions >= currentLevelInfo.required_repetitions)
            {
                // The client also infers a pending reward. For example, with current_repetitions
                // 10, required_repetitions 10 and an unlocked level, rewardPending becomes true
                // even if the server sent false.
                rewardPending = true;
            }

            // Description
            if (descriptionLabel != null)
            {
                descriptionLabel.text = task.description;
            }

            // Progress
            UpdateProgress(progress.current_repetitions, currentLevelInfo.required_repetitions, isCompleted);
            // isCompleted was already set above, so UpdateProgress will not toggle the icon. The
            // icon is set here directly instead.
            if (completedIcon != null)
            {
                completedIcon.gameObject.SetActive(isCompleted);
            }

            // Reward
            if (rewardLabel != null)
            {
                rewardLabel.text = FormatReward(currentLevelInfo.reward_type, currentLevelInfo.reward_amount);
            }
            if (rewardIcon != null)
            {
                rewardIcon.sprite = GetRewardIcon(currentLevelInfo.reward_type);
            }

            // Level label
            UpdateLevelDisplay();

            // Collect button
            if (collectButton != null)
            {
                // Clearing listeners first stops repeated SetupWithLevels calls from stacking
                // several OnCollectClicked handlers on one button.
                collectButton.onClick.RemoveAllListeners();
                collectButton.onClick.AddListener(OnCollectClicked);
                collectButton.gameObject.SetActive(rewardPending && !isLocked);
            }

            // Lock icon
            if (lockIcon != null)
            {
                lockIcon.SetActive(isLocked);
            }

            // Visual state
            UpdateCompletedVisuals(isCompleted || isLocked);
        }

        /// <summary>
        /// Update progress display (for real-time updates)
        /// </summary>
        public void UpdateProgress(int currentReps, int requiredReps, bool completed)
        {
            if (progressSlider != null)
            {
                // Max is set before value because a Slider clamps its value to the current max.
                // For example, going from 3/5 to 8/10 with value set first would clamp 8 to 5.
                progressSlider.maxValue = requiredReps;
                progressSlider.value = currentReps;
            }

            if (progressLabel != null)
            {
                progressLabel.text = $"{currentReps}/{requiredReps}";
            }

            // Update completed state
            if (completed != isCompleted)
            {
                isCompleted = completed;
                if (completedIcon != null)
                {
                    completedIcon.gameObject.SetActive(completed);
                }
                UpdateCompletedVisuals(completed);
            }
        }

        /// <summary>
        /// Set the reward pending state and show/hide collect button.
        /// </summary>
        public void SetRewardPending(bool pending)
        {
            rewardPending = pending;
            if (collectButton != null)
            {
                // A locked row never shows the collect button, even when a reward is pending.
                collectButton.gameObject.SetActive(pending && !isLocked);
            }
        }

        /// <summary>
        /// Get the task ID for this item
        /// </summary>
        public string GetTaskId()
        {
            return taskId;
        }

        private void UpdateLevelDisplay()
        {
            if (levelLabel != null)
            {
                levelLabel.gameObject.SetActive(isLevelTask);
                if (isLevelTask)
                {
                    levelLabel.text = currentLevel.ToString();
                }
            }
        }

        private void OnCollectClicked()
        {
            // This guards clicks that arrive after the state has changed, such as a lock being
            // applied after the button was shown.
            if (!rewardPending || isLocked) return;

            // Disable button during request
            if (collectButton != null) collectButton.interactable = false;

            // The button is disabled while the request is in flight, which blocks a second
            // collect. Both the success and error callbacks make it interactable again.
            DailyActionManager.Instance.CollectReward(taskId,
                onSuccess: (response) =>
                {
                    rewardPending = false;
                    // The server's new_level becomes the row's level. The level label is then
                    // refreshed from it.
                    currentLevel = response.new_level;

                    if (collectButton != null)
                    {
                        collectButton.gameObject.SetActive(false);
                        collectButton.interactable = true;
                    }

                    // Update level display
                    UpdateLevelDisplay();

                    // If not fully completed, update to next level display
                    if (taskInfo != null && !response.task_fully_completed)
                    {
                        TaskLevelInfo nextLevel = taskInfo.GetLevel(response.new_level);
                        if (nextLevel != null)
                        {
                            // This reads HasInsideTrack live from DailyActionManager, not the
                            // value passed to SetupWithLevels, so a purchase made since setup
                            // counts.
                            isLocked = nextLevel.requires_inside_track && !DailyActionManager.Instance.HasInsideTrack;
                            if (rewardLabel != null)
                            {
                                rewardLabel.text = FormatReward(nextLevel.reward_type, nextLevel.reward_amount);
                            }
                            if (rewardIcon != null)
                            {
                                rewardIcon.sprite = GetRewardIcon(nextLevel.reward_type);
                            }
                            if (lockIcon != null) lockIcon.SetActive(isLocked);
                            // The fade now depends only on the lock, so an unlocked next level
                            // returns to full opacity.
                            UpdateCompletedVisuals(isLocked);
                        }
                    }
                },
                onError: (error) =>
                {
                    Log.E($"[CompactTaskItem] Collect failed: {error}");
                    if (collectButton != null) collectButton.interactable = true;
                });
        }

        private void UpdateCompletedVisuals(bool completed)
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            // Fade out completed tasks
            canvasGroup.alpha = completed ? 0.6f : 1.0f;
        }

        /// <summary>
        /// Every type is formatted with FormatNumber(amount, 4). Only action_points adds "+" in
        /// front and " AP" after. For example, 5 action points gives "+" + FormatNumber(5, 4) + "
        /// AP". Unknown types are formatted like chips.
        /// </summary>
        private string FormatReward(string rewardType, long amount)
        {
            switch (rewardType)
            {
                case "chips":
                    return UtilitiesManager.FormatNumber(amount, 4);

                case "gems":
                    return UtilitiesManager.FormatNumber(amount, 4);

                case "action_points":
                    return "+" + UtilitiesManager.FormatNumber(amount, 4) + " AP";

                default:
                    return UtilitiesManager.FormatNumber(amount, 4);
            }
        }

        /// <summary>
        /// Unknown or null reward types fall back to the chips sprite.
        /// </summary>
        private Sprite GetRewardIcon(string rewardType)
        {
            switch (rewardType)
            {
                case "chips":
                    return chipsIcon;

                case "gems":
                    return gemsIcon;

                case "action_points":
                    return actionPointsIcon;

                default:
                    return chipsIcon;
            }
        }
    }
}
