/*
 * Turns completion events from DailyActionManager into a queue and shows the entries one at a time
 * in a single reusable popup, on an overlay canvas that this manager builds under its own
 * persistent object. The event handlers and ShowTaskCompletion build TaskCompletionData entries,
 * enqueue them and call TryShowNextPopup. That method loads the prefab if needed, creates the
 * instance if needed, takes a shared slot from PopupSlotManager, shows the next entry and starts a
 * five-second timer. When the timer ends, the popup is tapped or it is dismissed, the slot is
 * released and isShowingPopup is cleared. The flag and the slot must be cleared together, because
 * while isShowingPopup stays true every later TryShowNextPopup returns at once and the queue
 * stalls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.UI;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Global manager for task progress popups.
    /// Singleton that survives scene changes and handles popup display across the app
    /// </summary>
    public class TaskProgressPopupManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake or by the Instance getter and cleared in OnDestroy, so at most one manager
        /// survives scene changes.
        /// </summary>
        private static TaskProgressPopupManager _instance;
        
        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/TaskProgressPopup";
        
        [Header("Popup Positioning")]
        [Tooltip("Distance from top of screen in canvas units (reference resolution)")]
        [SerializeField] private float topOffset = 0f;
        
        [Tooltip("Popup width in canvas units (0 = use prefab size)")]
        [SerializeField] private float popupWidth = 192f;
        
        [Tooltip("Popup height in canvas units (0 = use prefab size)")]
        [SerializeField] private float popupHeight = 136f;
        
        /// <summary>
        /// Serves both as the key for PopupSlotManager's acquire and release calls and as the name
        /// of the instantiated popup object.
        /// </summary>
        private const string POPUP_ID = "TaskProgressPopup"; // Constant ID for slot management
        
        private GameObject popupPrefab;
        private TaskProgressPopupController currentPopup;
        private Canvas popupCanvas;
        private RectTransform popupSafeArea;
        
        /// <summary>
        /// FIFO of completions waiting for the popup. Entries leave only when TryShowNextPopup
        /// dequeues one to show, or all at once when no popup instance can be created.
        /// </summary>
        private Queue<TaskCompletionData> pendingCompletions = new Queue<TaskCompletionData>();
        /// <summary>
        /// Holds the latest progress fraction per task id and is overwritten on each update. It
        /// supplies the animation start value when that task completes. Entries are never removed.
        /// </summary>
        private Dictionary<string, float> lastKnownProgress = new Dictionary<string, float>();
        
        /// <summary>
        /// True from the moment an entry is dequeued and shown until the timer, a tap, a dismissal
        /// or scene-load recovery clears it. It gates TryShowNextPopup.
        /// </summary>
        private bool isShowingPopup = false;
        /// <summary>
        /// Holds the running timer so that a tap or a dismissal can stop it, which keeps an old
        /// timer from releasing the slot and advancing the queue a second time.
        /// </summary>
        private Coroutine waitAndShowNextCoroutine;
        
        /// <summary>
        /// The level field stays 0 for entries from HandleTaskCompleted and ShowTaskCompletion,
        /// because only HandleLevelCompleted sets it.
        /// </summary>
        private struct TaskCompletionData
        {
            public string taskId;
            public string taskName;
            public string rewardType;
            public long rewardAmount;
            public float previousProgress;
            public int level;
        }

        public static TaskProgressPopupManager Instance
        {
            // Creates a persistent host object on first access. AddComponent runs Awake at once,
            // which assigns _instance before the getter returns.
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("TaskProgressPopupManager");
                    _instance = go.AddComponent<TaskProgressPopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        void Awake()
        {
            // A second manager, for example one placed in a reloaded scene, destroys itself so the
            // existing instance keeps its queue and canvas.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {
            // Load popup prefab from Resources
            LoadPopupPrefab();
        }

        void OnEnable()
        {
            // Subscriptions are made only here, so if DailyActionManager does not exist yet at
            // enable time, its events are missed until the next enable.
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnTaskProgressUpdated += HandleTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted += HandleTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted += HandleLevelCompleted;
            }
            else
            {
                Log.W("[TaskProgressPopupManager] DailyActionManager.Instance is null in OnEnable");
            }

            // Each scene load re-checks popup state and retries the queue.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.OnTaskProgressUpdated -= HandleTaskProgressUpdated;
                DailyActionManager.Instance.OnTaskCompleted -= HandleTaskCompleted;
                DailyActionManager.Instance.OnLevelCompleted -= HandleLevelCompleted;
            }

            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }

            if (currentPopup != null)
            {
                currentPopup.OnPopupTapped -= HandlePopupTapped;
                currentPopup.OnPopupDismissed -= HandlePopupDismissed;
            }
            
            // Destroy canvas if we created one
            if (popupCanvas != null)
            {
                Destroy(popupCanvas.gameObject);
            }
        }

        /// <summary>
        /// Loads the prefab once and caches it. On a successful load it immediately flushes any
        /// completions that were queued before the prefab existed.
        /// </summary>
        private void LoadPopupPrefab()
        {
            // Skip loading if already cached
            if (popupPrefab != null) return;

            popupPrefab = Resources.Load<GameObject>(popupResourcesPath);
            if (popupPrefab != null)
            {
                // Only fires the first time the prefab is successfully loaded.
                TryShowNextPopup();
            }
            else
            {
                Log.E($"[TaskProgressPopupManager] Failed to load popup prefab from Resources: {popupResourcesPath}");
            }
        }

        /// <summary>
        /// Unity's == null is also true for a destroyed object. If the popup was marked as showing
        /// but its object is gone, the flag and the slot are released so the queue can continue.
        /// </summary>
        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (currentPopup != null && currentPopup.gameObject == null)
            {
                currentPopup = null;
            }

            if (isShowingPopup && currentPopup == null)
            {
                isShowingPopup = false;
                PopupSlotManager.Release(POPUP_ID);
            }

            TryShowNextPopup();
        }

        private void HandleTaskProgressUpdated(string taskId, int currentReps, int requiredReps)
        {
            // For example, 3 of 4 reps gives 0.75. A requiredReps of 0 or less gives 0 instead of
            // dividing by zero.
            float progress = requiredReps > 0 ? (float)currentReps / requiredReps : 0f;
            lastKnownProgress[taskId] = progress;
        }

        private void HandleTaskCompleted(string taskId, string rewardType, long rewardAmount)
        {
            string taskName = GetTaskName(taskId);
            
            // Uses 0.8 when no progress was ever reported for this task. A recorded value of 1 or
            // more is lowered to 0.9, so the start value given to ShowTaskCompleted stays below
            // full.
            float previousProgress = 0.8f; // Default animation start
            if (lastKnownProgress.ContainsKey(taskId))
            {
                previousProgress = lastKnownProgress[taskId];
                if (previousProgress >= 1f)
                {
                    previousProgress = 0.9f;
                }
            }

            TaskCompletionData data = new TaskCompletionData
            {
                taskId = taskId,
                taskName = taskName,
                rewardType = rewardType,
                rewardAmount = rewardAmount,
                previousProgress = previousProgress
            };

            pendingCompletions.Enqueue(data);
            TryShowNextPopup();
        }

        /// <summary>
        /// Level completions carry no reward, so the reward is looked up from the task's level
        /// info. It falls back to "chips" with amount 0 when the task or the level is not found.
        /// </summary>
        private void HandleLevelCompleted(string taskId, int level)
        {
            string taskName = GetTaskName(taskId);
            
            // Get reward info from the level
            string rewardType = "chips";
            long rewardAmount = 0;
            
            if (DailyActionManager.Instance != null && DailyActionManager.Instance.CurrentTasks.ContainsKey(taskId))
            {
                TaskLevelInfo levelInfo = DailyActionManager.Instance.CurrentTasks[taskId].GetLevel(level);
                if (levelInfo != null)
                {
                    rewardType = levelInfo.reward_type;
                    rewardAmount = levelInfo.reward_amount;
                }
            }

            // Fixed start value for level completions, whatever progress was last recorded.
            float previousProgress = 0.9f;

            TaskCompletionData data = new TaskCompletionData
            {
                taskId = taskId,
                taskName = taskName,
                rewardType = rewardType,
                rewardAmount = rewardAmount,
                previousProgress = previousProgress,
                level = level // Store level for later use
            };

            pendingCompletions.Enqueue(data);
            TryShowNextPopup();
        }

        /// <summary>
        /// Builds the canvas only once. It is parented to the manager, so it persists across scenes
        /// along with the manager.
        /// </summary>
        private void EnsurePopupCanvas()
        {
            if (popupCanvas != null) return;

            GameObject canvasGO = new GameObject("TaskProgressPopupCanvas");
            canvasGO.transform.SetParent(transform);
            
            popupCanvas = canvasGO.AddComponent<Canvas>();
            popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 1000 draws this overlay above overlay canvases that use a lower order.
            popupCanvas.sortingOrder = 1000;
            
            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales the UI relative to an 874×402 reference. A match value of 0.5 weighs width
            // and height equally when the screen aspect differs.
            scaler.referenceResolution = new Vector2(874, 402); // Landscape mode
            scaler.matchWidthOrHeight = 0.5f;

            // Lets UI input reach the popup, which is what allows OnPopupTapped to fire.
            GraphicRaycaster raycaster = canvasGO.AddComponent<GraphicRaycaster>();

            // Create safe area wrapper for notches
            popupSafeArea = CreateSafeAreaWrapper(canvasGO.transform);
        }

        /// <summary>
        /// Creates a rect stretched across the whole canvas with zero offsets, then adds
        /// SafeAreaFitter to it. The popup is parented here rather than directly to the canvas.
        /// </summary>
        private static RectTransform CreateSafeAreaWrapper(Transform canvasT)
        {
            GameObject sa = new GameObject("SafeArea", typeof(RectTransform));
            RectTransform rt = sa.GetComponent<RectTransform>();
            rt.SetParent(canvasT, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            sa.AddComponent<LorlaVo.UI.SafeAreaFitter>();
            return rt;
        }

        /// <summary>
        /// Reuses the one popup instance. A new one is created only when none exists, including
        /// after ReloadPopupPrefab clears it.
        /// </summary>
        private void EnsurePopupInstance()
        {
            if (currentPopup != null)
            {
                // Already have an instance (it might be inside the safe area wrapper still)
                return;
            }

            if (popupPrefab == null)
            {
                Log.W("[TaskProgressPopupManager] Popup prefab not loaded yet");
                return;
            }

            // Ensure canvas exists
            EnsurePopupCanvas();

            // Create instance
            GameObject popupGO = Instantiate(popupPrefab);
            popupGO.name = POPUP_ID; // Set ID for slot management
            
            // Add to safe area wrapper so it respects notches
            RectTransform rectTransform = popupGO.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                // Uses the canvas root as parent if the safe-area wrapper was not created.
                rectTransform.SetParent(popupSafeArea != null ? popupSafeArea : popupCanvas.transform, false);

                // Set anchor to top-right corner for positioning
                rectTransform.anchorMin = new Vector2(1f, 1f);
                rectTransform.anchorMax = new Vector2(1f, 1f);
                // With both anchors and the pivot at the top-right, anchoredPosition is measured
                // from that corner to the popup's own top-right. Because the anchors meet at one
                // point, sizeDelta is the popup's size.
                rectTransform.pivot = new Vector2(1f, 1f);

                // Apply width and height adjustment if specified
                if (popupWidth > 0 && popupHeight > 0)
                {
                    rectTransform.sizeDelta = new Vector2(popupWidth, popupHeight);
                }
            }
            else
            {
                popupGO.transform.SetParent(popupSafeArea != null ? popupSafeArea : popupCanvas.transform, false);
            }
            
            currentPopup = popupGO.GetComponent<TaskProgressPopupController>();
            if (currentPopup == null)
            {
                Log.E("[TaskProgressPopupManager] Instantiated prefab missing TaskProgressPopupController component!");
                // Leaves currentPopup null, so the caller logs an error and discards the queue.
                Destroy(popupGO);
                return;
            }
            
            currentPopup.OnPopupTapped += HandlePopupTapped;
            currentPopup.OnPopupDismissed += HandlePopupDismissed;
            // Returns true while another popup waits for the slot or more completions are queued
            // here.
            currentPopup.HurryCheck = () => PopupSlotManager.HasWaiters || pendingCompletions.Count > 0;
            
            // Created inactive and shown only when an entry is dispatched.
            popupGO.SetActive(false);
        }

        /// <summary>
        /// The guards run in order: a popup already showing, an empty queue, a missing prefab, a
        /// missing instance, and then the slot. Every handler calls this method, so repeated calls
        /// are harmless.
        /// </summary>
        private void TryShowNextPopup()
        {
            if (isShowingPopup) return;
            if (pendingCompletions.Count == 0) return;
            
            // Safety check: ensure prefab is loaded before trying to use it
            // This can happen if scene loads before Start() is called
            if (popupPrefab == null)
            {
                LoadPopupPrefab();
                if (popupPrefab == null) return;
            }

            // Ensure popup instance exists
            EnsurePopupInstance();
            
            if (currentPopup == null)
            {
                Log.E("[TaskProgressPopupManager] Cannot show popup - failed to create instance");
                // Without an instance, every queued completion is dropped rather than retried.
                pendingCompletions.Clear();
                return;
            }

            // TryShowNextPopup is passed to TryAcquire along with the ID. On failure the method
            // returns before dequeuing, so the entry stays at the head of the queue.
            if (!PopupSlotManager.TryAcquire(POPUP_ID, TryShowNextPopup)) return;

            // Position popup at the column's fixed X position, fixed top Y position
            RectTransform rectTransform = currentPopup.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                // X comes from PopupSlotManager. Y is -topOffset, so for example a topOffset of 20
                // places the popup 20 canvas units below the top edge.
                rectTransform.anchoredPosition = new Vector2(PopupSlotManager.AnchoredX, -topOffset);
            }

            TaskCompletionData data = pendingCompletions.Dequeue();
            
            isShowingPopup = true;

            // Trigger haptic for task completion
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.TriggerNotification(LorlaVo.Haptics.HapticNotificationType.Success);
            }

            currentPopup.ShowTaskCompleted(data.taskName, data.rewardType, data.rewardAmount, data.previousProgress, data.level);

            // Each popup occupies the slot for a fixed 5 seconds unless it is tapped or dismissed
            // first.
            float duration = 5f;
            waitAndShowNextCoroutine = StartCoroutine(WaitAndShowNext(duration));
        }

        /// <summary>
        /// Once the delay ends, this releases the slot, clears the flag and the handle, and then
        /// shows the next entry.
        /// </summary>
        private System.Collections.IEnumerator WaitAndShowNext(float delay)
        {
            yield return new WaitForSeconds(delay);
            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            waitAndShowNextCoroutine = null;
            TryShowNextPopup();
        }

        /// <summary>
        /// A tap frees the slot at once and cancels the timer before opening the overlay. Remaining
        /// entries follow after a 1-second delay rather than immediately.
        /// </summary>
        private void HandlePopupTapped()
        {
            // Release slot so next popup can start its slide-in
            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;

            if (waitAndShowNextCoroutine != null)
            {
                StopCoroutine(waitAndShowNextCoroutine);
                waitAndShowNextCoroutine = null;
            }

            OpenDailyActionOverlay();

            // If more popups are queued, schedule the next one shortly after slide-out begins
            if (pendingCompletions.Count > 0)
                waitAndShowNextCoroutine = StartCoroutine(WaitAndShowNext(1f));
        }

        /// <summary>
        /// Unlike a tap, a dismissal tries the next entry right away.
        /// </summary>
        private void HandlePopupDismissed()
        {
            // Popup was forced off (navigation). Release slot so next popup can slide in.
            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            if (waitAndShowNextCoroutine != null)
            {
                StopCoroutine(waitAndShowNextCoroutine);
                waitAndShowNextCoroutine = null;
            }
            TryShowNextPopup();
        }

        /// <summary>
        /// Corners 0 and 2 are bottom-left and top-right, so their midpoint is the center. On a
        /// ScreenSpaceOverlay root canvas, world coordinates are already screen pixels. Otherwise
        /// the point is projected through the canvas camera, or through Camera.main if that is
        /// null. Returns null when no button or RectTransform is found.
        /// </summary>
        private Vector2? FindDailyActionButtonScreenPosition()
        {
            DailyActionAlertController dailyActionButton = FindObjectOfType<DailyActionAlertController>();
            if (dailyActionButton == null)
            {
                return null;
            }

            RectTransform rectTransform = dailyActionButton.GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                return null;
            }

            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            Vector3 buttonCenter = (corners[0] + corners[2]) / 2f;
            Canvas buttonCanvas = dailyActionButton.GetComponentInParent<Canvas>()?.rootCanvas;
            Vector2 screenPos;

            if (buttonCanvas != null && buttonCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                screenPos = new Vector2(buttonCenter.x, buttonCenter.y);
            }
            else
            {
                Camera camera = buttonCanvas != null ? buttonCanvas.worldCamera : null;
                if (camera == null) camera = Camera.main;
                screenPos = RectTransformUtility.WorldToScreenPoint(camera, buttonCenter);
            }

            return screenPos;
        }

        /// <summary>
        /// Finds the scene's DailyActionAlertController and calls ShowOverlay on its
        /// OverlayButtonController. It logs and does nothing if either is missing.
        /// </summary>
        private void OpenDailyActionOverlay()
        {
            DailyActionAlertController dailyActionController = FindObjectOfType<DailyActionAlertController>();
            if (dailyActionController == null)
            {
                Log.W("[TaskProgressPopupManager] DailyActionAlertController not found - cannot open overlay");
                return;
            }

            LorlaVo.UI.Overlays.OverlayButtonController overlayController = dailyActionController.GetComponent<LorlaVo.UI.Overlays.OverlayButtonController>();
            if (overlayController == null)
            {
                Log.W("[TaskProgressPopupManager] OverlayButtonController not found on DailyActionButton - cannot open overlay");
                return;
            }

            // For popup taps, open without forcing a specific tab so the user can
            // see overall completed-task progress across all queued popups.
            overlayController.ShowOverlay();
        }

        /// <summary>
        /// Prefers the task's description from DailyActionManager and falls back to a name built
        /// from the id.
        /// </summary>
        private string GetTaskName(string taskId)
        {
            if (DailyActionManager.Instance != null && 
                DailyActionManager.Instance.CurrentTasks.TryGetValue(taskId, out var task))
            {
                return task.description;
            }
            
            return FormatTaskIdAsName(taskId);
        }

        /// <summary>
        /// Splits on underscores and uppercases only the first letter of each part, so
        /// "daily_spin_wheel" becomes "Daily Spin Wheel". Empty parts from "a__b" stay empty and
        /// give two spaces, as in "A  B". Null or empty input gives "Task".
        /// </summary>
        private string FormatTaskIdAsName(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
                return "Task";

            string[] words = taskId.Split('_');
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length > 0)
                {
                    words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1);
                }
            }
            
            return string.Join(" ", words);
        }

        /// <summary>
        /// Public entry point that bypasses DailyActionManager. The entry uses taskId "manual" and
        /// level 0, and it joins the same queue as the event-driven entries.
        /// </summary>
        public void ShowTaskCompletion(string taskName, string rewardType, long rewardAmount, float previousProgress = 0.8f)
        {
            TaskCompletionData data = new TaskCompletionData
            {
                taskId = "manual",
                taskName = taskName,
                rewardType = rewardType,
                rewardAmount = rewardAmount,
                previousProgress = previousProgress
            };

            pendingCompletions.Enqueue(data);
            TryShowNextPopup();
        }

        /// <summary>
        /// Clear the cached prefab and destroy any existing instance.
        /// Called when config changes to ensure a fresh prefab is used.
        /// </summary>
        public void ReloadPopupPrefab()
        {
            // Destroy takes effect at the end of the frame, but currentPopup is nulled at once, so
            // the next EnsurePopupInstance builds from the newly loaded prefab. LoadPopupPrefab
            // then retries the queue if the load succeeds.
            popupPrefab = null;

            if (currentPopup != null)
            {
                Destroy(currentPopup.gameObject);
                currentPopup = null;
            }

            LoadPopupPrefab();
        }
    }
}
