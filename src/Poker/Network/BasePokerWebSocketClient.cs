using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.Network
{
    /// <summary>
    /// Base class for poker WebSocket clients.
    /// Contains all shared message types, subscription management, and action timeout logic.
    /// </summary>
    public abstract class BasePokerWebSocketClient
    {
        /// <summary>
        /// WebSocket manager for communication.
        /// </summary>
        protected WebSocketManager webSocketManager;

        /// <summary>
        /// Tracks pending actions for timeout detection (5 seconds).
        /// Key: messageId, Value: PendingAction struct.
        /// </summary>
        private Dictionary<string, PendingAction> pendingActions = new Dictionary<string, PendingAction>();

        /// <summary>
        /// Action timeout duration in seconds. Actions not acknowledged within this period
        /// raise the action timeout event.
        /// </summary>
        protected const float ACTION_TIMEOUT_SECONDS = 5.0f;

        /// <summary>
        /// Reference to running timeout check coroutine.
        /// </summary>
        private Coroutine timeoutCheckCoroutine;

        /// <summary>
        /// Current table ID for filtering messages. Prevents stale messages from incorrect tables
        /// being processed. Set by derived classes when joining connected tables.
        /// </summary>
        public string CurrentTableId { get; set; }

        /// <summary>
        /// Structure to track pending player actions.
        /// </summary>
        private struct PendingAction
        {
            public string MessageId;
            public string Action;
            public long Amount;
            public float SentTime;
        }

        // ========================================
        // EVENTS - Shared across all poker game types
        // ========================================

        // Card and betting events
        public UnityEvent<HoleCardsDealtMessage> OnHoleCardsDealt = new UnityEvent<HoleCardsDealtMessage>();
        public UnityEvent<CommunityCardsDealtMessage> OnCommunityCardsDealt = new UnityEvent<CommunityCardsDealtMessage>();
        public UnityEvent<BettingRoundStartedMessage> OnBettingRoundStarted = new UnityEvent<BettingRoundStartedMessage>();
        public UnityEvent<ActionTimerStartedMessage> OnActionTimerStarted = new UnityEvent<ActionTimerStartedMessage>();
        public UnityEvent<PlayerActionMessage> OnPlayerAction = new UnityEvent<PlayerActionMessage>();
        public UnityEvent<BettingRoundEndedMessage> OnBettingRoundEnded = new UnityEvent<BettingRoundEndedMessage>();
        public UnityEvent<YourTurnMessage> OnYourTurn = new UnityEvent<YourTurnMessage>();

        // Showdown events
        public UnityEvent<ShowdownStartedMessage> OnShowdownStarted = new UnityEvent<ShowdownStartedMessage>();
        public UnityEvent<ShowdownCardsRevealedMessage> OnShowdownCardsRevealed = new UnityEvent<ShowdownCardsRevealedMessage>();
        public UnityEvent<AllInCardsRevealedMessage> OnAllInCardsRevealed = new UnityEvent<AllInCardsRevealedMessage>();
        public UnityEvent<WinProbabilitiesUpdatedMessage> OnWinProbabilitiesUpdated = new UnityEvent<WinProbabilitiesUpdatedMessage>();
        public UnityEvent<ShowOrMuckPromptMessage> OnShowOrMuckPrompt = new UnityEvent<ShowOrMuckPromptMessage>();
        public UnityEvent<ShowdownPlayerRevealedMessage> OnShowdownPlayerRevealed = new UnityEvent<ShowdownPlayerRevealedMessage>();
        public UnityEvent<ShowdownPlayerMuckedMessage> OnShowdownPlayerMucked = new UnityEvent<ShowdownPlayerMuckedMessage>();
        public UnityEvent<PotAwardedMessage> OnPotAwarded = new UnityEvent<PotAwardedMessage>();
        public UnityEvent<HandEndedMessage> OnHandEnded = new UnityEvent<HandEndedMessage>();

        // State events
        public UnityEvent<TableStateMessage> OnTableState = new UnityEvent<TableStateMessage>();
        public UnityEvent<HandStrengthInfo> OnHandStrengthUpdate = new UnityEvent<HandStrengthInfo>();

        // Sit-out events
        public UnityEvent<SitOutSuccessMessage> OnSitOutSuccess = new UnityEvent<SitOutSuccessMessage>();
        public UnityEvent<PlayerSitOutChangedMessage> OnPlayerSitOutChanged = new UnityEvent<PlayerSitOutChangedMessage>();

        // Error and connection events
        public UnityEvent<ErrorMessage> OnError = new UnityEvent<ErrorMessage>();
        public UnityEvent OnConnected = new UnityEvent();
        public UnityEvent OnDisconnected = new UnityEvent();
        public UnityEvent<ActionTimeoutEvent> OnActionTimeout = new UnityEvent<ActionTimeoutEvent>();

        // ========================================
        // INITIALIZATION AND SETUP
        // ========================================

        /// <summary>
        /// Constructor - initializes client with WebSocketManager reference.
        /// Subscribes to WebSocket data_received event and routes poker messages.
        /// </summary>
        protected BasePokerWebSocketClient(WebSocketManager wsManager)
        {
            // Store the manager before subscribing; SubscribeToMessages reads this field and only
            // logs and returns when it is null, leaving the client deaf to every message.
            webSocketManager = wsManager;
            // Subscription happens in the base constructor, so a subclass's constructor body runs
            // after listeners are attached; any message delivered during construction would be
            // routed before subclass fields set there exist.
            SubscribeToMessages();
        }

        /// <summary>
        /// Subscribes to WebSocketManager message events for poker game.
        /// </summary>
        private void SubscribeToMessages()
        {
            if (webSocketManager == null)
            {
                Log.E($"[{GetClientName()}] WebSocketManager is null!");
                return;
            }

            // These three listeners must be removed in Dispose with the same method groups, or the
            // manager keeps this client alive and keeps routing into it.
            webSocketManager.data_received.AddListener(OnWebSocketMessageReceived);
            webSocketManager.connected.AddListener(HandleConnected);
            webSocketManager.connection_closed.AddListener(HandleDisconnected);
        }

        // ========================================
        // CONNECTION HANDLING
        // ========================================

        /// <summary>
        /// Handles WebSocket connection established.
        /// Invokes OnConnected event for game-specific initialization.
        /// </summary>
        private void HandleConnected()
        {
            OnConnected?.Invoke();
        }

        /// <summary>
        /// Handles WebSocket connection closed.
        /// Invokes OnDisconnected event for game-specific cleanup.
        /// </summary>
        private void HandleDisconnected()
        {
            OnDisconnected?.Invoke();
        }

        // ========================================
        // MESSAGE ROUTING AND HANDLING
        // ========================================

        /// <summary>
        /// Called when WebSocketManager receives any message from the network.
        /// Deserializes to WebSocketMessage protocol first, evaluates whether it's relevant,
        /// then routes to appropriate event based on message type.
        /// </summary>
        private void OnWebSocketMessageReceived(string rawMessage)
        {
            // Every failure in parsing or routing, including exceptions thrown by event listeners,
            // is caught here and logged with the raw text, so one bad message never stops later
            // ones.
            try
            {
                // Parse standard WebSocketMessage format
                WebSocketMessage message = JsonConvert.DeserializeObject<WebSocketMessage>(rawMessage);
                // Messages without a type cannot be routed and are dropped silently, with no log
                // entry.
                if (message == null || string.IsNullOrEmpty(message.type))
                {
                    return; // Not a poker message
                }

                // Evaluate if this message is relevant to this handler
                // (subclasses can override IsRelevantMessage for game-specific filtering)
                if (!IsRelevantMessage(message.type))
                {
                    // Relevance is checked before the table filter, so messages meant for other
                    // clients on the same socket are dropped without a wrong-table warning.
                    return; // Not relevant to this game type
                }

                // Check if message is from the current table (prevent stale messages from wrong tables)
                // Filter by table ID if both CurrentTableId is set AND message has a tableId
                if (!string.IsNullOrEmpty(CurrentTableId) && !string.IsNullOrEmpty(message.tableId) &&
                    message.tableId != CurrentTableId)
                {
                    // Only a mismatch between two non-empty ids drops a message; when
                    // CurrentTableId is unset or the message has no tableId, the message always
                    // passes.
                    Log.W($"[{GetClientName()}] Dropped {message.type} from wrong table {message.tableId} (expected {CurrentTableId})");
                    return; // Message is from a different table - ignore it
                }

                // Route to appropriate handler based on message type
                JToken dataToken = message.data ?? JValue.CreateNull();
                RouteMessage(message.type, dataToken);
            }
            catch (Exception ex)
            {
                Log.E($"[{GetClientName()}] Error processing message: {ex.Message}\n{rawMessage}");
            }
        }

        /// <summary>
        /// Determines if a message type should be handled by this client.
        /// Base implementation recognizes all shared poker message types.
        /// Subclasses can override to add game-specific message types.
        /// </summary>
        protected bool IsSharedPokerMessage(string type)
        {
            // Any type added to RouteMessage must also be listed here, or IsRelevantMessage
            // rejects it before routing. hand_starting, dealer_button_moved, blinds_posted and
            // action_moved are listed here but routed only by a subclass.
            return type switch
            {
                "hole_cards_dealt" or
                "community_cards_dealt" or
                "betting_round_started" or
                "action_timer_started" or
                "player_action" or
                "betting_round_ended" or
                "your_turn" or
                "showdown_started" or
                "showdown_cards_revealed" or
                "all_in_cards_revealed" or
                "win_probabilities_updated" or
                "show_or_muck_prompt" or
                "showdown_player_revealed" or
                "showdown_player_mucked" or
                "pot_awarded" or
                "hand_ended" or
                "table_state" or
                "game_state" or
                "hand_strength_update" or
                "sit_out_success" or
                "player_sit_out_changed" or
                "error" or
                "hand_starting" or
                "dealer_button_moved" or
                "blinds_posted" or
                "action_moved" => true,
                _ => false
            };
        }

        /// <summary>
        /// Determines if a message type should be handled by this specific client.
        /// Base implementation delegates to IsSharedPokerMessage, which recognizes all shared poker message types.
        /// Subclasses override to add game-specific messages.
        /// </summary>
        /// <param name="type">Message type from JSON payload</param>
        /// <returns>True if this client should handle the message</returns>
        protected virtual bool IsRelevantMessage(string type)
        {
            // Subclasses that override this should call base first so the shared types stay
            // accepted.
            return IsSharedPokerMessage(type);
        }

        /// <summary>
        /// Routes parsed message to appropriate event based on message type.
        /// Handles all shared poker messages plus virtual method for child class overrides.
        /// </summary>
        protected virtual void RouteMessage(string messageType, JToken dataToken)
        {
            // table_state and game_state both raise OnTableState with the same payload type.
            switch (messageType)
            {
                // Card and betting messages
                case "hole_cards_dealt":
                    ParseAndInvoke(dataToken, OnHoleCardsDealt);
                    break;

                case "community_cards_dealt":
                    ParseAndInvoke(dataToken, OnCommunityCardsDealt);
                    break;

                case "betting_round_started":
                    ParseAndInvoke(dataToken, OnBettingRoundStarted);
                    break;

                case "action_timer_started":
                    ParseAndInvoke(dataToken, OnActionTimerStarted);
                    break;

                case "player_action":
                    // player_action is the only message that clears a pending action; no other
                    // reply stops the timeout.
                    ParseAcknowledgeAndInvoke(dataToken, OnPlayerAction);
                    break;

                case "betting_round_ended":
                    ParseAndInvoke(dataToken, OnBettingRoundEnded);
                    break;

                case "your_turn":
                    ParseAndInvoke(dataToken, OnYourTurn);
                    break;

                // Showdown messages
                case "showdown_started":
                    ParseAndInvoke(dataToken, OnShowdownStarted);
                    break;

                case "showdown_cards_revealed":
                    ParseAndInvoke(dataToken, OnShowdownCardsRevealed);
                    break;

                case "all_in_cards_revealed":
                    ParseAndInvoke(dataToken, OnAllInCardsRevealed);
                    break;

                case "win_probabilities_updated":
                    ParseAndInvoke(dataToken, OnWinProbabilitiesUpdated);
                    break;

                case "show_or_muck_prompt":
                    ParseAndInvoke(dataToken, OnShowOrMuckPrompt);
                    break;

                case "showdown_player_revealed":
                    ParseAndInvoke(dataToken, OnShowdownPlayerRevealed);
                    break;

                case "showdown_player_mucked":
                    ParseAndInvoke(dataToken, OnShowdownPlayerMucked);
                    break;

                case "pot_awarded":
                    ParseAndInvoke(dataToken, OnPotAwarded);
                    break;

                case "hand_ended":
                    ParseAndInvoke(dataToken, OnHandEnded);
                    break;

                // State messages
                case "table_state":
                case "game_state":
                    // Both state message names share one event, so listeners cannot tell which
                    // name arrived.
                    ParseAndInvoke(dataToken, OnTableState);
                    break;

                case "hand_strength_update":
                    ParseAndInvoke(dataToken, OnHandStrengthUpdate);
                    break;

                // Sit-out messages
                case "sit_out_success":
                    ParseAndInvoke(dataToken, OnSitOutSuccess);
                    break;

                case "player_sit_out_changed":
                    ParseAndInvoke(dataToken, OnPlayerSitOutChanged);
                    break;

                // Error and structural messages
                case "error":
                    ParseAndInvoke(dataToken, OnError);
                    break;

                default:
                    // Delegate non-shared messages to subclasses for game-specific handling
                    // (e.g., PokerWebSocketClient handles hand_starting, table_joined, etc.)
                    RouteGameSpecificMessage(messageType, dataToken);
                    break;
            }
        }

        /// <summary>
        /// Virtual method for subclasses to handle game-specific message types.
        /// Called for message types not handled in the shared switch statement.
        /// </summary>
        protected abstract void RouteGameSpecificMessage(string messageType, JToken dataToken);

        /// <summary>
        /// Gets the client name for logging purposes.
        /// Subclasses override to provide specific game client name.
        /// </summary>
        protected abstract string GetClientName();

        /// <summary>
        /// Safely deserializes message payload and invokes the appropriate event.
        /// Logs errors for debugging failed parses.
        /// </summary>
        protected void ParseAndInvoke<T>(JToken token, UnityEvent<T> unityEvent)
        {
            try
            {
                // A JSON null token converts to default(T), so listeners may receive null for
                // reference types or zeroed values for structs.
                T parsedData = token.ToObject<T>();
                unityEvent?.Invoke(parsedData);
            }
            catch (Exception ex)
            {
                // A failed parse logs and returns without invoking the event, so listeners never
                // see partial data.
                Log.E($"[{GetClientName()}] Error parsing {typeof(T).Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Safely deserializes message payload, acknowledges action to server, and invokes event.
        /// Used for player_action message type.
        /// </summary>
        protected void ParseAcknowledgeAndInvoke<T>(JToken token, UnityEvent<T> unityEvent)
        {
            try
            {
                // Extract messageId from the message payload
                var messageIdToken = token["messageId"];
                // The acknowledgement runs before parsing, so a payload that fails to convert
                // still clears its pending action and cannot also raise a timeout.
                string messageId = messageIdToken?.ToString();

                // Acknowledge the action to stop timeout
                if (!string.IsNullOrEmpty(messageId))
                {
                    // Ids not in the pending set, such as other players' actions, are ignored by
                    // AcknowledgeAction.
                    AcknowledgeAction(messageId);
                }

                // Parse the payload and notify listeners
                T parsedData = token.ToObject<T>();
                unityEvent?.Invoke(parsedData);
            }
            catch (Exception ex)
            {
                Log.E($"[{GetClientName()}] Error parsing {typeof(T).Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a player action to the server and tracks it until the server acknowledges it.
        /// Unacknowledged actions raise OnActionTimeout after the timeout period.
        /// </summary>
        public void SendAction(string action, long amount = 0)
        {
            // Generate unique messageId for tracking acknowledgement
            string messageId = Guid.NewGuid().ToString();

            // Track pending action for timeout detection
            pendingActions[messageId] = new PendingAction
            {
                MessageId = messageId,
                Action = action,
                Amount = amount,
                SentTime = UnityEngine.Time.realtimeSinceStartup
            };

            // Start timeout check coroutine if not already running
            if (timeoutCheckCoroutine == null && CoroutineRunner.Instance != null)
            {
                // The coroutine is started only when none is running and a runner exists; without
                // a runner, actions are tracked but never time out.
                timeoutCheckCoroutine = CoroutineRunner.Instance.StartCoroutine(CheckActionTimeouts());
            }

            // Send to server
            var actionData = new
            {
                action = action,
                amount = amount,
                messageId = messageId
            };
            // The action is tracked before sending, so a timeout is still raised when the manager
            // is null and nothing was sent.
            webSocketManager?.SendMessage("player_action", actionData);
        }

        /// <summary>
        /// Sends a sit-out toggle request to the server.
        /// Server processes the action and responds with sit_out_success or error.
        /// </summary>
        public void SendSitOutToggle(bool sitOut)
        {
            var sitOutData = new
            {
                sitOut = sitOut
            };
            webSocketManager?.SendMessage("sit_out_toggle", sitOutData);
        }

        /// <summary>
        /// Sends a frontend analytics event to the server.
        /// Used for tracking user interactions and game state.
        /// </summary>
        public void SendFrontendEvent(string eventName, Dictionary<string, object> eventData = null)
        {
            var analyticsData = new
            {
                eventName = eventName,
                eventData = eventData ?? new Dictionary<string, object>()
            };
            webSocketManager?.SendMessage("frontend_event", analyticsData);
        }

        /// <summary>
        /// Acknowledges an action response from the server.
        /// Removes the pending action from timeout tracking.
        /// </summary>
        private void AcknowledgeAction(string messageId)
        {
            // Removing an unknown id is a no-op, so duplicate acknowledgements are harmless.
            if (string.IsNullOrEmpty(messageId)) return;

            if (pendingActions.ContainsKey(messageId))
            {
                pendingActions.Remove(messageId);
            }
        }

        /// <summary>
        /// Coroutine that checks for action timeouts every 500ms.
        /// On timeout, raises OnActionTimeout and stops tracking the action.
        /// </summary>
        private System.Collections.IEnumerator CheckActionTimeouts()
        {
            // The loop exits once nothing is pending, and the next SendAction starts a fresh
            // coroutine.
            while (pendingActions.Count > 0)
            {
                // Real time is used, so the timeout keeps running while Time.timeScale is zero.
                float currentTime = UnityEngine.Time.realtimeSinceStartup;
                // Ids are collected first because removing entries from the dictionary while
                // enumerating it would throw.
                List<string> timedOutActions = new List<string>();

                // Check all pending actions for timeout
                foreach (var kvp in pendingActions)
                {
                    // With 0.5 s checks, an action is reported between about 5.0 and 5.5 seconds
                    // after sending; for example, an action sent at 10.2 s is reported at the
                    // first check after 15.2 s.
                    if (currentTime - kvp.Value.SentTime > ACTION_TIMEOUT_SECONDS)
                    {
                        timedOutActions.Add(kvp.Key);
                    }
                }

                // Handle timeouts
                foreach (string messageId in timedOutActions)
                {
                    // The entry is read before removal so the event can carry the original action
                    // and amount.
                    PendingAction timeoutAction = pendingActions[messageId];

                    Log.W($"[{GetClientName()}] Action timeout: {timeoutAction.Action} messageId={messageId}");

                    // Invoke error event to notify player
                    OnActionTimeout?.Invoke(new ActionTimeoutEvent
                    {
                        MessageId = messageId,
                        Action = timeoutAction.Action,
                        Amount = timeoutAction.Amount,
                        TimeoutSeconds = ACTION_TIMEOUT_SECONDS
                    });

                    // Remove from pending
                    pendingActions.Remove(messageId);
                }

                // Check again in 500ms
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }

            // Stop timeout checking when no pending actions
            timeoutCheckCoroutine = null;
        }

        // ========================================
        // CLEANUP AND DISPOSAL
        // ========================================

        /// <summary>
        /// Cleanup when client is destroyed.
        /// Unsubscribes from all events and clears listeners.
        /// </summary>
        public virtual void Dispose()
        {
            // Unsubscribe from WebSocket events
            if (webSocketManager != null)
            {
                webSocketManager.data_received.RemoveListener(OnWebSocketMessageReceived);
                webSocketManager.connected.RemoveListener(HandleConnected);
                webSocketManager.connection_closed.RemoveListener(HandleDisconnected);
            }

            // Stop timeout check coroutine
            if (timeoutCheckCoroutine != null && CoroutineRunner.Instance != null)
            {
                // Stop the coroutine before clearing pending actions; otherwise it would see an
                // empty set, exit, and reset the field itself.
                CoroutineRunner.Instance.StopCoroutine(timeoutCheckCoroutine);
                timeoutCheckCoroutine = null;
            }

            // Clear pending actions
            pendingActions.Clear();

            // Remove all event listeners
            OnHoleCardsDealt?.RemoveAllListeners();
            OnCommunityCardsDealt?.RemoveAllListeners();
            OnBettingRoundStarted?.RemoveAllListeners();
            OnActionTimerStarted?.RemoveAllListeners();
            OnPlayerAction?.RemoveAllListeners();
            OnBettingRoundEnded?.RemoveAllListeners();
            OnYourTurn?.RemoveAllListeners();
            OnShowdownStarted?.RemoveAllListeners();
            OnShowdownCardsRevealed?.RemoveAllListeners();
            OnAllInCardsRevealed?.RemoveAllListeners();
            OnWinProbabilitiesUpdated?.RemoveAllListeners();
            OnShowOrMuckPrompt?.RemoveAllListeners();
            OnShowdownPlayerRevealed?.RemoveAllListeners();
            OnShowdownPlayerMucked?.RemoveAllListeners();
            OnPotAwarded?.RemoveAllListeners();
            OnHandEnded?.RemoveAllListeners();
            OnTableState?.RemoveAllListeners();
            OnHandStrengthUpdate?.RemoveAllListeners();
            OnSitOutSuccess?.RemoveAllListeners();
            OnPlayerSitOutChanged?.RemoveAllListeners();
            OnError?.RemoveAllListeners();
            // Connection listeners are cleared too, so a disposed client raises nothing even if
            // the manager still fires.
            OnConnected?.RemoveAllListeners();
            OnDisconnected?.RemoveAllListeners();
            OnActionTimeout?.RemoveAllListeners();
        }
    }
}
