/*
 * Holds the day's task definitions and each task's progress, loads them from a backend over HTTP,
 * saves them to PlayerPrefs and applies live updates pushed over the websocket. Game code reports
 * events through TrackGameEvent or TrackGameEventLocalOnly. Matching tasks advance locally first
 * through UpdateLocalProgress, and the authenticated path then sends a PUT whose response
 * overwrites the local figures. Rewards are collected with a POST that clears the pending flag,
 * moves the level on and syncs balances. The two dictionaries, resetTime and the level dedupe map
 * are shared by every path; progress writes are followed by CacheTasks, and a timer running once a
 * minute refetches after the reset time passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlaVo.Managers
{
    /// <summary>
    /// One persistent instance serves the game; it comes either from a scene object whose Awake
    /// registers it, or from the Instance getter creating one on demand.
    /// </summary>
    public class DailyActionManager : MonoBehaviour
    {
        private static DailyActionManager _instance;
        /// <summary>
        /// Creates a GameObject carrying the component when none is registered; AddComponent runs
        /// Awake at once, which finds _instance null and registers the new component, so the
        /// getter's own assignment stores the same object.
        /// </summary>
        public static DailyActionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("DailyActionManager");
                    _instance = go.AddComponent<DailyActionManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// When left unassigned in the inspector, Awake tries to load an asset named APIConfig from
        /// Resources.
        /// </summary>
        [SerializeField] private API.APIConfig apiConfig;
        /// <summary>
        /// Real-time timestamp of the last successful fetch; the negative start value keeps
        /// HasFreshCache false until a fetch succeeds, because that property needs a positive
        /// value.
        /// </summary>
        private float lastFetchSuccessTime = -999f;
        /// <summary>
        /// Window in seconds during which HasFreshCache trusts the last fetch; a fetch that
        /// succeeds at realtime 100 stays fresh until 130.
        /// </summary>
        private const float FRESH_CACHE_MAX_AGE_SECONDS = 30f;

        // Backend endpoints
        private const string DAILY_TASKS_ENDPOINT = "/daily-tasks";
        /// <summary>
        /// Relative paths passed to apiConfig.GetEndpoint; the task list is read with GET, progress
        /// is sent with PUT and collection with POST.
        /// </summary>
        private const string TASK_PROGRESS_ENDPOINT = "/daily-tasks/progress";
        private const string COLLECT_REWARD_ENDPOINT = "/daily-tasks/collect";

        // Cache keys
        private const string TASKS_CACHE_KEY = "DailyTasks_Cache";
        /// <summary>
        /// CacheTasks writes all three keys together, and LoadCachedTasks restores only when both
        /// JSON entries are non-empty.
        /// </summary>
        private const string PROGRESS_CACHE_KEY = "DailyProgress_Cache";
        private const string RESET_TIME_CACHE_KEY = "DailyReset_Cache";

        // Message types for websocket
        private const string MSG_DAILY_TASK_COMPLETED = "daily_task_completed";
        /// <summary>
        /// HandleWebSocketMessage compares the parsed "type" field against these after a cheap
        /// substring check for "daily_task", which all three contain.
        /// </summary>
        private const string MSG_DAILY_TASK_LEVEL_COMPLETED = "daily_task_level_completed";
        private const string MSG_DAILY_TASK_PROGRESS = "daily_task_progress";

        /// <summary>
        /// Raised after a fetched task set or the default set replaces the dictionaries.
        /// </summary>
        public event Action OnDailyTasksUpdated;
        /// <summary>
        /// Raised for local bumps, server responses, websocket pushes and after a collect; for
        /// local bumps on levelled tasks the required value is the current level's requirement.
        /// </summary>
        public event Action<string, int, int> OnTaskProgressUpdated; // taskId, progress, required
        /// <summary>
        /// Raised by completion pushes, by a PUT response flagged as newly completed, and locally
        /// when a task without levels fills up.
        /// </summary>
        public event Action<string, string, long> OnTaskCompleted; // taskId, rewardType, amount
        /// <summary>
        /// Raised only through EmitLevelCompletedOnce, so a task announces a given level at most
        /// once until CheckForReset clears the map.
        /// </summary>
        public event Action<string, int> OnLevelCompleted; // taskId, level
        // Broadcast whenever a reward collect succeeds so game UI can
        // snap its currency display to the authoritative server balance.
        public event Action<string, int, string, long> OnRewardCollected; // taskId, level, rewardType, amount

        /// <summary>
        /// These return the live dictionaries. A fetch or default load assigns new dictionary
        /// objects, so a reference taken earlier keeps pointing at the old set.
        /// </summary>
        public Dictionary<string, API.TaskInfo> CurrentTasks => currentTasks;
        public Dictionary<string, API.TaskProgress> TaskProgress => taskProgress;
        /// <summary>
        /// True as soon as cached or default tasks exist, however old they are.
        /// </summary>
        public bool HasCachedTasks => currentTasks.Count > 0;

        private Dictionary<string, API.TaskInfo> currentTasks = new Dictionary<string, API.TaskInfo>();
        private Dictionary<string, API.TaskProgress> taskProgress = new Dictionary<string, API.TaskProgress>();
        /// <summary>
        /// Taken from the fetch response and defaulting to empty; CacheTasks does not persist it.
        /// </summary>
        private string setName = "";
        /// <summary>
        /// Set from the fetch response and when a purchase event arrives; IsLevelLocked reads it.
        /// </summary>
        private bool userHasInsideTrack = false;
        /// <summary>
        /// Makes FetchDailyTasks return at once while a GET is running; cleared when the request
        /// finishes or when the config is missing.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Unix seconds at which the daily set expires; 0 means unknown, which CheckForReset
        /// ignores and GetTimeUntilReset reports as 0.
        /// </summary>
        private long resetTime = 0;

        // Track last-emitted level-completed at the tasks layer too, so duplicate
        // level-completed events are not produced.
        private Dictionary<string, int> lastEmittedLevelCompleted = new Dictionary<string, int>();

        /// <summary>
        /// Reads the stored access token and discards the other two values; a missing token becomes
        /// an empty string, which every caller treats as signed out.
        /// </summary>
        private string GetUserToken()
        {
            var (token, _, _) = Storage.SecureStorage.LoadAuthTokens();
            return token ?? "";
        }

        /// <summary>
        /// A second instance destroys its own GameObject so the first stays in charge; the
        /// registered one persists across scene loads and falls back to the Resources asset for its
        /// API settings.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            if (apiConfig == null)
            {
                apiConfig = Resources.Load<API.APIConfig>("APIConfig");
                if (apiConfig == null)
                {
                    Utilities.Log.E("[DailyActionManager] APIConfig not found in Resources folder!");
                }
            }
        }

        private void Start()
        {
            // Restores the saved tasks before any fetch, so HasCachedTasks can be true right after
            // startup; no event is raised for this.
            LoadCachedTasks();
            // The first check runs 60 seconds after start and then every 60 seconds, so a day
            // rollover is noticed within about a minute.
            InvokeRepeating("CheckForReset", 60f, 60f);
            // Reads the popup manager's Instance property so its getter runs during startup; the
            // value is discarded.
            var _ = TaskProgressPopupManager.Instance;
            // Subscribes again in case WebSocketManager.Instance was null during OnEnable; the
            // remove-then-add in SubscribeToWebSocket keeps this from adding a second listener.
            SubscribeToWebSocket();
        }

        private void OnEnable()
        {
            SubscribeToWebSocket();
            // The purchase handler is attached only if EventBus already has an instance when this
            // component is enabled.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased += HandleInsideTrackPurchased;
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromWebSocket();
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased -= HandleInsideTrackPurchased;
            }
        }

        /// <summary>
        /// Clears the static slot only when this is the registered instance, so destroying a
        /// duplicate in Awake does not unregister the live one; it also stops the repeating reset
        /// check.
        /// </summary>
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            CancelInvoke("CheckForReset");
            UnsubscribeFromWebSocket();
        }

        /// <summary>
        /// Removing before adding means repeated calls from OnEnable and Start leave a single
        /// listener rather than stacking duplicates.
        /// </summary>
        private void SubscribeToWebSocket()
        {
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.data_received.RemoveListener(HandleWebSocketMessage);
                WebSocketManager.Instance.data_received.AddListener(HandleWebSocketMessage);
            }
        }

        private void UnsubscribeFromWebSocket()
        {
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.data_received.RemoveListener(HandleWebSocketMessage);
            }
        }

        /// <summary>
        /// Skips any payload without the substring "daily_task" before parsing JSON, then
        /// dispatches on "type" to one of three handlers with the "data" object, which is null when
        /// absent or not an object. Other types and parse exceptions produce no change.
        /// </summary>
        private void HandleWebSocketMessage(string rawMessage)
        {
            if (rawMessage == null || !rawMessage.Contains("daily_task"))
                return;

            try
            {
                JObject message = JObject.Parse(rawMessage);
                string messageType = message["type"]?.ToString();

                if (messageType == MSG_DAILY_TASK_COMPLETED)
                {
                    HandleTaskCompletedFromBackend(message["data"] as JObject);
                }
                else if (messageType == MSG_DAILY_TASK_LEVEL_COMPLETED)
                {
                    HandleLevelCompletedFromBackend(message["data"] as JObject);
                }
                else if (messageType == MSG_DAILY_TASK_PROGRESS)
                {
                    HandleTaskProgressFromBackend(message["data"] as JObject);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Completion push: for a known task it stores the server's repetition count, marks the
        /// task completed and its reward claimed, and caches. Events and the local credit happen
        /// even when the task id is unknown or missing, and a missing amount counts as 0.
        /// </summary>
        private void HandleTaskCompletedFromBackend(JObject data)
        {
            if (data == null) return;

            string taskId = data["taskId"]?.ToString();
            string rewardType = data["rewardType"]?.ToString();
            long rewardAmount = data["rewardAmount"]?.ToObject<long>() ?? 0;
            int currentRepetitions = data["currentRepetitions"]?.ToObject<int>() ?? 0;
            int requiredRepetitions = data["requiredRepetitions"]?.ToObject<int>() ?? 0;

            if (!string.IsNullOrEmpty(taskId) && taskProgress.ContainsKey(taskId))
            {
                taskProgress[taskId].current_repetitions = currentRepetitions;
                taskProgress[taskId].completed = true;
                taskProgress[taskId].reward_claimed = true;
                CacheTasks();
            }

            OnTaskProgressUpdated?.Invoke(taskId, currentRepetitions, requiredRepetitions);
            OnTaskCompleted?.Invoke(taskId, rewardType, rewardAmount);
            UpdatePlayerReward(rewardType, rewardAmount);
        }

        /// <summary>
        /// Level push: for a known task it stores repetitions, the level and the pending flag, then
        /// emits the level through the dedupe and asks for an in-app review tagged with the level
        /// number.
        /// </summary>
        private void HandleLevelCompletedFromBackend(JObject data)
        {
            if (data == null) return;

            string taskId = data["taskId"]?.ToString();
            string taskName = data["taskName"]?.ToString();
            // A missing level defaults to 1, and a missing rewardPending defaults to true, so a
            // push without that field leaves the reward collectable.
            int currentLevel = data["currentLevel"]?.ToObject<int>() ?? 1;
            string rewardType = data["rewardType"]?.ToString();
            long rewardAmount = data["rewardAmount"]?.ToObject<long>() ?? 0;
            int currentRepetitions = data["currentRepetitions"]?.ToObject<int>() ?? 0;
            int requiredRepetitions = data["requiredRepetitions"]?.ToObject<int>() ?? 0;
            bool rewardPending = data["rewardPending"]?.ToObject<bool>() ?? true;

            if (!string.IsNullOrEmpty(taskId) && taskProgress.ContainsKey(taskId))
            {
                taskProgress[taskId].current_repetitions = currentRepetitions;
                taskProgress[taskId].current_level = currentLevel;
                taskProgress[taskId].reward_pending = rewardPending;
                CacheTasks();
            }

            OnTaskProgressUpdated?.Invoke(taskId, currentRepetitions, requiredRepetitions);
            // Goes through the dedupe, so a level already announced by local tracking or by the
            // PUT response is not announced again.
            EmitLevelCompletedOnce(taskId, currentLevel);

            // Level completion is a natural breakpoint: surface the native in-app review
            // prompt here instead of waiting for a scene transition.
            InAppReviewManager.Instance?.TryRequestReview($"daily_task_level_{currentLevel}");
        }

        /// <summary>
        /// Progress push: only the repetition count of a known task changes; level and flags stay
        /// as they are.
        /// </summary>
        private void HandleTaskProgressFromBackend(JObject data)
        {
            if (data == null) return;

            string taskId = data["taskId"]?.ToString();
            int currentRepetitions = data["currentRepetitions"]?.ToObject<int>() ?? 0;
            int requiredRepetitions = data["requiredRepetitions"]?.ToObject<int>() ?? 0;

            if (!string.IsNullOrEmpty(taskId) && taskProgress.ContainsKey(taskId))
            {
                taskProgress[taskId].current_repetitions = currentRepetitions;
                CacheTasks();
            }

            OnTaskProgressUpdated?.Invoke(taskId, currentRepetitions, requiredRepetitions);
        }

        /// <summary>
        /// The flag flips at once so IsLevelLocked unlocks levels immediately, then a refetch
        /// brings the server's view of the task set.
        /// </summary>
        private void HandleInsideTrackPurchased()
        {
            userHasInsideTrack = true;
            FetchDailyTasks();
        }

        /// <summary>
        /// Does nothing while a fetch is running; without a token it loads the default task set
        /// synchronously, replacing any cached tasks in memory.
        /// </summary>
        public void FetchDailyTasks()
        {
            if (isLoading) return;

            if (string.IsNullOrEmpty(GetUserToken()))
            {
                Utilities.Log.W("[DailyActionManager] No user token, using default tasks");
                LoadDefaultTasks();
                return;
            }

            StartCoroutine(FetchDailyTasksCoroutine());
        }

        /// <summary>
        /// The task must exist in both dictionaries and not be completed. Local progress moves
        /// first so the UI reacts at once; when signed in, a PUT follows whose response later
        /// overwrites the local values. Without a token, progress exists only locally and in the
        /// cache.
        /// </summary>
        public void UpdateTaskProgress(string taskId, int increment = 1)
        {
            if (!currentTasks.ContainsKey(taskId))
            {
                Utilities.Log.W($"[DailyActionManager] Task '{taskId}' not found in current tasks");
                return;
            }

            if (!taskProgress.ContainsKey(taskId))
            {
                Utilities.Log.W($"[DailyActionManager] Task progress for '{taskId}' not found");
                return;
            }

            // For levelled tasks, completed is set only by the server or a full collect, so local
            // bumps continue until then, clamped at the level's requirement by
            // UpdateLocalProgress.
            if (taskProgress[taskId].completed)
            {
                return;
            }

            UpdateLocalProgress(taskId, increment);

            if (!string.IsNullOrEmpty(GetUserToken()))
            {
                StartCoroutine(UpdateTaskProgressOnServer(taskId, increment));
            }
        }

        // Local-only progress bump; does not contact the backend.
        public void TrackGameEventLocalOnly(string trackingEvent, int increment = 1)
        {
            // Matches tasks the same way as TrackGameEvent: each uncompleted task whose action
            // tracking_event equals the event gets the increment. No PUT is sent, so the server's
            // count may lag until the next fetch or push.
            if (currentTasks == null || currentTasks.Count == 0) return;
            foreach (var kvp in currentTasks)
            {
                string taskId = kvp.Key;
                API.TaskInfo task = kvp.Value;

                if (task.action == null || task.action.tracking_event != trackingEvent) continue;
                if (taskProgress.ContainsKey(taskId) && taskProgress[taskId].completed) continue;

                UpdateLocalProgress(taskId, increment);
            }
        }

        /// <summary>
        /// Fans one game event out to every matching, uncompleted task, each through
        /// UpdateTaskProgress; two matching tasks mean two separate PUT requests. Tasks without an
        /// action never match.
        /// </summary>
        public void TrackGameEvent(string trackingEvent, int increment = 1)
        {
            if (currentTasks == null || currentTasks.Count == 0)
            {
                Utilities.Log.W("[DailyActionManager] No tasks loaded, cannot track event");
                return;
            }

            int tasksUpdated = 0;
            foreach (var kvp in currentTasks)
            {
                string taskId = kvp.Key;
                API.TaskInfo task = kvp.Value;

                if (task.action != null && task.action.tracking_event == trackingEvent)
                {
                    if (taskProgress.ContainsKey(taskId) && taskProgress[taskId].completed)
                        continue;

                    tasksUpdated++;
                    UpdateTaskProgress(taskId, increment);
                }
            }
        }

        /// <summary>
        /// Seconds until resetTime, clamped at 0: resetTime 1000 and a current time of 940 gives
        /// 60, and an unknown reset time of 0 gives 0.
        /// </summary>
        public int GetTimeUntilReset()
        {
            long currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long timeLeft = resetTime - currentTime;
            return (int)Mathf.Max(0, timeLeft);
        }

        /// <summary>
        /// The token, the task's presence in taskProgress and its pending flag are all checked
        /// locally, each failure going to onError with a fixed message, before any request starts.
        /// </summary>
        public void CollectReward(string taskId, Action<API.CollectRewardResponse> onSuccess = null, Action<string> onError = null)
        {
            if (string.IsNullOrEmpty(GetUserToken()))
            {
                onError?.Invoke("Not authenticated");
                return;
            }

            if (!taskProgress.ContainsKey(taskId))
            {
                onError?.Invoke("Task not found");
                return;
            }

            if (!taskProgress[taskId].reward_pending)
            {
                onError?.Invoke("No reward pending");
                return;
            }

            StartCoroutine(CollectRewardCoroutine(taskId, onSuccess, onError));
        }

        /// <summary>
        /// Unknown tasks, tasks without levels and levels GetLevel cannot find all count as
        /// unlocked; a level is locked only when it has requires_inside_track and the user lacks
        /// it.
        /// </summary>
        public bool IsLevelLocked(string taskId, int level)
        {
            if (!currentTasks.ContainsKey(taskId)) return false;

            API.TaskInfo task = currentTasks[taskId];
            if (!task.HasLevels) return false;

            API.TaskLevelInfo levelInfo = task.GetLevel(level);
            if (levelInfo == null) return false;

            return levelInfo.requires_inside_track && !userHasInsideTrack;
        }

        /// <summary>
        /// Returns the level matching the stored current_level through GetLevel; null when the task
        /// is unknown, has no progress entry or has no levels.
        /// </summary>
        public API.TaskLevelInfo GetCurrentLevelInfo(string taskId)
        {
            if (!currentTasks.ContainsKey(taskId) || !taskProgress.ContainsKey(taskId))
                return null;

            API.TaskInfo task = currentTasks[taskId];
            if (!task.HasLevels) return null;

            int currentLevel = taskProgress[taskId].current_level;
            return task.GetLevel(currentLevel);
        }

        /// <summary>
        /// True as soon as any progress entry has a reward pending; an empty dictionary gives
        /// false.
        /// </summary>
        public bool HasPendingRewards()
        {
            if (taskProgress == null || taskProgress.Count == 0)
                return false;

            foreach (var kvp in taskProgress)
            {
                if (kvp.Value.reward_pending)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Totals the day's rewards by type: every level, or the single reward of a task without
        /// levels, counts as available, and earned adds what has already been collected. With
        /// levels paying 10, 20 and 30 chips and current_level 3, chips available is 60 and chips
        /// earned is 30.
        /// </summary>
        public DailyRewardSummary GetDailyRewardSummary()
        {
            DailyRewardSummary summary = new DailyRewardSummary();

            if (currentTasks == null || currentTasks.Count == 0)
            {
                return summary;
            }

            foreach (var kvp in currentTasks)
            {
                string taskId = kvp.Key;
                API.TaskInfo task = kvp.Value;
                API.TaskProgress progress = taskProgress.ContainsKey(taskId) ? taskProgress[taskId] : null;

                if (task.HasLevels)
                {
                    for (int i = 0; i < task.levels.Count; i++)
                    {
                        API.TaskLevelInfo level = task.levels[i];
                        // Every level counts as available, whatever the progress.
                        AddReward(ref summary, level.reward_type, level.reward_amount, true);

                        // Levels below current_level (1-based) have been collected and count as
                        // earned. With current_level 3, the first two levels count; a task fully
                        // completed with nothing pending counts every level.
                        if (progress != null && (i + 1 < progress.current_level || (progress.completed && !progress.reward_pending)))
                        {
                            AddReward(ref summary, level.reward_type, level.reward_amount, false);
                        }
                    }
                }
                else
                {
                    // A task without levels counts as earned once reward_claimed is set, which the
                    // completion push does; a claimed 5-gem task adds 5 to both gems totals.
                    AddReward(ref summary, task.reward_type, task.reward_amount, true);

                    if (progress != null && progress.reward_claimed)
                    {
                        AddReward(ref summary, task.reward_type, task.reward_amount, false);
                    }
                }
            }

            return summary;
        }

        /// <summary>
        /// Matches exact lowercase strings only; "balance" and any other type add nothing here,
        /// unlike UpdatePlayerReward. Action point amounts are cast to int.
        /// </summary>
        private static void AddReward(ref DailyRewardSummary summary, string rewardType, long amount, bool available)
        {
            switch (rewardType)
            {
                case "chips":
                    if (available) summary.chipsAvailable += amount;
                    else summary.chipsEarned += amount;
                    break;
                case "gems":
                    if (available) summary.gemsAvailable += amount;
                    else summary.gemsEarned += amount;
                    break;
                case "action_points":
                    if (available) summary.actionPointsAvailable += (int)amount;
                    else summary.actionPointsEarned += (int)amount;
                    break;
            }
        }

        /// <summary>
        /// Sets isLoading for the duration and falls back to defaults when the config is missing. A
        /// successful response with at least one task replaces both dictionaries outright, records
        /// the success time for HasFreshCache, caches and notifies. An empty list, a parse error or
        /// a network failure all load the defaults instead.
        /// </summary>
        private IEnumerator FetchDailyTasksCoroutine()
        {
            isLoading = true;

            if (apiConfig == null)
            {
                Utilities.Log.E("[DailyActionManager] APIConfig is null! Cannot fetch tasks. Make sure APIConfig exists in Resources folder.");
                isLoading = false;
                LoadDefaultTasks();
                yield break;
            }

            string url = apiConfig.GetEndpoint(DAILY_TASKS_ENDPOINT);
            string token = GetUserToken();
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("Authorization", $"Bearer {token}");
                request.SetRequestHeader("Content-Type", "application/json");
                API.BaseAPIClient.ApplyStandardHeaders(request);
                // Gives up after 10 seconds, which ends in the failure branch and the default
                // tasks.
                request.timeout = 10;
                yield return request.SendWebRequest();

                // Cleared before parsing, so a listener of OnDailyTasksUpdated can start another
                // fetch right away.
                isLoading = false;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        API.DailyTasksResponse response = API.DailyTasksResponse.ParseFromJSON(request.downloadHandler.text);

                        if (response != null && response.tasks != null && response.tasks.Count > 0)
                        {
                            currentTasks = response.tasks;
                            // A missing progress map becomes empty, and UpdateTaskProgress then
                            // rejects every task until progress arrives.
                            taskProgress = response.progress ?? new Dictionary<string, API.TaskProgress>();
                            resetTime = response.reset_time;
                            setName = response.set_name ?? "";
                            userHasInsideTrack = response.user_has_inside_track;

                            // Real time since startup keeps HasFreshCache's age independent of the
                            // game's time scale.
                            lastFetchSuccessTime = Time.realtimeSinceStartup;
                            CacheTasks();
                            OnDailyTasksUpdated?.Invoke();
                        }
                        else
                        {
                            Utilities.Log.W("[DailyActionManager] Invalid response, using defaults");
                            LoadDefaultTasks();
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.Log.E($"[DailyActionManager] Failed to parse response: {e.Message}");
                        LoadDefaultTasks();
                    }
                }
                else
                {
                    Utilities.Log.E($"[DailyActionManager] Failed to fetch tasks: {request.error}");
                    LoadDefaultTasks();
                }
            }
        }

        /// <summary>
        /// Sends task_id and increment as JSON in a PUT. The response's repetitions, completed
        /// flag, level and pending flag replace the local values even when local progress ran
        /// ahead. Nothing changes if the task is no longer in taskProgress when the response
        /// arrives, for example after a refetch replaced the dictionary.
        /// </summary>
        private IEnumerator UpdateTaskProgressOnServer(string taskId, int increment)
        {
            string url = apiConfig.GetEndpoint(TASK_PROGRESS_ENDPOINT);
            string token = GetUserToken();

            var requestBody = new API.TaskProgressUpdateRequest
            {
                task_id = taskId,
                increment = increment
            };

            string jsonData = JsonConvert.SerializeObject(requestBody);
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);

            using (UnityWebRequest request = new UnityWebRequest(url, "PUT"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", $"Bearer {token}");
                API.BaseAPIClient.ApplyStandardHeaders(request);
                request.timeout = 10;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        API.TaskProgressUpdateResponse response =
                            JsonConvert.DeserializeObject<API.TaskProgressUpdateResponse>(request.downloadHandler.text);

                        if (taskProgress.ContainsKey(taskId))
                        {
                            taskProgress[taskId].current_repetitions = response.current_repetitions;
                            taskProgress[taskId].completed = response.completed;
                            taskProgress[taskId].current_level = response.current_level;
                            taskProgress[taskId].reward_pending = response.reward_pending;

                            // Uses the server's required count, so a levelled task reports its
                            // current level's target from the server.
                            OnTaskProgressUpdated?.Invoke(taskId, response.current_repetitions, response.required_repetitions);

                            // A level completion with a reward still pending goes through
                            // EmitLevelCompletedOnce, so listeners see each level once even when
                            // the local or push path already emitted it.
                            if (response.level_completed && response.reward_pending)
                            {
                                EmitLevelCompletedOnce(taskId, response.current_level);
                            }
                            else if (response.isNewlyCompleted)
                            {
                                // A missing reward_amount becomes 0, and total_reward_amount wins
                                // when present: reward_amount 5 with total 12 credits 12, while
                                // reward_amount 5 alone credits 5.
                                long estimatedReward = response.reward_amount ?? 0;
                                long totalReward = response.total_reward_amount ?? estimatedReward;

                                OnTaskCompleted?.Invoke(taskId, response.reward_type, totalReward);
                                UpdatePlayerReward(response.reward_type, totalReward);
                            }

                            CacheTasks();
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.Log.E($"[DailyActionManager] Failed to parse progress response: {e.Message}");
                    }
                }
                else
                {
                    Utilities.Log.E($"[DailyActionManager] Failed to update progress: {request.error}");
                }
            }
        }

        /// <summary>
        /// POSTs the task id with platform data from AmplitudeManager, which is null when that
        /// manager is absent. On success it clears the pending flag, moves current_level to
        /// new_level, marks the task completed when fully completed, caches, syncs balances, raises
        /// OnRewardCollected, reports analytics and finally raises a progress update aimed at the
        /// next level's target.
        /// </summary>
        private IEnumerator CollectRewardCoroutine(string taskId, Action<API.CollectRewardResponse> onSuccess, Action<string> onError)
        {
            string url = apiConfig.GetEndpoint(COLLECT_REWARD_ENDPOINT);
            string token = GetUserToken();

            var requestBody = new API.CollectRewardRequest
            {
                task_id = taskId,
                platform_data = AmplitudeManager.Instance?.GetPlatformData()
            };

            string jsonData = JsonConvert.SerializeObject(requestBody);
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", $"Bearer {token}");
                API.BaseAPIClient.ApplyStandardHeaders(request);
                request.timeout = 10;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        API.CollectRewardResponse response =
                            JsonConvert.DeserializeObject<API.CollectRewardResponse>(request.downloadHandler.text);

                        if (response.success)
                        {
                            if (taskProgress.ContainsKey(taskId))
                            {
                                taskProgress[taskId].reward_pending = false;
                                taskProgress[taskId].current_level = response.new_level;

                                if (response.task_fully_completed)
                                {
                                    taskProgress[taskId].completed = true;
                                }

                                CacheTasks();
                            }

                            // Runs before OnRewardCollected, so listeners that read balances in
                            // that event see the updated values.
                            SyncBalancesFromResponse(response);

                            // The response's level_completed value is passed as the level
                            // argument.
                            OnRewardCollected?.Invoke(taskId, response.level_completed, response.reward_type, response.reward_amount);

                            AppsFlyerManager.Instance?.TrackDailyTaskRewardClaimed(taskId, response.reward_type, response.reward_amount);

                            AmplitudeManager.Instance?.TrackEvent("daily_action_reward_claimed", new Dictionary<string, object>
                            {
                                { "task_id", taskId },
                                { "reward_type", response.reward_type },
                                { "reward_amount", response.reward_amount },
                                { "level_completed", response.level_completed }
                            });

                            if (currentTasks.ContainsKey(taskId))
                            {
                                API.TaskInfo task = currentTasks[taskId];
                                API.TaskLevelInfo nextLevelInfo = task.GetLevel(response.new_level);
                                // When GetLevel finds no level for new_level, for example after
                                // the last one, the task's own required_repetitions is reported as
                                // the target.
                                int nextRequired = nextLevelInfo?.required_repetitions ?? task.required_repetitions;
                                OnTaskProgressUpdated?.Invoke(taskId, taskProgress[taskId].current_repetitions, nextRequired);
                            }

                            onSuccess?.Invoke(response);
                        }
                        else
                        {
                            Utilities.Log.E($"[DailyActionManager] Collect failed: {response.error}");

                            // This error means the server holds nothing to collect, so the local
                            // pending flag is cleared to match, and CollectReward refuses further
                            // calls locally until something sets it again.
                            if (response.error == "NO_PENDING_REWARD")
                            {
                                if (taskProgress.ContainsKey(taskId))
                                {
                                    taskProgress[taskId].reward_pending = false;
                                    CacheTasks();
                                }
                            }

                            // A null error string is reported as "Unknown error".
                            onError?.Invoke(response.error ?? "Unknown error");
                        }
                    }
                    catch (Exception e)
                    {
                        Utilities.Log.E($"[DailyActionManager] Failed to parse collect response: {e.Message}");
                        onError?.Invoke("Failed to parse response");
                    }
                }
                else
                {
                    Utilities.Log.E($"[DailyActionManager] Collect request failed: {request.error}");
                    onError?.Invoke(request.error);
                }
            }
        }

        /// <summary>
        /// The required count comes from the current level for levelled tasks and otherwise from
        /// the task. Progress is clamped at it: required 10, current 9 and increment 3 gives 10,
        /// and later increments leave 10 unchanged and raise no event. Levelled tasks then get a
        /// pending reward and a level event; tasks without levels become completed.
        /// </summary>
        private void UpdateLocalProgress(string taskId, int increment)
        {
            if (!taskProgress.ContainsKey(taskId) || !currentTasks.ContainsKey(taskId)) return;

            API.TaskProgress progress = taskProgress[taskId];
            API.TaskInfo task = currentTasks[taskId];

            int requiredReps = task.required_repetitions;

            if (task.HasLevels)
            {
                // A stored level of 0 or less is read as level 1.
                int currentLevel = progress.current_level > 0 ? progress.current_level : 1;
                API.TaskLevelInfo levelInfo = task.GetLevel(currentLevel);
                if (levelInfo != null)
                {
                    requiredReps = levelInfo.required_repetitions;
                }
            }

            int oldProgress = progress.current_repetitions;
            int newProgress = Mathf.Min(oldProgress + increment, requiredReps);

            if (newProgress > oldProgress)
            {
                progress.current_repetitions = newProgress;

                // For levelled tasks completed stays false locally, so this is true each time a
                // level's count reaches its requirement.
                bool justCompleted = newProgress >= requiredReps && !progress.completed;

                OnTaskProgressUpdated?.Invoke(taskId, newProgress, requiredReps);

                if (justCompleted)
                {
                    if (task.HasLevels)
                    {
                        int currentLevel = progress.current_level > 0 ? progress.current_level : 1;
                        // Completion of a levelled task waits for the server or a collect; locally
                        // only the reward becomes pending and the level is announced once.
                        progress.reward_pending = true;
                        EmitLevelCompletedOnce(taskId, currentLevel);
                    }
                    else
                    {
                        progress.completed = true;
                        OnTaskCompleted?.Invoke(taskId, task.reward_type, task.reward_amount);
                    }
                }

                CacheTasks();
            }
        }

        /// <summary>
        /// Prefers the server's absolute figures: each positive new_balance, new_gems or
        /// new_action_points goes to the matching PlayerDataManager update, and only when all three
        /// are zero or less is reward_amount added locally. new_gems 40 with the others 0 updates
        /// gems alone and adds nothing.
        /// </summary>
        private void SyncBalancesFromResponse(API.CollectRewardResponse response)
        {
            if (PlayerDataManager.Instance == null) return;

            if (response.new_balance > 0 || response.new_gems > 0 || response.new_action_points > 0)
            {
                if (response.new_balance > 0)
                    PlayerDataManager.Instance.UpdateBalance(response.new_balance);
                if (response.new_gems > 0)
                    PlayerDataManager.Instance.UpdateGems(response.new_gems);
                if (response.new_action_points > 0)
                    PlayerDataManager.Instance.UpdateActionPoints(response.new_action_points);
            }
            else
            {
                UpdatePlayerReward(response.reward_type, response.reward_amount);
            }
        }

        /// <summary>
        /// The type is compared lowercased, and "chips" and "balance" both credit the balance;
        /// action points are cast to int, unknown types only log, and nothing is credited when
        /// PlayerDataManager has no instance.
        /// </summary>
        private void UpdatePlayerReward(string rewardType, long rewardAmount)
        {
            switch (rewardType.ToLower())
            {
                case "chips":
                case "balance":
                    PlayerDataManager.Instance?.AddBalance(rewardAmount);
                    break;
                case "gems":
                    PlayerDataManager.Instance?.AddGems(rewardAmount);
                    break;
                case "action_points":
                    PlayerDataManager.Instance?.AddActionPoints((int)rewardAmount);
                    break;
                default:
                    Utilities.Log.W($"[DailyActionManager] Unknown reward type: {rewardType}");
                    break;
            }
        }

        /// <summary>
        /// Replaces tasks and progress with one offline task needing 10 repetitions for 1 gem, sets
        /// the reset to the next UTC midnight and notifies. It does not call CacheTasks, so the
        /// saved cache keeps the previous set, and lastFetchSuccessTime is untouched, so
        /// HasFreshCache stays as it was.
        /// </summary>
        private void LoadDefaultTasks()
        {
            currentTasks = new Dictionary<string, API.TaskInfo>
            {
                {
                    "play_poker_hand",
                    new API.TaskInfo
                    {
                        name = "Poker Pro",
                        description = "Play hands of NL Holdem Cash Games",
                        required_repetitions = 10,
                        reward_type = "gems",
                        reward_amount = 1
                    }
                }
            };

            taskProgress = new Dictionary<string, API.TaskProgress>
            {
                {
                    "play_poker_hand",
                    new API.TaskProgress
                    {
                        current_repetitions = 0,
                        completed = false,
                        reward_claimed = false
                    }
                }
            };

            // UtcNow.Date keeps the UTC kind, so the offset is zero: at 15:00 UTC the reset falls
            // on the following 00:00 UTC.
            DateTime tomorrow = DateTime.UtcNow.Date.AddDays(1);
            resetTime = new DateTimeOffset(tomorrow).ToUnixTimeSeconds();

            OnDailyTasksUpdated?.Invoke();
        }

        /// <summary>
        /// Serializes both dictionaries through the wrapper classes and the reset time as a decimal
        /// string, then calls PlayerPrefs.Save so the write is flushed now rather than at quit;
        /// errors are only logged.
        /// </summary>
        private void CacheTasks()
        {
            try
            {
                var tasksWrapper = new TasksWrapper { tasks = currentTasks };
                var progressWrapper = new ProgressWrapper { progress = taskProgress };

                string tasksJson = JsonConvert.SerializeObject(tasksWrapper);
                string progressJson = JsonConvert.SerializeObject(progressWrapper);

                PlayerPrefs.SetString(TASKS_CACHE_KEY, tasksJson);
                PlayerPrefs.SetString(PROGRESS_CACHE_KEY, progressJson);
                PlayerPrefs.SetString(RESET_TIME_CACHE_KEY, resetTime.ToString());
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Utilities.Log.E($"[DailyActionManager] Failed to cache tasks: {e.Message}");
            }
        }

        /// <summary>
        /// Restores only when both JSON strings exist. Each dictionary is replaced only if its
        /// wrapper parsed with a non-null map, so a partial cache can pair cached tasks with the
        /// initial empty progress. A reset string that long.Parse rejects throws after both
        /// dictionaries were assigned, leaving them loaded and resetTime unchanged.
        /// </summary>
        private void LoadCachedTasks()
        {
            try
            {
                string tasksJson = PlayerPrefs.GetString(TASKS_CACHE_KEY, "");
                string progressJson = PlayerPrefs.GetString(PROGRESS_CACHE_KEY, "");
                string resetTimeStr = PlayerPrefs.GetString(RESET_TIME_CACHE_KEY, "0");

                if (!string.IsNullOrEmpty(tasksJson) && !string.IsNullOrEmpty(progressJson))
                {
                    var tasksWrapper = JsonConvert.DeserializeObject<TasksWrapper>(tasksJson);
                    var progressWrapper = JsonConvert.DeserializeObject<ProgressWrapper>(progressJson);

                    if (tasksWrapper != null && tasksWrapper.tasks != null)
                    {
                        currentTasks = tasksWrapper.tasks;
                    }
                    if (progressWrapper != null && progressWrapper.progress != null)
                    {
                        taskProgress = progressWrapper.progress;
                    }
                    resetTime = long.Parse(resetTimeStr);
                }
            }
            catch (Exception e)
            {
                Utilities.Log.E($"[DailyActionManager] Failed to load cached tasks: {e.Message}");
            }
        }

        /// <summary>
        /// Once the current time reaches a known reset time, clears the level dedupe map so the new
        /// day's levels can be announced again, and refetches. Each later tick repeats this until a
        /// fetch or default load moves resetTime forward; a fetch already running makes
        /// FetchDailyTasks return at once.
        /// </summary>
        private void CheckForReset()
        {
            long currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (currentTime >= resetTime && resetTime > 0)
            {
                lastEmittedLevelCompleted.Clear();
                FetchDailyTasks();
            }
        }

        public bool IsFetching => isLoading;
        /// <summary>
        /// Reflects the latest fetch response or a purchase event in this session; LoadCachedTasks
        /// does not restore it.
        /// </summary>
        public bool HasInsideTrack => userHasInsideTrack;
        // True when at least one fetch has completed successfully AND the cache is
        // recent enough to be treated as authoritative for badge rendering.
        public bool HasFreshCache => HasCachedTasks && (lastFetchSuccessTime > 0f) &&
                                     (Time.realtimeSinceStartup - lastFetchSuccessTime) <= FRESH_CACHE_MAX_AGE_SECONDS;

        // Emits exactly one OnLevelCompleted per (task, level) window. Skips if we've
        // already emitted local or received a backend event for the same level.
        private void EmitLevelCompletedOnce(string taskId, int level)
        {
            // Empty task ids and levels of zero or below never emit.
            if (string.IsNullOrEmpty(taskId) || level <= 0) return;
            int existing;
            // Levels only move forward per task: with 2 recorded, calls for level 1 or 2 are
            // dropped, while level 3 fires and records 3.
            if (lastEmittedLevelCompleted.TryGetValue(taskId, out existing) && existing >= level) return;
            lastEmittedLevelCompleted[taskId] = level;
            OnLevelCompleted?.Invoke(taskId, level);
        }

        /// <summary>
        /// Wraps the dictionary so the cached JSON has a named "tasks" field that LoadCachedTasks
        /// reads back; renaming it would leave existing caches without tasks on load.
        /// </summary>
        [System.Serializable]
        private class TasksWrapper
        {
            public Dictionary<string, API.TaskInfo> tasks;
        }

        /// <summary>
        /// Same shape for progress under a "progress" field, read back by LoadCachedTasks.
        /// </summary>
        [System.Serializable]
        private class ProgressWrapper
        {
            public Dictionary<string, API.TaskProgress> progress;
        }
    }
}
