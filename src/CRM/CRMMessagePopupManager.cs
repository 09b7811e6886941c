using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using LorlaVo.Utilities;
using LorlaVo.Managers;
using LorlaVo.Tutorial;
using LorlaVo.UI;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Manages the display of CRM message popups
    /// Handles queuing multiple messages and showing them one at a time
    /// Popups are managed purely programmatically - no scene setup required!
    /// </summary>
    public class CRMMessagePopupManager : MonoBehaviour
    {
        private static CRMMessagePopupManager _instance;
        public static CRMMessagePopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Reading Instance creates a persistent manager on demand, so callers never
                    // get null while the application runs.
                    var go = new GameObject("CRMMessagePopupManager");
                    _instance = go.AddComponent<CRMMessagePopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/CRMMessagePopup";

        [Header("Popup Positioning")]
        [Tooltip("Distance from top of screen in canvas units (reference resolution)")]
        [SerializeField] private float topOffset = 10f;
        [Tooltip("Width of popup in canvas units")]
        [SerializeField] private float popupWidth = 180f;
        [Tooltip("Height of popup in canvas units")]
        [SerializeField] private float popupHeight = 80f;

        [Header("Sound")]
        [SerializeField] private string notificationSound = "pager-message-alert2";

        private const string POPUP_ID = "CRMMessagePopup";

        // Keeps the popup canvas above the scene's own canvases.
        private const int POPUP_CANVAS_SORTING_ORDER = 1000;

        private Queue<CRMMessage> pendingMessages = new Queue<CRMMessage>();
        private GameObject popupPrefab; // Loaded from Resources
        private CRMMessagePopupController currentPopup; // Single reusable popup instance
        private Canvas popupCanvas; // Programmatically created canvas for popup
        private RectTransform popupSafeArea; // Overlay-stretched safe-area wrapper inside the canvas
        private bool isShowingPopup = false;
        private Coroutine waitAndShowNextCoroutine;
        private TutorialManager currentTutorialManager;
        private bool isSubscribedToTutorial = false;

        // Scenes where popups should NOT show (welcome/tutorial scenes)
        private static readonly HashSet<string> WelcomeScenes = new HashSet<string>
        {
            "NewspaperIntro",
            "WelcomeScene1",
            "VideoIntro",
            "WelcomeScene2",
            "WelcomeAvatarSelection",
            "WelcomeScene3",
            "WelcomeScene4"
        };

        // Scenes where popups wait for tutorial to finish
        private static readonly HashSet<string> TutorialBlockingScenes = new HashSet<string>
        {
            "MainHub",
            "PurchaseScene"
        };

        private void Awake()
        {
            // Ensure singleton
            if (_instance != null && _instance != this)
            {
                // Only the first instance survives. A later copy, for example one from a scene,
                // destroys itself.
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // Try to load popup prefab from Resources (no scene setup needed!)
            LoadPopupPrefab();
        }

        private void OnEnable()
        {
            // Subscribe to CRM manager events
            if (CRMManager.Instance != null)
            {
                CRMManager.Instance.OnNewMessageReceived.AddListener(HandleNewMessage);
            }
            else
            {
                Log.W("[CRMMessagePopupManager] CRMManager.Instance is null in OnEnable");
            }

            // Subscribe to scene change events
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            // Unsubscribe from CRM manager events
            if (CRMManager.Instance != null)
            {
                CRMManager.Instance.OnNewMessageReceived.RemoveListener(HandleNewMessage);
            }

            // Unsubscribe from scene change events
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }

            UnsubscribeFromTutorial();

            // Clean up popup event subscription
            if (currentPopup != null)
            {
                currentPopup.OnPopupDismissed -= HandlePopupDismissed;
            }

            // Clean up popup canvas
            if (popupCanvas != null)
            {
                Destroy(popupCanvas.gameObject);
            }
        }

        private void LoadPopupPrefab()
        {
            // Already loaded
            if (popupPrefab != null) return;

            popupPrefab = Resources.Load<GameObject>(popupResourcesPath);

            if (popupPrefab != null)
            {
                // Now that prefab is loaded, try to show any queued messages
                TryShowNextPopup();
            }
            else
            {
                Log.E("[CRMMessagePopupManager] Failed to load popup prefab from Resources: " + popupResourcesPath);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A destroyed popup leaves a stale reference behind.
            if (currentPopup != null && currentPopup.gameObject == null)
            {
                currentPopup = null;
            }

            // The popup may have been destroyed while holding the shared slot —
            // release the lease or the waiter latches forever.
            if (isShowingPopup && currentPopup == null)
            {
                isShowingPopup = false;
                PopupSlotManager.Release(POPUP_ID);
            }

            // Unsubscribe from previous tutorial
            UnsubscribeFromTutorial();

            // Check if we need to wait for tutorial in this scene
            if (TutorialBlockingScenes.Contains(scene.name))
            {
                // Wait a frame for scene to initialize, then find tutorial
                StartCoroutine(SubscribeToSceneTutorial(scene.name));
                return;
            }

            // Try to show pending messages (popups manage themselves)
            TryShowNextPopup();
        }

        private IEnumerator SubscribeToSceneTutorial(string sceneName)
        {
            // Wait one frame for TutorialManager to potentially start
            yield return null;

            currentTutorialManager = FindFirstObjectByType<TutorialManager>();
            if (currentTutorialManager != null)
            {
                currentTutorialManager.OnTutorialEnded += HandleTutorialEnded;
                isSubscribedToTutorial = true;

                // If tutorial somehow already ended, show popups now
                if (!currentTutorialManager.IsTutorialActive)
                {
                    TryShowNextPopup();
                }
            }
            else
            {
                TryShowNextPopup();
            }
        }

        private void UnsubscribeFromTutorial()
        {
            if (isSubscribedToTutorial && currentTutorialManager != null)
            {
                currentTutorialManager.OnTutorialEnded -= HandleTutorialEnded;
            }
            currentTutorialManager = null;
            isSubscribedToTutorial = false;
        }

        private void HandleTutorialEnded()
        {
            TryShowNextPopup();
        }

        private void HandleNewMessage(CRMMessage message)
        {
            // Add to queue
            pendingMessages.Enqueue(message);

            // Try to show (will wait if popup not ready yet)
            TryShowNextPopup();
        }

        private void EnsurePopupCanvas()
        {
            if (popupCanvas != null) return;

            // Create a Canvas programmatically for popups
            GameObject canvasGO = new GameObject("CRMMessagePopupCanvas");
            canvasGO.transform.SetParent(transform);

            popupCanvas = canvasGO.AddComponent<Canvas>();
            popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            popupCanvas.sortingOrder = POPUP_CANVAS_SORTING_ORDER;

            // Add CanvasScaler for consistent sizing
            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes in this class, including topOffset and the popup width and height, are in
            // units of this reference resolution. With 0.5 matching, scale follows the midpoint of
            // width and height ratios.
            scaler.referenceResolution = new Vector2(874f, 402f);
            scaler.matchWidthOrHeight = 0.5f;

            // Add GraphicRaycaster for clicks
            canvasGO.AddComponent<GraphicRaycaster>();

            // Safe-area wrapper so popups never ride into the notch / Dynamic Island.
            // Popups are parented here in EnsurePopupInstance below.
            popupSafeArea = CreateSafeAreaWrapper(canvasGO.transform);
        }

        // A wrapper around the popup taking the device's safe area.
        private static RectTransform CreateSafeAreaWrapper(Transform canvasT)
        {
            var safeGO = new GameObject("SafeArea", typeof(RectTransform));
            var rect = safeGO.GetComponent<RectTransform>();
            rect.SetParent(canvasT, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            safeGO.AddComponent<SafeAreaFitter>();
            return rect;
        }

        private void EnsurePopupInstance()
        {
            if (currentPopup != null) return;

            if (popupPrefab == null)
            {
                Log.W("[CRMMessagePopupManager] Popup prefab not loaded yet");
                return;
            }

            EnsurePopupCanvas();

            // Instantiate popup prefab
            GameObject popupObj = Instantiate(popupPrefab);
            popupObj.name = POPUP_ID;

            var popupRect = popupObj.GetComponent<RectTransform>();
            if (popupRect != null)
            {
                popupRect.SetParent(popupSafeArea != null
                    ? popupSafeArea
                    : popupCanvas.transform, false);
                // The anchor and pivot are both set to the top-right corner, so anchoredPosition
                // measures from that corner of the safe area.
                popupRect.anchorMin = new Vector2(1f, 1f);
                popupRect.anchorMax = new Vector2(1f, 1f);
                popupRect.pivot = new Vector2(1f, 1f);

                // Set size
                popupRect.sizeDelta = new Vector2(popupWidth, popupHeight);
            }
            else
            {
                popupObj.transform.SetParent(popupSafeArea != null
                    ? popupSafeArea
                    : popupCanvas.transform, false);
            }

            currentPopup = popupObj.GetComponent<CRMMessagePopupController>();
            if (currentPopup == null)
            {
                Log.E("[CRMMessagePopupManager] Instantiated prefab missing CRMMessagePopupController component!");
                Destroy(popupObj);
                return;
            }

            currentPopup.OnPopupDismissed += HandlePopupDismissed;
            // Hurried holds key off the slot manager's waiter list or the local queue.
            currentPopup.HurryCheck = () =>
                PopupSlotManager.HasWaiters || pendingMessages.Count > 0;
            // The new instance starts inactive so nothing renders before ShowMessage sets it up.
            popupObj.SetActive(false);
        }

        private bool CanShowPopups()
        {
            // Check if we're in a welcome scene - don't ever show popups there
            string sceneName = SceneManager.GetActiveScene().name;
            if (WelcomeScenes.Contains(sceneName))
            {
                return false;
            }

            // Check if we're in a tutorial-blocking scene
            if (TutorialBlockingScenes.Contains(sceneName))
            {
                // If tutorial is active, don't show
                if (currentTutorialManager != null && currentTutorialManager.IsTutorialActive)
                {
                    return false;
                }

                // If not subscribed and no tutorial manager yet, the tutorial
                // setup hasn't finished
                if (!isSubscribedToTutorial && currentTutorialManager == null)
                {
                    // Tutorial might be loading - don't show yet
                    return false;
                }
            }

            // Allow showing
            return true;
        }

        private void TryShowNextPopup()
        {
            // Already showing a popup
            if (isShowingPopup) return;

            // No messages to show
            if (pendingMessages.Count == 0) return;

            // Don't show popup in welcome scenes
            if (!CanShowPopups()) return;

            // Load prefab if not already loaded
            if (popupPrefab == null)
            {
                LoadPopupPrefab();

                // If still couldn't load, not much we can do
                if (popupPrefab == null) return;
            }

            // Ensure popup instance exists (creates it first time, reuses after)
            EnsurePopupInstance();

            // If popup controller still doesn't exist after trying to create it, fail gracefully
            if (currentPopup == null)
            {
                Log.E("[CRMMessagePopupManager] Cannot show popup - failed to create instance");
                // The queue is dropped because every later attempt would hit the same failure.
                // Without clearing, each new message would log it again.
                pendingMessages.Clear(); // Clear queue to prevent infinite retry
                return;
            }

            // Wait for the shared popup slot; retried when it frees up.
            if (!PopupSlotManager.TryAcquire(POPUP_ID, TryShowNextPopup))
            {
                return;
            }

            var popupRect = currentPopup.GetComponent<RectTransform>();
            if (popupRect != null)
            {
                // The x position comes from the shared slot manager so every popup type uses the
                // same column. The negative y drops the top edge topOffset below the safe area's
                // top, for example 10 units.
                popupRect.anchoredPosition = new Vector2(
                    PopupSlotManager.AnchoredX, -topOffset);
            }

            // Get next message and show popup
            CRMMessage message = pendingMessages.Dequeue();

            // The flag is set before ShowMessage because a synchronous dismissal from the popup
            // must see it set for its release to pair up.
            isShowingPopup = true;

            // Play notification sound
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(notificationSound))
            {
                AudioManager.Instance.PlaySFX(notificationSound, 1f);
            }

            // Trigger haptic feedback
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.TriggerHaptic(Haptics.HapticIntensity.Light);
            }

            currentPopup.ShowMessage(message);

            // Wait for animation to complete then show next
            float waitTime = currentPopup.GetTotalAnimationDuration();
            // This timer is a fallback release. HandlePopupDismissed stops it when the popup ends
            // first, so the slot is not released twice.
            waitAndShowNextCoroutine = StartCoroutine(WaitAndShowNext(waitTime));
        }

        private IEnumerator WaitAndShowNext(float delay)
        {
            yield return new WaitForSeconds(delay);

            waitAndShowNextCoroutine = null;

            // Popup finished → hand the shared slot to the next waiter (or clear it)
            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            TryShowNextPopup();
        }

        /// <summary>
        /// Called when the popup is dismissed (auto-hide, swipe or click).
        /// Releases the shared slot so the next queued popup can bubble in immediately.
        /// </summary>
        private void HandlePopupDismissed()
        {
            // Clear timer coroutine so it doesn't double-trigger next popup
            if (waitAndShowNextCoroutine != null)
            {
                StopCoroutine(waitAndShowNextCoroutine);
                waitAndShowNextCoroutine = null;
            }

            // Normal completion fires this handler before the timer, which was padded by 0.1 s.
            // The timer is cancelled above so only this path releases.
            PopupSlotManager.Release(POPUP_ID);
            isShowingPopup = false;
            TryShowNextPopup();
        }

        /// <summary>
        /// Manually add a message to show
        /// </summary>
        public void ShowMessage(CRMMessage message)
        {
            pendingMessages.Enqueue(message);
            TryShowNextPopup();
        }

        /// <summary>
        /// Reload the popup prefab from Resources (useful if you update the prefab)
        /// Call this after updating the prefab in Resources to get the new version
        /// </summary>
        public void ReloadPopupPrefab()
        {
            // Clear references
            popupPrefab = null;

            // Destroy old popup instance if it exists
            if (currentPopup != null)
            {
                Destroy(currentPopup.gameObject);
                currentPopup = null;
            }

            // Reload from Resources
            LoadPopupPrefab();
        }
    }
}
