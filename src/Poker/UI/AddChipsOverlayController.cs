/*
 * Shows an overlay that moves chips from the player's account balance onto their seat at the
 * current table. Show reads the balance, the seat's chips and the table's buy-in limit, then sizes
 * the slider to the largest allowed top-up. If the account is empty but the seat still has room,
 * it switches the confirm button to a store mode. Confirm sends the slider amount over the
 * websocket client passed to Initialize. That client's success and queued events then update the
 * balance and hide the overlay, and its error event re-enables the button. Initialize must run
 * before Show, so the listeners and state manager are in place.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Poker.Network;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Monetization;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI
{
    public class AddChipsOverlayController : MonoBehaviour
    {
        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI balanceLabel;
        [SerializeField] private TextMeshProUGUI topUpLabel;

        [Header("Slider")]
        [SerializeField] private Slider topUpSlider;
        [SerializeField] private RectTransform sliderHandle;
        [SerializeField] private TextMeshProUGUI sliderHandleLabel;

        [Header("Buttons")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button closeButton;

        [Header("Background (for close on tap)")]
        [SerializeField] private Button backgroundButton;

        /// <summary>
        /// Both references are set only by Initialize; while null, RefreshData falls back to zero
        /// seat chips and a 10000 table limit, and confirm logs an error instead of sending.
        /// </summary>
        private PokerWebSocketClient webSocketClient;
        private ClientGameStateManager gameStateManager;
        /// <summary>
        /// These four values are recomputed on every RefreshData, so they describe the state at the
        /// moment the overlay was last shown.
        /// </summary>
        private long accountBalance;
        private long currentTableChips;
        private int maxTableChips;
        private int maxTopUp;
        private int minTopUp = 1;
        private bool isInitialized = false;
        // When true, the overlay was opened because the user has no chips at all.
        // The CTA routes to the store instead of the server-side soni→table flow.
        private bool isStoreMode;
        private TextMeshProUGUI confirmButtonLabel;
        private string confirmButtonDefaultText;
        /// <summary>
        /// Keeps the one-time handle offset from being reapplied, which would otherwise push the
        /// handle a further 16px up on every Show.
        /// </summary>
        private bool isSliderHandleAdjusted;

        /// <summary>
        /// The client and state manager must be assigned before subscribing, because
        /// SubscribeToEvents skips the client's events when it is null.
        /// </summary>
        public void Initialize(PokerWebSocketClient wsClient, ClientGameStateManager stateManager)
        {
            webSocketClient = wsClient;
            gameStateManager = stateManager;

            SetupButtonListeners();
            SetupSliderListener();
            SubscribeToEvents();

            isInitialized = true;
        }

        /// <summary>
        /// Removes every listener added in Initialize, so the websocket client's events no longer
        /// call into a destroyed overlay.
        /// </summary>
        private void OnDestroy()
        {
            RemoveButtonListeners();
            RemoveSliderListener();
            UnsubscribeFromEvents();
        }

        private void SetupButtonListeners()
        {
            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmClicked);
            if (closeButton != null)
                closeButton.onClick.AddListener(OnCloseClicked);
            if (backgroundButton != null)
                backgroundButton.onClick.AddListener(OnCloseClicked);
        }

        private void RemoveButtonListeners()
        {
            if (confirmButton != null)
                confirmButton.onClick.RemoveListener(OnConfirmClicked);
            if (closeButton != null)
                closeButton.onClick.RemoveListener(OnCloseClicked);
            if (backgroundButton != null)
                backgroundButton.onClick.RemoveListener(OnCloseClicked);
        }

        /// <summary>
        /// Runs after RefreshData on each Show, but the flag limits the layout change to the first
        /// Show that finds a handle parent.
        /// </summary>
        private void AdjustSliderHandlePosition()
        {
            if (sliderHandle != null && !isSliderHandleAdjusted)
            {
                // Move the handle's parent up by 16px and set the handle height to 24px
                var handleParent = sliderHandle.parent as RectTransform;
                if (handleParent != null)
                {
                    var currentPos = handleParent.anchoredPosition;
                    handleParent.anchoredPosition = new Vector2(currentPos.x, currentPos.y + 16f);
                    sliderHandle.sizeDelta = new Vector2(sliderHandle.sizeDelta.x, 24f);
                    isSliderHandleAdjusted = true;
                }
            }
        }

        private void SetupSliderListener()
        {
            if (topUpSlider != null)
                topUpSlider.onValueChanged.AddListener(OnSliderValueChanged);
        }

        private void RemoveSliderListener()
        {
            if (topUpSlider != null)
                topUpSlider.onValueChanged.RemoveListener(OnSliderValueChanged);
        }

        /// <summary>
        /// The handlers registered here are what close the overlay or unlock the confirm button
        /// after a request is sent.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnAddChipsSuccess.AddListener(HandleAddChipsSuccess);
                webSocketClient.OnAddChipsQueued.AddListener(HandleAddChipsQueued);
                webSocketClient.OnError.AddListener(HandleError);
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnAddChipsSuccess.RemoveListener(HandleAddChipsSuccess);
                webSocketClient.OnAddChipsQueued.RemoveListener(HandleAddChipsQueued);
                webSocketClient.OnError.RemoveListener(HandleError);
            }
        }

        /// <summary>
        /// Activates first and then refreshes, so the slider and labels reflect the current balance
        /// each time the overlay opens.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
            RefreshData();
            AdjustSliderHandlePosition();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Gathers balance and seat data, derives the top-up range, configures the slider, then
        /// settles the confirm button's mode, in that order.
        /// </summary>
        public void RefreshData()
        {
            // Get account balance from PlayerDataManager
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                accountBalance = PlayerDataManager.Instance.CurrentPlayerData.balance;
            }
            else
            {
                accountBalance = 0;
            }

            // Get current table chips from player seat state
            if (gameStateManager != null)
            {
                var mySeatState = gameStateManager.GetMySeatState();
                currentTableChips = mySeatState?.chips ?? 0;
                // The table's configured maxBuyin caps the seat; when it is unset, 10000 is the
                // cap.
                maxTableChips = gameStateManager.CurrentTableState.config.maxBuyin ?? 10000;
            }
            else
            {
                currentTableChips = 0;
                maxTableChips = 10000;
            }

            // Calculate max top-up (limited by table capacity and account balance)
            long availableCapacity = maxTableChips - currentTableChips;
            // Example: maxBuyin 10000, seat 7500, balance 1200 gives capacity 2500, so the top-up
            // is 1200.
            maxTopUp = (int)System.Math.Min(availableCapacity, accountBalance);
            // Capacity is negative when the seat already holds more than the cap, so the result is
            // clamped to zero.
            maxTopUp = Mathf.Max(0, maxTopUp);

            // Configure slider
            if (topUpSlider != null)
            {
                topUpSlider.minValue = 0;
                topUpSlider.maxValue = maxTopUp;
                // The labels and button are refreshed explicitly below as well, which also covers
                // the case where the value did not change and no slider event fires.
                topUpSlider.value = maxTopUp; // Default to 100%
                topUpSlider.interactable = maxTopUp > 0;
            }

            // Update UI
            UpdateBalanceLabel();
            UpdateTopUpLabel();
            UpdateConfirmButton();

            // Store mode: no soni balance to top up from while the table still
            // has room. The CTA routes to the store instead of the server flow.
            isStoreMode = maxTopUp <= 0 && accountBalance <= 0
                          && (maxTableChips - currentTableChips) > 0;
            // Example: a balance of 0 with seat 7500 under a 10000 cap turns store mode on. A seat
            // already at 10000 with a balance of 0 leaves it off, so the button stays disabled.
            ApplyStoreModeToConfirmButton();
        }

        private void UpdateBalanceLabel()
        {
            if (balanceLabel != null)
            {
                balanceLabel.text = FormatChips(accountBalance);
            }
        }

        private void UpdateTopUpLabel()
        {
            // The slider is float-based, so its value is rounded to whole chips before display and
            // before sending.
            int topUpAmount = topUpSlider != null ? Mathf.RoundToInt(topUpSlider.value) : 0;
            string formattedAmount = FormatChips(topUpAmount);

            if (topUpLabel != null)
            {
                topUpLabel.text = formattedAmount;
            }

            // Update slider handle label
            if (sliderHandleLabel != null)
            {
                sliderHandleLabel.text = formattedAmount;
            }
        }

        /// <summary>
        /// Called on every slider move; outside store mode, a zero amount disables confirm.
        /// </summary>
        private void UpdateConfirmButton()
        {
            if (confirmButton != null)
            {
                // Store mode always offers a way out; otherwise enable only when
                // there is something to top up.
                if (isStoreMode)
                {
                    confirmButton.interactable = true;
                    return;
                }
                int topUpAmount = topUpSlider != null ? Mathf.RoundToInt(topUpSlider.value) : 0;
                confirmButton.interactable = topUpAmount > 0;
            }
        }

        private string FormatChips(long chips)
        {
            return LorlaVo.Managers.UtilitiesManager.FormatNumber(chips, 4);
        }

        private void OnSliderValueChanged(float value)
        {
            UpdateTopUpLabel();
            UpdateConfirmButton();
        }

        // Relabel the CTA between its two modes. The original text comes from the
        // prefab and is captured on first use.
        private void ApplyStoreModeToConfirmButton()
        {
            if (confirmButton == null) return;
            // The prefab's label is looked up and its text captured on first use only, so leaving
            // store mode can restore the original caption rather than GET CHIPS.
            if (confirmButtonLabel == null)
            {
                confirmButtonLabel = confirmButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (confirmButtonLabel != null) confirmButtonDefaultText = confirmButtonLabel.text;
            }
            if (isStoreMode)
            {
                if (confirmButtonLabel != null) confirmButtonLabel.text = "GET CHIPS";
                confirmButton.interactable = true;
            }
            else if (confirmButtonLabel != null && !string.IsNullOrEmpty(confirmButtonDefaultText))
            {
                confirmButtonLabel.text = confirmButtonDefaultText;
            }
        }

        /// <summary>
        /// In store mode, no websocket request is made; the overlay closes and the purchase store
        /// opens instead.
        /// </summary>
        private void OnConfirmClicked()
        {
            if (isStoreMode)
            {
                Hide();
                RebuyOfferPromptService.OpenPurchaseStore("poker_add_chips");
                return;
            }

            if (webSocketClient == null)
            {
                Log.E("[AddChipsOverlayController] WebSocket client is null");
                return;
            }

            // The amount is rechecked here, because the slider may sit at zero even when the
            // button was enabled by store mode earlier.
            int topUpAmount = topUpSlider != null ? Mathf.RoundToInt(topUpSlider.value) : 0;
            if (topUpAmount <= 0)
            {
                Log.W("[AddChipsOverlayController] Invalid top-up amount");
                return;
            }

            // Send add-chips request
            webSocketClient.SendAddChips(topUpAmount);

            // Disable confirm button to prevent double-clicks
            if (confirmButton != null)
            {
                // It stays locked until HandleError re-enables it, or until the next Show runs
                // RefreshData and recomputes it from the slider.
                confirmButton.interactable = false;
            }
        }

        private void OnCloseClicked()
        {
            Hide();
        }

        /// <summary>
        /// Stores the server's post-transfer balance locally and broadcasts it, so other balance
        /// displays update before the overlay closes.
        /// </summary>
        private void HandleAddChipsSuccess(AddChipsSuccessMessage msg)
        {
            // Update account balance using PlayerDataManager method
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balanceAfter);
            }
            
            // Fire the event to update UI
            EventBus.Instance?.TriggerBalanceUpdated(msg.balanceAfter);

            // Hide overlay
            Hide();
        }

        /// <summary>
        /// A queued top-up is handled exactly like a success: the reported balance is applied and
        /// the overlay closes.
        /// </summary>
        private void HandleAddChipsQueued(AddChipsQueuedMessage msg)
        {
            // Update account balance using PlayerDataManager method
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balanceAfter);
            }
            
            // Fire the event to update UI
            EventBus.Instance?.TriggerBalanceUpdated(msg.balanceAfter);

            // Hide overlay
            Hide();
        }

        /// <summary>
        /// Any error the client reports re-enables confirm, not only errors tied to an add-chips
        /// request.
        /// </summary>
        private void HandleError(ErrorMessage error)
        {
            Log.E($"[AddChipsOverlayController] Error: {error.message}");

            // Re-enable button on error
            if (confirmButton != null)
            {
                confirmButton.interactable = true;
            }
        }
    }
}
