using UnityEngine.Events;
using Newtonsoft.Json.Linq;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.Network
{
    /// <summary>
    /// Handles poker-specific game messages received from the poker service via WebSocket.
    /// Manages message routing, JSON parsing, and table/player lifecycle events.
    /// Extends BasePokerWebSocketClient to share poker message handling across game types.
    /// </summary>
    public class PokerWebSocketClient : BasePokerWebSocketClient
    {
        // ========================================
        // TABLE AND PLAYER EVENTS (Texas Hold'em specific)
        // ========================================

        public UnityEvent<TableJoinedMessage> OnTableJoined = new UnityEvent<TableJoinedMessage>();
        public UnityEvent<TableLeftMessage> OnTableLeft = new UnityEvent<TableLeftMessage>();
        public UnityEvent<PlayerJoinedMessage> OnPlayerJoined = new UnityEvent<PlayerJoinedMessage>();
        public UnityEvent<PlayerLeftMessage> OnPlayerLeft = new UnityEvent<PlayerLeftMessage>();
        public UnityEvent<PlayerUnseatedMessage> OnPlayerUnseated = new UnityEvent<PlayerUnseatedMessage>();

        // Add-chips events
        public UnityEvent<AddChipsSuccessMessage> OnAddChipsSuccess = new UnityEvent<AddChipsSuccessMessage>();
        public UnityEvent<AddChipsQueuedMessage> OnAddChipsQueued = new UnityEvent<AddChipsQueuedMessage>();

        // Structural game events
        public UnityEvent<HandStartingMessage> OnHandStarting = new UnityEvent<HandStartingMessage>();
        public UnityEvent<DealerButtonMovedMessage> OnDealerButtonMoved = new UnityEvent<DealerButtonMovedMessage>();
        public UnityEvent<BlindsPostedMessage> OnBlindsPosted = new UnityEvent<BlindsPostedMessage>();
        public UnityEvent<ActionMovedMessage> OnActionMoved = new UnityEvent<ActionMovedMessage>();
        public UnityEvent<BustTimerStartedMessage> OnBustTimerStarted = new UnityEvent<BustTimerStartedMessage>();
        public UnityEvent<BustTimerClearedMessage> OnBustTimerCleared = new UnityEvent<BustTimerClearedMessage>();

        // ========================================
        // INITIALIZATION AND SETUP
        // ========================================

        /// <summary>
        /// Constructor - initializes client with WebSocketManager reference.
        /// Subscribes to WebSocket data_received event and routes poker messages.
        /// </summary>
        public PokerWebSocketClient(WebSocketManager wsManager) : base(wsManager)
        {
        }

        /// <summary>
        /// Gets the client name for logging purposes.
        /// </summary>
        protected override string GetClientName()
        {
            // This name only prefixes log lines.
            return "PokerWebSocketClient";
        }

        /// <summary>
        /// Determines if a message type should be handled by this Texas Hold'em client.
        /// Extends shared poker messages with Texas Hold'em-specific messages.
        /// </summary>
        protected override bool IsRelevantMessage(string type)
        {
            // Shared types are accepted first; the switch below adds only the types routed in
            // RouteGameSpecificMessage.
            bool isBase = base.IsRelevantMessage(type);
            if (isBase) return true;

            // Each type here needs a matching case below, or it is accepted and then only logged
            // as unhandled.
            return type switch
            {
                "table_joined" or
                "table_left" or
                "player_joined" or
                "player_left" or
                "player_unseated" or
                "add_chips_success" or
                "add_chips_queued" or
                "bust_timer_started" or
                "bust_timer_cleared" => true,
                _ => false
            };
        }

        // ========================================
        // MESSAGE ROUTING
        // ========================================

        /// <summary>
        /// Routes poker-specific game messages using typed deserialization.
        /// Handles table and player lifecycle messages plus structural game events.
        /// </summary>
        protected override void RouteGameSpecificMessage(string messageType, JToken dataToken)
        {
            switch (messageType)
            {
                // Table and player lifecycle
                case "table_joined":
                    ParseAndInvoke(dataToken, OnTableJoined);
                    break;

                case "table_left":
                    ParseAndInvoke(dataToken, OnTableLeft);
                    break;

                case "player_joined":
                    ParseAndInvoke(dataToken, OnPlayerJoined);
                    break;

                case "player_left":
                    ParseAndInvoke(dataToken, OnPlayerLeft);
                    break;

                case "player_unseated":
                    ParseAndInvoke(dataToken, OnPlayerUnseated);
                    break;

                case "add_chips_success":
                    ParseAndInvoke(dataToken, OnAddChipsSuccess);
                    break;

                case "add_chips_queued":
                    ParseAndInvoke(dataToken, OnAddChipsQueued);
                    break;

                // Structural game events
                case "hand_starting":
                    ParseAndInvoke(dataToken, OnHandStarting);
                    break;

                case "dealer_button_moved":
                    ParseAndInvoke(dataToken, OnDealerButtonMoved);
                    break;

                case "blinds_posted":
                    ParseAndInvoke(dataToken, OnBlindsPosted);
                    break;

                case "action_moved":
                    ParseAndInvoke(dataToken, OnActionMoved);
                    break;

                case "bust_timer_started":
                    ParseAndInvoke(dataToken, OnBustTimerStarted);
                    break;

                case "bust_timer_cleared":
                    ParseAndInvoke(dataToken, OnBustTimerCleared);
                    break;

                default:
                    // Message type not handled by this client
                    Log.W($"[PokerWebSocketClient] Unhandled message type: {messageType}");
                    break;
            }
        }

        // ========================================
        // MESSAGE SENDING - TABLE MANAGEMENT
        // ========================================

        /// <summary>
        /// Sends a join table message to the poker service.
        /// Parameters match the join table message structure.
        /// </summary>
        public void SendJoinTable(int stakeLevel, long buyinAmount, string playerName, System.Collections.Generic.Dictionary<string, string> avatarData, System.Collections.Generic.Dictionary<string, object> platformData = null, string requestedTableId = null, string hostUserId = null)
        {
            var joinData = new
            {
                stakeLevel = stakeLevel,
                buyinAmount = buyinAmount,
                playerName = playerName,
                avatarData = avatarData,
                platformData = platformData ?? new System.Collections.Generic.Dictionary<string, object>(),
                requestedTableId = requestedTableId,
                hostUserId = hostUserId
            };

            // Unlike the base send methods, these calls have no null guard and throw if the
            // manager is null.
            webSocketManager.SendMessage("join_table", joinData);
        }

        /// <summary>
        /// Sends a leave table message to the poker service.
        /// </summary>
        public void SendLeaveTable(string reason = null)
        {
            if (string.IsNullOrEmpty(reason))
            {
                // An empty object is sent, with no null reason field, when no reason is given.
                webSocketManager.SendMessage("leave_table", new { });
            }
            else
            {
                var leaveData = new
                {
                    reason = reason
                };
                webSocketManager.SendMessage("leave_table", leaveData);
            }
        }

        /// <summary>
        /// Sends an add-chips request to the poker service.
        /// </summary>
        public void SendAddChips(long amount)
        {
            var addChipsData = new
            {
                amount = amount
            };
            // The amount is sent unchecked; any limits on the amount are up to the server, which
            // replies with add_chips_success or add_chips_queued.
            webSocketManager.SendMessage("add_chips", addChipsData);
        }

        // ========================================
        // MESSAGE SENDING - GAME STATE
        // ========================================

        /// <summary>
        /// Sends a request to get the current table state (for reconnection scenarios).
        /// </summary>
        public void SendGetTableState()
        {
            // The reply comes back as table_state or game_state and is raised through
            // OnTableState.
            webSocketManager.SendMessage("get_table_state", new { });
        }

        // ========================================
        // CLEANUP AND DISPOSAL
        // ========================================

        /// <summary>
        /// Explicit cleanup when client is destroyed.
        /// Unsubscribes from all events and clears listeners.
        /// </summary>
        public override void Dispose()
        {
            // Remove Texas Hold'em specific event listeners
            OnTableJoined?.RemoveAllListeners();
            OnTableLeft?.RemoveAllListeners();
            OnPlayerJoined?.RemoveAllListeners();
            OnPlayerLeft?.RemoveAllListeners();
            OnPlayerUnseated?.RemoveAllListeners();
            OnAddChipsSuccess?.RemoveAllListeners();
            OnAddChipsQueued?.RemoveAllListeners();
            OnHandStarting?.RemoveAllListeners();
            OnDealerButtonMoved?.RemoveAllListeners();
            OnBlindsPosted?.RemoveAllListeners();
            OnActionMoved?.RemoveAllListeners();
            OnBustTimerStarted?.RemoveAllListeners();
            OnBustTimerCleared?.RemoveAllListeners();

            // Call base class disposal
            base.Dispose();
        }
    }
}
