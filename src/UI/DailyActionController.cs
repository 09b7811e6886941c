/*
 * Builds one card per daily task inside a container from the task and progress dictionaries held
 * by DailyActionManager, then keeps those cards in step with the manager's events. Each card's
 * GameObject is named "Task_" plus its task id, and every event handler finds its card again by
 * that name, so the naming and the lookups must stay in agreement. Manager events are subscribed
 * in OnEnable and removed in OnDisable. Start sets up ambience audio and a once-per-second
 * countdown label, shows any cached tasks, and then requests fresh ones. The taskInstances list is
 * the controller's only record of created cards and is emptied on every rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the Daily Action UI, displaying daily tasks and progress.
    /// </summary>
    public class DailyActionController : MonoBehaviour
    {
        /// <summary>
        /// The prefab must carry a DailyActionTaskController; a card without one is destroyed right
        /// after it is instantiated.
        /// </summary>
        [Header("Task Display")]
        [SerializeField] private GameObject dailyActionTaskPrefab;
        /// <summary>
        /// Parent of every card; while it is unassigned, no cards are created and an error is
        /// logged once per task.
        /// </summary>
        [SerializeField] private RectTransform tasksContainer;

        [Header("Timer")]
        [SerializeField] private TextMeshProUGUI timerLabel;

        [Header("Season Stats (Optional)")]
        [SerializeField] private TextMeshProUGUI seasonStatsLabel;

        // Track instantiated task cards
        private List<GameObject> taskInstances = new List<GameObject>();

        #region Unity Lifecycle

        /// <summary>
        /// Subscribes only if the manager instance exists at this moment; if it does not, this
        /// controller receives no manager events until it is enabled again.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to DailyActionManager events
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnDailyTasksUpdated += OnDailyTasksUpdated;
                DailyActionManager.Instance.OnTaskProgressUpdated += OnTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted += OnTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted += OnLevelCompleted;
                DailyActionManager.Instance.OnRewardCollected += OnRewardCollected;
            }
        }

        /// <summary>
        /// Unsubscribes from the same five events added in OnEnable, so a disabled controller is no
        /// longer called and the manager does not keep references to it.
        /// </summary>
        private void OnDisable()
        {
            // Unsubscribe from DailyActionManager events
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnDailyTasksUpdated -= OnDailyTasksUpdated;
                DailyActionManager.Instance.OnTaskProgressUpdated -= OnTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted -= OnTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted -= OnLevelCompleted;
                DailyActionManager.Instance.OnRewardCollected -= OnRewardCollected;
            }
            
            // Stops the repeating UpdateResetTimer call scheduled in Start.
            CancelInvoke(nameof(UpdateResetTimer));
        }

        private void Start()
        {
            // Play diner ambience when entering Daily Action scene
            if (AudioManager.Instance != null)
            {
                // Check if diner ambience is already playing
                bool dinerAmbiencePlaying = AudioManager.Instance.IsAmbiencePlaying() && 
                                           AudioManager.Instance.GetCurrentAmbienceTrack() == "diner_ambience";
                
                // The ambience is started only when the diner track is not already the one
                // playing, so coming back to this scene does not restart it; any playing music is
                // faded out first.
                if (!dinerAmbiencePlaying)
                {
                    // Stop any currently playing music first
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic(fadeOut: true);
                    }
                    // Play diner ambience
                    AudioManager.Instance.PlayAmbience("diner_ambience", true);
                }
            }

            // Start timer
            InvokeRepeating(nameof(UpdateResetTimer), 0f, 1f);

            // Show cached tasks immediately
            if (DailyActionManager.Instance.HasCachedTasks)
            {
                // Cached tasks are drawn straight away. If the fetch below leads to
                // OnDailyTasksUpdated, SetupTasks clears these cards before building new ones, so
                // no duplicates appear.
                SetupTasks();
            }

            // Fetch fresh tasks (will update when they arrive)
            DailyActionManager.Instance.FetchDailyTasks();
        }

        #endregion

        #region Task Management

        /// <summary>
        /// Rebuilds every card from scratch from the manager's current dictionaries, and is also
        /// the handler for a full task update.
        /// </summary>
        private void SetupTasks()
        {
            // Clear existing tasks
            ClearTasks();

            var tasks = DailyActionManager.Instance.CurrentTasks;
            var progress = DailyActionManager.Instance.TaskProgress;

            // ClearTasks has already run at this point, so an empty or null task set leaves the
            // container with no cards.
            if (tasks == null || tasks.Count == 0)
            {
                Log.W("[DailyAction] No tasks to display");
                return;
            }

            // Create task cards for each task
            foreach (var kvp in tasks)
            {
                string taskId = kvp.Key;
                TaskInfo taskInfo = kvp.Value;

                // Get progress for this task (with safe defaults)
                int currentReps = 0;
                bool completed = false;
                // A task with no progress entry is shown as 0 repetitions and not completed.
                if (progress.ContainsKey(taskId))
                {
                    currentReps = progress[taskId].current_repetitions;
                    completed = progress[taskId].completed;
                }

                // Create task card
                CreateTaskCard(taskId, taskInfo, currentReps, completed);
            }
        }

        /// <summary>
        /// Creates one card and chooses leveled or plain setup. It returns without creating
        /// anything if the prefab or container is missing.
        /// </summary>
        private void CreateTaskCard(string taskId, TaskInfo taskInfo, int currentReps, bool completed)
        {
            if (dailyActionTaskPrefab == null)
            {
                Log.E("[DailyAction] Task prefab is null!");
                return;
            }

            if (tasksContainer == null)
            {
                Log.E("[DailyAction] Tasks container is null!");
                return;
            }

            // Instantiate the prefab
            GameObject taskCardObj = Instantiate(dailyActionTaskPrefab, tasksContainer);
            // This name is the lookup key used by every event handler's Find; changing its format
            // stops progress, reward and level updates from reaching the card.
            taskCardObj.name = $"Task_{taskId}";

            // Get the task controller component
            var taskController = taskCardObj.GetComponent<DailyActionTaskController>();
            if (taskController == null)
            {
                Log.E("[DailyAction] DailyActionTaskController not found on prefab!");
                Destroy(taskCardObj);
                return;
            }

            // Setup the task with level information if the task has levels
            if (taskInfo.HasLevels)
            {
                // Get level progress if available
                var progressDict = DailyActionManager.Instance.TaskProgress;
                // When there is no progress entry, a new TaskProgress with current_level 1 is
                // used; all its other fields keep their default values.
                TaskProgress levelProgress = progressDict.ContainsKey(taskId) 
                    ? progressDict[taskId] 
                    : new TaskProgress() { current_level = 1 };
                
                // Leveled cards receive the whole progress record here and skip the separate
                // UpdateProgress call made for plain tasks.
                taskController.SetupWithLevels(taskId, taskInfo, levelProgress, DailyActionManager.Instance.HasInsideTrack);
            }
            else
            {
                // Regular task setup
                taskController.Setup(
                    taskId,
                    taskInfo.description,
                    taskInfo.required_repetitions,
                    taskInfo.reward_type,
                    taskInfo.reward_amount
                );

                // Update progress
                taskController.UpdateProgress(currentReps, taskInfo.required_repetitions, completed);
            }

            // Track instance
            taskInstances.Add(taskCardObj);
        }

        /// <summary>
        /// Clear all existing task cards
        /// </summary>
        private void ClearTasks()
        {
            // Entries can already be destroyed, for example together with their parent, which is
            // why each one is null-checked. Destroy takes effect at the end of the frame, so old
            // cards still exist during the frame in which new ones are created.
            foreach (var obj in taskInstances)
            {
                if (obj != null)
                {
                    Destroy(obj);
                }
            }
            taskInstances.Clear();
        }

        #endregion

        #region Event Handlers

        private void OnDailyTasksUpdated()
        {
            SetupTasks();
        }

        /// <summary>
        /// Applies live progress to a plain card. Completion is worked out here instead of coming
        /// from the event.
        /// </summary>
        private void OnTaskProgressUpdated(string taskId, int currentReps, int requiredReps)
        {
            // Find the task card and update progress
            var taskCardObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskCardObj != null)
            {
                var taskController = taskCardObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    // Reaching or passing the requirement counts as completed: 3 of 3 and 4 of 3
                    // both give true, while 2 of 3 gives false.
                    bool completed = (currentReps >= requiredReps);
                    taskController.UpdateProgress(currentReps, requiredReps, completed);
                }
            }
            else
            {
                Log.W($"[DailyAction] Task card not found for: {taskId}");
            }
        }

        /// <summary>
        /// Only shows the reward on the matching card. The progress display is left as it is, and a
        /// missing card is ignored without a log.
        /// </summary>
        private void OnTaskCompleted(string taskId, string rewardType, long rewardAmount)
        {
            var taskCardObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskCardObj != null)
            {
                var taskController = taskCardObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    taskController.ShowReward(rewardType, rewardAmount);
                }
            }
        }

        /// <summary>
        /// Marks the card's reward as pending.
        /// </summary>
        private void OnLevelCompleted(string taskId, int level)
        {
            var taskCardObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskCardObj != null)
            {
                var taskController = taskCardObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    // Update UI to show reward is pending for this level
                    taskController.SetRewardPending(true);
                }
            }
        }

        /// <summary>
        /// Ignores the event's own values and re-reads the manager's dictionaries, so the card
        /// shows the manager's state after collection, including the new current level.
        /// </summary>
        private void OnRewardCollected(string taskId, int level, string rewardType, long rewardAmount)
        {
            var taskCardObj = taskInstances.Find(obj => obj.name == $"Task_{taskId}");
            if (taskCardObj != null)
            {
                var taskController = taskCardObj.GetComponent<DailyActionTaskController>();
                if (taskController != null)
                {
                    // Get updated progress and level info
                    var progressDict = DailyActionManager.Instance.TaskProgress;
                    var tasksDict = DailyActionManager.Instance.CurrentTasks;
                    
                    // The card is left unchanged if either dictionary lacks the task id.
                    if (progressDict.ContainsKey(taskId) && tasksDict.ContainsKey(taskId))
                    {
                        TaskProgress progress = progressDict[taskId];
                        TaskInfo taskInfo = tasksDict[taskId];
                        // The level is looked up by the progress record's current_level. A null
                        // result, meaning no matching level, skips the update.
                        TaskLevelInfo levelInfo = taskInfo.GetLevel(progress.current_level);
                        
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

        #region Timer

        /// <summary>
        /// Runs once per second from InvokeRepeating and shows the time until reset as hours and
        /// minutes. It does nothing while no label is assigned.
        /// </summary>
        private void UpdateResetTimer()
        {
            if (timerLabel == null)
            {
                return;
            }

            // Get time until reset
            int secondsUntilReset = DailyActionManager.Instance.GetTimeUntilReset();

            // Format as HH:MM
            int hours = secondsUntilReset / 3600;
            // Example: 3725 seconds gives 3725 / 3600 = 1 hour and (3725 % 3600) / 60 = 125 / 60 =
            // 2 minutes. Leftover seconds are dropped, so the text changes only once a minute even
            // though it is refreshed every second.
            int minutes = (secondsUntilReset % 3600) / 60;

            // D2 pads to at least two digits, so the example shows "01:02", and 100 or more hours
            // would show three digits.
            timerLabel.text = $"{hours:D2}:{minutes:D2}";
        }

        #endregion
    }
}
