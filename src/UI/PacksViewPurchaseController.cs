using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.Data;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for the PacksViewPurchase UI screen.
    /// Handles pack purchase buttons, info button, and insufficient gems feedback.
    /// </summary>
    public class PacksViewPurchaseController : MonoBehaviour
    {
        /// <summary>
        /// Each purchase button passes a fixed pack key ("envelope", "holdall", "briefcase") that
        /// must match a key PackDataHelper.GetPackData resolves, or the tap only logs an error.
        /// </summary>
        [Header("Purchase Buttons")]
        [SerializeField] private Button envelopePurchaseButton;
        [SerializeField] private Button holdallPurchaseButton;
        [SerializeField] private Button briefcasePurchaseButton;

        /// <summary>
        /// All three info buttons open the same popup; nothing about which pack was tapped is
        /// passed to it.
        /// </summary>
        [Header("Info Buttons")]
        [SerializeField] private Button envelopeInfoButton;
        [SerializeField] private Button holdallInfoButton;
        [SerializeField] private Button briefcaseInfoButton;

        [Header("Popup")]
        [SerializeField] private GameObject packProbabilitiesPopupPrefab;
        [SerializeField] private Transform popupParent;

        [Header("Feedback")]
        [SerializeField] private GameObject insufficientGemsOverlay;

        [Header("Gem Balance (Optional)")]
        [SerializeField] private TMP_Text gemBalanceLabel;

        // Overlay display duration (1 second)
        private const float INSUFFICIENT_GEMS_DISPLAY_TIME = 1f;

        /// <summary>
        /// Event fired when user confirms a pack purchase (after validation).
        /// Payload is the pack type key ("envelope", "holdall", "briefcase").
        /// </summary>
        [Header("Events")]
        [Tooltip("Fired after gem validation passes. Payload is pack type string.")]
        public UnityEngine.Events.UnityEvent<string> OnPackPurchaseRequested;

        private void Awake()
        {
            // Guarantees the event exists so later Invoke calls and code-added listeners never
            // meet a null event.
            if (OnPackPurchaseRequested == null)
            {
                OnPackPurchaseRequested = new UnityEngine.Events.UnityEvent<string>();
            }
        }

        private void OnEnable()
        {
            // Subscribe to gem balance updates
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdate;
            }

            // Wire up purchase button listeners
            if (envelopePurchaseButton != null)
            {
                // Lambdas cannot be removed individually, so OnDisable clears these buttons with
                // RemoveAllListeners; that also drops any listeners added elsewhere, including
                // Inspector-free runtime ones.
                envelopePurchaseButton.onClick.AddListener(() => OnPackButtonPressed("envelope"));
            }

            if (holdallPurchaseButton != null)
            {
                holdallPurchaseButton.onClick.AddListener(() => OnPackButtonPressed("holdall"));
            }

            if (briefcasePurchaseButton != null)
            {
                briefcasePurchaseButton.onClick.AddListener(() => OnPackButtonPressed("briefcase"));
            }

            // Wire up info button listeners
            if (envelopeInfoButton != null)
            {
                // A named method is used so OnDisable can remove exactly this listener without
                // touching others on the info buttons.
                envelopeInfoButton.onClick.AddListener(ShowProbabilitiesPopup);
            }

            if (holdallInfoButton != null)
            {
                holdallInfoButton.onClick.AddListener(ShowProbabilitiesPopup);
            }

            if (briefcaseInfoButton != null)
            {
                briefcaseInfoButton.onClick.AddListener(ShowProbabilitiesPopup);
            }

            // Update gem display
            UpdateGemBalanceDisplay();
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                // Must mirror the subscription in OnEnable; otherwise the EventBus keeps a
                // reference to a disabled or destroyed controller.
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdate;
            }

            // Remove button listeners
            if (envelopePurchaseButton != null)
            {
                // Pairs with the AddListener calls in OnEnable so re-enabling does not stack
                // duplicate handlers and fire several purchase requests per tap.
                envelopePurchaseButton.onClick.RemoveAllListeners();
            }

            if (holdallPurchaseButton != null)
            {
                holdallPurchaseButton.onClick.RemoveAllListeners();
            }

            if (briefcasePurchaseButton != null)
            {
                briefcasePurchaseButton.onClick.RemoveAllListeners();
            }

            if (envelopeInfoButton != null)
            {
                envelopeInfoButton.onClick.RemoveListener(ShowProbabilitiesPopup);
            }

            if (holdallInfoButton != null)
            {
                holdallInfoButton.onClick.RemoveListener(ShowProbabilitiesPopup);
            }

            if (briefcaseInfoButton != null)
            {
                briefcaseInfoButton.onClick.RemoveListener(ShowProbabilitiesPopup);
            }

            // Disabling stops the hide coroutine, so hide the overlay here.
            if (insufficientGemsOverlay != null)
            {
                insufficientGemsOverlay.SetActive(false);
            }
        }

        private void Start()
        {
            // Hide overlay on screen load
            if (insufficientGemsOverlay != null)
            {
                insufficientGemsOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Called when a pack purchase button is tapped.
        /// Validates gem balance and fires purchase event or shows error.
        /// </summary>
        private void OnPackButtonPressed(string packType)
        {
            // Get pack data for cost validation
            var packData = PackDataHelper.GetPackData(packType);

            if (packData == null)
            {
                Log.E($"[PacksViewPurchase] Pack data not found for: {packType}");
                return;
            }

            // Validate gem balance
            long currentGems = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.Gems : 0;

            // Equal balance and cost passes; only a strictly smaller balance is refused. Gems are
            // not deducted here; listeners of OnPackPurchaseRequested handle the actual purchase.
            if (currentGems < packData.cost)
            {
                // Insufficient gems - show brief overlay
                ShowInsufficientGemsOverlay();
                return;
            }

            // Play button click sound for successful purchase attempt
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            // Fire event for listeners to handle
            OnPackPurchaseRequested?.Invoke(packType);
        }

        /// <summary>
        /// Shows the insufficient gems overlay for 1 second.
        /// </summary>
        private void ShowInsufficientGemsOverlay()
        {
            if (insufficientGemsOverlay == null)
            {
                return;
            }

            // Repeated taps within the display time start extra coroutines; the earliest one hides
            // the overlay, so it can vanish sooner than a full second after the latest tap.
            insufficientGemsOverlay.SetActive(true);

            // Play error sound
            AudioManager.Instance?.PlaySFX("short-negative-arp", 1f);

            // Trigger error haptic feedback
            HapticsManager.Instance?.TriggerNotification(LorlaVo.Haptics.HapticNotificationType.Error);

            // Start coroutine to hide overlay
            StartCoroutine(HideOverlayAfterDelay());
        }

        /// <summary>
        /// Coroutine to hide the overlay after 1 second.
        /// </summary>
        private IEnumerator HideOverlayAfterDelay()
        {
            // Uses scaled time, so with Time.timeScale at zero the overlay stays visible until
            // time resumes.
            yield return new WaitForSeconds(INSUFFICIENT_GEMS_DISPLAY_TIME);

            // Rechecked because the reference may have been cleared or the object destroyed during
            // the wait.
            if (insufficientGemsOverlay != null)
            {
                insufficientGemsOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Updates the gem balance display.
        /// </summary>
        private void UpdateGemBalanceDisplay()
        {
            if (gemBalanceLabel == null || PlayerDataManager.Instance == null)
            {
                return;
            }

            // The newBalance argument is ignored; the label always reads the current value from
            // PlayerDataManager.
            gemBalanceLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.Gems, 4);
        }

        /// <summary>
        /// Handles gem balance update event.
        /// </summary>
        private void HandleGemBalanceUpdate(long newBalance)
        {
            UpdateGemBalanceDisplay();
        }

        /// <summary>
        /// Shows the pack probabilities popup.
        /// </summary>
        private void ShowProbabilitiesPopup()
        {
            if (packProbabilitiesPopupPrefab == null)
            {
                Log.E("[PacksViewPurchase] PackProbabilitiesPopup prefab not assigned!");
                return;
            }

            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            // Instantiate popup as child of popupParent
            Transform parent = popupParent != null ? popupParent : transform.root;
            // Each tap instantiates a new popup; nothing here prevents several stacking if tapped
            // repeatedly.
            Instantiate(packProbabilitiesPopupPrefab, parent);
        }
    }
}
