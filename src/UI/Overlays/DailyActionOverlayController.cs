/*
 * Shows the daily task list as cards instantiated from a prefab, along with a countdown to the
 * next reset. OnEnable subscribes to the DailyActionManager events and starts a one-second timer
 * refresh. It then shows cached tasks only when the cache is fresh, and requests new tasks from
 * the manager. Cards are tracked in taskInstances and named "Task_{taskId}", so the per-task event
 * handlers can find a card by name and update it. OnDisable undoes each step: it unsubscribes,
 * stops the timer and destroys the cards.
 */
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Controller for the Daily Action overlay.
    /// Displays daily tasks with progress tracking, levels, and reward collection.
    /// </summary>
    public class DailyActionOverlayController : BaseOverlayController
    {
        /// <summary>
        /// The prefab must carry a DailyActionTaskController; CreateTaskCard destroys and skips any
        /// instance that lacks one.
        /// </summary>
        [Header("Task Display")]
        [SerializeField] private GameObject dailyActionTaskPrefab;
        [SerializeField] private RectTransform tasksContainer;

        [Header("Timer")]
        [SerializeField] private TextMeshProUGUI timerLabel;

        [Header("Season Stats (Optional)")]
        [SerializeField] private TextMeshProUGUI seasonStatsLabel;

        // Instantiated task cards
        private List<GameObject> taskInstances = new List<GameObject>();

        /// <summary>
        /// Handlers are subscribed before FetchDailyTasks runs, so they are already registered when
        /// the fetched data raises OnDailyTasksUpdated. InvokeRepeating with a zero delay fills the
        /// timer label at once, then refreshes it every second.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            // Subscribe to manager events
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnDailyTasksUpdated += OnDailyTasksUpdated;
                DailyActionManager.Instance.OnTaskProgressUpdated += OnTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted += OnTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted += OnLevelCompleted;
                DailyActionManager.Instance.OnRewardCollected += OnRewardCollected;
            }

            // Start periodic timer updates
            InvokeRepeating(nameof(UpdateResetTimer), 0f, 1f);

            // Only show cached data if it's fresh (from today)
            // Otherwise clear tasks and wait for fresh data from server
            if (DailyActionManager.Instance != null && DailyActionManager.Instance.HasFreshCache)
            {
                // SetupTasks clears the existing cards first, so calling it again rebuilds the
                // list instead of duplicating it.
                SetupTasks();
            }
            else
            {
                // Without a fresh cache the container stays empty until OnDailyTasksUpdated
                // rebuilds it from server data.
                ClearTasks();
            }

            // Track overlay opened
            AmplitudeManager.Instance?.TrackEvent("daily_action_overlay_opened", null);

            // Fetch fresh data from server (will update display when arrives)
            if (DailyActionManager.Instance != null)
            {
                // The result comes back through OnDailyTasksUpdated, which calls SetupTasks again.
                DailyActionManager.Instance.FetchDailyTasks();
            }
        }

        /// <summary>
        /// Unsubscribing matters because the cards are destroyed just below, and a still-registered
        /// handler would keep being called by the manager after the overlay is disabled.
        /// </summary>
        protected override void OnDisable()
        {
            // Unsubscribe from manager events
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnDailyTasksUpdated -= OnDailyTasksUpdated;
                DailyActionManager.Instance.OnTaskProgressUpdated -= OnTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted -= OnTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted -= OnLevelCompleted;
                DailyActionManager.Instance.OnRewardCollected -= OnRewardCollected;
            }

            // Stop periodic updates
            CancelInvoke(nameof(UpdateResetTimer));

            // Clean up task instances
            ClearTasks();

            base.OnDisable();
        }

        /// <summary>
        /// Setup and display all daily tasks.
        /// </summary>
        private void SetupTasks()
        {
            // Clear existing tasks first
            ClearTasks();

            if (DailyActionManager.Instance == null)
            {
                Log.W("[DailyActionOverlay] DailyActionManager.Instance is null");
                return;
            }

            // Both dictionaries are keyed by task id; a task's progress is looked up with the same
            // key as its TaskInfo.
            var currentTasks = DailyActionManager.Instance.CurrentTasks;
            var taskProgress = DailyActionManager.Instance.TaskProgress;

            if (currentTasks == null || currentTasks.Count == 0)
            {
                Log.W("[DailyActionOverlay] No tasks to display");
                return;
            }

            // Instantiate a card for each task
            foreach (var kvp in currentTasks)
            {
                string taskId = kvp.Key;
                TaskInfo taskInfo = kvp.Value;

                // Get progress for this task
                int currentReps = 0;
                bool completed = false;

                // A task with no progress record is shown as 0 repetitions and not completed.
                if (taskProgress != null && taskProgress.ContainsKey(taskId))
                {
                    currentReps = taskProgress[taskId].current_repetitions;
                    completed = taskProgress[taskId].completed;
                }

                CreateTaskCard(taskId, taskInfo, currentReps, completed);
            }
        }

        /// <summary>
        /// Create a task card instance.
        /// </summary>
        private void CreateTaskCard(string taskId, TaskInfo taskInfo, int currentReps, bool completed)
        {
            if (dailyActionTaskPrefab == null)
            {
                Log.E("[DailyActionOverlay] Task prefab is null!");
                return;
            }

            if (tasksContainer == null)
            {
                Log.E("[DailyActionOverlay] Tasks container is null!");
                return;
            }

            // Instantiate the prefab
            GameObject taskObj = Instantiate(dailyActionTaskPrefab, tasksContainer);
            // This name is the only key the event handlers use to find a card. Dictionary keys are
            // unique, so each rebuild produces unique names.
            taskObj.name = $"Task_{taskId}";

            // Setup the controller
            DailyActionTaskController taskController = taskObj.GetComponent<DailyActionTaskController>();

            if (taskController == null)
            {
                Log.E("[DailyActionOverlay] DailyActionTaskController not found on prefab!");
                // The instance is destroyed before it is added to taskInstances, so a broken card
                // is never tracked.
                Destroy(taskObj);
                return;
            }

            // Check if this is a leveled task
            if (taskInfo.HasLevels)
            {
                var taskProgress = DailyActionManager.Instance.TaskProgress;
                // When no progress record exists, a new TaskProgress at level 1 is used, so the
                // card starts at the first level. The currentReps and completed arguments are not
                // used on this path.
                var progress = taskProgress.ContainsKey(taskId) ? taskProgress[taskId] : new TaskProgress { current_level = 1 };
                bool hasInsideTrack = DailyActionManager.Instance.HasInsideTrack;

                taskController.SetupWithLevels(taskId, taskInfo, progress, hasInsideTrack);
            }
            else
            {
                // Single-level task
                taskController.Setup(taskId, taskInfo.description, taskInfo.required_repetitions,
                    taskInfo.reward_type, taskInfo.reward_amount);
                // Progress is applied after Setup, so the card opens showing the current count
                // against required_repetitions.
                taskController.UpdateProgress(currentReps, taskInfo.required_repetitions, completed);
            }

            // Track instance
            taskInstances.Add(taskObj);
        }

        /// <summary>
        /// Clear all task instances.
        /// </summary>
        private void ClearTasks()
        {
            // Entries already destroyed elsewhere compare equal to null under Unity's check and
            // are skipped. Clearing the list afterwards stops lookups from matching stale cards.
            foreach (var taskObj in taskInstances)
            {
                if (taskObj != null)
                {
                    Destroy(taskObj);
                }
            }
            taskInstances.Clear();
        }

        /// <summary>
        /// Update reset timer display (HH:MM format).
        /// </summary>
        private void UpdateResetTimer()
        {
            if (timerLabel == null)
                return;

            if (DailyActionManager.Instance == null)
            {
                timerLabel.text = "--:--";
                return;
            }

            // For example, 5025 seconds gives 5025 / 3600 = 1 hour and (5025 % 3600) / 60 = 1425 /
            // 60 = 23 minutes, which displays as "01:23". Leftover seconds are dropped by integer
            // division, and D2 pads each part to two digits.
            int secondsRemaining = DailyActionManager.Instance.GetTimeUntilReset();
            int hours = secondsRemaining / 3600;
            int minutes = (secondsRemaining % 3600) / 60;

            timerLabel.text = $"{hours:D2}:{minutes:D2}";
        }

        #region Event Handlers

        private void OnDailyTasksUpdated()
        {
            // Tasks were fetched from server - refresh display
            SetupTasks();
        }

        /// <summary>
        /// Completion is derived here from the event arguments. For example, 5 repetitions against
        /// 5 required gives true, and 4 against 5 gives false.
        /// </summary>
        private void OnTaskProgressUpdated(string taskId, int currentReps, int requiredReps)
        {
            // Find and update the task card
            var taskObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskObj != null)
            {
                var taskController = taskObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    bool completed = currentReps >= requiredReps;
                    taskController.UpdateProgress(currentReps, requiredReps, completed);
                }
            }
            else
            {
                Log.W($"[DailyActionOverlay] Task card not found for: {taskId}");
            }
        }

        /// <summary>
        /// A task with no card is ignored silently; the card only switches to showing the reward.
        /// </summary>
        private void OnTaskCompleted(string taskId, string rewardType, long rewardAmount)
        {
            // Show reward claimed on the task card
            var taskObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskObj != null)
            {
                var taskController = taskObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    taskController.ShowReward(rewardType, rewardAmount);
                }
            }
        }

        private void OnLevelCompleted(string taskId, int level)
        {
            // Show reward pending state on the task card
            var taskObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskObj != null)
            {
                var taskController = taskObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    // The card stays in the pending state until the manager raises
                    // OnRewardCollected for this task.
                    taskController.SetRewardPending(true);
                }
            }
        }

        /// <summary>
        /// Only taskId is taken from the arguments. The level, reward type and amount are re-read
        /// from the manager's current state, so the card reflects the level after collection.
        /// </summary>
        private void OnRewardCollected(string taskId, int level, string rewardType, long rewardAmount)
        {
            // Player collected reward via click - update UI to show next level
            var taskObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskObj != null)
            {
                var taskController = taskObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    // Refresh progress display with new level
                    var taskProgress = DailyActionManager.Instance.TaskProgress;
                    var currentTasks = DailyActionManager.Instance.CurrentTasks;

                    // A refresh needs both the progress and the task definition; if either is
                    // missing, the card keeps its old display.
                    if (taskProgress.ContainsKey(taskId) && currentTasks.ContainsKey(taskId))
                    {
                        var progress = taskProgress[taskId];
                        var taskInfo = currentTasks[taskId];
                        // If GetLevel returns null for the current level, the card is left
                        // unchanged.
                        var levelInfo = taskInfo.GetLevel(progress.current_level);

                        if (levelInfo != null)
                        {
                            taskController.UpdateProgressWithLevel(
                                progress.current_repetitions,
                                levelInfo.required_repetitions,
                                progress.current_level,
                                progress.reward_pending
                            );
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Nothing extra runs on close, because event cleanup and card destruction already happen
        /// in OnDisable.
        /// </summary>
        protected override void OnOverlayClosed()
        {
        }
    }
}
