using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using System.Linq;
using UnityEngine.SceneManagement;
using LorlaVo.Utilities;
using LorlaVo.Storage;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Manages CRM messages including loading, marking as read, completing tasks, and making choices.
    /// </summary>
    public class CRMManager : MonoBehaviour
    {
        /// <summary>
        /// Lazily resolved; the getter creates a persistent GameObject when none is found, so
        /// Instance is never null after the first access.
        /// </summary>
        private static CRMManager _instance;
        public static CRMManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Try to find existing instance in scene
                    _instance = FindObjectOfType<CRMManager>();
                    if (_instance == null)
                    {
                        // Create new GameObject if none exists
                        GameObject go = new GameObject("CRMManager");
                        _instance = go.AddComponent<CRMManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        [Header("Configuration")]
        [SerializeField] private float pollingInterval = 30f; // Check for new messages every 30 seconds
        /// <summary>
        /// Must stay longer than the server's delayed roll; a shorter wait re-fetches the bet
        /// message before any outcome exists.
        /// </summary>
        [SerializeField] private float betOutcomeRefreshDelay = 12f; // Wait for server to roll dice + grant reward before refreshing balance

        // Events
        public UnityEvent<List<CRMMessage>> OnMessagesUpdated = new UnityEvent<List<CRMMessage>>();
        public UnityEvent<int> OnUnreadCountChanged = new UnityEvent<int>();
        public UnityEvent<int> OnMessageRead = new UnityEvent<int>();
        public UnityEvent<int> OnMessageArchived = new UnityEvent<int>();
        public UnityEvent<int, string, long> OnTaskCompleted = new UnityEvent<int, string, long>(); // messageId, rewardType, rewardAmount
        public UnityEvent<int, int, int> OnTaskAccepted = new UnityEvent<int, int, int>(); // messageId, completionCount, completionTarget
        public UnityEvent<int, string> OnChoiceFailed = new UnityEvent<int, string>(); // messageId, error
        public UnityEvent<int, string, long> OnRewardClaimed = new UnityEvent<int, string, long>(); // messageId, rewardType, rewardAmount
        public UnityEvent<int, int> OnChoiceSubmitted = new UnityEvent<int, int>(); // messageId, choiceId
        public UnityEvent<CRMMessage> OnNewMessageReceived = new UnityEvent<CRMMessage>(); // message

        private List<CRMMessage> _messages = new List<CRMMessage>();
        private HashSet<int> _knownMessageIds = new HashSet<int>();
        /// <summary>
        /// The first load treats every message as already known, so existing messages never fire
        /// OnNewMessageReceived or a balance bump.
        /// </summary>
        private bool _isFirstLoad = true;
        private int _unreadCount = 0;
        private Coroutine _pollingCoroutine;
        private CRMAPIClient _apiClient;
        private AuthAPIClient _authAPIClient;
        private UnityAction<UserData> _onUserDataLoadedCallback;

        /// <summary>
        /// Starts far in the past so the first refresh is never blocked by the cooldown.
        /// </summary>
        private float _lastUserDataRefreshTime = -999f;
        private const float USER_DATA_REFRESH_COOLDOWN = 10f; // Prevent spam refreshes

        private void Awake()
        {
            // Singleton pattern - destroy duplicate instances
            if (_instance != null && _instance != this)
            {
                // A duplicate from a reloaded scene destroys itself before subscribing to
                // anything, leaving the first instance as the only listener.
                Destroy(gameObject);
                return;
            }
            
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// When APIConfig is missing the clients stay null, so every public call below silently
        /// does nothing.
        /// </summary>
        private void Start()
        {
            // Load APIConfig
            var apiConfig = Resources.Load<APIConfig>("APIConfig");
            if (apiConfig == null)
            {
                Log.E("CRMManager: APIConfig not found in Resources folder!");
                return;
            }

            // Initialize API client
            _apiClient = new CRMAPIClient(apiConfig);

            // Initialize auth API client for refreshing user data
            _authAPIClient = new AuthAPIClient(apiConfig);

            // Load auth tokens from secure storage
            var tokens = SecureStorage.LoadAuthTokens();
            _apiClient.UserToken = tokens.userToken;
            _apiClient.RefreshToken = tokens.refreshToken;
            _authAPIClient.UserToken = tokens.userToken;
            _authAPIClient.RefreshToken = tokens.refreshToken;

            // Subscribe to API responses
            _apiClient.OnMessagesReceived.AddListener(HandleMessagesReceived);
            _apiClient.OnMessagesFailed.AddListener(HandleMessagesFailed);
            _apiClient.OnMessageMarkedAsRead.AddListener(HandleMessageMarkedAsRead);
            _apiClient.OnMessageArchived.AddListener(HandleMessageArchived);
            _apiClient.OnTaskCompleted.AddListener(HandleTaskCompleted);
            _apiClient.OnTaskAccepted.AddListener(HandleTaskAccepted);
            _apiClient.OnRewardClaimed.AddListener(HandleRewardClaimed);
            _apiClient.OnChoiceSuccess.AddListener(HandleChoiceSuccess);
            _apiClient.OnChoiceFailed.AddListener(HandleChoiceFailed);
            _apiClient.OnTriggerEventResponse.AddListener(HandleTriggerEventResponse);

            // Subscribe to user data refresh events
            _authAPIClient.OnUserDataReceived.AddListener(HandleUserDataRefreshed);

            // Subscribe to user state changes
            if (PlayerDataManager.Instance != null)
            {
                // Kept in a field so OnDestroy can remove the same delegate; a fresh lambda there
                // would not match and would leave the listener attached.
                _onUserDataLoadedCallback = (userData) => OnUserLoggedIn();
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(_onUserDataLoadedCallback);
            }

            // If the user is already logged in, the OnUserDataLoaded event may have fired
            // before this subscription was made, so catch up here.
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.IsLoggedIn())
            {
                // If the event already fired before this subscription, this call is the only thing
                // that starts loading and polling.
                OnUserLoggedIn();
            }

            // Share one popup so messages don't stack.
            _ = CRMMessagePopupManager.Instance;
        }

        private void OnDestroy()
        {
            if (_pollingCoroutine != null)
            {
                StopCoroutine(_pollingCoroutine);
            }

            // Unsubscribe from API events
            if (_apiClient != null)
            {
                _apiClient.OnMessagesReceived.RemoveListener(HandleMessagesReceived);
                _apiClient.OnMessagesFailed.RemoveListener(HandleMessagesFailed);
                _apiClient.OnMessageMarkedAsRead.RemoveListener(HandleMessageMarkedAsRead);
                _apiClient.OnMessageArchived.RemoveListener(HandleMessageArchived);
                _apiClient.OnTaskCompleted.RemoveListener(HandleTaskCompleted);
                _apiClient.OnTaskAccepted.RemoveListener(HandleTaskAccepted);
                _apiClient.OnRewardClaimed.RemoveListener(HandleRewardClaimed);
                _apiClient.OnChoiceSuccess.RemoveListener(HandleChoiceSuccess);
                _apiClient.OnChoiceFailed.RemoveListener(HandleChoiceFailed);
                _apiClient.OnTriggerEventResponse.RemoveListener(HandleTriggerEventResponse);
            }

            // Unsubscribe from auth API events
            if (_authAPIClient != null)
            {
                _authAPIClient.OnUserDataReceived.RemoveListener(HandleUserDataRefreshed);
            }

            // Unsubscribe from player data manager
            if (PlayerDataManager.Instance != null && _onUserDataLoadedCallback != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(_onUserDataLoadedCallback);
            }

            if (_instance == this)
            {
                // Cleared only when this object is the singleton, so a destroyed duplicate does
                // not wipe out the live instance.
                _instance = null;
            }
        }

        /// <summary>
        /// Called when user logs in. Loads messages and starts polling.
        /// </summary>
        private void OnUserLoggedIn()
        {
            // Load auth tokens from secure storage (they're stored there after login)
            var tokens = SecureStorage.LoadAuthTokens();
            // Tokens are reloaded here because they are written to storage at login, after Start
            // may already have read empty ones.
            _apiClient.UserToken = tokens.userToken;
            _apiClient.RefreshToken = tokens.refreshToken;
            _authAPIClient.UserToken = tokens.userToken;
            _authAPIClient.RefreshToken = tokens.refreshToken;
            LoadMessages();
            // Runs after LoadMessages; if the trigger reports new messages, its handler loads
            // again.
            TriggerEvent("login");
            StartPolling();
        }

        /// <summary>
        /// Load all messages for the current user.
        /// </summary>
        public void LoadMessages()
        {
            if (_apiClient != null)
            {
                _apiClient.GetMessages();
            }
            else
            {
                Log.E("CRMManager: API client not initialized");
            }
        }

        /// <summary>
        /// Mark a message as read.
        /// </summary>
        /// <param name="messageId">ID of the message to mark as read</param>
        public void MarkAsRead(int messageId)
        {
            if (_apiClient != null)
            {
                _apiClient.MarkAsRead(messageId);
            }
        }

        /// <summary>
        /// Archive a message.
        /// </summary>
        /// <param name="messageId">ID of the message to archive</param>
        public void ArchiveMessage(int messageId)
        {
            if (_apiClient != null)
            {
                _apiClient.ArchiveMessage(messageId);
            }
        }

        /// <summary>
        /// Complete a task message.
        /// </summary>
        /// <param name="messageId">ID of the task message</param>
        public void CompleteTask(int messageId)
        {
            if (_apiClient != null)
            {
                _apiClient.CompleteTask(messageId);
            }
        }

        /// <summary>
        /// Claim reward for a message.
        /// </summary>
        /// <param name="messageId">ID of the message</param>
        public void ClaimReward(int messageId)
        {
            if (_apiClient != null)
            {
                _apiClient.ClaimReward(messageId);
            }
        }

        /// <summary>
        /// Make a choice for a message.
        /// </summary>
        /// <param name="messageId">ID of the message</param>
        /// <param name="choiceId">ID of the choice</param>
        public void MakeChoice(int messageId, int choiceId)
        {
            if (_apiClient != null)
            {
                _apiClient.MakeChoice(messageId, choiceId);
            }
        }

        /// <summary>
        /// Trigger event-driven messages (login, action, level_up, etc.).
        /// </summary>
        public void TriggerEvent(string eventType, Dictionary<string, object> eventData = null)
        {
            if (_apiClient != null)
            {
                _apiClient.TriggerEvent(eventType, eventData);
            }
        }

        /// <summary>
        /// Get all loaded messages.
        /// </summary>
        public List<CRMMessage> GetMessages()
        {
            return new List<CRMMessage>(_messages);
        }

        /// <summary>
        /// Get unread message count.
        /// </summary>
        public int GetUnreadCount()
        {
            return _unreadCount;
        }

        private void StartPolling()
        {
            // Stopped first so repeated logins never leave two polling loops running.
            if (_pollingCoroutine != null)
            {
                StopCoroutine(_pollingCoroutine);
            }
            _pollingCoroutine = StartCoroutine(PollingCoroutine());
        }

        private void StopPolling()
        {
            if (_pollingCoroutine != null)
            {
                StopCoroutine(_pollingCoroutine);
                _pollingCoroutine = null;
            }
        }

        /// <summary>
        /// The first fetch happens after a full interval, since login already loaded messages
        /// directly.
        /// </summary>
        private System.Collections.IEnumerator PollingCoroutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(pollingInterval);

                // Only poll if user is logged in
                if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.IsLoggedIn())
                {
                    LoadMessages();
                }
            }
        }

        /// <summary>
        /// After a bet choice, wait before refreshing so the server has time to roll dice and
        /// grant the reward. Re-fetching sooner returns the original message with no outcome.
        /// </summary>
        private System.Collections.IEnumerator DelayedOutcomeRefresh()
        {
            yield return new WaitForSeconds(betOutcomeRefreshDelay);
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.IsLoggedIn())
            {
                LoadMessages();
            }
        }

        private void UpdateUnreadCount()
        {
            // Archived messages never count as unread even when Read is false.
            int newUnreadCount = _messages.Count(m => !m.Read && !m.Archived);
            if (newUnreadCount != _unreadCount)
            {
                _unreadCount = newUnreadCount;
                OnUnreadCountChanged?.Invoke(_unreadCount);
            }
        }

        // API Response Handlers
        private void HandleMessagesReceived(List<CRMMessage> messages)
        {
            // Taken before _messages is replaced so the count-drop warning below can compare old
            // against new.
            int previousCount = _messages.Count;

            // New-message detection (skip first load)
            if (!_isFirstLoad)
            {
                foreach (var message in messages)
                {
                    // Only IDs missing from the previous fetch count as new; a message that drops
                    // out and returns is treated as new again.
                    if (!_knownMessageIds.Contains(message.Id))
                    {
                        // Received a payout (bet win) — optimistic balance bump
                        PayoutStateData payout = message.MessageState?.Payout;
                        // A zero or negative NewBalance is ignored so a missing payout value never
                        // sets the balance to zero.
                        if (payout != null && payout.NewBalance > 0 && PlayerDataManager.Instance != null)
                        {
                            PlayerDataManager.Instance.UpdateBalance(payout.NewBalance);
                        }

                        if (!message.Read)
                        {
                            OnNewMessageReceived?.Invoke(message);

                            AmplitudeManager.Instance?.TrackEvent("pager_message_received", new System.Collections.Generic.Dictionary<string, object>
                            {
                                { "message_id", message.MessageId },
                                { "message_type", message.MessageType ?? "unknown" },
                                { "sender", message.SenderName ?? "unknown" }
                            });
                        }
                    }
                }
            }

            // Refresh real user data (balance etc.) only when genuinely new messages arrived.
            // Skipping this on routine polling prevents the constant re-render of the balance.
            bool hasBrandNewMessages = !_isFirstLoad &&
                messages.Any(m => !_knownMessageIds.Contains(m.Id));
            if (hasBrandNewMessages)
            {
                RefreshUserDataFromServer();
            }

            // Rebuild known ID set
            _knownMessageIds.Clear();
            foreach (var message in messages)
            {
                _knownMessageIds.Add(message.Id);
            }
            _isFirstLoad = false;

            // The list from the client is stored by reference, and local edits below change the
            // same objects.
            _messages = messages;
            UpdateUnreadCount();
            OnMessagesUpdated?.Invoke(_messages);

            // Log if messages were filtered (fewer messages than expected)
            if (messages.Count < previousCount)
            {
                Log.W($"CRMManager: Message count decreased from {previousCount} to {messages.Count}. Backend may be filtering read/archived messages.");
            }
        }

        private void HandleMessagesFailed(string error)
        {
            Log.E($"CRMManager: Failed to load messages: {error}");
            // Clear messages on failure so UI updates
            OnMessagesUpdated?.Invoke(new List<CRMMessage>());
        }

        private void HandleMessageMarkedAsRead(int messageId)
        {
            // Update local message state
            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
            {
                message.Read = true;
                UpdateUnreadCount();
                OnMessageRead?.Invoke(messageId);
            }
            else
            {
                Log.W($"CRMManager: Message {messageId} not found in local cache when marking as read");
            }
        }

        private void HandleMessageArchived(int messageId)
        {
            // Remove from local list
            _messages.RemoveAll(m => m.Id == messageId);
            UpdateUnreadCount();
            OnMessageArchived?.Invoke(messageId);
            OnMessagesUpdated?.Invoke(_messages);
        }

        private void HandleTaskCompleted(int messageId, string rewardType, long rewardAmount)
        {
            // Update message state
            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
            {
                message.Completed = true;
                // Completing a task counts as claiming its reward, so the reward is applied here
                // and not again through ClaimReward.
                message.RewardClaimed = true;
            }
            OnTaskCompleted?.Invoke(messageId, rewardType, rewardAmount);
            // Runs even when the message is not cached locally, because the reward amount comes
            // from the server response.
            ApplyRewardLocally(rewardType, rewardAmount);
            OnMessagesUpdated?.Invoke(_messages);
        }

        private void HandleTaskAccepted(int messageId, int completionCount, int completionTarget)
        {
            // Update message state with partial completion info
            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
            {
                // For challenge messages, mark as accepted when user makes a choice
                if (message.MessageState == null)
                {
                    message.MessageState = new MessageStateData();
                }
                message.MessageState.Accepted = true;
                
                // Update completion count for counter-based tasks
                message.CompletionCount = completionCount;
                // A target of zero or less keeps the earlier target, so a response without one
                // does not erase it.
                if (completionTarget > 0)
                {
                    message.CompletionTarget = completionTarget;
                }
            }
            
            OnTaskAccepted?.Invoke(messageId, completionCount, completionTarget);
            OnMessagesUpdated?.Invoke(_messages);
        }

        private void HandleRewardClaimed(int messageId, string rewardType, long rewardAmount)
        {
            // Update message state
            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
            {
                message.RewardClaimed = true;
            }
            OnRewardClaimed?.Invoke(messageId, rewardType, rewardAmount);
            ApplyRewardLocally(rewardType, rewardAmount);
            OnMessagesUpdated?.Invoke(_messages);
        }

        private void HandleChoiceSuccess(int messageId, int choiceId, long newBalance)
        {
            // Update message state
            var message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message != null)
            {
                message.ChoiceMade = choiceId;
            }
            OnChoiceSubmitted?.Invoke(messageId, choiceId);

            // Always re-fetch the message after a choice. A bet (e.g. dice roll) returns with
            // no outcome at submit time — the server rolls on a delay and issues the reward
            // later, so choices with outcomes get a second, delayed re-fetch.
            LoadMessages();
            // Uses the cached message from before LoadMessages replies, so a choice on an uncached
            // message never gets the delayed outcome refresh.
            var chosen = message?.ChoiceData?.Choices?.FirstOrDefault(c => c.Id == choiceId);
            if (chosen != null && chosen.HasOutcomes)
            {
                StartCoroutine(DelayedOutcomeRefresh());
            }
            // Refresh coins immediately when the server returns a cost-deduction balance,
            // otherwise re-fetch user data from the server.
            if (newBalance >= 0 && PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(newBalance);
            }
            else
            {
                RefreshUserDataFromServer();
            }
        }

        private void HandleChoiceFailed(int messageId, string error)
        {
            Log.E($"CRMManager: Choice failed for message {messageId}: {error}");
            OnChoiceFailed?.Invoke(messageId, error);
        }

        private void HandleTriggerEventResponse(bool hasNewMessages, int count)
        {
            if (hasNewMessages && count > 0)
            {
                // Refresh messages to get the new message
                LoadMessages();
                RefreshUserDataFromServer();
            }
        }

        private void ApplyRewardLocally(string rewardType, long rewardAmount)
        {
            // Null or empty types and non-positive amounts are skipped, so a response with no
            // reward changes nothing.
            if (string.IsNullOrEmpty(rewardType) || rewardAmount <= 0)
            {
                return;
            }

            if (PlayerDataManager.Instance == null)
            {
                return;
            }

            // Matching ignores case; unknown reward types are dropped and wait for the server
            // refresh to show them.
            string normalizedType = rewardType.ToLower();
            if (normalizedType == "chips" || normalizedType == "balance")
            {
                PlayerDataManager.Instance.AddBalance(rewardAmount);
            }
            else if (normalizedType == "gems")
            {
                PlayerDataManager.Instance.AddGems(rewardAmount);
            }
            else if (normalizedType == "action_points")
            {
                // The cast truncates amounts above int.MaxValue.
                PlayerDataManager.Instance.AddActionPoints((int)rewardAmount);
            }
        }

        /// <summary>
        /// Refreshes user data (including banked balance) from the server with a 10-second cooldown
        /// to prevent spam. Updates cached PlayerDataManager balance on success.
        /// </summary>
        private void RefreshUserDataFromServer()
        {
            if (_authAPIClient == null)
            {
                return;
            }

            // Check cooldown - only allow refresh if 10+ seconds have passed
            float timeSinceLastRefresh = Time.realtimeSinceStartup - _lastUserDataRefreshTime;
            // Calls inside the 10-second window are dropped, not queued, so a later server change
            // may only show on the next allowed refresh.
            if (timeSinceLastRefresh < USER_DATA_REFRESH_COOLDOWN)
            {
                return; // On cooldown, skip refresh
            }

            // Ensure auth tokens are loaded before making the request
            var tokens = SecureStorage.LoadAuthTokens();
            if (string.IsNullOrEmpty(tokens.userToken))
            {
                // No auth token yet — user hasn't logged in. Skip refresh to avoid "Authentication required" error.
                Log.W("CRMManager: User-data refresh skipped (no auth token yet)");
                return;
            }

            // Make sure the auth client has the latest tokens
            _authAPIClient.UserToken = tokens.userToken;
            _authAPIClient.RefreshToken = tokens.refreshToken;

            // The timestamp is set only once a request is really sent, so a skip for a missing
            // token does not start the cooldown.
            _lastUserDataRefreshTime = Time.realtimeSinceStartup;
            _authAPIClient.GetUserData();
        }

        /// <summary>
        /// Handles refreshed user data and updates PlayerDataManager balance.
        /// </summary>
        /// <param name="userData">Refreshed user data</param>
        private void HandleUserDataRefreshed(UserData userData)
        {
            if (userData != null && PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdatePlayerData(userData);
            }
        }
    }
}
