using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Controls the action buttons UI for the local player's turn in SNG.
    /// Manages visibility and state of Fold, Check/Call, Raise buttons.
    /// </summary>
    public class SNGActionUIController : MonoBehaviour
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
        
        [Header("Betting Buttons Container")]
        [SerializeField] private GameObject bettingButtonsContainer;
        
        [Header("Show/Muck Buttons")]
        [SerializeField] private Button showButton;
        [SerializeField] private Button muckButton;
        [SerializeField] private TextMeshProUGUI showLabel;
        [SerializeField] private TextMeshProUGUI muckLabel;
        [SerializeField] private GameObject showMuckContainer;
        
        [Header("Sit Out Control")]
        [SerializeField] private Button sitOutButton;
        [SerializeField] private TextMeshProUGUI sitOutLabel;
        
        // References
        private SNGWebSocketClient webSocketClient;
        private SNGGameStateManager gameStateManager;
        
        // State
        private List<string> validActions = new List<string>();
        private bool isMyTurn;
        private long callAmount;
        private long minRaise;
        private long maxRaise;
        private bool isInitialized;
        private bool canBet;
        private bool canRaise;
        private bool canAllIn;
        private long currentBetAmount;
        private bool isWaitingToSitIn; // True when I want to rejoin next hand

        private bool isPendingSitOut; // True when I clicked sit out but waiting for server response

        private bool isSubscribed;
        
        #region Initialization
        
        public void Initialize(SNGWebSocketClient wsClient, SNGGameStateManager stateManager)
        {
            webSocketClient = wsClient;
            gameStateManager = stateManager;
            
            SetupButtonListeners();
            SetupBetSliderListener();

            // Keep action panel container always active
            // (betting/show-muck containers handle their own visibility)
            if (actionPanel != null)
            {
                // The outer panel stays active so the sit-out button is always reachable. Only the
                // inner containers are toggled.
                actionPanel.SetActive(true);
            }
            
            if (actionPanelCanvasGroup != null)
            {
                // Keep CanvasGroup always visible
                actionPanelCanvasGroup.alpha = 1f;
                actionPanelCanvasGroup.interactable = true;
                actionPanelCanvasGroup.blocksRaycasts = true;
            }

            // Hide betting and show/muck containers initially - no action UI until it's our turn
            HideActionUI();
            
            isInitialized = true;
            
            // Subscribe to controller lifetime, not panel visibility.
            SubscribeToEvents();

            UpdateSitOutButtonState();
        }
        
        private void SetupBetSliderListener()
        {
            if (betSlider != null)
            {
                betSlider.OnValueChanged += HandleBetSliderValueChanged;
            }
        }
        
        private void RemoveBetSliderListener()
        {
            if (betSlider != null)
            {
                betSlider.OnValueChanged -= HandleBetSliderValueChanged;
            }
        }

        private void OnEnable()
        {
            if (isInitialized)
            {
                SubscribeToEvents();
            }
        }
        
        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }
        
        private void OnDestroy()
        {
            UnsubscribeFromEvents();
            // Button and slider listeners are removed only on destroy. They stay attached while
            // the object is merely disabled, and only the external events are dropped in
            // OnDisable.
            RemoveButtonListeners();
            RemoveBetSliderListener();
        }
        
        private void SetupButtonListeners()
        {
            if (foldButton != null)
                foldButton.onClick.AddListener(OnFoldClicked);
            
            if (checkCallButton != null)
                checkCallButton.onClick.AddListener(OnCheckCallClicked);
            
            if (raiseButton != null)
                raiseButton.onClick.AddListener(OnRaiseClicked);
            
            if (showButton != null)
                showButton.onClick.AddListener(OnShowClicked);
            
            if (muckButton != null)
                muckButton.onClick.AddListener(OnMuckClicked);
            
            if (sitOutButton != null)
                sitOutButton.onClick.AddListener(OnSitOutClicked);
            
            // Hide show/muck container initially
            if (showMuckContainer != null)
                showMuckContainer.SetActive(false);
        }
        
        private void RemoveButtonListeners()
        {
            if (foldButton != null)
                foldButton.onClick.RemoveListener(OnFoldClicked);
            
            if (checkCallButton != null)
                checkCallButton.onClick.RemoveListener(OnCheckCallClicked);
            
            if (raiseButton != null)
                raiseButton.onClick.RemoveListener(OnRaiseClicked);
            
            if (showButton != null)
                showButton.onClick.RemoveListener(OnShowClicked);
            
            if (muckButton != null)
                muckButton.onClick.RemoveListener(OnMuckClicked);
            
            if (sitOutButton != null)
                sitOutButton.onClick.RemoveListener(OnSitOutClicked);
        }
        
        private void SubscribeToEvents()
        {
            // Initialize and OnEnable both call this, and the flag keeps handlers from being
            // attached twice. OnEnable does nothing before Initialize, because the references
            // would still be null.
            if (isSubscribed)
                return;

            // The flag is set even when EventBus.Instance is null, so a later call will not retry
            // the event bus subscription.
            isSubscribed = true;

            var eventBus = EventBus.Instance;
            if (eventBus != null)
            {
                eventBus.OnPlayerTurnStarted += HandlePlayerTurnStarted;
                eventBus.OnPlayerTurnEnded += HandlePlayerTurnEnded;
                eventBus.OnPlayerActionTaken += HandlePlayerAction;
                eventBus.OnHandEnded += HandleHandEnded;
                eventBus.OnHandStarted += HandleHandStarted;
                eventBus.OnShowOrMuckPrompt += HandleShowOrMuckPrompt;
            }

            if (gameStateManager != null)
            {
                gameStateManager.OnMyTurnStarted += HandleMyTurnStarted;
                gameStateManager.OnMyTurnEnded += HandleMyTurnEnded;
            }

            if (webSocketClient != null)
            {
                webSocketClient.OnSitOutSuccess.AddListener(HandleSitOutSuccess);
                webSocketClient.OnPlayerSitOutChanged.AddListener(HandlePlayerSitOutChanged);
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            }
        }
        
        private void UnsubscribeFromEvents()
        {
            if (!isSubscribed)
                return;

            isSubscribed = false;

            var eventBus = EventBus.Instance;
            if (eventBus != null)
            {
                eventBus.OnPlayerTurnStarted -= HandlePlayerTurnStarted;
                eventBus.OnPlayerTurnEnded -= HandlePlayerTurnEnded;
                eventBus.OnPlayerActionTaken -= HandlePlayerAction;
                eventBus.OnHandEnded -= HandleHandEnded;
                eventBus.OnHandStarted -= HandleHandStarted;
                eventBus.OnShowOrMuckPrompt -= HandleShowOrMuckPrompt;
            }

            if (gameStateManager != null)
            {
                gameStateManager.OnMyTurnStarted -= HandleMyTurnStarted;
                gameStateManager.OnMyTurnEnded -= HandleMyTurnEnded;
            }

            if (webSocketClient != null)
            {
                webSocketClient.OnSitOutSuccess.RemoveListener(HandleSitOutSuccess);
                webSocketClient.OnPlayerSitOutChanged.RemoveListener(HandlePlayerSitOutChanged);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
            }
        }
        
        #endregion
        
        #region Event Handlers

        private void HandlePlayerTurnStarted(string playerId, int seatIndex)
        {
            // This is handled via gameStateManager.OnMyTurnStarted for local player
        }
        
        private void HandlePlayerTurnEnded(string playerId, int seatIndex)
        {
            // Turn ended for someone - if it was us, we already hid the UI
        }
        
        private void HandlePlayerAction(string playerId, string action, long amount, int seatIndex)
        {
            // Our own action, once seen from the server, also ends the turn locally. This covers
            // actions not made through these buttons.
            if (gameStateManager != null && playerId == gameStateManager.MyPlayerId)
            {
                isMyTurn = false;
                HideActionUI();
            }
        }
        
        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            isMyTurn = false;
            HideActionUI();
            HideShowMuckUI();
        }
        
        private void HandleShowOrMuckPrompt(PokerShowOrMuckPromptEvent evt)
        {
            // Hide betting buttons container when show/muck prompt arrives
            if (bettingButtonsContainer != null)
            {
                // A show/muck prompt replaces the betting buttons. This does not clear isMyTurn,
                // so the click guards still depend on later turn-end events.
                bettingButtonsContainer.SetActive(false);
            }

            if (showMuckContainer != null)
            {
                showMuckContainer.SetActive(true);
            }
        }
        
        private void HideShowMuckUI()
        {
            if (showMuckContainer != null)
            {
                showMuckContainer.SetActive(false);
            }
        }

        
        private void HandleMyTurnStarted(TurnOptions options)
        {
            // Authoritative turn start from server.
            // If the server says it's our turn, any local pending/waiting states 
            // from a previous client session or race condition are no longer valid.
            if (isPendingSitOut || isWaitingToSitIn)
            {
                // Any turn from the server overrides local sit-out intent, so both flags are
                // dropped before the buttons are shown.
                Log.W("[SNGActionUIController] Server says my turn but had pending UI state. Clearing pending states.");
                isPendingSitOut = false;
                isWaitingToSitIn = false;
                UpdateSitOutButtonState();
            }

            isMyTurn = true;
            // A null action list becomes empty, which leaves fold, check/call and raise all
            // non-interactable.
            validActions = options.validActions ?? new List<string>();
            callAmount = options.callAmount;
            minRaise = options.minBet;
            maxRaise = options.maxBet;
            
            ShowActionUI();
            UpdateButtonStates();
        }
        
        private void HandleMyTurnEnded()
        {
            isMyTurn = false;
            HideActionUI();
        }

        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            if (gameStateManager != null)
            {
                bool amOut = gameStateManager.AmISittingOut;
                // WAITING is cleared at hand start only if the manager reports us as no longer
                // sitting out. Otherwise it carries over to the next hand.
                if (isWaitingToSitIn && !amOut)
                {
                    // We are now IN after being WAITING.
                    isWaitingToSitIn = false;
                }
                
                // A pending sit-out never survives a hand start, whether or not the server applied
                // it.
                if (isPendingSitOut)
                {
                    // No local interpretation! If the server ever starts a hand and it returns us as IN, 
                    // we clear the "pending" state and trust the server as master.
                    isPendingSitOut = false;
                }
                
                UpdateSitOutButtonState();
            }
        }
        
        #endregion
        
        #region Button Handlers
        
        private void HandleSitOutSuccess(SitOutSuccessMessage msg)
        {
            // Fallback for button update if event arrives
            if (gameStateManager != null && msg.seatIndex == gameStateManager.MySeatIndex)
            {
                // Server confirmed our sit-out change — clear pending state
                isPendingSitOut = false;
                // Confirmed sit-out ends any turn locally, so betting controls cannot be used
                // after the server benches us.
                if (msg.sittingOut)
                {
                    // We're sitting out now
                    isWaitingToSitIn = false;
                    isMyTurn = false;
                    HideActionUI();
                }
                else
                {
                    // Server confirmed sit-in (sittingOut==false).
                    // If a hand is active, don't show betting UI - isWaitingToSitIn
                    // must persist so betting controls stay hidden and the label
                    // shows "WAITING". Only clear it when the player is truly
                    // free (between hands).
                    if (gameStateManager.CurrentTableState.activeHand)
                    {
                        // A sit-in confirmed mid-hand keeps WAITING, which also keeps the sit-out
                        // button disabled until the next hand start clears it.
                        isWaitingToSitIn = true;
                    }
                    else
                    {
                        // Between hands, a confirmed sit-in clears WAITING at once and re-enables
                        // the button.
                        isWaitingToSitIn = false;
                    }
                }

                UpdateSitOutButtonState();
            }
        }

        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // Full reset of local UI state on reconnect to avoid "WAITING" bugs
            ResetActionState();
        }

        private void HandlePlayerSitOutChanged(PlayerSitOutChangedMessage msg)
        {
            if (gameStateManager != null && msg.seatIndex == gameStateManager.MySeatIndex)
            {
                // Server confirmed our sit-out change — clear pending state
                isPendingSitOut = false;
                if (msg.sittingOut)
                {
                    isWaitingToSitIn = false;
                    isMyTurn = false;
                    HideActionUI();
                }
                else
                {
                    // Server confirmed sit-in (sittingOut==false).
                    // If a hand is active, don't show betting UI - isWaitingToSitIn
                    // must persist so betting controls stay hidden and the label
                    // shows "WAITING". Only clear it when the player is truly
                    // free (between hands).
                    if (gameStateManager.CurrentTableState.activeHand)
                    {
                        // Same rule as the sit-out success handler: a sit-in during an active hand
                        // stays WAITING until the next hand start.
                        isWaitingToSitIn = true;
                    }
                    else
                    {
                        isWaitingToSitIn = false;
                    }
                }
                UpdateSitOutButtonState();
            }
        }

        private void OnShowClicked()
        {
            if (webSocketClient == null)
                return;
            
            // Show and muck are not gated on isMyTurn. They depend only on the prompt having made
            // the container visible.
            webSocketClient.SendAction("show", 0L);
            HideShowMuckUI();
        }
        
        private void OnMuckClicked()
        {
            if (webSocketClient == null)
                return;
            
            webSocketClient.SendAction("muck", 0L);
            HideShowMuckUI();
        }
        
        private void OnFoldClicked()
        {
            if (!isMyTurn || webSocketClient == null)
                return;
            
            webSocketClient.SendAction("fold", 0L);
            isMyTurn = false;
            HideActionUI();
        }
        
        private void OnCheckCallClicked()
        {
            if (!isMyTurn || webSocketClient == null)
                return;
            
            // A call amount of zero is always sent as a check, whatever the label shows.
            if (callAmount == 0)
            {
                webSocketClient.SendAction("check", 0L);
            }
            else
            {
                webSocketClient.SendAction("call", callAmount);
            }
            
            isMyTurn = false;
            HideActionUI();
        }
        
        private void OnRaiseClicked()
        {
            if (!isMyTurn || webSocketClient == null)
                return;
            
            // Use current slider value, or minimum if not set
            long raiseAmount = currentBetAmount > 0 ? currentBetAmount : minRaise;
            
            // Validate and clamp the amount
            if (raiseAmount < minRaise)
            {
                // currentBetAmount is reset to minRaise on every turn start, so the minimum is
                // used only when the slider never reported a value above zero.
                Log.W($"[SNGActionUIController] Raise amount {raiseAmount} below minimum {minRaise}, clamping up");
                raiseAmount = minRaise;
            }
            // A maxRaise of 0 is treated as no upper bound, so only the lower clamp applies then.
            if (raiseAmount > maxRaise && maxRaise > 0)
            {
                Log.W($"[SNGActionUIController] Raise amount {raiseAmount} above maximum {maxRaise}, clamping down");
                raiseAmount = maxRaise;
            }
            
            // Determine action type based on valid actions
            string action = canBet ? "bet" : (!canRaise && canAllIn ? "all_in" : "raise");
            
            // Send to server
            webSocketClient.SendAction(action, raiseAmount);
            
            isMyTurn = false;
            HideActionUI();
        }
        
        private void OnSitOutClicked()
        {
            if (webSocketClient == null) 
            {
                Log.W("[SNGActionUIController] SitOut blocked - no websocket");
                return;
            }

            // If currently sitting out OR if already waiting to sit in, clicking intent to join.
            if ((gameStateManager?.AmISittingOut ?? false) || isWaitingToSitIn)
            {
                // Intent: Cancel sit-out or leave WAITING state
                ShowSitOutPendingState("WAITING");
                // The sit-in path sets the label and disables the button but leaves
                // isWaitingToSitIn unchanged. The flag is set only when the server's reply
                // arrives.
                webSocketClient.SendSitOutToggle(false);
                return;
            }
            
            // Intent: Go to "SAT OUT"
            isPendingSitOut = true;
            // The button stays disabled until a server reply or a hand start calls
            // UpdateSitOutButtonState.
            ShowSitOutPendingState("SAT OUT");
            
            // If it's currently our turn, hide the actions immediately for responsiveness
            // but the server will enforce it's actually folded/waiting.
            if (isMyTurn && bettingButtonsContainer != null)
            {
                // Only the container is hidden here, and isMyTurn stays true. The other action
                // handlers are still reachable until a turn-end or sit-out event arrives.
                bettingButtonsContainer.SetActive(false);
            }

            // Sent after the local state is updated, so a fast server reply finds isPendingSitOut
            // already set and clears it.
            webSocketClient.SendSitOutToggle(true);
        }
        
        /// <summary>
        /// Show a pending label and disable the sit-out button until the server responds.
        /// </summary>
        private void ShowSitOutPendingState(string text)
        {
            if (sitOutLabel != null)
            {
                sitOutLabel.text = text;
            }
            if (sitOutButton != null)
            {
                sitOutButton.interactable = false;
            }
        }
        
        /// <summary>
        /// Reset all internal action UI state (called when going between tables).
        /// </summary>
        public void ResetActionState()
        {
            // Clears local intent only. The label then follows the manager's sitting-out flag, and
            // the slider and button values are not touched.
            isMyTurn = false;
            isPendingSitOut = false;
            isWaitingToSitIn = false;
            HideActionUI();
            UpdateSitOutButtonState();
        }
        
        /// <summary>
        /// Initialize sit-out UI state from current game state.
        /// Called when switching tables to ensure UI reflects the player's actual state.
        /// </summary>
        public void InitializeSitOutState()
        {
            // Clear any pending sit-out/waiting states
            isWaitingToSitIn = false;
            // Unlike ResetActionState, this leaves isMyTurn and the betting UI as they are.
            isPendingSitOut = false;
            
            // Update UI to reflect current state
            UpdateSitOutButtonState();
        }
        
        #endregion
        
        #region UI Updates
        
        private void ShowActionUI()
        {
            // Show betting buttons container (Sit Out is always visible, other buttons controlled by isMyTurn)
            if (bettingButtonsContainer != null)
            {
                // This container holds fold, check/call and raise. The sit-out button sits outside
                // it and stays visible.
                bettingButtonsContainer.SetActive(true);
            }

            // Keep action panel CanvasGroup visible and interactive
            if (actionPanelCanvasGroup != null)
            {
                actionPanelCanvasGroup.alpha = 1f;
                actionPanelCanvasGroup.interactable = true;
                actionPanelCanvasGroup.blocksRaycasts = true;
            }
            
            // Show bet control panel if betting is possible
            if (betControlPanel != null)
            {
                // This local canBet shadows the field and also counts "all_in", so the slider
                // appears even when only an all-in is allowed.
                bool canBet = validActions.Contains("bet") || validActions.Contains("raise") || validActions.Contains("all_in");
                // The panel is shown whenever a bet, raise or all-in is allowed, and stays hidden
                // on check/call/fold-only turns.
                betControlPanel.SetActive(canBet);
                
                if (canBet && betSlider != null)
                {
                    // Pass all context values to slider for proper poker bet sizing
                    // Blinds come from the table config, with defaults if unavailable
                    long bb = gameStateManager?.CurrentTableState.config.bigBlind ?? 10;
                    long sb = gameStateManager?.CurrentTableState.config.smallBlind ?? 5;
                    long potSize = gameStateManager?.CurrentTableState.currentPot ?? 0;
                    PlayerSeatState mySeat = gameStateManager?.GetMySeatState();
                    // Without a seat state, the stack passed to the slider falls back to maxRaise.
                    long myStack = mySeat?.chips ?? maxRaise;
                    // The call target is the total bet to match this round. Calling 200 with 50
                    // already in gives 250.
                    long callBet = callAmount + (mySeat?.currentBet ?? 0);
                    // Preflop is detected only by the exact phase string "preflop"; a missing
                    // manager counts as not preflop.
                    bool isPreflop = (gameStateManager?.CurrentTableState.gamePhase ?? "") == "preflop";
                    
                    betSlider.SetLimits(minRaise, maxRaise, potSize, sb, myStack, bb, isPreflop, callAmount, callBet);
                    // The slider is reset to the minimum on each turn, so a value left from an
                    // earlier turn is not carried over.
                    betSlider.SetValue(minRaise, true);
                }
            }
        }
        
        /// <summary>
        /// Only the betting container and slider panel are hidden. The show/muck container and
        /// sit-out button are left as they are.
        /// </summary>
        private void HideActionUI()
        {
            // Hide betting buttons container (Sit Out remains visible)
            if (bettingButtonsContainer != null)
            {
                bettingButtonsContainer.SetActive(false);
            }

            // Always hide bet control panel when not in betting UI
            if (betControlPanel != null)
            {
                betControlPanel.SetActive(false);
            }
        }
        
        private void UpdateSitOutButtonState()
        {
            // With no label assigned, this returns early, and the button's interactable state is
            // not updated either.
            if (sitOutLabel == null) return;
            
            bool isSittingOut = gameStateManager?.AmISittingOut ?? false;
            
            // Determine display text
            if (isPendingSitOut)
            {
                // Waiting for server confirmation - show SAT OUT as pending
                sitOutLabel.text = "SAT OUT";
            }
            else if (isWaitingToSitIn)
            {
                // Currently sitting out but want to join next hand
                sitOutLabel.text = "WAITING";
            }
            else if (isSittingOut)
            {
                // Sitting out - show "SIT IN" to let player rejoin
                sitOutLabel.text = "SIT IN";
            }
            else
            {
                // Not sitting out - show "SIT OUT" (always visible)
                sitOutLabel.text = "SIT OUT";
            }
            
            // Sit Out button is enabled except while pending sit-out or waiting to sit in
            if (sitOutButton != null)
            {
                // The button is disabled in both pending states, so only a server event, hand
                // start or reset can re-enable it.
                sitOutButton.interactable = !isPendingSitOut && !isWaitingToSitIn;
            }
        }
        
        private void UpdateButtonStates()
        {
            // Fold button
            if (foldButton != null)
            {
                foldButton.interactable = validActions.Contains("fold");
            }
            
            // Check/Call button
            bool canCheck = validActions.Contains("check");
            bool canCall = validActions.Contains("call");
            
            if (checkCallButton != null)
            {
                checkCallButton.interactable = canCheck || canCall;
            }
            
            if (checkCallLabel != null)
            {
                if (canCheck)
                {
                    checkCallLabel.text = "CHECK";
                }
                else if (canCall)
                {
                    // The rich-text size tags put the amount on a smaller second line. A zero call
                    // amount shows a bare CALL.
                    checkCallLabel.text = callAmount > 0 ? $"<size=20>CALL</size>\n<size=16>{FormatChips(callAmount)}</size>" : "CALL";
                }
                else
                {
                    // Neither check nor call allowed: the button is already non-interactable
                    // above, and this label marks it.
                    checkCallLabel.text = "---";
                }
            }
            
            // Ensure constraints are consistent
            if (minRaise > maxRaise)
            {
                //可能是只有一个有效动作的情况，比如只能allin
                validActions.Remove("bet");
                validActions.Remove("raise"); 
                // When the server's minimum exceeds its maximum, a bet or raise cannot be sized,
                // so both are dropped and the minimum is pulled down to the maximum. For example,
                // minBet 400 and maxBet 250 leave minRaise at 250, and the raise button stays
                // usable only if "all_in" is still listed.
                minRaise = maxRaise; // allin的时候maxBet
            }
            
            // Determine what action button shows
            canBet = validActions.Contains("bet");
            canRaise = validActions.Contains("raise");
            canAllIn = validActions.Contains("all_in");
            
            if (raiseButton != null)
            {
                raiseButton.interactable = canBet || canRaise || canAllIn;
            }
            
            // Initialize to minimum bet
            currentBetAmount = minRaise;
            
            if (raiseLabel != null)
            {
                PlayerSeatState mySeatState = gameStateManager?.GetMySeatState();
                
                // The all-in test counts chips already committed this round. With 300 chips
                // behind, 100 already bet and minRaise 400, 400 >= 300 + 100, so the label reads
                // ALL IN instead of BET or RAISE.
                if (mySeatState != null && minRaise >= mySeatState.chips + mySeatState.currentBet)
                {
                    raiseLabel.text = "ALL IN";
                }
                else if (canBet)
                {
                    raiseLabel.text = $"<size=20>BET</size>\n<size=16>{FormatChips(minRaise)}</size>";    // 显示最小下注
                }
                else if (canRaise)
                {
                    raiseLabel.text = $"<size=20>RAISE</size>\n<size=16>{FormatChips(minRaise)}</size>";  // 显示最小加注
                }
                else if (canAllIn)
                {
                    raiseLabel.text = "ALL IN";
                }
                else
                {
                    raiseLabel.text = "RAISE";
                }
            }
        }
        
        private void HandleBetSliderValueChanged(long amount)
        {
            // Stored unclamped. OnRaiseClicked applies the min and max limits when the button is
            // pressed.
            currentBetAmount = amount;
            
            if (raiseLabel != null)
            {
                // Check if it's an all-in bet
                PlayerSeatState mySeatState = gameStateManager?.GetMySeatState();
                // Unlike the turn-start label, this test compares the slider amount with the chips
                // behind only. An amount of 300 with 300 chips shows ALL IN whatever is already
                // committed.
                if (mySeatState != null && amount >= mySeatState.chips)
                {
                    raiseLabel.text = "ALL IN";
                }
                else if (canBet)
                {
                    // canBet reflects the last UpdateButtonStates, so the label prefix stays
                    // consistent with the action OnRaiseClicked sends.
                    raiseLabel.text = $"<size=20>BET</size>\n<size=16>{FormatChips(amount)}</size>";
                }
                else
                {
                    raiseLabel.text = $"<size=20>RAISE</size>\n<size=16>{FormatChips(amount)}</size>";
                }
            }
        }
        
        /// <summary>
        /// The second argument is passed through to UtilitiesManager.FormatNumber as is.
        /// </summary>
        private string FormatChips(long chips)
        {
            // Use existing formatting utility
            return UtilitiesManager.FormatNumber(chips, 4);
        }
        
        #endregion
    }
}
