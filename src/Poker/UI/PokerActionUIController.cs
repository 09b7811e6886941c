using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using LorlaVo.Poker.Network;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;
using LorlaVo.Managers;
using System.Collections.Generic;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controls the poker action UI (Fold/Check/Call/Raise buttons and bet slider).
    /// </summary>
    public class PokerActionUIController : MonoBehaviour
    {
        [Header("Action Buttons")]
        [SerializeField] private Button foldButton;
        [SerializeField] private Button checkCallButton;
        [SerializeField] private Button raiseButton;
        
        [Header("Button Labels")]
        [SerializeField] private TextMeshProUGUI foldLabel;
        [SerializeField] private TextMeshProUGUI checkCallLabel;
        [SerializeField] private TextMeshProUGUI raiseLabel;
        
        
        [Header("Bet Control")]
        [SerializeField] private PokerBetSliderController betSlider;
        [SerializeField] private GameObject betControlPanel;
        
        [Header("Action Panel")]
        [SerializeField] private GameObject actionPanel;
        [SerializeField] private CanvasGroup actionPanelCanvasGroup;
        
        [Header("Betting Buttons Container (hidden when not your turn)")]
        [SerializeField] private GameObject bettingButtonsContainer;
        
        [Header("Show/Muck Buttons")]
        [SerializeField] private Button showButton;
        [SerializeField] private Button muckButton;
        [SerializeField] private TextMeshProUGUI showLabel;
        [SerializeField] private TextMeshProUGUI muckLabel;
        [SerializeField] private GameObject showMuckContainer; // Container for show/muck buttons (hidden by default)
        
        [Header("Sit Out Control")]
        [SerializeField] private Button sitOutButton;
        [SerializeField] private TextMeshProUGUI sitOutLabel;
        
        [Header("Add Chips Control")]
        [SerializeField] private Button addChipsButton;
        [SerializeField] private TextMeshProUGUI addChipsLabel;
        [SerializeField] private GameObject addChipsOverlayPrefab;
        
        private PokerWebSocketClient webSocketClient;
        private ClientGameStateManager gameStateManager;
        
        private bool isMyTurn = false;
        private long callAmount = 0;
        private long minRaise = 0;
        private long maxRaise = 0;
        private bool isInitialized = false;
        private bool canBet = false;
        private bool canRaise = false;
        private bool canAllIn = false;
        
        // Store validActions at module level so it's accessible in HandleYourTurn and UpdateButtonStates
        private List<string> validActions = new List<string>();
        
        // Current bet amount from slider (for raise button to use)
        private long currentBetAmount = 0;
        
        // Sit out state
        private bool isWaitingToSitIn = false;
        private bool isPendingSitOut = false; // Optimistic state: user clicked sit out but server hasn't confirmed
        
        // Add chips state
        private AddChipsOverlayController addChipsOverlayInstance;
        
        // Track if we've subscribed to events
        private bool isSubscribed = false;
        
        /// <summary>
        /// Initialize the action UI controller with necessary references.
        /// </summary>
        public void Initialize(PokerWebSocketClient wsClient, ClientGameStateManager stateManager)
        {
            webSocketClient = wsClient;
            gameStateManager = stateManager;
            
            SetupButtonListeners();
            
            SetupBetSliderListener();
            
            // Make sure the action panel GameObject is active, but the panel itself starts hidden
            if (actionPanel != null)
            {
                // The panel object is kept active and only the containers inside it are hidden.
                // This means ShowActionUI only has to toggle children and the CanvasGroup.
                actionPanel.SetActive(true); // Keep GameObject active so SetActive(true) later works
            }
            // Everything starts hidden until the first turn message arrives.
            HideActionUI();
            
            // Mark as initialized
            isInitialized = true;
            
            // Subscribe to events now that we're initialized
            SubscribeToEvents();
        }
        
        /// <summary>
        /// Setup listener for bet slider value changes to update Raise button label.
        /// </summary>
        private void SetupBetSliderListener()
        {
            if (betSlider != null)
            {
                betSlider.OnValueChanged += HandleBetSliderValueChanged;
            }
        }
        
        /// <summary>
        /// Remove bet slider listener.
        /// </summary>
        private void RemoveBetSliderListener()
        {
            if (betSlider != null)
            {
                betSlider.OnValueChanged -= HandleBetSliderValueChanged;
            }
        }
        
        void OnEnable()
        {
            // Re-subscribe to events when enabled (in case we were disabled during scene transition)
            if (isInitialized)
            {
                // OnEnable runs before Initialize on first load. The isInitialized guard stops
                // subscription until webSocketClient is set, because otherwise the socket
                // listeners would be skipped for good; isSubscribed blocks a second EventBus
                // subscription.
                SubscribeToEvents();
            }
        }
        
        void OnDisable()
        {
            // Unsubscribe when disabled to prevent duplicate subscriptions
            UnsubscribeFromEvents();
        }
        
        void OnDestroy()
        {
            UnsubscribeFromEvents();
            RemoveButtonListeners();
            RemoveBetSliderListener();
        }
        
        /// <summary>
        /// Setup standard button onClick listeners.
        /// </summary>
        private void SetupButtonListeners()
        {
            if (foldButton != null)
                foldButton.onClick.AddListener(OnFoldClicked);
            else
                Log.W("[PokerActionUIController] FoldButton is NULL!");
                
            if (checkCallButton != null)
                checkCallButton.onClick.AddListener(OnCheckCallClicked);
            else
                Log.W("[PokerActionUIController] CheckCallButton is NULL!");
                
            if (raiseButton != null)
                raiseButton.onClick.AddListener(OnRaiseClicked);
            else
                Log.W("[PokerActionUIController] RaiseButton is NULL!");
            
            if (sitOutButton != null)
                sitOutButton.onClick.AddListener(OnSitOutClicked);
            else
                Log.W("[PokerActionUIController] SitOutButton is NULL - sit out functionality disabled");
            
            if (addChipsButton != null)
                addChipsButton.onClick.AddListener(OnAddChipsClicked);
            else
                Log.W("[PokerActionUIController] AddChipsButton is NULL - add chips functionality disabled");
            
            if (showButton != null)
                showButton.onClick.AddListener(OnShowClicked);
            
            if (muckButton != null)
                muckButton.onClick.AddListener(OnMuckClicked);
            
            // Hide show/muck container by default
            if (showMuckContainer != null)
                showMuckContainer.SetActive(false);
        }
        
        /// <summary>
        /// Subscribe to EventBus events for turn management.
        /// </summary>
        private void SubscribeToEvents()
        {
            // If the EventBus does not exist yet, nothing is subscribed, including the socket
            // listeners. isSubscribed stays false so a later OnEnable can try again.
            if (EventBus.Instance == null) return;
            if (isSubscribed) return;
            
            // The flag is set before any handler is added, so the guard above stops double
            // registration even on a repeated call.
            isSubscribed = true;
            
            EventBus.Instance.OnPlayerTurnStarted += HandleTurnStarted;
            EventBus.Instance.OnPlayerTurnEnded += HandleTurnEnded;
            EventBus.Instance.OnBettingRoundEnded += HandleBettingRoundEnded;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnPlayerJoinedTable += HandlePlayerJoinedTable;
            EventBus.Instance.OnShowOrMuckPrompt += HandleShowOrMuckPrompt;
            
            // Subscribe to WebSocket events directly for more reliable communication
            if (webSocketClient != null)
            {
                // CRITICAL: Handle our own YourTurnMessage
                webSocketClient.OnYourTurn.AddListener(HandleYourTurn);
                
                // CRITICAL: Also subscribe to wildcard actions directly from WebSocket
                // to clear UI instantly when action is broadcast from server
                webSocketClient.OnPlayerAction.AddListener(HandlePlayerAction);
                
                // CRITICAL: Subscribe to sit out/in events for UI state resync
                webSocketClient.OnSitOutSuccess.AddListener(HandleSitOutSuccess);
                webSocketClient.OnPlayerSitOutChanged.AddListener(HandlePlayerSitOutChanged);
            }
        }
        
        /// <summary>
        /// Unsubscribe from EventBus events.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            // The early return makes repeated OnDisable and OnDestroy calls harmless.
            if (!isSubscribed) return;
            
            isSubscribed = false;
            
            if (EventBus.Instance != null)
            {
                // EventBus unsubscriptions
                EventBus.Instance.OnPlayerTurnStarted -= HandleTurnStarted;
                EventBus.Instance.OnPlayerTurnEnded -= HandleTurnEnded;
                EventBus.Instance.OnBettingRoundEnded -= HandleBettingRoundEnded;
                EventBus.Instance.OnHandEnded -= HandleHandEnded;
                EventBus.Instance.OnHandStarted -= HandleHandStarted;
                EventBus.Instance.OnPlayerJoinedTable -= HandlePlayerJoinedTable;
                EventBus.Instance.OnShowOrMuckPrompt -= HandleShowOrMuckPrompt;
            }
            
            // WebSocketClient unsubscriptions
            if (webSocketClient != null)
            {
                webSocketClient.OnYourTurn.RemoveListener(HandleYourTurn);
                webSocketClient.OnPlayerAction.RemoveListener(HandlePlayerAction);
                webSocketClient.OnSitOutSuccess.RemoveListener(HandleSitOutSuccess);
                webSocketClient.OnPlayerSitOutChanged.RemoveListener(HandlePlayerSitOutChanged);
            }
        }
        
        /// <summary>
        /// Remove standard button listeners.
        /// </summary>
        private void RemoveButtonListeners()
        {
            if (foldButton != null)
                foldButton.onClick.RemoveListener(OnFoldClicked);
            if (checkCallButton != null)
                checkCallButton.onClick.RemoveListener(OnCheckCallClicked);
            if (raiseButton != null)
                raiseButton.onClick.RemoveListener(OnRaiseClicked);
            if (sitOutButton != null)
                sitOutButton.onClick.RemoveListener(OnSitOutClicked);
            if (addChipsButton != null)
                addChipsButton.onClick.RemoveListener(OnAddChipsClicked);
            if (showButton != null)
                showButton.onClick.RemoveListener(OnShowClicked);
            if (muckButton != null)
                muckButton.onClick.RemoveListener(OnMuckClicked);
        }
        
        /// <summary>
        /// Handle player's turn action from WebSocket.
        /// </summary>
        private void HandleYourTurn(YourTurnMessage msg)
        {
            // We rely on the server's YourTurnMessage as the ultimate source of truth.
            // If this arrives, we MUST force the UI on, clearing any stale pending states.
            if (isPendingSitOut || isWaitingToSitIn)
            {
                Log.W("[PokerActionUIController] Server says my turn but had pending UI state. Clearing pending states.");
                isPendingSitOut = false;
                isWaitingToSitIn = false;
                UpdateSitOutButtonState();
            }
            
            isMyTurn = true;
            callAmount = msg.callAmount;
            minRaise = msg.minBet;
            // The server's minBet and maxBet are stored as the raise bounds that are used later
            // for slider limits and clamping.
            maxRaise = msg.maxBet;
            // A missing list becomes empty, so every action button turns non-interactable instead
            // of throwing in UpdateButtonStates.
            validActions = msg.validActions ?? new List<string>();
            // Button states and slider limits are set before the panel is shown, so the player
            // never sees the previous turn's labels.
            UpdateButtonStates();
            ShowActionUI();
        }
        
        /// <summary>
        /// Handle action taken broadcast from server.
        /// CRITICAL: This is where we clear the UI when an action is confirmed.
        /// </summary>
        private void HandlePlayerAction(PlayerActionMessage msg)
        {
            // Only hide if it was MY action that was confirmed by server
            if (gameStateManager != null)
            {
                // The panel is hidden only when the broadcast action is this player's own, so
                // actions by others during this player's turn leave the buttons up.
                if (msg.seatIndex == gameStateManager.MySeatIndex)
                {
                    // My action confirmed - hide the betting buttons
                    isMyTurn = false;
                    HideActionUI();
                }
            }
        }
        
        /// <summary>
        /// Handle turn started event - hide UI if it's not my turn.
        /// </summary>
        private void HandleTurnStarted(string playerId, int seatIndex)
        {
            // OPTIMISTIC UI: If it's not my turn, hide the UI immediately
            if (gameStateManager != null)
            {
                // A turn starting for any other seat hides the buttons, so stale buttons from a
                // missed action message do not stay usable.
                if (seatIndex != gameStateManager.MySeatIndex)
                {
                    isMyTurn = false;
                    HideActionUI();
                }
            }
        }
        
        /// <summary>
        /// Handle turn ended event - hide UI when my turn ends.
        /// </summary>
        private void HandleTurnEnded(string playerId, int seatIndex)
        {
            // OPTIMISTIC UI: Always hide when a turn ends IF it was MY turn.
            // This handles the case where I fold/call/raise and the game moves on.
            if (gameStateManager != null)
            {
                if (seatIndex == gameStateManager.MySeatIndex)
                {
                    // My turn ended - immediate hide
                    isMyTurn = false;
                    HideActionUI();
                }
            }
        }
        
        /// <summary>
        /// Handle betting round ended event - reset UI state.
        /// </summary>
        private void HandleBettingRoundEnded(string phase, long potSize, List<long> betsCollected)
        {
            // Reset UI state for next round
            isMyTurn = false;
            HideActionUI();
        }
        
        /// <summary>
        /// Handle hand ended event - reset UI state.
        /// </summary>
        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            // Reset UI state for next hand
            isMyTurn = false;
            HideActionUI();
            
            // Also hide showdown buttons
            HideShowMuckUI();
        }
        
        /// <summary>
        /// Handle hand started event - update sit out button state for new hand.
        /// </summary>
        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            // Update sit out button state when a new hand starts
            // This ensures the button shows "SIT OUT" (not "WAITING") when a new hand begins
            // and the player can sit out for the next hand
            if (gameStateManager != null)
            {
                bool isSittingOut = gameStateManager.AmISittingOut;
                
                // If we were waiting to sit in and now a hand is starting, we're sitting in
                if (isWaitingToSitIn && !isSittingOut)
                {
                    isWaitingToSitIn = false;
                }
                
                // If we had a pending sit-out state and the hand started, reset it
                // The sit-out will take effect for the next hand
                if (isPendingSitOut)
                {
                    isPendingSitOut = false;
                }
                
                // Update the button to reflect current state
                UpdateSitOutButtonState();
            }
        }
        
        /// <summary>
        /// Handle player joined table event - check if this is me and initialize sit-out state if needed.
        /// </summary>
        private void HandlePlayerJoinedTable(string playerId, int seatIndex, Dictionary<string, object> playerData)
        {
            // Check if this is me joining
            if (gameStateManager != null && gameStateManager.MyPlayerId == playerId)
            {
                // This is me - initialize sit out state
                InitializeSitOutState();
            }
        }
        
        /// <summary>
        /// Handle sit out success event - update UI state and button.
        /// </summary>
        private void HandleSitOutSuccess(SitOutSuccessMessage msg)
        {
            // Only update if this is for me
            if (gameStateManager != null && msg.seatIndex == gameStateManager.MySeatIndex)
            {
                isPendingSitOut = false; // Clear pending state
                
                // A confirmed sit-out hides the action UI right away. A confirmed sit-in shows
                // "WAITING" while a hand is running, because the player only joins at the next
                // hand.
                if (msg.sittingOut)
                {
                    // Sit-out is immediate
                    isWaitingToSitIn = false;
                    isMyTurn = false;
                    HideActionUI();
                }
                else
                {
                    // Sit-in is delayed - show "WAITING" if hand is in progress
                    if (gameStateManager.CurrentTableState.activeHand)
                    {
                        isWaitingToSitIn = true; // Waiting for next hand
                    }
                    else
                    {
                        isWaitingToSitIn = false; // Can sit in immediately
                    }
                }
                
                // Update button text
                UpdateSitOutButtonState();
            }
        }
        
        /// <summary>
        /// Handle player sit out changed event (for other players, or as a fallback).
        /// Also handles my own sit-out state changes.
        /// </summary>
        private void HandlePlayerSitOutChanged(PlayerSitOutChangedMessage msg)
        {
            // CRITICAL: Update UI if this is for me (sit-out/sit-in confirmation)
            if (gameStateManager != null && msg.seatIndex == gameStateManager.MySeatIndex)
            {
                isPendingSitOut = false; // Clear pending state
                
                // This mirrors HandleSitOutSuccess. Either message, or both, can confirm the same
                // change, and applying it twice leaves the same state.
                if (msg.sittingOut)
                {
                    // Sit-out is immediate
                    isWaitingToSitIn = false;
                    isMyTurn = false;
                    HideActionUI();
                }
                else
                {
                    // Sit-in is delayed - show "WAITING" if hand is in progress
                    if (gameStateManager.CurrentTableState.activeHand)
                    {
                        isWaitingToSitIn = true; // Waiting for next hand
                    }
                    else
                    {
                        isWaitingToSitIn = false; // Can sit in immediately
                    }
                }
                
                // Update button text
                UpdateSitOutButtonState();
            }
        }
        
        
        /// <summary>
        /// Handle bet slider value changes to update Raise button label.
        /// </summary>
        private void HandleBetSliderValueChanged(long newValue)
        {
            currentBetAmount = newValue;
            UpdateRaiseButtonLabel();
        }
        
        /// <summary>
        /// Handle show or muck prompt event (when showdown is required but no valid hand).
        /// </summary>
        private void HandleShowOrMuckPrompt(PokerShowOrMuckPromptEvent evt)
        {
            // Hide betting buttons and show showdown buttons
            if (bettingButtonsContainer != null)
                bettingButtonsContainer.SetActive(false);
            
            if (showMuckContainer != null)
                showMuckContainer.SetActive(true);
        }
        
        /// <summary>
        /// Hide the show/muck buttons.
        /// </summary>
        private void HideShowMuckUI()
        {
            if (showMuckContainer != null)
                showMuckContainer.SetActive(false);
        }
        
        /// <summary>
        /// Called when Show button is clicked.
        /// </summary>
        private void OnShowClicked()
        {
            if (webSocketClient == null) return;
            
            // Show and muck send an amount of zero and skip the isMyTurn check, because they are
            // answers to the showdown prompt, not turn actions.
            webSocketClient.SendAction("show", 0);
            
            // Hide show/muck buttons after action
            HideShowMuckUI();
        }
        
        /// <summary>
        /// Called when Muck button is clicked.
        /// </summary>
        private void OnMuckClicked()
        {
            if (webSocketClient == null) return;
            
            webSocketClient.SendAction("muck", 0);
            
            // Hide show/muck buttons after action
            HideShowMuckUI();
        }
        
        /// <summary>
        /// Called when fold button is clicked.
        /// </summary>
        private void OnFoldClicked()
        {
            if (!isMyTurn || webSocketClient == null) 
            {
                Log.W("[PokerActionUIController] Fold blocked - not my turn or no websocket");
                return;
            }
            
            HapticsManager.Instance?.TriggerSelectionFeedback();
            webSocketClient.SendAction("fold", 0);
            // The UI is hidden right away without waiting for the server's PlayerAction broadcast,
            // so a double tap cannot send two actions. isMyTurn also blocks a second send.
            isMyTurn = false;
            HideActionUI();
        }
        
        /// <summary>
        /// Called when check/call button is clicked.
        /// </summary>
        private void OnCheckCallClicked()
        {
            if (!isMyTurn || webSocketClient == null) 
            {
                Log.W("[PokerActionUIController] Check/Call blocked - not my turn or no websocket");
                return;
            }
            
            // A call amount of zero means this is a check; any other value sends a call with that
            // amount.
            if (callAmount == 0)
            {
                HapticsManager.Instance?.TriggerSelectionFeedback();
                webSocketClient.SendAction("check", 0);
            }
            else
            {
                HapticsManager.Instance?.TriggerHaptic(global::LorlaVo.Haptics.HapticIntensity.Medium);
                webSocketClient.SendAction("call", callAmount);
            }
            isMyTurn = false;
            HideActionUI();
        }
        
        /// <summary>
        /// Called when raise button is clicked.
        /// Uses the current bet slider value for consistency.
        /// </summary>
        private void OnRaiseClicked()
        {
            if (!isMyTurn || webSocketClient == null) return;
            
            // Use current bet slider value, or minRaise if slider not available
            long raiseAmount = betSlider != null ? betSlider.CurrentValue : minRaise;
            
            // Ensure raise amount is within valid bounds
            if (raiseAmount < minRaise)
            {
                Log.W($"[PokerActionUIController] Raise amount {raiseAmount} below minimum {minRaise}, clamping up");
                raiseAmount = minRaise;
            }
            // A maxRaise of zero or less is treated as "no upper bound", so the amount is only
            // clamped when a positive maximum exists.
            if (raiseAmount > maxRaise && maxRaise > 0)
            {
                Log.W($"[PokerActionUIController] Raise amount {raiseAmount} above maximum {maxRaise}, clamping down");
                raiseAmount = maxRaise;
            }
            
            // Send "bet" only when there's genuinely no prior action (server validates canBet)
            // After a call/check, the action is "raise" (server validates canRaise)
            string action = canBet ? "bet" : (canRaise ? "raise" : "all_in");
            var mySeat = gameStateManager?.GetMySeatState();
            
            // Context-aware haptics: stronger feedback for shoving all in
            if (mySeat != null && raiseAmount >= mySeat.chips)
                HapticsManager.Instance?.TriggerHaptic(global::LorlaVo.Haptics.HapticIntensity.Heavy);
            else
                HapticsManager.Instance?.TriggerHaptic(global::LorlaVo.Haptics.HapticIntensity.Medium);
            
            webSocketClient.SendAction(action, raiseAmount);
            isMyTurn = false;
            HideActionUI();
        }
        
        /// <summary>
        /// Called when sit out button is clicked.
        /// Handles three states: sitting out (click to sit in), waiting to sit in (click to cancel), or active (click to sit out).
        /// </summary>
        private void OnSitOutClicked()
        {
            if (webSocketClient == null)
            {
                Log.W("[PokerActionUIController] SitOut blocked - no websocket");
                return;
            }
            
            bool isSittingOut = gameStateManager?.AmISittingOut ?? false;
            
            // Clicking while sitting out, or while waiting to sit in, sends a sit-in request. The
            // button then stays locked on "WAITING" until a server message updates it through
            // UpdateSitOutButtonState.
            if (isSittingOut || isWaitingToSitIn)
            {
                // Transition to PENDING state: "WAITING" until server confirms
                ShowPendingState("WAITING");
                webSocketClient.SendSitOutToggle(false);
            }
            else
            {
                // Transition to PENDING state: "SAT OUT" until server confirms
                isPendingSitOut = true;
                ShowPendingState("SAT OUT");
                
                // If it's currently my turn, hide the buttons immediately
                if (isMyTurn && bettingButtonsContainer != null)
                {
                    bettingButtonsContainer.SetActive(false);
                }
                
                webSocketClient.SendSitOutToggle(true);
                
                // We don't set isWaitingToSitIn here; we wait for HandleSitOutSuccess.
            }
        }
        
        /// <summary>
        /// Show pending state (button text and disabled interactability).
        /// </summary>
        private void ShowPendingState(string text)
        {
            if (sitOutLabel != null)
                sitOutLabel.text = text;
            
            if (sitOutButton != null)
                sitOutButton.interactable = false;
        }
        
        /// <summary>
        /// Called when add chips button is clicked.
        /// Shows the add chips overlay UI.
        /// </summary>
        private void OnAddChipsClicked()
        {
            ShowAddChipsOverlay();
        }
        
        /// <summary>
        /// Show add chips overlay UI.
        /// </summary>
        public void ShowAddChipsOverlay()
        {
            // Instantiate overlay prefab on demand
            if (addChipsOverlayInstance == null && addChipsOverlayPrefab != null)
            {
                // The nearest parent Canvas is preferred. The scene-wide search is only a
                // fallback.
                Canvas parentCanvas = GetComponentInParent<Canvas>();
                if (parentCanvas == null)
                    parentCanvas = FindObjectOfType<Canvas>();
                
                if (parentCanvas != null)
                {
                    GameObject overlayInstance = Instantiate(addChipsOverlayPrefab, parentCanvas.transform);
                    addChipsOverlayInstance = overlayInstance.GetComponent<AddChipsOverlayController>();
                    
                    if (addChipsOverlayInstance != null)
                    {
                        // Ensure the overlay has a proper canvas
                        Canvas overlayCanvas = overlayInstance.GetComponent<Canvas>();
                        if (overlayCanvas == null)
                        {
                            overlayCanvas = overlayInstance.AddComponent<Canvas>();
                        }
                        overlayCanvas.overrideSorting = true;
                        overlayCanvas.sortingOrder = 10; // High priority
                        
                        // Ensure raycaster exists
                        if (overlayInstance.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null)
                        {
                            overlayInstance.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                        }
                        
                        addChipsOverlayInstance.Initialize(webSocketClient, gameStateManager);
                    }
                    else
                    {
                        // A prefab without the controller is destroyed, and the reference stays
                        // null, so the next click tries again.
                        Log.E("[PokerActionUIController] AddChipsOverlayController component not found on prefab!");
                        Destroy(overlayInstance);
                        return;
                    }
                }
                else
                {
                    Log.E("[PokerActionUIController] No Canvas found to parent overlay!");
                    return;
                }
            }
            
            if (addChipsOverlayInstance != null)
            {
                addChipsOverlayInstance.Show();
            }
        }
        
        /// <summary>
        /// Update button states based on available actions.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool hasFold = validActions.Contains("fold");
            
            if (foldButton != null)
                foldButton.interactable = hasFold;

            // Static text now, no dynamic swapping needed for Fold
            if (foldLabel != null) foldLabel.text = "FOLD";
            
            bool hasCheck = validActions.Contains("check");
            bool hasCall = validActions.Contains("call");
            
            if (checkCallButton != null)
                checkCallButton.interactable = hasCheck || hasCall;
            
            // Handle Check/Call label swapping
            if (checkCallLabel != null)
            {
                if (hasCheck)
                    checkCallLabel.text = "CHECK";
                else if (hasCall)
                    checkCallLabel.text = $"<size=20>CALL</size>\n<size=16>{FormatChips(callAmount)}</size>";
                else
                    checkCallLabel.text = "---";
            }
            
            // Server safeguard: if minBet > maxBet, the betting round is effectively over
            if (minRaise > maxRaise)
            {
                validActions.Remove("bet");
                validActions.Remove("raise");
                minRaise = maxRaise;
            }
            
            // These flags must be computed after the min/max safeguard above, because that block
            // can remove "bet" and "raise" from validActions.
            canBet = validActions.Contains("bet");
            canRaise = validActions.Contains("raise");
            canAllIn = validActions.Contains("all_in");
            
            if (raiseButton != null)
                raiseButton.interactable = canBet || canRaise || canAllIn;
            
            bool showBetControl = canBet || canRaise || canAllIn;
            if (betControlPanel != null)
                betControlPanel.SetActive(showBetControl);
            
            if (showBetControl && betSlider != null)
            {
                long potSize = gameStateManager?.CurrentTableState.currentPot ?? 0;
                // The fallback blinds 5 and 10 are used only when there is no game state manager.
                long smallBlind = gameStateManager?.CurrentTableState.config.smallBlind ?? 5;
                long bigBlind = gameStateManager?.CurrentTableState.config.bigBlind ?? 10;
                var mySeat = gameStateManager?.GetMySeatState();
                // With no seat state, maxRaise stands in for the stack size, so the slider treats
                // the largest legal bet as everything the player holds.
                long playerChips = mySeat?.chips ?? maxRaise;
                
                // Calculate the to-call amount for preflop multiplier display
                long toCallAmount = callAmount + (mySeat?.currentBet ?? 0);
                bool isPreflop = (gameStateManager?.CurrentTableState.gamePhase ?? "") == "preflop";
                
                // Configure bet slider
                betSlider.SetLimits(minRaise, maxRaise, potSize, smallBlind, playerChips, bigBlind, isPreflop, callAmount, toCallAmount);
                
                // Update currentBetAmount from slider
                currentBetAmount = betSlider.CurrentValue;
            }
            else
            {
                // Reset bet amount when slider not shown
                currentBetAmount = maxRaise;
            }
            
            // Update labels with current values
            UpdateRaiseButtonLabel();
        }
        
        /// <summary>
        /// Update raise button label based on current action and bet amount.
        /// Uses currentBetAmount which is synchronized with the bet slider.
        /// </summary>
        private void UpdateRaiseButtonLabel()
        {
            if (raiseLabel == null) return;
            
            // Check if this is an all-in raise
            var mySeat = gameStateManager?.GetMySeatState();
            // The label says ALL IN either when the chosen amount covers the whole stack or when
            // all-in is the only aggressive action left. Example: with 500 chips and the slider at
            // 500, the label reads ALL IN 500 even though canRaise is true.
            if ((mySeat != null && currentBetAmount >= mySeat.chips) || (!canBet && !canRaise && canAllIn))
            {
                raiseLabel.text = $"<size=20>ALL IN</size>\n<size=16>{FormatChips(currentBetAmount)}</size>";
                return;
            }
            
            if (canBet)
            {
                raiseLabel.text = $"<size=20>BET</size>\n<size=16>{FormatChips(currentBetAmount)}</size>";
            }
            else if (canRaise)
            {
                raiseLabel.text = $"<size=20>RAISE TO</size>\n<size=16>{FormatChips(currentBetAmount)}</size>";
            }
            else
            {
                raiseLabel.text = "---";
            }
        }
        
        /// <summary>
        /// Show the action UI.
        /// </summary>
        private void ShowActionUI()
        {
            // Activate the action panel first
            if (actionPanel != null)
            {
                actionPanel.SetActive(true);
            }
            
            if (actionPanelCanvasGroup != null)
            {
                actionPanelCanvasGroup.alpha = 1f;
                actionPanelCanvasGroup.interactable = true;
                actionPanelCanvasGroup.blocksRaycasts = true;
            }
            
            // Show betting buttons container
            if (bettingButtonsContainer != null)
            {
                bettingButtonsContainer.SetActive(true);
            }
        }
        
        public void ResetActionState()
        {
            // This clears the local turn and sit state and refreshes the sit-out label from the
            // server's sitting-out flag alone.
            isMyTurn = false;
            isPendingSitOut = false;
            isWaitingToSitIn = false;
            HideActionUI();
            UpdateSitOutButtonState();
        }
        
        /// <summary>
        /// Hide the action UI.
        /// </summary>
        private void HideActionUI()
        {
            // Hide betting buttons container
            if (bettingButtonsContainer != null)
            {
                bettingButtonsContainer.SetActive(false);
            }
            
            if (betControlPanel != null)
                betControlPanel.SetActive(false);
        }
        
        /// <summary>
        /// Format chips for display.
        /// </summary>
        private string FormatChips(long chips)
        {
            // Formatting is passed on to the shared number formatter with an argument of 4.
            return UtilitiesManager.FormatNumber(chips, 4);
        }
        
        /// <summary>
        /// Update sit out button state based on whether player is sitting out or waiting to sit in.
        /// </summary>
        private void UpdateSitOutButtonState()
        {
            if (sitOutLabel == null) return;
            
            bool isSittingOut = gameStateManager?.AmISittingOut ?? false;
            
            // Pending sit-out takes priority over the other states, then waiting, then the
            // server's sit-out flag. The button stays disabled while either local pending flag is
            // set.
            if (isPendingSitOut)
            {
                sitOutLabel.text = "SAT OUT";
            }
            else if (isWaitingToSitIn)
            {
                sitOutLabel.text = "WAITING";
            }
            else if (isSittingOut)
            {
                sitOutLabel.text = "SIT IN";
            }
            else
            {
                sitOutLabel.text = "SIT OUT";
            }
            
            if (sitOutButton != null)
                sitOutButton.interactable = !isPendingSitOut && !isWaitingToSitIn;
        }
        
        /// <summary>
        /// Initialize sit out button state.
        /// Called when player joins table or when data is refreshed.
        /// </summary>
        public void InitializeSitOutState()
        {
            // Joining a table clears both local pending flags, so the label follows only the
            // server's sitting-out flag.
            isWaitingToSitIn = false; // Reset waiting state
            isPendingSitOut = false; // Reset pending state
            UpdateSitOutButtonState();
        }
        
        /// <summary>
        /// Check if it's currently this player's turn.
        /// </summary>
        public bool IsMyTurn => isMyTurn;
        
        /// <summary>
        /// Get the current call amount.
        /// </summary>
        public long GetCallAmount() => callAmount;
        
        /// <summary>
        /// Get the minimum raise amount.
        /// </summary>
        public long GetMinRaise() => minRaise;
        
        /// <summary>
        /// Get the maximum raise amount.
        /// </summary>
        public long GetMaxRaise() => maxRaise;
        
        /// <summary>
        /// Check if player is currently sitting out.
        /// </summary>
        public bool IsSittingOut => gameStateManager?.AmISittingOut ?? false;
        
        /// <summary>
        /// Check if player is waiting to sit in (will sit in next hand).
        /// </summary>
        public bool IsWaitingToSitIn => isWaitingToSitIn;
    }
}
