/*
 * Runs a one-line news ticker that scrolls messages from right to left inside a masked area. On
 * each enable it asks the server for a feed using the scene name and the player's id. It builds
 * the queue from that feed, or from a ScriptableObject of fallback messages when there is no
 * positive id or the request fails. Placeholder tokens such as {playerName} are replaced once,
 * when the queue is built. A single coroutine then shows the messages one by one. A static
 * last-shown id, shared by every instance, lets the next start skip the message seen most
 * recently.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.Data;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Needs scrollingText, textRectTransform and maskRectTransform assigned, because the scroll
    /// coroutine uses all three without null checks.
    /// </summary>
    public class StockTickerController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI scrollingText;
        [SerializeField] private RectTransform textRectTransform;
        [SerializeField] private RectTransform maskRectTransform;

        [Header("Configuration")]
        [SerializeField] private TickerMessagesSO fallbackMessages;
        /// <summary>
        /// Awake replaces this with the active scene's name only when the Inspector value has been
        /// cleared to empty.
        /// </summary>
        [SerializeField] private string sceneName = "MainHub";

        [Header("Display Settings (overridden by server)")]
        [SerializeField] private float scrollSpeed = 50f;
        [SerializeField] private float messagePauseDuration = 2f;
        [SerializeField] private bool loopQueue = true;

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = false;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        /// <summary>
        /// Created in Awake, and only when apiConfig is assigned.
        /// </summary>
        private TickerAPIClient apiClient;
        /// <summary>
        /// Rebuilt from scratch on every server response or fallback load. Each entry's content
        /// already has its tokens substituted.
        /// </summary>
        private List<TickerMessage> messageQueue = new List<TickerMessage>();
        /// <summary>
        /// Can equal messageQueue.Count after the last message. The coroutine then wraps to 0 or
        /// stops, depending on loopQueue.
        /// </summary>
        private int currentMessageIndex = 0;
        /// <summary>
        /// Set true by the coroutine itself and cleared by StopScrolling. Both inner loops check it
        /// so they can exit.
        /// </summary>
        private bool isScrolling = false;
        private Coroutine scrollCoroutine;
        /// <summary>
        /// Read again on every enable. A value of zero or below means the server is skipped and
        /// fallback messages are used.
        /// </summary>
        private int userId;

        // Tracks the last message shown so panel re-opens don't repeat it
        private static string lastDisplayedMessageId;

        // Personalization tokens from server
        private Dictionary<string, string> personalizationTokens = new Dictionary<string, string>();

        private void Awake()
        {
            // Initialize API client
            if (apiConfig == null)
            {
                Log.E("[StockTicker] APIConfig not assigned! Please assign in Inspector.");
                return;
            }

            // Built here because Unity runs Awake before OnEnable, and OnEnable's fetch needs the
            // client.
            apiClient = new TickerAPIClient(apiConfig);

            // Auto-set scene name if not set
            if (string.IsNullOrEmpty(sceneName))
            {
                sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            }
        }

        /// <summary>
        /// Runs on every enable, so each time the panel reopens it fetches again and restarts the
        /// scroll.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to player data updates
            if (EventBus.Instance != null)
            {
                // The handlers only rewrite token values. Messages already in the queue keep their
                // old text until the queue is rebuilt.
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdated;
            }

            // Get user ID
            if (PlayerDataManager.Instance != null)
            {
                // If the manager is missing, userId keeps its previous value, which is 0 on the
                // first enable.
                userId = PlayerDataManager.Instance.UserId;
            }

            // Fetch messages from server
            FetchMessages();
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdated;
            }

            // Clears the coroutine handle and the isScrolling flag, so a later Resume or
            // StartScrolling can start a fresh coroutine.
            StopScrolling();
        }

        /// <summary>
        /// Force refresh messages from server
        /// </summary>
        public void RefreshMessages()
        {
            // Stopping first keeps the old message from scrolling while the new request is
            // pending.
            StopScrolling();
            FetchMessages();
        }

        /// <summary>
        /// Stops the ticker scrolling
        /// </summary>
        public void Pause()
        {
            StopScrolling();
        }

        /// <summary>
        /// Resumes scrolling if messages are queued and the ticker is not already scrolling
        /// </summary>
        public void Resume()
        {
            // Resumes at currentMessageIndex, so a message cut off mid-scroll plays again from the
            // mask's right edge. If a non-looping queue has already ended, the index equals Count
            // and the new coroutine ends at once.
            if (!isScrolling && messageQueue.Count > 0)
            {
                scrollCoroutine = StartCoroutine(ScrollMessagesCoroutine());
            }
        }

        /// <summary>
        /// Sets the scene name used to fetch messages and refreshes the feed
        /// </summary>
        public void SetSceneName(string newSceneName)
        {
            sceneName = newSceneName;
            RefreshMessages();
        }

        private void StopScrolling()
        {
            if (scrollCoroutine != null)
            {
                StopCoroutine(scrollCoroutine);
                scrollCoroutine = null;
            }
            isScrolling = false;
        }

        private void FetchMessages()
        {
            // No request is sent without a positive user id.
            if (userId <= 0)
            {
                LogDebug("No user ID, using fallback messages");
                UseFallbackMessages();
                return;
            }

            LogDebug($"Fetching messages for scene: {sceneName}, userId: {userId}");

            // Success goes to OnMessagesReceived. Failure goes to OnFetchError, which falls back
            // to the local messages.
            apiClient.FetchTickerFeed(sceneName, userId,
                OnMessagesReceived,
                OnFetchError);
        }

        private void OnMessagesReceived(TickerFeedResponse response)
        {
            LogDebug($"Received {response.messages?.Length ?? 0} messages from server");

            // Apply settings from server
            if (response.settings != null)
            {
                // Server values fully replace the Inspector values, even when they are zero.
                scrollSpeed = response.settings.scrollSpeed;
                messagePauseDuration = response.settings.pauseDuration;
                loopQueue = response.settings.loopQueue;
                LogDebug($"Settings from server - scrollSpeed: {scrollSpeed}, pauseDuration: {messagePauseDuration}, loopQueue: {loopQueue}");
            }
            else
            {
                LogDebug("No settings received from server, using defaults");
            }

            // Setup personalization tokens
            personalizationTokens.Clear();
            // The dictionary was cleared above, so with no personalization block the placeholders
            // stay as literal text in the messages.
            if (response.personalization != null)
            {
                personalizationTokens["{playerName}"] = response.personalization.playerName ?? "Player";
                personalizationTokens["{chipBalance}"] = FormatNumber(response.personalization.chipBalance);
                personalizationTokens["{gemBalance}"] = FormatNumber(response.personalization.gemBalance);
                // The streak count uses the same helper as the other numbers, with 4 passed as
                // decimals.
                personalizationTokens["{streakCount}"] = UtilitiesManager.FormatNumber(response.personalization.streakCount, decimals: 4);
            }

            // Build message queue
            messageQueue.Clear();
            if (response.messages != null)
            {
                // The tokens must be filled in before this loop, because substitution happens
                // while each message is built. Queue order follows the server array. Priority is
                // stored, but this class never sorts by it.
                foreach (var msgData in response.messages)
                {
                    var message = new TickerMessage
                    {
                        id = msgData.id,
                        content = ApplyPersonalization(msgData.content),
                        type = msgData.type,
                        priority = msgData.priority
                    };
                    messageQueue.Add(message);
                }
            }

            // Start scrolling
            StartScrolling();
        }

        private void OnFetchError(string error)
        {
            Log.W($"[StockTicker] Failed to fetch messages: {error}");
            // A failed fetch is handled like a missing user id: the feed is rebuilt from the
            // fallback asset.
            UseFallbackMessages();
        }

        private void UseFallbackMessages()
        {
            messageQueue.Clear();

            // With nothing to show, the text is blanked and no new scroll starts.
            if (fallbackMessages == null || fallbackMessages.messages == null || fallbackMessages.messages.Count == 0)
            {
                LogDebug("No fallback messages available");
                if (scrollingText != null)
                {
                    scrollingText.text = "";
                }
                return;
            }

            // Apply fallback settings
            scrollSpeed = fallbackMessages.scrollSpeed;
            messagePauseDuration = fallbackMessages.messagePauseDuration;
            loopQueue = fallbackMessages.loopQueue;

            // Setup basic personalization
            SetupDefaultPersonalization();

            // Convert fallback messages to ticker messages
            foreach (var fallback in fallbackMessages.messages)
            {
                var message = new TickerMessage
                {
                    id = fallback.messageId,
                    content = ApplyPersonalization(fallback.content),
                    type = fallback.type.ToString(),
                    priority = fallback.priority
                };
                messageQueue.Add(message);
            }

            LogDebug($"Using {messageQueue.Count} fallback messages");
            StartScrolling();
        }

        /// <summary>
        /// Fills the tokens from local player data. Streak is always "0", and the name defaults to
        /// "Player".
        /// </summary>
        private void SetupDefaultPersonalization()
        {
            personalizationTokens.Clear();

            string playerName = "Player";
            long chipBalance = 0;
            long gemBalance = 0;

            // Try to get data from PlayerDataManager
            if (PlayerDataManager.Instance != null)
            {
                playerName = PlayerDataManager.Instance.DisplayName ?? "Player";
                chipBalance = PlayerDataManager.Instance.Balance;
                gemBalance = PlayerDataManager.Instance.Gems;
            }

            personalizationTokens["{playerName}"] = playerName;
            personalizationTokens["{chipBalance}"] = FormatNumber(chipBalance);
            personalizationTokens["{gemBalance}"] = FormatNumber(gemBalance);
            personalizationTokens["{streakCount}"] = "0"; // No streak data locally
        }

        /// <summary>
        /// Applies every token with string.Replace, in dictionary order. For example, "Hi
        /// {playerName}" with no local name becomes "Hi Player". Null or empty content returns "".
        /// </summary>
        private string ApplyPersonalization(string content)
        {
            if (string.IsNullOrEmpty(content))
                return "";

            string result = content;
            foreach (var token in personalizationTokens)
            {
                result = result.Replace(token.Key, token.Value);
            }
            return result;
        }

        private string FormatNumber(long value)
        {
            return UtilitiesManager.FormatNumber(value, decimals: 4);
        }

        /// <summary>
        /// An empty queue blanks the text and starts no coroutine.
        /// </summary>
        private void StartScrolling()
        {
            if (messageQueue.Count == 0)
            {
                LogDebug("No messages to display");
                if (scrollingText != null)
                {
                    scrollingText.text = "";
                }
                return;
            }

            // StopScrolling does not reset the index, so picking the index before stopping is
            // fine.
            currentMessageIndex = FindStartingMessageIndex();

            // Stopping first ensures only one coroutine moves the RectTransform.
            StopScrolling();
            scrollCoroutine = StartCoroutine(ScrollMessagesCoroutine());
        }

        /// <summary>
        /// Returns the index to start from, skipping the last message that was displayed
        /// so panel re-opens don't repeat. Falls back to 0 if queue only has one message
        /// or if the last displayed ID isn't found.
        /// </summary>
        private int FindStartingMessageIndex()
        {
            // Example with ids A, B, C: if B was last shown (index 1), the next start is index 2.
            // If C was last (index 2), (2+1)%3 wraps to 0. With no history or a single message, it
            // starts at 0.
            if (string.IsNullOrEmpty(lastDisplayedMessageId) || messageQueue.Count <= 1)
            {
                return 0;
            }

            int lastIndex = -1;
            for (int i = 0; i < messageQueue.Count; i++)
            {
                if (messageQueue[i].id == lastDisplayedMessageId)
                {
                    lastIndex = i;
                    break;
                }
            }

            if (lastIndex == -1)
            {
                return 0; // Last message not in new queue
            }

            int nextIndex = (lastIndex + 1) % messageQueue.Count;
            LogDebug($"Skipping last displayed message '{lastDisplayedMessageId}' (index {lastIndex}), starting at index {nextIndex}");
            return nextIndex;
        }

        private IEnumerator ScrollMessagesCoroutine()
        {
            isScrolling = true;
            LogDebug("Starting scroll animation");

            while (isScrolling)
            {
                // When a non-looping queue ends, the loop breaks and the index stays at Count.
                if (currentMessageIndex >= messageQueue.Count)
                {
                    if (loopQueue)
                    {
                        currentMessageIndex = 0;
                    }
                    else
                    {
                        // Queue exhausted and not looping - stop
                        break;
                    }
                }

                var message = messageQueue[currentMessageIndex];

                // Set text
                scrollingText.text = message.content;
                // Recorded before scrolling, so a message that is interrupted still counts as
                // shown for the next FindStartingMessageIndex.
                lastDisplayedMessageId = message.id;

                // Disable word wrapping and overflow to allow text to render on one line
                scrollingText.enableWordWrapping = false;
                // Keeps the text on one line, so preferredWidth gives the full length to scroll
                // across.
                scrollingText.overflowMode = TextOverflowModes.Overflow;

                // Force TMP to update
                LayoutRebuilder.ForceRebuildLayoutImmediate(textRectTransform);

                // Wait for text to fully update (2 frames for safety)
                yield return null;
                // The width is read only after these frames, once TMP has laid out the new text.
                yield return null;

                // Now get the actual text width
                float textWidth = scrollingText.preferredWidth;
                // The text rect is then set to exactly textWidth, so its position can be compared
                // with -textWidth.
                float maskWidth = maskRectTransform.rect.width;

                // Apply explicit width to RectTransform
                textRectTransform.sizeDelta = new Vector2(textWidth, textRectTransform.sizeDelta.y);

                // The text starts at x = maskWidth and stops once it is below -textWidth. With a
                // 600-wide mask and 900-wide text it travels 1500 units, which takes 30 s at
                // scrollSpeed 50.
                LogDebug($"Message: '{message.content}', TextWidth: {textWidth}, MaskWidth: {maskWidth}");

                // Calculate scroll bounds
                // Start position: text starts at right edge of mask
                float startX = maskWidth;

                // End position: text completely scrolled off the left edge
                // Text has width textWidth, and it needs to end up at -textWidth from mask's left edge
                float endX = -textWidth;

                // Set initial position (right edge of mask)
                textRectTransform.anchoredPosition = new Vector2(startX, textRectTransform.anchoredPosition.y);

                // Track impression
                if (userId > 0)
                {
                    // One impression is sent per display, when the message starts scrolling, and
                    // only for a positive user id.
                    apiClient.TrackImpression(message.id, userId, sceneName);
                }

                // Scroll from right to left
                while (textRectTransform.anchoredPosition.x > endX && isScrolling)
                {
                    // Moving by scrollSpeed * deltaTime keeps the speed in units per second
                    // whatever the frame rate. At 50 and 60 fps that is about 0.83 units per
                    // frame.
                    float newX = textRectTransform.anchoredPosition.x - (scrollSpeed * Time.deltaTime);
                    textRectTransform.anchoredPosition = new Vector2(newX, textRectTransform.anchoredPosition.y);
                    yield return null;
                }

                // Pause between messages
                if (isScrolling)
                {
                    // Skipped once isScrolling is false, so a stopped ticker does not wait before
                    // ending.
                    yield return new WaitForSeconds(messagePauseDuration);
                }

                // Moves on even past the end. The wrap-or-stop check at the top of the loop
                // handles that.
                currentMessageIndex++;
                LogDebug($"Finished message, moving to index {currentMessageIndex}, loopQueue={loopQueue}");
            }

            // Reached only through the non-looping break or a cleared flag. StopCoroutine ends the
            // coroutine without running this line.
            isScrolling = false;
            LogDebug($"Scroll animation ended - currentMessageIndex={currentMessageIndex}, messageQueue.Count={messageQueue.Count}, loopQueue={loopQueue}");
        }

        private void HandleBalanceUpdated(long newBalance)
        {
            // Only later queue builds pick up the new value, because existing messages were
            // substituted earlier.
            personalizationTokens["{chipBalance}"] = FormatNumber(newBalance);
        }

        private void HandleGemBalanceUpdated(long newBalance)
        {
            personalizationTokens["{gemBalance}"] = FormatNumber(newBalance);
        }

        private void LogDebug(string message)
        {
            // Debug logs disabled - only Error and Warning logs are shown
            _ = enableDebugLogs;
        }
    }

    /// <summary>
    /// Plain serializable data for one queued entry. Type is a string so that server strings and
    /// fallback enum values (via ToString) fit in the same field.
    /// </summary>
    [System.Serializable]
    public class TickerMessage
    {
        public string id;
        public string content;
        public string type;
        public int priority;
    }
}
