/*
 * Runs the pack shop popup: three pack buttons, a close button, a tappable backdrop, a gem balance
 * label and a button that opens the odds popup. OnEnable wires the buttons and the gem balance
 * event, and OnDisable unwires them, so the panel only reacts while it is active. A pack press
 * looks up that pack's cost. If the balance is too low it flashes the insufficient-gems overlay
 * for a second; otherwise it raises OnPackSelected with the pack type string and destroys the
 * panel. Closing also destroys the panel, while Show and Hide only toggle it.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Data;
using LorlaVo.Haptics;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    public class PackPanelPopupController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private GameObject background;
        [SerializeField] private GameObject panel;
        [SerializeField] private Button closeButton;

        [Header("Pack Buttons")]
        [SerializeField] private Button envelopeButton;
        [SerializeField] private Button holdallButton;
        [SerializeField] private Button briefcaseButton;

        [Header("Gem Balance Display")]
        [SerializeField] private TMP_Text gemBalanceLabel;

        [Header("Insufficient Gems Overlay")]
        [SerializeField] private GameObject insufficientGemsOverlay;

        [Header("Probabilities")]
        [SerializeField] private Button probabilitiesButton;
        [SerializeField] private GameObject probabilitiesPopupPrefab;

        /// <summary>
        /// Listeners receive the pack type string ("envelope", "holdall" or "briefcase") only after
        /// the gem check has passed; nothing here changes the gem balance.
        /// </summary>
        [Header("Events")]
        [Tooltip("Fired when user selects a pack to purchase")]
        public UnityEngine.Events.UnityEvent<string> OnPackSelected;

        /// <summary>
        /// Seconds the overlay stays visible; WaitForSeconds counts scaled time, so the overlay
        /// stays up while Time.timeScale is zero.
        /// </summary>
        private const float INSUFFICIENT_GEMS_DISPLAY_TIME = 1f;

        void Awake()
        {
            // Gives AddListener and Invoke an instance even when the component was not created
            // from serialized data.
            if (OnPackSelected == null)
            {
                OnPackSelected = new UnityEngine.Events.UnityEvent<string>();
            }
        }

        void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdate;
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonPressed);
            }

            if (envelopeButton != null)
            {
                // Each lambda captures its own pack type. A new lambda cannot be matched by
                // RemoveListener, so OnDisable clears these buttons with RemoveAllListeners
                // instead.
                envelopeButton.onClick.AddListener(() => OnPackButtonPressed("envelope"));
            }

            if (holdallButton != null)
            {
                holdallButton.onClick.AddListener(() => OnPackButtonPressed("holdall"));
            }

            if (briefcaseButton != null)
            {
                briefcaseButton.onClick.AddListener(() => OnPackButtonPressed("briefcase"));
            }

            if (probabilitiesButton != null)
            {
                probabilitiesButton.onClick.AddListener(OnProbabilitiesButtonPressed);
            }

            if (background != null)
            {
                // A Button is added to the backdrop when it lacks one, so a tap outside the panel
                // closes it; the added component stays, and OnDisable finds it again through
                // GetComponent.
                Button bgButton = background.GetComponent<Button>();
                if (bgButton == null)
                {
                    bgButton = background.AddComponent<Button>();
                }
                bgButton.onClick.AddListener(OnCloseButtonPressed);
            }

            // The balance may have changed while the panel was inactive and not subscribed.
            UpdateGemBalanceDisplay();
        }

        void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdate;
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseButtonPressed);
            }

            if (envelopeButton != null)
            {
                // RemoveAllListeners drops every runtime listener on the button, including any
                // added by other code, but not listeners set in the Inspector.
                envelopeButton.onClick.RemoveAllListeners();
            }

            if (holdallButton != null)
            {
                holdallButton.onClick.RemoveAllListeners();
            }

            if (briefcaseButton != null)
            {
                briefcaseButton.onClick.RemoveAllListeners();
            }

            if (probabilitiesButton != null)
            {
                probabilitiesButton.onClick.RemoveListener(OnProbabilitiesButtonPressed);
            }

            if (background != null)
            {
                Button bgButton = background.GetComponent<Button>();
                if (bgButton != null)
                {
                    bgButton.onClick.RemoveListener(OnCloseButtonPressed);
                }
            }
        }

        void Start()
        {
            // Start runs once, after the first OnEnable, so the overlay begins hidden whatever its
            // saved state.
            if (insufficientGemsOverlay != null)
            {
                insufficientGemsOverlay.SetActive(false);
            }
            else
            {
                Log.W("[PackPanelPopup] InsufficientGemsOverlay not assigned in Inspector!");
            }
        }

        public void Show()
        {
            // Activating an inactive panel runs OnEnable, which already refreshes the label; the
            // extra call covers a panel that was already active.
            gameObject.SetActive(true);
            UpdateGemBalanceDisplay();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnCloseButtonPressed()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            // Destroying rather than hiding runs OnDisable, which unsubscribes, and the panel must
            // be instantiated again to reappear.
            Destroy(gameObject);
        }

        private void OnPackButtonPressed(string packType)
        {
            PackDataSO.PackTypeData packData = PackDataHelper.GetPackData(packType);
            if (packData == null)
            {
                Log.E($"[PackPanelPopup] Pack data not found for: {packType}");
                return;
            }

            // Only a strictly smaller balance is refused: with a cost of 400, a balance of 400
            // passes, while 399 shows the overlay and keeps the panel open.
            if (PlayerDataManager.Instance.Gems < packData.cost)
            {
                ShowInsufficientGemsOverlay();
                return;
            }

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }

            // Listeners run before Destroy, and Destroy takes effect at the end of the frame, so
            // they see this object intact.
            OnPackSelected?.Invoke(packType);
            Destroy(gameObject);
        }

        private void OnProbabilitiesButtonPressed()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }

            if (probabilitiesPopupPrefab != null)
            {
                // Parenting to this panel's parent makes the odds popup a sibling, and as the
                // newest child it renders above the panel; it outlives this panel and closes
                // itself.
                GameObject popupInstance = Instantiate(probabilitiesPopupPrefab, transform.parent);
                popupInstance.SetActive(true);
                
                PackProbabilitiesPopupController popup = popupInstance.GetComponent<PackProbabilitiesPopupController>();
                if (popup != null)
                {
                    popup.Show();
                }
            }
            else
            {
                Log.W("[PackPanelPopup] ProbabilitiesPopupPrefab not assigned!");
            }
        }

        private void ShowInsufficientGemsOverlay()
        {
            if (insufficientGemsOverlay == null)
            {
                Log.E("[PackPanelPopup] Cannot show overlay - insufficientGemsOverlay is null!");
                return;
            }

            insufficientGemsOverlay.SetActive(true);

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("short-negative-arp");
            }

            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);

            // The coroutine runs on this object, so destroying or deactivating the panel stops it
            // before it hides the overlay.
            StartCoroutine(HideOverlayAfterDelay());
        }

        private IEnumerator HideOverlayAfterDelay()
        {
            yield return new WaitForSeconds(INSUFFICIENT_GEMS_DISPLAY_TIME);

            if (insufficientGemsOverlay != null)
            {
                insufficientGemsOverlay.SetActive(false);
            }
        }

        private void UpdateGemBalanceDisplay()
        {
            if (gemBalanceLabel == null)
            {
                Log.W("[PackPanelPopup] GemBalanceLabel not assigned!");
                return;
            }

            if (PlayerDataManager.Instance == null)
            {
                Log.W("[PackPanelPopup] PlayerDataManager not found!");
                return;
            }

            long balance = PlayerDataManager.Instance.Gems;
            gemBalanceLabel.text = UtilitiesManager.FormatNumber(balance, 4);
        }

        private void HandleGemBalanceUpdate(long newBalance)
        {
            // The pushed value is ignored; the label re-reads the balance from PlayerDataManager
            // instead.
            UpdateGemBalanceDisplay();
        }
    }
}
