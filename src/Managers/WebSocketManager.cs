/*
 * Keeps one persistent WebSocket to the game server, authenticated with a bearer token, and turns
 * its callbacks into UnityEvents that game code subscribes to. ConnectAfterAuthentication stores
 * the token and runs Connect, which replaces any old socket, wires the four handlers and opens the
 * link; Update then pumps received frames so data_received fires on the main thread. Errors,
 * failed setup and abnormal closes schedule ReconnectAsync through Invoke with a capped
 * exponential delay, sharing one attempt counter that a successful open resets. Outgoing messages
 * are {type, data} JSON, and ParseV3Message splits incoming ones the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using NativeWebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// WebSocket manager for real-time poker game communication
    /// Handles connection lifecycle, message routing, and reconnection
    /// V2: Simple {type, data} message format - NO message_id/correlation
    /// </summary>
    public class WebSocketManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; later copies destroy their GameObject and leave
        /// it unchanged.
        /// </summary>
        public static WebSocketManager Instance { get; private set; }

    // Connection state
    public bool IsConnected => webSocket != null && webSocket.State == WebSocketState.Open;
    public bool IsConnecting => isConnecting;
    /// <summary>
    /// Requires both the flag set on open and a socket that is still Open, so it turns false as
    /// soon as the socket leaves the Open state, even before the close handler runs.
    /// </summary>
    public bool IsAuthenticated => isAuthenticated && IsConnected;
    
    [Header("Configuration")]
    [SerializeField] private string webSocketUrl = ""; // Will be set from APIConfig
    [SerializeField] private bool autoReconnect = true;
    [SerializeField] private float initialReconnectDelay = 2f;
    [SerializeField] private float maxReconnectDelay = 10f;
    /// <summary>
    /// Caps how many reconnects the error, close and setup-failure paths may schedule in a row; the
    /// count resets only when a connection opens.
    /// </summary>
    [SerializeField] private int maxReconnectAttempts = 10;
    [SerializeField] private float backoffMultiplier = 1.5f;

        // Events for game logic to subscribe to
        public WebSocketEvent connected = new WebSocketEvent();
        public WebSocketEvent connection_closed = new WebSocketEvent();
        public WebSocketEvent reconnected = new WebSocketEvent();
        public WebSocketMessageEvent data_received = new WebSocketMessageEvent();
        public WebSocketErrorEvent connection_error = new WebSocketErrorEvent();
        
        // Private state
        private WebSocket webSocket;
        /// <summary>
        /// Guards Connect against overlapping calls; it is cleared on open, on error, on setup
        /// failure and by Close.
        /// </summary>
        private bool isConnecting = false;
        /// <summary>
        /// Set by Close and cleared at the start of Connect; while it is true, Update skips
        /// dispatch and the error and close handlers do not reconnect.
        /// </summary>
        private bool isClosing = false;
        private int reconnectAttempts = 0;
        private string authToken;
        private bool isAuthenticated = false;
        
        // Note: Using ConcurrentQueue from NativeWebSocket for thread-safe message handling
        
        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Keeps the socket alive across scene loads.
            DontDestroyOnLoad(gameObject);

            // Load WebSocket URL from centralized configuration
            var config = Resources.Load<APIConfig>("APIConfig");
            // APIConfig overrides the serialized URL only when its value is non-empty; otherwise
            // the serialized value stays.
            if (config != null && !string.IsNullOrEmpty(config.webSocketURL))
            {
                webSocketUrl = config.webSocketURL;
            }
            else
            {
                Log.E("[WebSocketManager] APIConfig.webSocketURL is not set! Check APIConfig.asset in Resources/");
            }
        }
        
        void Update()
        {
            // Dispatch queued messages to main thread (required for WebGL)
            if (webSocket != null && !isClosing)
            {
                try
                {
                    // DispatchMessageQueue raises OnMessage for frames received since the last
                    // call, here in Update, so listeners run on the main thread; exceptions are
                    // logged so later frames keep being pumped.
                    webSocket.DispatchMessageQueue();
                }
                catch (Exception ex)
                {
                    Log.E($"[WebSocketManager] Error dispatching message queue: {ex.Message}");
                    Log.E($"[WebSocketManager] Stack trace: {ex.StackTrace}");
                }
            }
        }
        
        void OnApplicationQuit()
        {
            CloseConnection();
        }

        void OnDestroy()
        {
            // Drops any pending ReconnectAsync before closing, so nothing is scheduled on a
            // destroyed object.
            CancelInvoke();
            CloseConnection();
        }
        
        /// <summary>
        /// Connect after authentication with JWT token
        /// </summary>
        public async void ConnectAfterAuthentication(string token)
        {
            // Null or empty tokens are rejected without touching the stored token or the current
            // socket.
            if (string.IsNullOrEmpty(token))
            {
                Log.E("[WebSocketManager] Cannot connect - auth token is null or empty");
                return;
            }
            
            // The token is kept so that retries made through ReconnectAsync reuse the same
            // Authorization header.
            authToken = token;
            await Connect();
        }
        
        /// <summary>
        /// Connect to WebSocket server
        /// </summary>
        private async System.Threading.Tasks.Task Connect()
        {
            // Returns early while another attempt is pending or the socket is already open, so
            // repeated calls do not create a second socket.
            if (isConnecting)
            {
                Log.W("[WebSocketManager] Connection already in progress");
                return;
            }
            
            if (IsConnected)
            {
                Log.W("[WebSocketManager] Already connected");
                return;
            }
            
            isConnecting = true;
            // Clearing isClosing re-enables message dispatch and automatic reconnection after an
            // earlier CloseConnection.
            isClosing = false;
            
            try
            {
                // Handlers are detached before the old socket is closed, so its close callback
                // cannot reach OnWebSocketClose and schedule another reconnect.
                if (webSocket != null)
                {
                    // Unsubscribe from events before closing
                    webSocket.OnOpen -= OnWebSocketOpen;
                    webSocket.OnMessage -= OnWebSocketMessage;
                    webSocket.OnError -= OnWebSocketError;
                    webSocket.OnClose -= OnWebSocketClose;
                    
                    await webSocket.Close();
                    webSocket = null;
                }
                
                Dictionary<string, string> headers = null;
                // Without a token no headers are sent; with the token abc, the request carries
                // Authorization: Bearer abc.
                if (!string.IsNullOrEmpty(authToken))
                {
                    headers = new Dictionary<string, string>
                    {
                        { "Authorization", $"Bearer {authToken}" }
                    };
                }
                
                webSocket = new WebSocket(webSocketUrl, headers);
                
                // Subscribe to WebSocket events
                webSocket.OnOpen += OnWebSocketOpen;
                webSocket.OnMessage += OnWebSocketMessage;
                webSocket.OnError += OnWebSocketError;
                webSocket.OnClose += OnWebSocketClose;
                
                // The handlers above are attached first, so an open or error raised during connect
                // reaches this manager.
                await webSocket.Connect();
            }
            catch (Exception e)
            {
                // Resetting isConnecting lets the scheduled retry pass the guard at the top of
                // Connect.
                isConnecting = false;
                Log.E($"[WebSocketManager] Connection setup failed: {e.Message}");
                Log.E($"[WebSocketManager] Exception: {e.GetType().Name} - {e.StackTrace}");
                connection_error?.Invoke(e.Message);
                
                // The counter is raised before GetNextReconnectDelay, so the first retry uses
                // exponent 0.
                if (autoReconnect && reconnectAttempts < maxReconnectAttempts)
                {
                    reconnectAttempts++;
                    float delay = GetNextReconnectDelay();
                    // Invoke calls ReconnectAsync by name after delay seconds; CancelInvoke in
                    // Close or OnDestroy removes the pending call.
                    Invoke(nameof(ReconnectAsync), delay);
                }
            }
        }
        
        /// <summary>
        /// Reconnect wrapper for Invoke()
        /// </summary>
        private async void ReconnectAsync()
        {
            // Invoke takes the name of a parameterless method, so this wrapper exists to await the
            // Task-returning Connect.
            await Connect();
        }
        
        /// <summary>
        /// Calculate next reconnect delay with exponential backoff
        /// </summary>
        private float GetNextReconnectDelay()
        {
            // With the defaults 2, 1.5 and 10, attempts 1 to 4 wait 2, 3, 4.5 and 6.75 seconds;
            // attempt 5 would be 10.125 and is capped to 10, as is every later attempt.
            float delay = initialReconnectDelay * Mathf.Pow(backoffMultiplier, (reconnectAttempts - 1));
            return Mathf.Min(delay, maxReconnectDelay);
        }
        
        // ==================== WebSocket Event Handlers ====================
        
        private void OnWebSocketOpen()
        {
            isConnecting = false;
            // Read before the reset below; a nonzero count means this open followed a scheduled
            // retry, so reconnected fires after connected.
            bool wasReconnecting = reconnectAttempts > 0;
            reconnectAttempts = 0; // Reset on successful connection
            isAuthenticated = true; // Backend validates JWT on upgrade
            
            connected?.Invoke();
            
            if (wasReconnecting)
            {
                reconnected?.Invoke();
            }
        }

        private void OnWebSocketMessage(byte[] data)
        {
            try
            {
                // Frames are decoded as UTF-8 and passed on as raw text; listeners can split them
                // with ParseV3Message.
                string message = System.Text.Encoding.UTF8.GetString(data);
                data_received?.Invoke(message);
            }
            catch (Exception e)
            {
                Log.E($"[WebSocketManager] Message parsing error: {e.Message}");
            }
        }

        private void OnWebSocketError(string errorMessage)
        {
            // Clears isConnecting so the retry scheduled below is not rejected by Connect's guard.
            isConnecting = false;
            Log.E($"[WebSocketManager] WebSocket error: {errorMessage}");
            connection_error?.Invoke(errorMessage);
            
            // Attempt reconnection on error
            if (autoReconnect && !isClosing && reconnectAttempts < maxReconnectAttempts)
            {
                reconnectAttempts++;
                float delay = GetNextReconnectDelay();
                Invoke(nameof(ReconnectAsync), delay);
            }
        }

        private void OnWebSocketClose(WebSocketCloseCode closeCode)
        {
            // Cleared before listeners run, so IsAuthenticated reads false inside
            // connection_closed handlers.
            isAuthenticated = false;
            connection_closed?.Invoke();
            
            // Attempt reconnection if disconnected unexpectedly
            // 1000 = Normal closure (user initiated or app quit)
            // Anything else (1001, 1002, 1006, etc.) is unexpected
            if (autoReconnect && !isClosing && closeCode != WebSocketCloseCode.Normal && reconnectAttempts < maxReconnectAttempts)
            {
                reconnectAttempts++;
                float delay = GetNextReconnectDelay();
                Invoke(nameof(ReconnectAsync), delay);
            }
        }

        /// <summary>
        /// Send a message to the server using V2 protocol (no message_id)
        /// </summary>
        public async void SendMessage(string messageType, object data = null)
        {
            // Messages are dropped with a warning while the socket is not Open; nothing is queued
            // for later.
            if (!IsConnected)
            {
                Log.W($"[WebSocketManager] Cannot send message '{messageType}' - not connected");
                return;
            }
            
            try
            {
                // A null data becomes an empty object, so SendMessage("fold") sends
                // {"type":"fold","data":{}}.
                var message = new
                {
                    type = messageType,
                    data = data ?? new { }
                };
                
                string jsonMessage = JsonConvert.SerializeObject(message);
                await webSocket.SendText(jsonMessage);
            }
            catch (Exception e)
            {
                Log.E($"[WebSocketManager] Send error: {e.Message}");
                // Send failures are reported through connection_error but do not start a
                // reconnect.
                connection_error?.Invoke(e.Message);
            }
        }
        
        /// <summary>
        /// Close the WebSocket connection
        /// </summary>
        public void CloseConnection()
        {
            // Callers cannot await the async Close, so this returns before the socket has finished
            // closing.
            Close();
        }
        
        private async void Close()
        {
            // Makes repeated calls do nothing until the next Connect clears isClosing.
            if (isClosing)
            {
                return;
            }
            
            isClosing = true;
            isAuthenticated = false;
            isConnecting = false;
            CancelInvoke(); // Cancel any pending reconnection attempts
            
            try
            {
                // Handlers are detached first, so the close handshake does not run
                // OnWebSocketClose; connection_closed is raised below instead, even when no socket
                // exists.
                if (webSocket != null)
                {
                    // Unsubscribe from events
                    webSocket.OnOpen -= OnWebSocketOpen;
                    webSocket.OnMessage -= OnWebSocketMessage;
                    webSocket.OnError -= OnWebSocketError;
                    webSocket.OnClose -= OnWebSocketClose;
                    
                    // Only an Open socket is closed; a socket that is still connecting or already
                    // closed is just released.
                    if (webSocket.State == WebSocketState.Open)
                    {
                        await webSocket.Close();
                    }
                }
                
                connection_closed?.Invoke();
            }
            catch (Exception e)
            {
                Log.E($"[WebSocketManager] Close error: {e.Message}");
            }
            finally
            {
                // The reference is cleared even if closing threw, so IsConnected reads false and
                // the next Connect builds a new socket.
                webSocket = null;
            }
        }
        
        /// <summary>
        /// Parse V2 message from server
        /// </summary>
        /// <returns>Tuple of (messageType, dataJson)</returns>
        public (string, JObject) ParseV3Message(string rawMessage)
        {
            try
            {
                // Example: {"type":"hand","data":{"pot":10}} gives ("hand", {pot:10}). A data
                // value that is an array or string gives a null payload, a missing type gives a
                // null type, and invalid JSON gives (null, null).
                var jObject = JObject.Parse(rawMessage);
                string type = jObject["type"]?.ToString();
                JObject payload = jObject["data"] as JObject;
                
                return (type, payload);
            }
            catch (Exception e)
            {
                Log.E($"[WebSocketManager] Failed to parse message: {e.Message}");
                return (null, null);
            }
        }
        
        // ==================== Event Types ====================

        [System.Serializable]
        public class WebSocketEvent : UnityEvent { }

        /// <summary>
        /// Concrete subclasses of the generic UnityEvent let Unity serialize these string events as
        /// component fields.
        /// </summary>
        [System.Serializable]
        public class WebSocketMessageEvent : UnityEvent<string> { }

        [System.Serializable]
        public class WebSocketErrorEvent : UnityEvent<string> { }
    }
}
