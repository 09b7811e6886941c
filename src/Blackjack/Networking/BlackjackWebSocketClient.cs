/*
 * Turns raw WebSocket text into typed blackjack events, and turns game actions into outgoing
 * blackjack messages. Every incoming string from the shared WebSocketManager is read as a
 * type-and-data wrapper. Types that start with "blackjack_" go to one parser per type, which
 * converts the data to its message class and raises the matching public event. Plain "error"
 * messages are forwarded only when their context is blackjack. The constructor subscribes and
 * Dispose unsubscribes, so each client should be disposed before it is dropped.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.Blackjack.Data;
using System.Collections.Generic;
using System.Linq;

namespace LorlaVo.Blackjack.Networking
{
    /// <summary>
    /// Blackjack-specific WebSocket client layer
    /// Handles blackjack message types and provides typed interface for blackjack events
    /// </summary>
    public class BlackjackWebSocketClient
    {
        /// <summary>
        /// Set once by the constructor and used by all three paths: subscribing to incoming data,
        /// sending outgoing messages, and unsubscribing in Dispose.
        /// </summary>
        private WebSocketManager webSocketManager;

        // Public events for blackjack messages
        public UnityEvent<BlackjackGameStartedMessage> OnGameStarted = new UnityEvent<BlackjackGameStartedMessage>();
        /// <summary>
        /// Each of these events is raised only by its own parser below, with the payload converted
        /// to that message class. Listeners run inside OnWebSocketMessageReceived, before the next
        /// incoming message is routed.
        /// </summary>
        public UnityEvent<BlackjackHandActivatedMessage> OnHandActivated = new UnityEvent<BlackjackHandActivatedMessage>();
        public UnityEvent<BlackjackHandDeactivatedMessage> OnHandDeactivated = new UnityEvent<BlackjackHandDeactivatedMessage>();
        public UnityEvent<BlackjackMultiHandDealtMessage> OnMultiHandDealt = new UnityEvent<BlackjackMultiHandDealtMessage>();
        public UnityEvent<BlackjackCardDealtMessage> OnCardDealt = new UnityEvent<BlackjackCardDealtMessage>();
        public UnityEvent<BlackjackPlayerTurnMessage> OnPlayerTurn = new UnityEvent<BlackjackPlayerTurnMessage>();
        public UnityEvent<BlackjackDoubledMessage> OnDoubled = new UnityEvent<BlackjackDoubledMessage>();
        public UnityEvent<BlackjackSplitCompleteMessage> OnSplitComplete = new UnityEvent<BlackjackSplitCompleteMessage>();
        public UnityEvent<BlackjackHandStoodMessage> OnHandStood = new UnityEvent<BlackjackHandStoodMessage>();
        public UnityEvent<BlackjackDealerTurnMessage> OnDealerTurn = new UnityEvent<BlackjackDealerTurnMessage>();
        public UnityEvent<BlackjackDealerHitMessage> OnDealerHit = new UnityEvent<BlackjackDealerHitMessage>();
        public UnityEvent<BlackjackHandResultMessage> OnHandResult = new UnityEvent<BlackjackHandResultMessage>();
        public UnityEvent<BlackjackRoundCompleteMessage> OnRoundComplete = new UnityEvent<BlackjackRoundCompleteMessage>();
        public UnityEvent<BlackjackReadyForNextMessage> OnReadyForNext = new UnityEvent<BlackjackReadyForNextMessage>();
        public UnityEvent<BlackjackStreakUpdatedMessage> OnStreakUpdated = new UnityEvent<BlackjackStreakUpdatedMessage>();
        public UnityEvent<BlackjackSessionResumedMessage> OnSessionResumed = new UnityEvent<BlackjackSessionResumedMessage>();
        public UnityEvent<BlackjackSessionExpiredMessage> OnSessionExpired = new UnityEvent<BlackjackSessionExpiredMessage>();
        public UnityEvent<BlackjackGameEndedMessage> OnGameEnded = new UnityEvent<BlackjackGameEndedMessage>();
        
        // Error and connection events
        public UnityEvent OnConnected = new UnityEvent();
        public UnityEvent OnDisconnected = new UnityEvent();
        /// <summary>
        /// Raised only by OnServerErrorReceived, with either the server's text or a generic
        /// fallback. A blackjack payload that fails to convert is logged and does not raise this
        /// event.
        /// </summary>
        public UnityEvent<string> OnError = new UnityEvent<string>();

        /// <summary>
        /// The field must be assigned before SubscribeToMessages runs, because that method checks
        /// it for null and registers on it.
        /// </summary>
        public BlackjackWebSocketClient(WebSocketManager wsManager)
        {
            // With a null manager the client still constructs, but it only logs once and never
            // receives anything.
            webSocketManager = wsManager;
            SubscribeToMessages();
        }

        /// <summary>
        /// Subscribe to WebSocket messages and filter for blackjack-related ones
        /// </summary>
        private void SubscribeToMessages()
        {
            // A null check here means a missing manager produces a logged error rather than an
            // exception thrown from the constructor.
            if (webSocketManager == null)
            {
                Log.E("[BlackjackWebSocketClient] WebSocketManager is null!");
                return;
            }

            // Subscribe to data received
            // WebSocketManager.data_received is a UnityEvent<string>, which provides the raw message string
            webSocketManager.data_received.AddListener(OnWebSocketMessageReceived);
        }

        /// <summary>
        /// Handle incoming WebSocket messages (raw JSON string)
        /// </summary>
        private void OnWebSocketMessageReceived(string rawMessage)
        {
            // Any exception from parsing the wrapper or from routing is logged along with the raw
            // text and then swallowed. One malformed message therefore does not stop later
            // messages from being handled.
            try
            {
                // Parse the outer wrapper to get type and data
                var wrapper = JsonConvert.DeserializeObject<WebSocketMessage>(rawMessage);
                // An empty input, the literal JSON null, or a wrapper without a type field all end
                // here silently, with nothing logged.
                if (wrapper == null || string.IsNullOrEmpty(wrapper.type))
                    return;

                // Filter for blackjack messages
                if (!wrapper.type.StartsWith("blackjack_"))
                {
                    // Check for generic server error messages with blackjack context
                    if (wrapper.type == "error")
                    {
                        // Non-blackjack error messages still reach this check.
                        // OnServerErrorReceived decides by the payload's context whether the error
                        // concerns blackjack.
                        OnServerErrorReceived(wrapper.data);
                    }
                    // Any other type without the prefix, such as "chat_message", is ignored so
                    // that other listeners on the same manager can handle it.
                    return; // Not a blackjack message, let other systems handle it
                }

                // Extract data from wrapper
                var dataToken = wrapper.data ?? JValue.CreateNull();

                // Route to appropriate handler based on message type
                switch (wrapper.type)
                {
                    // Because of the fallback just above, an absent data field reaches the
                    // handlers as a JSON null token rather than a C# null. ToObject is then called
                    // on a token and does not fail with a null reference.
                    case "blackjack_game_started":
                        OnGameStartedReceived(dataToken);
                        break;

                    case "blackjack_hand_activated":
                        OnHandActivatedReceived(dataToken);
                        break;

                    case "blackjack_hand_deactivated":
                        OnHandDeactivatedReceived(dataToken);
                        break;

                    case "blackjack_multi_hand_dealt":
                        OnMultiHandDealtReceived(dataToken);
                        break;

                    case "blackjack_card_dealt":
                        OnCardDealtReceived(dataToken);
                        break;

                    case "blackjack_player_turn":
                        OnPlayerTurnReceived(dataToken);
                        break;

                    case "blackjack_doubled":
                        OnDoubledReceived(dataToken);
                        break;

                    case "blackjack_split_complete":
                        OnSplitCompleteReceived(dataToken);
                        break;

                    case "blackjack_hand_stood":
                        OnHandStoodReceived(dataToken);
                        break;

                    case "blackjack_dealer_turn":
                        OnDealerTurnReceived(dataToken);
                        break;

                    case "blackjack_dealer_hit":
                        OnDealerHitReceived(dataToken);
                        break;

                    case "blackjack_hand_result":
                        OnHandResultReceived(dataToken);
                        break;

                    case "blackjack_round_complete":
                        OnRoundCompleteReceived(dataToken);
                        break;

                    case "blackjack_ready_for_next":
                        OnReadyForNextReceived(dataToken);
                        break;

                    case "blackjack_streak_updated":
                        OnStreakUpdatedReceived(dataToken);
                        break;

                    case "blackjack_session_resumed":
                        OnSessionResumedReceived(dataToken);
                        break;

                    case "blackjack_session_expired":
                        OnSessionExpiredReceived(dataToken);
                        break;

                    case "blackjack_game_ended":
                        OnGameEndedReceived(dataToken);
                        break;

                    // A type that has the prefix but no case here, for example
                    // "blackjack_insurance", is only warned about and raises no event. A new
                    // server message needs both a case and a parser.
                    default:
                        Log.W($"[BlackjackWebSocketClient] Unhandled message type: {wrapper.type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The raw text is included so that a wrapper which does not parse can be inspected
                // from the log.
                Log.E($"[BlackjackWebSocketClient] Error processing message: {ex.Message}\n{rawMessage}");
            }
        }

        /// <summary>
        /// Parse server error messages and forward blackjack-relevant context.
        /// </summary>
        private void OnServerErrorReceived(JToken dataToken)
        {
            // Reading keys from a token that is not an object can throw, so this method has its
            // own guard and never lets an error escape into the router.
            try
            {
                // Both null-conditional steps make a null payload or a missing key yield null, and
                // null fails the comparison. A payload like {"context":"lobby","error":"x"} is
                // therefore dropped here.
                string context = dataToken?["context"]?.ToString();
                if (context != "blackjack")
                {
                    return;
                }

                // An error key that is missing or empty falls back to the generic text, so OnError
                // always receives a non-empty string.
                string errorMessage = dataToken?["error"]?.ToString();
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = "Something went wrong. Please try again.";
                }

                Log.E($"[BlackjackWebSocketClient] Server error: {errorMessage}");
                OnError?.Invoke(errorMessage);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing server error: {ex.Message}");
            }
        }
        
        #region Message Parsers

        /// <summary>
        /// Every parser follows the same two steps: convert the whole data token to the message
        /// class, then raise the event. A conversion failure is logged with the short type name,
        /// and in that case the event is not raised for that message.
        /// </summary>
        private void OnGameStartedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackGameStartedMessage>();
                OnGameStarted?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing game_started: {ex.Message}");
            }
        }

        private void OnHandActivatedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackHandActivatedMessage>();
                OnHandActivated?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing hand_activated: {ex.Message}");
            }
        }

        private void OnMultiHandDealtReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackMultiHandDealtMessage>();
                OnMultiHandDealt?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing multi_hand_dealt: {ex.Message}");
            }
        }

        private void OnCardDealtReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackCardDealtMessage>();
                OnCardDealt?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing card_dealt: {ex.Message}");
            }
        }

        private void OnPlayerTurnReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackPlayerTurnMessage>();
                OnPlayerTurn?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing player_turn: {ex.Message}");
            }
        }

        private void OnRoundCompleteReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackRoundCompleteMessage>();
                OnRoundComplete?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing round_complete: {ex.Message}");
            }
        }

        private void OnHandDeactivatedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackHandDeactivatedMessage>();
                OnHandDeactivated?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing hand_deactivated: {ex.Message}");
            }
        }

        private void OnDoubledReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackDoubledMessage>();
                OnDoubled?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing doubled: {ex.Message}");
            }
        }

        private void OnSplitCompleteReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackSplitCompleteMessage>();
                OnSplitComplete?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing split_complete: {ex.Message}");
            }
        }

        private void OnHandStoodReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackHandStoodMessage>();
                OnHandStood?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing hand_stood: {ex.Message}");
            }
        }

        private void OnDealerTurnReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackDealerTurnMessage>();
                OnDealerTurn?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing dealer_turn: {ex.Message}");
            }
        }

        private void OnDealerHitReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackDealerHitMessage>();
                OnDealerHit?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing dealer_hit: {ex.Message}");
            }
        }

        private void OnHandResultReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackHandResultMessage>();
                OnHandResult?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing hand_result: {ex.Message}");
            }
        }

        private void OnReadyForNextReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackReadyForNextMessage>();
                OnReadyForNext?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing ready_for_next: {ex.Message}");
            }
        }

        private void OnStreakUpdatedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackStreakUpdatedMessage>();
                OnStreakUpdated?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing streak_updated: {ex.Message}");
            }
        }

        private void OnSessionResumedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackSessionResumedMessage>();
                OnSessionResumed?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing session_resumed: {ex.Message}");
            }
        }

        private void OnSessionExpiredReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackSessionExpiredMessage>();
                OnSessionExpired?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing session_expired: {ex.Message}");
            }
        }

        private void OnGameEndedReceived(JToken dataToken)
        {
            try
            {
                var message = dataToken.ToObject<BlackjackGameEndedMessage>();
                OnGameEnded?.Invoke(message);
            }
            catch (Exception ex)
            {
                Log.E($"[BlackjackWebSocketClient] Error parsing game_ended: {ex.Message}");
            }
        }

        #endregion

        #region Outgoing Messages

        /// <summary>
        /// Send start game message
        /// </summary>
        public void SendStartGame(long balance, int tableId = 0)
        {
            // Get all platform-specific data from AmplitudeManager
            var platformData = AmplitudeManager.Instance?.GetPlatformData();
            
            // The property names of the anonymous object become the JSON field names, so their
            // snake_case spelling is part of the protocol. When AmplitudeManager has no instance,
            // platformData is null and is still included as platform_up. If no tableId is given,
            // it defaults to 0.
            var payload = new
            {
                balance = balance,
                table_id = tableId,
                platform_up = platformData
            };
            // Outgoing type names use the same "blackjack_" prefix that incoming routing filters
            // on.
            webSocketManager.SendMessage("blackjack_start_game", payload);
        }

        /// <summary>
        /// Send resume session message (reconnection)
        /// </summary>
        public void SendResumeSession(object savedState)
        {
            // savedState is passed through unchanged, so its shape is whatever the caller stored,
            // typically earlier server state.
            var payload = new
            {
                state = savedState
            };
            webSocketManager.SendMessage("blackjack_resume_session", payload);
        }

        /// <summary>
        /// Send activate hand message
        /// </summary>
        public void SendActivateHand(int handIndex)
        {
            // The index is sent without any range check, so validating it is left to the receiver.
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_activate_hand", payload);
        }

        /// <summary>
        /// Send deactivate hand message
        /// </summary>
        public void SendDeactivateHand(int handIndex)
        {
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_deactivate_hand", payload);
        }

        /// <summary>
        /// Send place multi-hand bets message
        /// </summary>
        public void SendPlaceBets(List<HandBet> bets)
        {
            // The list is placed under "bets" as given, so each HandBet is serialized with its own
            // members. Note that the wire type is "blackjack_place_multi_bet".
            var payload = new
            {
                bets = bets
            };
            webSocketManager.SendMessage("blackjack_place_multi_bet", payload);
        }

        /// <summary>
        /// Send hit action for a specific hand
        /// </summary>
        public void SendHit(int handIndex)
        {
            // Hit, stand, double and split all send the same one-field payload, hand_index. They
            // differ only in the message type.
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_hit", payload);
        }

        /// <summary>
        /// Send stand action for a specific hand
        /// </summary>
        public void SendStand(int handIndex)
        {
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_stand", payload);
        }

        /// <summary>
        /// Send double down action for a specific hand
        /// </summary>
        public void SendDouble(int handIndex)
        {
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_double", payload);
        }

        /// <summary>
        /// Send split action for a specific hand
        /// </summary>
        public void SendSplit(int handIndex)
        {
            var payload = new
            {
                hand_index = handIndex
            };
            webSocketManager.SendMessage("blackjack_split", payload);
        }

        /// <summary>
        /// Send request for current multi-hand game state
        /// </summary>
        public void SendGetState()
        {
            // An empty anonymous object is sent so the message still carries a data object rather
            // than null.
            var payload = new { };
            webSocketManager.SendMessage("blackjack_get_state", payload);
        }
        
        /// <summary>
        /// Send message to backend that player has exited the game
        /// This allows backend to save balance and end the game session gracefully
        /// </summary>
        public void SendEndGame()
        {
            // This is the only outgoing message here that tells the backend the player left, so
            // callers should send it before disposing the client.
            var payload = new { };
            webSocketManager.SendMessage("blackjack_end_game", payload);
        }
        
        #endregion

        /// <summary>
        /// Cleanup when client is destroyed
        /// </summary>
        public void Dispose()
        {
            // RemoveListener matches the same method on this instance that the constructor added.
            // The manager therefore stops calling into this client even if other listeners remain
            // registered.
            if (webSocketManager != null)
            {
                // Unsubscribe from WebSocket
                webSocketManager.data_received.RemoveListener(OnWebSocketMessageReceived);
            }

            // Clear all event subscribers
            OnGameStarted?.RemoveAllListeners();
            // Clearing the subscribers releases any objects whose listeners were registered on
            // these events, so they are no longer held by this client.
            OnHandActivated?.RemoveAllListeners();
            OnMultiHandDealt?.RemoveAllListeners();
            OnCardDealt?.RemoveAllListeners();
            OnPlayerTurn?.RemoveAllListeners();
            OnHandResult?.RemoveAllListeners();
            OnRoundComplete?.RemoveAllListeners();
            OnHandDeactivated?.RemoveAllListeners();
            OnDoubled?.RemoveAllListeners();
            OnSplitComplete?.RemoveAllListeners();
            OnHandStood?.RemoveAllListeners();
            OnDealerTurn?.RemoveAllListeners();
            OnDealerHit?.RemoveAllListeners();
            OnReadyForNext?.RemoveAllListeners();
            OnStreakUpdated?.RemoveAllListeners();
            OnSessionResumed?.RemoveAllListeners();
            OnSessionExpired?.RemoveAllListeners();
            OnGameEnded?.RemoveAllListeners();
        }

        /// <summary>
        /// Outer wrapper of an incoming WebSocket message
        /// </summary>
        [Serializable]
        private class WebSocketMessage
        {
            /// <summary>
            /// The routing key. It is compared by exact string, and its prefix decides whether the
            /// message is handled at all.
            /// </summary>
            public string type;
            /// <summary>
            /// The data is kept as a raw token so it can be converted to the right message class
            /// only after the type is known.
            /// </summary>
            public JToken data;
        }
    }
}
