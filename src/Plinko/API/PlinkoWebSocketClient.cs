using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Events;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko.API
{
    /// <summary>
    /// Plinko-specific WebSocket client layer over the shared WebSocketManager.
    /// Sends the Plinko requests and raises one typed event per Plinko message.
    /// </summary>
    public class PlinkoWebSocketClient
    {
        /// <summary>
        /// All sends go through this manager. It is also the source of incoming raw messages.
        /// </summary>
        private WebSocketManager webSocketManager;

        // Every event is created at construction, so listeners can be added right away.
        public UnityEvent<PlinkoGameStartedMessage> OnGameStarted = new UnityEvent<PlinkoGameStartedMessage>();
        public UnityEvent<PlinkoBonusStartedMessage> OnBonusStarted = new UnityEvent<PlinkoBonusStartedMessage>();
        public UnityEvent<PlinkoBallOutcomeMessage> OnBallOutcome = new UnityEvent<PlinkoBallOutcomeMessage>();
        public UnityEvent<PlinkoBallValidatedMessage> OnBallValidated = new UnityEvent<PlinkoBallValidatedMessage>();
        public UnityEvent<PlinkoBonusTriggeredMessage> OnBonusTriggered = new UnityEvent<PlinkoBonusTriggeredMessage>();
        public UnityEvent<PlinkoBonusStatusMessage> OnBonusStatus = new UnityEvent<PlinkoBonusStatusMessage>();
        public UnityEvent<PlinkoSessionRestoredMessage> OnSessionRestored = new UnityEvent<PlinkoSessionRestoredMessage>();
        public UnityEvent<PlinkoErrorMessage> OnError = new UnityEvent<PlinkoErrorMessage>();

        public bool IsConnected => webSocketManager != null && webSocketManager.IsConnected;

        /// <summary>
        /// Subscription happens in the constructor. Dispose must be called to detach.
        /// </summary>
        public PlinkoWebSocketClient(WebSocketManager wsManager)
        {
            webSocketManager = wsManager;

            if (webSocketManager == null)
            {
                Log.E("[PlinkoWebSocketClient] WebSocketManager is null!");
                return;
            }

            webSocketManager.data_received.AddListener(OnWebSocketMessageReceived);
        }

        /// <summary>
        /// Handle incoming WebSocket messages (raw JSON string); only "plinko_" types are taken.
        /// </summary>
        private void OnWebSocketMessageReceived(string rawMessage)
        {
            try
            {
                var wrapper = JsonConvert.DeserializeObject<WebSocketMessage>(rawMessage);
                if (wrapper == null || string.IsNullOrEmpty(wrapper.type) || !wrapper.type.StartsWith("plinko_"))
                    return;

                var dataToken = wrapper.data ?? JValue.CreateNull();

                switch (wrapper.type)
                {
                    case "plinko_game_started":
                        Raise(OnGameStarted, dataToken, wrapper.type);
                        break;

                    case "plinko_bonus_started":
                        Raise(OnBonusStarted, dataToken, wrapper.type);
                        break;

                    case "plinko_ball_outcome":
                        Raise(OnBallOutcome, dataToken, wrapper.type);
                        break;

                    case "plinko_ball_validated":
                        Raise(OnBallValidated, dataToken, wrapper.type);
                        break;

                    case "plinko_bonus_triggered":
                        Raise(OnBonusTriggered, dataToken, wrapper.type);
                        break;

                    case "plinko_bonus_status":
                        Raise(OnBonusStatus, dataToken, wrapper.type);
                        break;

                    case "plinko_session_restored":
                        Raise(OnSessionRestored, dataToken, wrapper.type);
                        break;

                    case "plinko_error":
                        Raise(OnError, dataToken, wrapper.type);
                        break;

                    default:
                        Log.W($"[PlinkoWebSocketClient] Unhandled message type: {wrapper.type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.E($"[PlinkoWebSocketClient] Error processing message: {ex.Message}\n{rawMessage}");
            }
        }

        /// <summary>
        /// Parses one payload and raises its event; a malformed payload only drops that event.
        /// </summary>
        private static void Raise<T>(UnityEvent<T> evt, JToken dataToken, string type)
        {
            T message;
            try
            {
                message = dataToken.ToObject<T>();
            }
            catch (Exception ex)
            {
                Log.E($"[PlinkoWebSocketClient] Error parsing {type}: {ex.Message}");
                return;
            }

            evt?.Invoke(message);
        }

        #region Outgoing Messages

        public void SendStartGame(long betAmount, int ballCount)
        {
            var request = new PlinkoStartRequest
            {
                betAmount = betAmount,
                ballCount = ballCount,
                platform_data = AmplitudeManager.Instance?.GetPlatformData()
            };
            webSocketManager.SendMessage("plinko_start_game", request);
        }

        /// <summary>
        /// The bonus round is free; the server checks that the bonus is ready.
        /// </summary>
        public void SendBonusStart()
        {
            webSocketManager.SendMessage("plinko_bonus_start", new { });
        }

        /// <summary>
        /// Asks the server for the outcome of one ball dropped at a normalized position.
        /// </summary>
        public void SendDropBallPhase2(int ballIndex, float dropPosition)
        {
            var request = new PlinkoDropPhase2Request
            {
                ballIndex = ballIndex,
                dropPosition = dropPosition
            };
            webSocketManager.SendMessage("plinko_drop_ball", request);
        }

        /// <summary>
        /// Reports the slot a ball landed in, for the server to validate.
        /// </summary>
        public void SendBallResult(int ballIndex, int reportedSlot, PlinkoClientPhysicsData clientPhysicsData)
        {
            var request = new PlinkoResultRequest
            {
                ballIndex = ballIndex,
                reportedSlot = reportedSlot,
                clientPhysicsData = clientPhysicsData
            };
            webSocketManager.SendMessage("plinko_ball_result", request);
        }

        public void SendBonusCheck()
        {
            webSocketManager.SendMessage("plinko_bonus_check", new { });
        }

        public void SendSessionRestore(string sessionId)
        {
            var request = new PlinkoSessionRestoreRequest
            {
                sessionId = sessionId
            };
            webSocketManager.SendMessage("plinko_session_restore", request);
        }

        #endregion

        /// <summary>
        /// Detaches from the WebSocketManager and clears all event subscribers.
        /// </summary>
        public void Dispose()
        {
            if (webSocketManager != null)
            {
                webSocketManager.data_received.RemoveListener(OnWebSocketMessageReceived);
            }

            OnGameStarted?.RemoveAllListeners();
            OnBonusStarted?.RemoveAllListeners();
            OnBallOutcome?.RemoveAllListeners();
            OnBallValidated?.RemoveAllListeners();
            OnBonusTriggered?.RemoveAllListeners();
            OnBonusStatus?.RemoveAllListeners();
            OnSessionRestored?.RemoveAllListeners();
            OnError?.RemoveAllListeners();
        }

        /// <summary>
        /// Outer wrapper of an incoming WebSocket message
        /// </summary>
        [Serializable]
        private class WebSocketMessage
        {
            public string type;
            public JToken data;
        }
    }
}
