/*
 * Queues season pass milestone notifications and shows them one at a time in a top-right popup on
 * a persistent overlay canvas. Action-point updates from the event bus are compared with a sorted
 * threshold list, and each threshold crossed upward for the first time is recorded, queued and
 * announced. TryShowNextPopup is the single gate: it loads the prefab, lazily builds the canvas
 * and popup instance, takes a shared slot from PopupSlotManager and dequeues one entry. The slot
 * and isShowingPopup are released when a three-second coroutine ends or when the popup reports
 * dismissal, which stops that coroutine, and then the next entry is tried.
 */
using UnityEngine;
using LorlaVo.UI;
using LorlaVo.SeasonPass;
using System.Collections.Generic;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Singleton manager for displaying season pass milestone unlock notifications.
    /// Listens for action point updates and shows popups when milestones are unlocked.
    ///
    /// POSITIONING: Popup appears just below top status bar, right-aligned.
    /// </summary>
    public class SeasonPassMilestonePopupManager : MonoBehaviour
    {
        #region Singleton

        /// <summary>
        /// Backing field for the singleton; Awake keeps the first live instance and destroys later
        /// duplicates.
        /// </summary>
        private static SeasonPassMilestonePopupManager _instance;

        /// <summary>
        /// Singleton instance - creates automatically if needed.
        /// </summary>
        public static SeasonPassMilestonePopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // AddComponent runs Awake at once, so Awake has already set _instance and made
                    // the object persistent before these assignments.
                    GameObject go = new GameObject("SeasonPassMilestonePopupManager");
                    _instance = go.AddComponent<SeasonPassMilestonePopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        #endregion

        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/SeasonPassMilestonePopup";

        [Header("Popup Positioning")]
        [Tooltip("Distance from top of screen in canvas units")]
        [SerializeField] private float topOffset = 0f;

        [Tooltip("Minimum width of popup in canvas units")]
        [SerializeField] private float minimumWidth = 300f;

        [Tooltip("Minimum height of popup in canvas units")]
        [SerializeField] private float minimumHeight = 120f;

        #endregion

        #region Private Fields

        /// <summary>
        /// The same key names the popup object and claims and releases the slot with
        /// PopupSlotManager, so acquire and release must match it.
        /// </summary>
        private const string POPUP_ID = "SeasonPassMilestonePopup";

        private GameObject popupPrefab;
        private SeasonPassMilestonePopupController currentPopup;
        private Canvas popupCanvas;
        private RectTransform popupSafeArea;

        /// <summary>
        /// FIFO of milestones waiting for the slot, fed by threshold detection and by
        /// ShowMilestoneUnlock.
        /// </summary>
        private Queue<(int milestoneNumber, TrackType trackType)> pendingMilestones = new Queue<(int, TrackType)>();
        /// <summary>
        /// True from dequeue until the slot is released; while set, TryShowNextPopup returns
        /// without doing anything.
        /// </summary>
        private bool isShowingPopup = false;
        /// <summary>
        /// Kept so a manual dismissal can cancel the auto-advance timer before it releases the slot
        /// a second time.
        /// </summary>
        private Coroutine waitAndShowNextCoroutine = null;

        // Milestone tracking
        private List<MilestoneThreshold> milestoneThresholds = new List<MilestoneThreshold>();
        /// <summary>
        /// Keyed by milestone number only, so thresholds that share a number on different tracks
        /// notify once between them.
        /// </summary>
        private HashSet<int> notifiedMilestones = new HashSet<int>();
        /// <summary>
        /// Baseline for upward-crossing checks; a threshold fires only when this was below it and
        /// the new value is at or above it.
        /// </summary>
        private int lastKnownActionPoints = 0;
        private bool isInitialized = false;

        #endregion

        #region Milestone Threshold Structure

        private struct MilestoneThreshold
        {
            public int milestoneNumber;
            public int requiredPoints;
            public TrackType trackType;
        }

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // If milestones were queued before Start, the successful load inside LoadPopupPrefab
            // shows them.
            LoadPopupPrefab();
        }

        private void OnEnable()
        {
            // When EventBus.Instance is null here, no bus handlers are attached, and nothing tries
            // again until the component is enabled again.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnActionPointsUpdated += HandleActionPointsUpdated;
                EventBus.Instance.OnSeasonPassDataUpdated += HandleSeasonPassDataUpdated;
            }

            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnActionPointsUpdated -= HandleActionPointsUpdated;
                EventBus.Instance.OnSeasonPassDataUpdated -= HandleSeasonPassDataUpdated;
            }

            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }

            // Detaches from the reused popup so a dismissal can't call back into a destroyed
            // manager.
            if (currentPopup != null)
            {
                currentPopup.OnPopupDismissed -= HandlePopupDismissed;
            }

            if (popupCanvas != null)
            {
                Destroy(popupCanvas.gameObject);
            }
        }

        #endregion

        #region Prefab Loading

        private void LoadPopupPrefab()
        {
            if (popupPrefab != null) return;

            popupPrefab = Resources.Load<GameObject>(popupResourcesPath);

            if (popupPrefab != null)
            {
                // Drains anything queued while the prefab was missing.
                TryShowNextPopup();
            }
            else
            {
                Utilities.Log.E($"[SeasonPassMilestonePopupManager] Failed to load popup prefab from Resources: {popupResourcesPath}");
            }
        }

        #endregion

        #region Scene Change Handling

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (currentPopup != null && currentPopup.gameObject == null)
            {
                currentPopup = null;
            }

            // A popup that was showing but is gone after the scene load would otherwise leave the
            // flag set and the slot held, so the queue would stall.
            if (isShowingPopup && currentPopup == null)
            {
                isShowingPopup = false;
                PopupSlotManager.Release(POPUP_ID);
            }

            TryShowNextPopup();
        }

        #endregion

        #region Action Point Milestone Detection

        private void HandleActionPointsUpdated(int newActionPoints)
        {
            // With no thresholds set, only the baseline moves and nothing is announced.
            if (milestoneThresholds.Count == 0)
            {
                lastKnownActionPoints = newActionPoints;
                return;
            }

            foreach (var milestone in milestoneThresholds)
            {
                // Example: thresholds 500 and 1000, baseline 100, new value 1200; both pass, and
                // because the list is sorted, 500 is queued before 1000.
                bool wasBelow = lastKnownActionPoints < milestone.requiredPoints;
                bool isAtOrAbove = newActionPoints >= milestone.requiredPoints;

                if (wasBelow && isAtOrAbove && !notifiedMilestones.Contains(milestone.milestoneNumber))
                {
                    notifiedMilestones.Add(milestone.milestoneNumber);
                    pendingMilestones.Enqueue((milestone.milestoneNumber, milestone.trackType));
                    // The unlock event fires at detection, not when the popup later appears.
                    EventBus.Instance?.TriggerSeasonPassMilestoneUnlocked(milestone.milestoneNumber);
                }
            }

            // Updated after the loop so every threshold is compared against the same old value.
            lastKnownActionPoints = newActionPoints;
            TryShowNextPopup();
        }

        private void HandleSeasonPassDataUpdated(SeasonPassData seasonPassData)
        {
            if (seasonPassData != null)
            {
                // Moves the baseline without checking thresholds, so progress that arrives only
                // through this path produces no popup.
                lastKnownActionPoints = seasonPassData.playerProgress;
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Replaces all thresholds and clears the notified set, then pre-marks every threshold
        /// already reached by the baseline. Call SetCurrentActionPoints first: with a baseline of
        /// 700 and thresholds 500 and 1000, only 1000 can still notify.
        /// </summary>
        public void SetMilestoneThresholds(List<MilestoneData> milestones)
        {
            milestoneThresholds.Clear();
            notifiedMilestones.Clear();

            foreach (var milestone in milestones)
            {
                milestoneThresholds.Add(new MilestoneThreshold
                {
                    milestoneNumber = milestone.milestoneNumber,
                    requiredPoints = milestone.requiredPoints,
                    trackType = milestone.trackType
                });

                if (lastKnownActionPoints >= milestone.requiredPoints)
                {
                    notifiedMilestones.Add(milestone.milestoneNumber);
                }
            }

            // Ascending order makes a multi-threshold jump queue its popups lowest first.
            milestoneThresholds.Sort((a, b) => a.requiredPoints.CompareTo(b.requiredPoints));
            isInitialized = true;
        }

        public void SetCurrentActionPoints(int actionPoints)
        {
            lastKnownActionPoints = actionPoints;
        }

        #endregion

        #region Public API

        /// <summary>
        /// Bypasses thresholds and the notified set, so calling it twice for the same milestone
        /// shows it twice.
        /// </summary>
        public void ShowMilestoneUnlock(int milestoneNumber, TrackType trackType = TrackType.Basic)
        {
            pendingMilestones.Enqueue((milestoneNumber, trackType));
            TryShowNextPopup();
        }

        public void ClearNotifiedMilestones()
        {
            notifiedMilestones.Clear();
            // With the baseline back at 0, every threshold counts as not yet reached, so the next
            // update can notify all crossed ones again.
            lastKnownActionPoints = 0;
        }

        #endregion

        #region Popup Display Methods

        private void EnsurePopupCanvas()
        {
            if (popupCanvas != null) return;

            GameObject canvasObj = new GameObject("SeasonPassMilestonePopupCanvas");
            canvasObj.transform.SetParent(transform);

            popupCanvas = canvasObj.AddComponent<Canvas>();
            popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases with lower orders.
            popupCanvas.sortingOrder = 32000;

            canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
            canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            var scaler = canvasObj.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(874f, 402f);
            // A value of 0.5 weights width-based and height-based scaling equally against the
            // reference resolution.
            scaler.matchWidthOrHeight = 0.5f;

            // The popup is parented under this wrapper when it exists, otherwise directly under
            // the canvas.
            popupSafeArea = CreateSafeAreaWrapper(canvasObj.transform);
        }

        /// <summary>
        /// Builds a child RectTransform stretched to fill the canvas with zero offsets and carrying
        /// a SafeAreaFitter.
        /// </summary>
        private static RectTransform CreateSafeAreaWrapper(Transform canvasT)
        {
            var wrapperObj = new GameObject("SafeArea", typeof(RectTransform));
            var wrapperRT = wrapperObj.GetComponent<RectTransform>();
            wrapperRT.SetParent(canvasT, false);
            wrapperRT.anchorMin = Vector2.zero;
            wrapperRT.anchorMax = Vector2.one;
            wrapperRT.offsetMin = Vector2.zero;
            wrapperRT.offsetMax = Vector2.zero;
            wrapperObj.AddComponent<SafeAreaFitter>();
            return wrapperRT;
        }

        private void EnsurePopupInstance()
        {
            // One instance is created once and reused for every milestone.
            if (currentPopup != null) return;

            if (popupPrefab == null)
            {
                Utilities.Log.W("[SeasonPassMilestonePopupManager] Popup prefab not loaded yet");
                return;
            }

            EnsurePopupCanvas();

            GameObject popupObject = Instantiate(popupPrefab);
            popupObject.name = POPUP_ID;

            RectTransform popupRT = popupObject.GetComponent<RectTransform>();
            if (popupRT != null)
            {
                popupRT.SetParent(popupSafeArea != null ? popupSafeArea : popupCanvas.transform, false);
                // Top-right anchor and pivot make anchoredPosition measure from the top-right
                // corner; the size is fixed at the configured minimums.
                popupRT.anchorMin = new Vector2(1f, 1f);
                popupRT.anchorMax = new Vector2(1f, 1f);
                popupRT.pivot = new Vector2(1f, 1f);
                popupRT.sizeDelta = new Vector2(minimumWidth, minimumHeight);
            }
            else
            {
                popupObject.transform.SetParent(popupSafeArea != null ? popupSafeArea : popupCanvas.transform, false);
            }

            currentPopup = popupObject.GetComponent<SeasonPassMilestonePopupController>();

            // The object is destroyed and currentPopup stays null, so the caller sees the failure
            // and empties the queue.
            if (currentPopup == null)
            {
                Utilities.Log.E("[SeasonPassMilestonePopupManager] Prefab missing SeasonPassMilestonePopupController!");
                Destroy(popupObject);
                return;
            }

            currentPopup.OnPopupDismissed += HandlePopupDismissed;
            // Reports true while other popups wait for the slot or more milestones are queued.
            currentPopup.HurryCheck = () => PopupSlotManager.HasWaiters || pendingMilestones.Count > 0;

            // Kept hidden until ShowMilestoneUnlocked displays it.
            popupObject.SetActive(false);
        }

        private void TryShowNextPopup()
        {
            if (isShowingPopup || pendingMilestones.Count == 0) return;

            if (popupPrefab == null)
            {
                LoadPopupPrefab();

                if (popupPrefab == null)
                {
                    return;
                }
            }

            EnsurePopupInstance();

            // Dropping the queue stops every later call from retrying a popup that can't be built.
            if (currentPopup == null)
            {
                Utilities.Log.E("[SeasonPassMilestonePopupManager] Cannot show popup - failed to create instance");
                pendingMilestones.Clear();
                return;
            }

            // TryShowNextPopup is passed along with the id; when the slot isn't granted, nothing
            // is dequeued and the entry stays queued.
            if (!PopupSlotManager.TryAcquire(POPUP_ID, TryShowNextPopup)) return;

            RectTransform popupRT = currentPopup.GetComponent<RectTransform>();
            if (popupRT != null)
            {
                // x comes from PopupSlotManager, and y places the popup topOffset units below the
                // top edge.
                popupRT.anchoredPosition = new Vector2(PopupSlotManager.AnchoredX, -topOffset);
            }

            // Dequeued only after the slot is held, so a refused attempt loses no entry.
            var (milestoneNumber, trackType) = pendingMilestones.Dequeue();
            isShowingPopup = true;

            // Haptic feedback for milestone unlock
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.TriggerNotification(Haptics.HapticNotificationType.Success);
            }

            currentPopup.ShowMilestoneUnlocked(milestoneNumber, trackType);

            // Fixed three-second display time.
            float autoDismissDelay = 3f;
            waitAndShowNextCoroutine = StartCoroutine(WaitAndShowNext(autoDismissDelay));
        }

        private System.Collections.IEnumerator WaitAndShowNext(float delay)
        {
            yield return new WaitForSeconds(delay);

            // Cleared first so a later dismissal doesn't try to stop a finished coroutine.
            waitAndShowNextCoroutine = null;

            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            TryShowNextPopup();
        }

        private void HandlePopupDismissed()
        {
            // Stopping the timer keeps it from releasing the slot and advancing the queue a second
            // time for the same popup.
            if (waitAndShowNextCoroutine != null)
            {
                StopCoroutine(waitAndShowNextCoroutine);
                waitAndShowNextCoroutine = null;
            }

            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            TryShowNextPopup();
        }

        #endregion
    }
}
