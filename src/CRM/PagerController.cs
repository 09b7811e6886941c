/*
 * Runs the pager inbox panel. It lists the messages that CRMManager holds and shows the selected
 * one's sender, subject and body, with an optional card, Monty or dice visual. It also drives an
 * action box whose two shared buttons change role with the message's type and state. Start wires
 * the buttons, subscribes to manager and IAP events, and renders the manager's current list;
 * HandleMessagesUpdated later rebuilds the list and reselects a message. The button and popup
 * handlers all act on the shared _currentMessage field. Purchase choices wait in the pending
 * fields until IAP reports success, and only then go to the server through MakeChoice. Closing
 * destroys this GameObject, and OnDestroy then removes every subscription.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Closing the pager destroys this component's own GameObject, so OnDestroy is where all
    /// listener cleanup happens, whichever path closed it.
    /// </summary>
    public class PagerController : MonoBehaviour
    {
        // Audio
        [Header("Audio")]
        [SerializeField] private string closeSound = "button-click-mk.ogg";

        // UI References - Message List
        [Header("UI References - Message List")]
        [SerializeField] private GameObject messageListContent;
        /// <summary>
        /// The text is set only through UpdateUnreadLabel, which picks between the "No", singular
        /// and plural wordings.
        /// </summary>
        [SerializeField] private TextMeshProUGUI unreadMessagesLabel;

        // UI References - Header (Sender/Subject)
        [Header("UI References - Header (Sender/Subject)")]
        [SerializeField] private TextMeshProUGUI senderLabel;
        [SerializeField] private TextMeshProUGUI subjectLabel;
        /// <summary>
        /// The sprite changes only when a sender avatar loads from Resources. In every other case
        /// the icon keeps whatever sprite was last assigned.
        /// </summary>
        [SerializeField] private Image senderIcon;

        // UI References - Action Box
        [Header("UI References - Action Box")]
        [SerializeField] private GameObject actionBox;
        /// <summary>
        /// This label shows the task id, result lines, purchase progress and error text. Only
        /// ShowChoiceMade and ShowJoinUnavailableMessage change its colour; the other layouts
        /// change only its text, so the last colour set stays in place.
        /// </summary>
        [SerializeField] private TextMeshProUGUI actionTitle;
        [SerializeField] private TextMeshProUGUI actionText;
        /// <summary>
        /// This one button is relabelled OPTIONS, ACCEPT, CLAIM, CLAIMED, COMPLETE or a progress
        /// count. OnAcceptButtonPressed picks the action from _currentMessage's fields, not from
        /// the label.
        /// </summary>
        [SerializeField] private Button acceptButton;
        /// <summary>
        /// Whatever its label (DELETE, IGNORE, LATER, DISMISS), pressing it always archives the
        /// current message through OnIgnoreButtonPressed.
        /// </summary>
        [SerializeField] private Button ignoreButton;
        [SerializeField] private TextMeshProUGUI acceptButtonLabel;
        [SerializeField] private TextMeshProUGUI ignoreButtonLabel;

        // UI References - Message View
        [Header("UI References - Message View")]
        [SerializeField] private GameObject messageViewContainer;
        /// <summary>
        /// UpdateMessageBody turns vertical scrolling on only for bodies longer than 200
        /// characters. It jumps back to the top only when a different message is shown.
        /// </summary>
        [SerializeField] private ScrollRect messageScrollRect;

        // UI References - Other
        [Header("UI References - Other")]
        [SerializeField] private GameObject backgroundOverlay;
        /// <summary>
        /// CheckClickOutside closes the pager only when this object is the topmost UI hit of a left
        /// click.
        /// </summary>
        [SerializeField] private Button closeButton;

        // Prefabs
        [Header("Prefabs")]
        [SerializeField] private GameObject messageItemPrefab;
        /// <summary>
        /// The instantiated copy must carry a TextMeshProUGUI, or a 3D TextMeshPro as a fallback;
        /// with neither, an error is logged and the body stays empty.
        /// </summary>
        [SerializeField] private GameObject messageViewPrefab;

        // Reward Display
        [Header("Reward Display")]
        [SerializeField] private GameObject rewardContainer;
        /// <summary>
        /// Shown only through ShowReward, and hidden by every layout that has no reward to show.
        /// </summary>
        [SerializeField] private Image rewardIcon;
        [SerializeField] private TextMeshProUGUI rewardLabel;

        // Card Display
        [Header("Card Display")]
        [SerializeField] private LorlaVo.Data.CardSpriteDatabase cardSpriteDatabase;

        // Options Popup Assets
        [Header("Options Popup Assets")]
        [SerializeField] private TMP_FontAsset optionsChoiceFont;
        /// <summary>
        /// This asset, the font and the sprite are handed unchanged to OptionsPopup.Show when the
        /// choice popup opens.
        /// </summary>
        [SerializeField] private Material optionsButtonFontMaterial;
        [SerializeField] private Sprite optionsButtonSprite;

        // Feedback
        [Header("Feedback")]
        [SerializeField] private GameObject generalNotificationPrefab; // Toast for server-rejected choices

        // Survey
        [Header("Survey")]
        [SerializeField] private GameObject surveyPanelPrefab;

        // State
        private HigherLowerCardDisplay _currentCardDisplay;
        /// <summary>
        /// At most one of the three visual displays exists at a time. UpdateMessageBody destroys
        /// any existing ones before it creates the one the new message needs.
        /// </summary>
        private MontyCardDisplay _currentMontyDisplay;
        private DiceRollDisplay _currentDiceDisplay;
        /// <summary>
        /// Holds either the bare instantiated text view or, when a visual is present, the layout
        /// wrapper that contains both the text and the visual. Destroying it removes everything
        /// under it.
        /// </summary>
        private GameObject _currentMessageView;
        /// <summary>
        /// Only instances that have a CRMMessageItem component are kept here. Any others are
        /// destroyed straight after instantiation, so every entry can be looked up by message id.
        /// </summary>
        private List<GameObject> _messageItems = new List<GameObject>();
        /// <summary>
        /// This is the message that the accept, ignore, options and purchase handlers act on.
        /// ShowEmptyState sets it to null, and each handler returns early in that case.
        /// </summary>
        private CRMMessage _currentMessage;
        /// <summary>
        /// UpdateMessageBody compares this against the new message's Id. Re-rendering the same
        /// message, for example after HandleMessagesUpdated, therefore keeps the reader's scroll
        /// position.
        /// </summary>
        private int _lastDisplayedMessageId = -1;  // Track last displayed message to avoid scroll reset
        /// <summary>
        /// Assigned through SetOverlayBlur. The overlay is destroyed together with the pager, both
        /// in ClosePager and in OnDestroy.
        /// </summary>
        private GameObject _overlayBlur;
        
        // Choice buttons
        private List<GameObject> _choiceButtons = new List<GameObject>();
        
        // Friends API (for join_table pre-check)
        private LorlaVo.API.FriendsAPIClient _friendsClient;

        // Current open popup
        private OptionsPopup _currentOptionsPopup;

        /// <summary>
        /// Listens to OnMessagesUpdated before calling the manager's LoadMessages, so any update
        /// that call raises reaches HandleMessagesUpdated. The local LoadMessages then renders
        /// whatever list the manager already holds.
        /// </summary>
        private void Start()
        {
            // Setup button listeners
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonPressed);
            }

            if (acceptButton != null)
            {
                acceptButton.onClick.AddListener(OnAcceptButtonPressed);
            }

            if (ignoreButton != null)
            {
                ignoreButton.onClick.AddListener(OnIgnoreButtonPressed);
            }

            // Subscribe to CRM manager events
            if (CRMManager.Instance != null)
            {
                CRMManager.Instance.OnMessagesUpdated.AddListener(HandleMessagesUpdated);
                CRMManager.Instance.OnChoiceFailed.AddListener(HandleChoiceFailed);

                // If CRMManager.Instance is missing, only an error is logged. The local
                // LoadMessages below then does nothing, leaving the list unpopulated.
                CRMManager.Instance.LoadMessages();
            }
            else
            {
                LorlaVo.Utilities.Log.E("PagerController: CRMManager not found!");
            }

            // Subscribe to IAP events for purchase choices
            if (LorlaVo.Managers.IAPManager.Instance != null)
            {
                // These events fire for any IAP purchase. The handlers ignore them unless this
                // pager has a purchase pending (_pendingPurchaseChoiceId >= 0).
                LorlaVo.Managers.IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                LorlaVo.Managers.IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
            }

            // Renders the cached list and auto-selects the first message. Because selection marks
            // a message read, opening the pager reads the top message.
            LoadMessages();
            TrackPagerOpened();
        }

        /// <summary>
        /// Reports an analytics event with counts taken from the manager's list. For example,
        /// [read, unread, unread-but-archived] reports unread_count 1 and total_messages 3. A null
        /// list reports 0 and 0.
        /// </summary>
        private void TrackPagerOpened()
        {
            if (CRMManager.Instance == null) return;

            var messages = CRMManager.Instance.GetMessages();
            int unread = messages?.Count(m => !m.Read && !m.Archived) ?? 0;
            int total = messages?.Count ?? 0;
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("pager_opened", new Dictionary<string, object>
            {
                { "unread_count", unread },
                { "total_messages", total }
            });
        }

        /// <summary>
        /// Undoes every subscription made in Start and in SetOverlayBlur. This matters because the
        /// manager and IAP singletons outlive the pager and would otherwise keep invoking handlers
        /// on a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from CRM manager
            if (CRMManager.Instance != null)
            {
                CRMManager.Instance.OnMessagesUpdated.RemoveListener(HandleMessagesUpdated);
                CRMManager.Instance.OnChoiceFailed.RemoveListener(HandleChoiceFailed);
            }

            // Unsubscribe from button listeners
            if (closeButton != null)
                closeButton.onClick.RemoveListener(OnCloseButtonPressed);
            if (acceptButton != null)
                acceptButton.onClick.RemoveListener(OnAcceptButtonPressed);
            if (ignoreButton != null)
                ignoreButton.onClick.RemoveListener(OnIgnoreButtonPressed);

            // Unsubscribe from IAP events
            if (LorlaVo.Managers.IAPManager.Instance != null)
            {
                LorlaVo.Managers.IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                LorlaVo.Managers.IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
            }

            // Destroy overlay blur if it exists
            if (_overlayBlur != null)
            {
                var overlayController = _overlayBlur.GetComponent<LorlaVo.UI.ClickToCloseOverlay>();
                if (overlayController != null)
                {
                    // The overlay's click listener is removed before the overlay is destroyed, so
                    // it can't call ClosePager on this pager again.
                    overlayController.OnOverlayClicked.RemoveListener(ClosePager);
                }
                Destroy(_overlayBlur);
                _overlayBlur = null;
            }

            // Clean up card display
            if (_currentCardDisplay != null)
            {
                Destroy(_currentCardDisplay.gameObject);
                _currentCardDisplay = null;
            }
        }

        /// <summary>
        /// Polled every frame. A left click goes to the background-overlay check, and Escape closes
        /// the pager straight away.
        /// </summary>
        private void Update()
        {
            // Check for click outside
            if (Input.GetMouseButtonDown(0))
            {
                CheckClickOutside();
            }

            // Close on ESC
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ClosePager();
            }
        }

        /// <summary>
        /// Runs once from Start. It uses the cached list directly rather than waiting for an update
        /// event, and shows messages[0] when the list is non-empty.
        /// </summary>
        private void LoadMessages()
        {
            if (CRMManager.Instance != null)
            {
                var messages = CRMManager.Instance.GetMessages();
                PopulateMessageList(messages);

                // Auto-select first message if available
                if (messages.Count > 0)
                {
                    DisplayMessage(messages[0]);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole list each time, because items are not diffed. A null or empty list
        /// instead clears the detail panel through ShowEmptyState, which also resets the unread
        /// label to zero.
        /// </summary>
        private void PopulateMessageList(List<CRMMessage> messages)
        {
            // Clear existing items
            ClearMessageList();

            if (messages == null || messages.Count == 0)
            {
                ShowEmptyState();
                return;
            }

            // Create items for each message
            foreach (var message in messages)
            {
                CreateMessageItem(message);
            }

            // Update unread count
            int unreadCount = messages.Count(m => !m.Read && !m.Archived);
            UpdateUnreadLabel(unreadCount);
        }

        /// <summary>
        /// Picks the wording from the count: 0 gives "No Unread Messages", 1 gives "1 Unread
        /// Message", and 4 gives "4 Unread Messages". Without a label assigned, nothing happens.
        /// </summary>
        private void UpdateUnreadLabel(int unreadCount)
        {
            if (unreadMessagesLabel != null)
            {
                if (unreadCount == 0)
                {
                    unreadMessagesLabel.text = "No Unread Messages";
                }
                else if (unreadCount == 1)
                {
                    unreadMessagesLabel.text = "1 Unread Message";
                }
                else
                {
                    unreadMessagesLabel.text = $"{unreadCount} Unread Messages";
                }
            }
        }

        /// <summary>
        /// Each item reports clicks through OnMessageSelected with its message id, which
        /// OnMessageItemClicked looks up again in the manager's list.
        /// </summary>
        private void CreateMessageItem(CRMMessage message)
        {
            // When either reference is missing, every message logs the same error and the list
            // stays empty. The unread count is still updated afterwards.
            if (messageItemPrefab == null || messageListContent == null)
            {
                LorlaVo.Utilities.Log.E("PagerController: Missing prefab or content container");
                return;
            }

            GameObject item = Instantiate(messageItemPrefab, messageListContent.transform);
            CRMMessageItem itemComponent = item.GetComponent<CRMMessageItem>();

            if (itemComponent != null)
            {
                itemComponent.Setup(message);
                // ClearMessageList removes this listener with RemoveAllListeners before destroying
                // the item.
                itemComponent.OnMessageSelected.AddListener(OnMessageItemClicked);
                _messageItems.Add(item);
            }
            else
            {
                LorlaVo.Utilities.Log.E("PagerController: CRMMessageItem component not found on prefab");
                Destroy(item);
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so old items may still be drawn
        /// for that frame. The null check skips items that are already destroyed.
        /// </summary>
        private void ClearMessageList()
        {
            foreach (var item in _messageItems)
            {
                if (item != null)
                {
                    CRMMessageItem component = item.GetComponent<CRMMessageItem>();
                    if (component != null)
                    {
                        component.OnMessageSelected.RemoveAllListeners();
                    }
                    Destroy(item);
                }
            }
            _messageItems.Clear();
        }

        /// <summary>
        /// Resets the detail side to blank: no current message, no body or card view, hidden
        /// header, no choice buttons, and both action buttons and the reward hidden.
        /// </summary>
        private void ShowEmptyState()
        {
            _currentMessage = null;

            // Clear message view
            if (_currentMessageView != null)
            {
                Destroy(_currentMessageView);
                _currentMessageView = null;
            }
            if (_currentCardDisplay != null)
            {
                Destroy(_currentCardDisplay.gameObject);
                _currentCardDisplay = null;
            }

            // Hide sender/subject and content
            SetDetailPanelVisible(false);
            ClearChoiceButtons();

            // Clear action box
            if (actionTitle != null)
                actionTitle.text = "";
            if (actionText != null)
                actionText.text = "";
            if (acceptButton != null)
                acceptButton.gameObject.SetActive(false);
            if (ignoreButton != null)
                ignoreButton.gameObject.SetActive(false);
            if (rewardContainer != null)
                rewardContainer.SetActive(false);

            UpdateUnreadLabel(0);
        }

        /// <summary>
        /// Toggles the sender, subject and body container together. DisplayMessage turns them on,
        /// and ShowEmptyState turns them off.
        /// </summary>
        private void SetDetailPanelVisible(bool visible)
        {
            if (senderLabel != null)
                senderLabel.gameObject.SetActive(visible);
            if (subjectLabel != null)
                subjectLabel.gameObject.SetActive(visible);
            if (messageViewContainer != null)
                messageViewContainer.SetActive(visible);
        }

        /// <summary>
        /// Renders one message in a fixed order: header, action box, body with visual, then list
        /// highlighting. Only after that does it mark the message read, so the rendering steps see
        /// its original Read flag.
        /// </summary>
        private void DisplayMessage(CRMMessage message)
        {
            if (message == null)
            {
                LorlaVo.Utilities.Log.W("PagerController: Cannot display null message");
                return;
            }

            _currentMessage = message;

            // Show sender/subject and content fields
            SetDetailPanelVisible(true);

            // Update header
            UpdateHeader(message);

            // Update action box
            UpdateActionBox(message);

            // Update message body
            UpdateMessageBody(message);

            // Update message item selection state
            UpdateMessageItemSelections(message.Id);

            // Mark as read if unread
            if (!message.Read)
            {
                // Along with the manager call and the analytics event, the local message's Read
                // flag is set at once. A repeated DisplayMessage on the same object therefore
                // skips this block until fresh data arrives.
                CRMManager.Instance.MarkAsRead(message.Id);
                LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("crm_message_read", new Dictionary<string, object>
                {
                    { "message_id", message.Id },
                    { "message_type", message.MessageType ?? "unknown" },
                    { "has_choices", message.HasChoices }
                });
                message.Read = true; // Update local state immediately

                // Update unread count
                int unreadCount = CRMManager.Instance.GetUnreadCount();
                UpdateUnreadLabel(unreadCount);
                
                // Update message item visual state
                SetMessageItemRead(message.Id);
            }
        }

        /// <summary>
        /// Missing values fall back to "System" for the sender and "No Subject" for the title.
        /// </summary>
        private void UpdateHeader(CRMMessage message)
        {
            if (senderLabel != null)
            {
                senderLabel.text = message.SenderName ?? "System";
            }

            if (subjectLabel != null)
            {
                subjectLabel.text = message.Title ?? "No Subject";
            }

            // Display sender character's avatar icon
            CRMCharacter senderChar = message.GetSenderAvatarData();
            // When there is no sender character, no image path or no icon reference, the icon is
            // left untouched.
            if (senderIcon != null && senderChar != null && senderChar.HasImagePath)
            {
                // Convert Godot resource path (res://assets/characters/characterIcons/X.png)
                // to Unity Resources path (characters/characterIcons/X) — no file extension
                string avatarPath = senderChar.ImagePath
                    .Replace("res://assets/", "")
                    .Replace(".png", "")
                    .Replace(".jpg", "");

                // Resources.Load takes a path relative to a Resources folder, with no extension.
                // When the load fails, the current sprite stays, which is whatever was last
                // assigned.
                Sprite avatarSprite = Resources.Load<Sprite>(avatarPath);
                if (avatarSprite != null)
                {
                    senderIcon.sprite = avatarSprite;
                }
                else
                {
                    // Fallback: keep whatever sprite was assigned in the prefab/scene
                    LorlaVo.Utilities.Log.W($"PagerController: No sprite at Resources/{avatarPath} — keeping fallback header icon");
                }
            }
        }

        /// <summary>
        /// Picks one layout. Any message with choices uses the choice layouts, whatever its type:
        /// the result view if a choice was made, or OPTIONS plus DELETE if not. Otherwise REWARD
        /// and TASK get their own layouts, and every other type gets DELETE only.
        /// </summary>
        private void UpdateActionBox(CRMMessage message)
        {
            if (actionBox == null) return;

            // Removes any runtime choice buttons left from the previous message before a new
            // layout is drawn.
            ClearChoiceButtons();

            if (message.HasChoices)
            {
                if (message.ChoiceAlreadyMade)
                {
                    ShowChoiceMade(message);
                }
                else
                {
                    ShowOptionsAndDeleteButtons(message);
                }
                return;
            }

            switch (message.MessageType)
            {
                case "REWARD":
                    ConfigureForReward(message);
                    break;
                case "TASK":
                    ConfigureForTask(message);
                    break;
                default:
                    ShowDeleteButtonOnly();
                    break;
            }
        }

        /// <summary>
        /// Sets up an information layout: the accept button is hidden, the ignore button is
        /// relabelled DISMISS, and the reward is hidden. DISMISS still archives through
        /// OnIgnoreButtonPressed.
        /// </summary>
        private void ConfigureForInfo()
        {
            if (actionTitle != null)
                actionTitle.text = "Information";

            if (actionText != null)
                actionText.text = "";

            // Hide accept button, show dismiss
            if (acceptButton != null)
                acceptButton.gameObject.SetActive(false);

            if (ignoreButton != null)
            {
                ignoreButton.gameObject.SetActive(true);
                if (ignoreButtonLabel != null)
                    ignoreButtonLabel.text = "DISMISS";
            }

            if (rewardContainer != null)
                rewardContainer.SetActive(false);
        }

        /// <summary>
        /// Tests three task states in priority order: Completed, then Accepted, then new. Only the
        /// new state leaves the accept button clickable; the other two show a disabled status
        /// label.
        /// </summary>
        private void ConfigureForTask(CRMMessage message)
        {
            if (actionTitle != null)
                actionTitle.text = "Task";

            if (actionText != null)
                actionText.text = message.TaskId ?? "";

            // Check task state from messageState first (more reliable)
            if (message.Completed)
            {
                // Task already completed - show disabled accept button
                if (acceptButton != null)
                {
                    acceptButton.gameObject.SetActive(true);
                    acceptButton.interactable = false;
                    if (acceptButtonLabel != null)
                        acceptButtonLabel.text = "COMPLETE";
                }

                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "DELETE";
                }
            }
            else if (message.MessageState != null && message.MessageState.Accepted)
            {
                // Task already accepted (incremental buttons) - show status, no reward claim needed
                if (acceptButton != null)
                {
                    acceptButton.gameObject.SetActive(true);
                    acceptButton.interactable = false;

                    // Progress is shown only when there is a target above 1. For example, count 2
                    // with target 5 gives "2/5", while a target of 1 or none gives "ACCEPTED".
                    if (message.CompletionTarget.HasValue && message.CompletionTarget.Value > 1)
                    {
                        // Incremental task progress
                        if (acceptButtonLabel != null)
                            acceptButtonLabel.text = $"{message.CompletionCount}/{message.CompletionTarget}";
                    }
                    else
                    {
                        if (acceptButtonLabel != null)
                            acceptButtonLabel.text = "ACCEPTED";
                    }
                }

                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "IGNORE";
                }
            }
            else
            {
                // Task not completed and not accepted - show ACCEPT button (to accept the task)
                if (acceptButton != null)
                {
                    acceptButton.gameObject.SetActive(true);
                    acceptButton.interactable = true;
                    if (acceptButtonLabel != null)
                        acceptButtonLabel.text = "ACCEPT";
                }

                // Ignore button as safety valve
                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "IGNORE";
                }
            }

            // Show reward info
            if (message.HasReward && rewardContainer != null)
            {
                // RewardAmount is read through .Value, so this branch relies on HasReward being
                // true only when an amount is present.
                ShowReward(message.RewardType, message.RewardAmount.Value);
            }
            else if (rewardContainer != null)
            {
                rewardContainer.SetActive(false);
            }
        }

        /// <summary>
        /// An unclaimed reward shows a clickable CLAIM (sent to CRMManager.ClaimReward) and LATER;
        /// a claimed one shows a disabled CLAIMED and DELETE. LATER and DELETE both archive the
        /// message.
        /// </summary>
        private void ConfigureForReward(CRMMessage message)
        {
            if (actionTitle != null)
                actionTitle.text = "Reward";

            if (actionText != null)
                actionText.text = "";

            if (message.RewardClaimed)
            {
                // Reward already claimed
                if (acceptButton != null)
                {
                    acceptButton.gameObject.SetActive(true);
                    acceptButton.interactable = false;
                    if (acceptButtonLabel != null)
                        acceptButtonLabel.text = "CLAIMED";
                }

                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "DELETE";
                }
            }
            else
            {
                // Reward not claimed - show claim button
                if (acceptButton != null)
                {
                    acceptButton.gameObject.SetActive(true);
                    acceptButton.interactable = true;
                    if (acceptButtonLabel != null)
                        acceptButtonLabel.text = "CLAIM";
                }

                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "LATER";
                }
            }

            // Show reward info
            if (message.HasReward && rewardContainer != null)
            {
                ShowReward(message.RewardType, message.RewardAmount.Value);
            }
            else if (rewardContainer != null)
            {
                rewardContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the line from the amount and a display name. For example, ("gems", 50) gives
        /// "Reward: 50 Flash", and ("balance", 200) gives "Reward: 200 Chips".
        /// </summary>
        private void ShowReward(string rewardType, int amount)
        {
            if (rewardContainer == null) return;

            rewardContainer.SetActive(true);

            if (rewardLabel != null)
            {
                string rewardTypeStr = GetRewardTypeName(rewardType);
                rewardLabel.text = $"Reward: {amount} {rewardTypeStr}";
            }
        }

        private string GetRewardTypeName(string rewardType)
        {
            // "chips" and "balance" share one label. Any other value, including null, falls
            // through to the generic "Reward".
            switch (rewardType)
            {
                case "chips":
                case "balance":
                    return "Chips";
                case "gems":
                    return "Flash";
                case "action_points":
                    return "Action Points";
                case "envelope_pack":
                    return "Envelope Pack";
                case "holdall_pack":
                    return "Holdall Pack";
                case "briefcase_pack":
                    return "Briefcase Pack";
                default:
                    return "Reward";
            }
        }

        // ========================================================================
        // STATE 1: OPTIONS + DELETE (choices, not yet made)
        // ========================================================================

        private void ShowOptionsAndDeleteButtons(CRMMessage message)
        {
            if (actionBox == null) return;

            // Only the single OPTIONS button offers the choices here; the actual choice list opens
            // in OptionsPopup.
            ClearChoiceButtons();

            if (actionTitle != null)
                actionTitle.text = "Action";

            if (actionText != null)
                actionText.text = "";

            actionBox.SetActive(true);

            // Options button - center, opens popup
            if (acceptButton != null)
            {
                // Pressing it opens the popup, because OnAcceptButtonPressed checks HasChoices &&
                // !ChoiceAlreadyMade before any type-based action.
                acceptButton.gameObject.SetActive(true);
                acceptButton.interactable = true;
                if (acceptButtonLabel != null)
                    acceptButtonLabel.text = "OPTIONS";
            }

            // Delete button - right
            if (ignoreButton != null)
            {
                ignoreButton.gameObject.SetActive(true);
                if (ignoreButtonLabel != null)
                    ignoreButtonLabel.text = "DELETE";
            }

            if (rewardContainer != null) rewardContainer.SetActive(false);
        }

        // ========================================================================
        // STATE 1b: DELETE ONLY (no choices, no rewards)
        // ========================================================================

        private void ShowDeleteButtonOnly()
        {
            // This layout does not clear choice buttons itself; UpdateActionBox has already done
            // so before reaching it.
            if (actionBox == null) return;

            if (actionTitle != null)
                actionTitle.text = "Action";

            if (actionText != null)
                actionText.text = "";

            actionBox.SetActive(true);

            // Hide accept button
            if (acceptButton != null)
                acceptButton.gameObject.SetActive(false);

            // Delete button - right, replaces IGNORE
            if (ignoreButton != null)
            {
                ignoreButton.gameObject.SetActive(true);
                if (ignoreButtonLabel != null)
                    ignoreButtonLabel.text = "DELETE";
            }

            if (rewardContainer != null) rewardContainer.SetActive(false);
        }

        // ========================================================================
        // CHOICES UI
        // ========================================================================

        private void CreateChoiceButton(CRMChoice choice, int index, int totalButtons)
        {
            // Builds a choice button entirely in code, as a child of actionBox. It is tracked in
            // _choiceButtons so that ClearChoiceButtons can remove it.
            GameObject buttonObj = new GameObject($"ChoiceButton_{choice.Id}");
            buttonObj.transform.SetParent(actionBox.transform, false);

            Button button = buttonObj.AddComponent<Button>();
            Image bgImage = buttonObj.AddComponent<Image>();

            // Color based on choice/bet type
            if (choice.IsPurchase)
                bgImage.color = new Color(0.85f, 0.65f, 0.13f, 1f); // Gold
            else if (choice.IsBet)
                bgImage.color = new Color(0.02f, 0.63f, 0.48f, 1f);
            else
                bgImage.color = new Color(0.94f, 0.35f, 0.31f, 1f);

            // Build button label — append IAP price for purchase choices
            string buttonText = choice.Text;
            // A price is appended only for purchase choices with a product id, and only when the
            // IAP manager returns a non-empty price other than "---". For example, "Get Gems" with
            // "$4.99" becomes "Get Gems $4.99" before truncation.
            if (choice.IsPurchase && !string.IsNullOrEmpty(choice.ActionData?.ProductId))
            {
                string localizedPrice = LorlaVo.Managers.IAPManager.Instance?.GetLocalizedPrice(choice.ActionData.ProductId);
                if (!string.IsNullOrEmpty(localizedPrice) && localizedPrice != "---")
                {
                    buttonText = $"{choice.Text} {localizedPrice}";
                }
            }

            // Create text
            GameObject textObj = new GameObject("Label");
            textObj.transform.SetParent(buttonObj.transform, false);

            TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
            // Labels longer than 30 characters are cut to 27 characters followed by "...".
            text.text = TruncateText(buttonText, 30);
            text.fontSize = 11;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;

            RectTransform textRect = textObj.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(2, 2);
            textRect.offsetMax = new Vector2(-2, -2);

            // Position right-aligned, sized to content
            float buttonWidth = 120f;
            float buttonHeight = 28f;
            float buttonMargin = 8f;

            RectTransform buttonRect = buttonObj.GetComponent<RectTransform>();
            buttonRect.sizeDelta = new Vector2(buttonWidth, buttonHeight);
            buttonRect.anchorMin = new Vector2(1, 1);
            buttonRect.anchorMax = new Vector2(1, 1);
            buttonRect.pivot = new Vector2(1, 1);

            // Lays the buttons out right to left from the top-right anchor, so the last one sits
            // flush right. With 3 buttons, 120 wide with an 8 margin, index 2 is at 0, index 1 at
            // -128 and index 0 at -256.
            float xOffset = -((totalButtons - 1 - index) * (buttonWidth + buttonMargin));
            buttonRect.anchoredPosition = new Vector2(xOffset, 0);

            // The id is copied to a local so that the lambda captures the value rather than the
            // choice object.
            int choiceId = choice.Id;
            button.onClick.AddListener(() => OnChoiceButtonPressed(choiceId));
            _choiceButtons.Add(buttonObj);
        }

        /// <summary>
        /// Destroys every runtime choice button. Destroy runs at the end of the frame, but the list
        /// is emptied at once, so later code sees no buttons.
        /// </summary>
        private void ClearChoiceButtons()
        {
            foreach (var button in _choiceButtons)
            {
                if (button != null)
                    Destroy(button);
            }
            _choiceButtons.Clear();
        }

        /// <summary>
        /// Creates the friends client at most once. If APIConfig is not found in Resources, the
        /// client stays null, and the join_table path then reports the table as unavailable.
        /// </summary>
        private void EnsureFriendsClient()
        {
            if (_friendsClient != null) return;

            var apiConfig = Resources.Load<LorlaVo.API.APIConfig>("APIConfig");
            if (apiConfig != null)
            {
                _friendsClient = new LorlaVo.API.FriendsAPIClient(apiConfig);
            }
            else
            {
                LorlaVo.Utilities.Log.E("[PagerController] APIConfig not found — cannot pre-check table availability.");
            }
        }

        /// <summary>
        /// Hide Accept/Ignore buttons and show a "Table unavailable" message.
        /// Used when the join_table pre-check fails.
        /// </summary>
        private void ShowJoinUnavailableMessage()
        {
            // Both action buttons are hidden, so the user has no delete button in this state until
            // the message is displayed again.
            if (acceptButton != null) acceptButton.gameObject.SetActive(false);
            if (ignoreButton != null) ignoreButton.gameObject.SetActive(false);

            if (actionBox != null) actionBox.SetActive(true);

            if (actionTitle != null)
                actionTitle.text = "Table Unavailable";

            if (actionText != null)
            {
                actionText.text = "This game is no longer available.";
                actionText.color = new Color(0.9f, 0.3f, 0.3f);
            }
        }

        /// <summary>
        /// Shows the result of a made choice. It hides both buttons, shows a result line, and
        /// leaves only DELETE. It expects ChoiceMade to have a value whenever ChoiceData has
        /// choices, which is why the callers set ChoiceMade before calling it.
        /// </summary>
        private void ShowChoiceMade(CRMMessage message)
        {
            if (actionBox == null) return;

            // Hide accept and ignore buttons when showing result
            if (acceptButton != null)
                acceptButton.gameObject.SetActive(false);
            if (ignoreButton != null)
                ignoreButton.gameObject.SetActive(false);

            // Look up the chosen option's text from ChoiceData
            string choiceText = "Unknown choice";
            if (message.ChoiceData != null && message.ChoiceData.Choices != null)
            {
                var chosenChoice = message.ChoiceData.Choices.Find(c => c.Id == message.ChoiceMade.Value);
                if (chosenChoice != null)
                    choiceText = chosenChoice.Text;
            }

            // A resolved higher/lower game replaces the generic "You chose" text with a win or
            // loss line built from the server's game state.
            if (message.IsHigherLowerResolved)
            {
                var state = message.MessageState.HigherLower;
                if (actionTitle != null)
                    actionTitle.text = state.Won ? "Winner!" : "Better Luck Next Time";

                if (actionText != null)
                {
                    if (state.Won)
                    {
                        // The payout and the bet are formatted through
                        // UtilitiesManager.FormatNumber, and the guess is inserted as it comes.
                        string payout = LorlaVo.Managers.UtilitiesManager.FormatNumber(state.Payout, 4);
                        actionText.text = "You guessed " + state.Guess + " and won " + payout + " chips!";
                        actionText.color = new Color(0.2f, 0.8f, 0.2f);
                    }
                    else
                    {
                        string betAmount = LorlaVo.Managers.UtilitiesManager.FormatNumber(state.BetAmount, 4);
                        // A tie appends a note. For example, guessing higher against an equal card
                        // gives "You guessed higher and lost <bet> chips (Tie - house wins)".
                        string tieLabel = state.Comparison == "equal" ? " (Tie - house wins)" : "";
                        actionText.text = "You guessed " + state.Guess + " and lost " + betAmount + " chips" + tieLabel;
                        actionText.color = new Color(0.9f, 0.3f, 0.3f);
                    }
                }
            }
            else
            {
                if (actionTitle != null)
                    actionTitle.text = "Choice Made";

                if (actionText != null)
                {
                    actionText.text = "You chose: " + choiceText;
                    actionText.color = new Color(0.2f, 0.8f, 0.2f);
                }
            }

            // Show delete button
            if (ignoreButton != null)
            {
                // After a choice the only action left is deleting, and that button archives the
                // message.
                ignoreButton.gameObject.SetActive(true);
                if (ignoreButtonLabel != null)
                    ignoreButtonLabel.text = "DELETE";
            }

            actionBox.SetActive(true);
        }

        // ========================================================================
        // MESSAGE BODY
        // ========================================================================

        private void UpdateMessageBody(CRMMessage message)
        {
            // Clear previous message view and card display
            if (_currentMessageView != null)
            {
                // The old view is queued for destruction; the field is reassigned further down to
                // the new wrapper or text view.
                Destroy(_currentMessageView);
            }

            if (messageViewPrefab == null || messageViewContainer == null)
            {
                LorlaVo.Utilities.Log.E("PagerController: Missing message view prefab or container");
                return;
            }

            if (_currentCardDisplay != null)
            {
                Destroy(_currentCardDisplay.gameObject);
                _currentCardDisplay = null;
            }
            if (_currentMontyDisplay != null)
            {
                Destroy(_currentMontyDisplay.gameObject);
                _currentMontyDisplay = null;
            }
            if (_currentDiceDisplay != null)
            {
                Destroy(_currentDiceDisplay.gameObject);
                _currentDiceDisplay = null;
            }

            // The three flags can overlap, but the if/else chain below builds only one visual, in
            // the order cards, Monty, dice. Card and Monty visuals also need the sprite database,
            // while dice do not.
            bool hasCards = message.HasHigherLowerData && cardSpriteDatabase != null;
            bool hasMontyVisual = message.RngVisualType == "monty" && cardSpriteDatabase != null;
            bool hasDice = message.RngVisualType == "dice";
            bool hasVisual = hasCards || hasMontyVisual || hasDice;

            // When there's a visual, create a vertical wrapper to hold visual + text
            Transform messageParent = messageViewContainer.transform;
            if (hasVisual)
            {
                // The wrapper stacks the text and the visual vertically. It is anchored across the
                // top and stretches horizontally, and the ContentSizeFitter sizes its height to
                // its content so the scroll view can grow with it.
                var wrapper = new GameObject("MessageContentWrapper");
                wrapper.transform.SetParent(messageViewContainer.transform, false);

                var wrapperRect = wrapper.AddComponent<RectTransform>();
                wrapperRect.anchorMin = new Vector2(0f, 1f);
                wrapperRect.anchorMax = Vector2.one;
                wrapperRect.pivot = new Vector2(0.5f, 1f);
                wrapperRect.anchoredPosition = Vector2.zero;
                wrapperRect.offsetMin = Vector2.zero;
                wrapperRect.offsetMax = Vector2.zero;

                var vlg = wrapper.AddComponent<VerticalLayoutGroup>();
                vlg.padding = new RectOffset(8, 8, 0, 0);
                vlg.spacing = 8f;
                vlg.childAlignment = TextAnchor.UpperCenter;
                vlg.childControlWidth = true;
                vlg.childControlHeight = true;
                vlg.childForceExpandWidth = true;
                vlg.childForceExpandHeight = false;

                var csf = wrapper.AddComponent<ContentSizeFitter>();
                csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                messageParent = wrapper.transform;
                // Tracking the wrapper rather than the text view means one Destroy removes both
                // the text and the visual next time.
                _currentMessageView = wrapper; // Wrapper becomes the tracked view for cleanup
            }

            // Instantiate message text prefab as child of wrapper (or container if no visual)
            GameObject messageView = Instantiate(messageViewPrefab, messageParent);
            if (!hasVisual)
            {
                _currentMessageView = messageView;
            }

            // Get components
            TextMeshProUGUI bodyText = messageView.GetComponent<TextMeshProUGUI>();
            TextMeshPro bodyText3D = messageView.GetComponent<TextMeshPro>();

            // Update text (prefer TextMeshProUGUI for UI)
            if (bodyText != null)
            {
                bodyText.text = message.Content ?? "";
            }
            else if (bodyText3D != null)
            {
                // For the 3D fallback, the body is rendered with its font's own material,
                // auto-sizing is turned off, and the mesh is rebuilt at once.
                bodyText3D.text = message.Content ?? "";
                // Fix for 3D text rendering in Canvas: set material and disable auto-sizing
                bodyText3D.fontSharedMaterial = bodyText3D.font.material;
                bodyText3D.enableAutoSizing = false; // Auto-sizing can cause issues with Canvas
                bodyText3D.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);
                LorlaVo.Utilities.Log.W("PagerController: Using TextMeshPro (3D) instead of TextMeshProUGUI (UI). Consider changing the prefab to use TextMeshPro - Text (UI) component for better Canvas rendering.");
            }
            else
            {
                LorlaVo.Utilities.Log.E("PagerController: No TextMeshPro component found on message view prefab");
            }

            // Get font from body text for card/visual chip labels
            TMP_FontAsset messageFont = bodyText != null ? bodyText.font : null;

            // Add card display if message has higher/lower data
            if (hasCards)
            {
                var cardDisplayObj = new GameObject("HigherLowerCardDisplay");
                cardDisplayObj.transform.SetParent(messageParent, false);
                _currentCardDisplay = cardDisplayObj.AddComponent<HigherLowerCardDisplay>();
                _currentCardDisplay.Initialize(cardSpriteDatabase, messageFont);

                // A resolved game shows the full card outcome. Otherwise only the initial card
                // from MessageState is shown, which assumes MessageState and its HigherLower data
                // are present whenever HasHigherLowerData is true.
                if (message.IsHigherLowerResolved)
                {
                    _currentCardDisplay.ShowResolvedState(message.MessageState.HigherLower);
                }
                else
                {
                    _currentCardDisplay.ShowPendingState(message.MessageState.HigherLower.InitialCard);
                }
            }
            else if (hasMontyVisual)
            {
                var montyObj = new GameObject("MontyCardDisplay");
                montyObj.transform.SetParent(messageParent, false);
                _currentMontyDisplay = montyObj.AddComponent<MontyCardDisplay>();
                _currentMontyDisplay.Initialize(cardSpriteDatabase, messageFont);

                // The Monty view has three states. If the server has resolved it with visual data,
                // the outcome is shown with the stake; if the player has picked but it is
                // unresolved, the picked position is shown waiting; otherwise it shows the pending
                // state.
                if (message.IsRngResolved && message.MessageState?.Visual != null)
                {
                    _currentMontyDisplay.ShowResolvedState(message.MessageState.Visual, message.MessageState.Outcome, GetMadeChoiceStake(message));
                }
                else if (message.ChoiceAlreadyMade)
                {
                    _currentMontyDisplay.ShowWaitingState(GetMontyPickedPosition(message));
                }
                else
                {
                    _currentMontyDisplay.ShowPendingState();
                }
            }
            else if (hasDice)
            {
                var diceObj = new GameObject("DiceRollDisplay");
                diceObj.transform.SetParent(messageParent, false);
                _currentDiceDisplay = diceObj.AddComponent<DiceRollDisplay>();
                _currentDiceDisplay.Initialize(messageFont);

                // Dice follow the same three states as Monty, but the waiting state needs no
                // picked position.
                if (message.IsRngResolved && message.MessageState?.Visual != null)
                {
                    _currentDiceDisplay.ShowResolvedState(message.MessageState.Visual, message.MessageState.Outcome, GetMadeChoiceStake(message));
                }
                else if (message.ChoiceAlreadyMade)
                {
                    _currentDiceDisplay.ShowWaitingState();
                }
                else
                {
                    _currentDiceDisplay.ShowPendingState();
                }
            }


            // Enable scrolling if content is long
            if (messageScrollRect != null)
            {
                // A 150-character body leaves vertical scrolling off, while a 450-character body
                // turns it on. A null body counts as length 0.
                bool isLongContent = (message.Content?.Length ?? 0) > 200;
                messageScrollRect.vertical = isLongContent;

                // Reset scroll to top only when switching to a different message
                if (message.Id != _lastDisplayedMessageId)
                {
                    // Stop any scroll momentum inertia before resetting
                    messageScrollRect.StopMovement();

                    // Force content to top position
                    if (messageScrollRect.content != null)
                    {
                        // Clearing the content offset and then setting the normalized position to
                        // 1 puts the top of the content in view.
                        messageScrollRect.content.anchoredPosition = Vector2.zero;
                    }

                    // Set scroll to top
                    messageScrollRect.verticalNormalizedPosition = 1f;
                }
            }

            // Remember which message we're displaying
            _lastDisplayedMessageId = message.Id;
        }

        /// <summary>
        /// Get the stake amount from the player's made choice action_data.
        /// Returns 0 if no choice has been made or amount not found.
        /// </summary>
        private int GetMadeChoiceStake(CRMMessage message)
        {
            // Returns the Amount stored in the made choice's action data. It returns 0 when no
            // choice is made, the choices list is missing, the id is not found, or there is no
            // amount.
            if (!message.ChoiceMade.HasValue || message.ChoiceData?.Choices == null)
                return 0;
            var choice = message.ChoiceData.Choices.Find(c => c.Id == message.ChoiceMade.Value);
            return choice?.ActionData?.Amount ?? 0;
        }

        /// <summary>
        /// Returns a Monty slot from 0 to 2. An explicit Position is used when present. Otherwise
        /// it uses the choice's index among bet choices only: for [info, betA, betB, betC] with
        /// betB made, it returns 1. A choice that is not found gives -1, which clamps to 0.
        /// </summary>
        private int GetMontyPickedPosition(CRMMessage message)
        {
            if (!message.ChoiceMade.HasValue || message.ChoiceData?.Choices == null)
                return 0;

            CRMChoice made = message.ChoiceData.Choices.Find(c => c.Id == message.ChoiceMade.Value);
            if (made == null)
                return 0;

            if (made.ActionData?.Position.HasValue == true)
                return Mathf.Clamp(made.ActionData.Position.Value, 0, 2);

            return Mathf.Clamp(message.ChoiceData.Choices.FindAll(c => c.IsBet).FindIndex(c => c.Id == made.Id), 0, 2);
        }

        /// <summary>
        /// Stops at the first item with a matching id; ids are expected to be unique in the list.
        /// </summary>
        private void SetMessageItemRead(int messageId)
        {
            foreach (var item in _messageItems)
            {
                CRMMessageItem messageItem = item.GetComponent<CRMMessageItem>();
                if (messageItem != null && messageItem.GetMessageId() == messageId)
                {
                    messageItem.SetRead(true);
                    break;
                }
            }
        }

        /// <summary>
        /// Visits every item so that exactly the items matching the id are selected and all others
        /// are deselected.
        /// </summary>
        private void UpdateMessageItemSelections(int selectedMessageId)
        {
            foreach (var item in _messageItems)
            {
                CRMMessageItem messageItem = item.GetComponent<CRMMessageItem>();
                if (messageItem != null)
                {
                    bool isSelected = messageItem.GetMessageId() == selectedMessageId;
                    messageItem.SetSelected(isSelected);
                }
            }
        }

        /// <summary>
        /// Runs only when the pointer is over some UI. RaycastAll returns hits sorted front to
        /// back, so results[0] is the topmost element, and clicks on the panel itself never close
        /// it.
        /// </summary>
        private void CheckClickOutside()
        {
            // Check if the click hit UI elements
            if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                UnityEngine.EventSystems.PointerEventData eventData =
                    new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
                    {
                        position = Input.mousePosition
                    };

                System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> results =
                    new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();

                UnityEngine.EventSystems.EventSystem.current.RaycastAll(eventData, results);

                // Close if clicked on background overlay
                if (backgroundOverlay != null && results.Count > 0)
                {
                    if (results[0].gameObject == backgroundOverlay)
                    {
                        ClosePager();
                    }
                }
            }
        }

        /// <summary>
        /// Destroying the overlay here sets _overlayBlur to null, so OnDestroy skips its overlay
        /// branch. Destroying gameObject then triggers OnDestroy for the remaining unsubscriptions.
        /// </summary>
        private void ClosePager()
        {
            // Play close sound
            if (LorlaVo.Managers.AudioManager.Instance != null && !string.IsNullOrEmpty(closeSound))
            {
                LorlaVo.Managers.AudioManager.Instance.PlaySFX(closeSound, 1f);
            }

            // Destroy overlay blur before destroying pager
            if (_overlayBlur != null)
            {
                Destroy(_overlayBlur);
                _overlayBlur = null;
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Set the overlay blur reference so it can be destroyed with the pager
        /// </summary>
        public void SetOverlayBlur(GameObject overlayBlur)
        {
            // Called by whatever opens the pager. A missing ClickToCloseOverlay is added, and its
            // click event is connected to ClosePager, which OnDestroy later disconnects.
            _overlayBlur = overlayBlur;

            // Ensure ClickToCloseOverlay component is present and configured
            if (_overlayBlur != null)
            {
                var overlayController = _overlayBlur.GetComponent<LorlaVo.UI.ClickToCloseOverlay>();
                if (overlayController == null)
                {
                    overlayController = _overlayBlur.AddComponent<LorlaVo.UI.ClickToCloseOverlay>();
                }

                overlayController.OnOverlayClicked.AddListener(ClosePager);
                overlayController.SetTarget(null); // Don't destroy target - just close pager
            }
        }

        private string TruncateText(string text, int maxLength)
        {
            // Null or empty input gives "". For example, a 35-character string with maxLength 30
            // becomes its first 27 characters plus "...", 30 in total.
            if (string.IsNullOrEmpty(text))
                return "";

            if (text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Looks the message up again by id in the manager's current list. A click on an id that is
        /// no longer present does nothing.
        /// </summary>
        private void OnMessageItemClicked(int messageId)
        {
            var message = CRMManager.Instance.GetMessages()
                .FirstOrDefault(m => m.Id == messageId);

            if (message != null)
            {
                DisplayMessage(message);
            }
        }

        private void OnCloseButtonPressed()
        {
            ClosePager();
        }

        /// <summary>
        /// Precedence is: an unmade choice opens the popup, then TASK goes to CompleteTask, then
        /// REWARD goes to ClaimReward, and any other message is archived. The button's label plays
        /// no part in this.
        /// </summary>
        private void OnAcceptButtonPressed()
        {
            if (_currentMessage == null) return;

            // Opens options popup if choices available and none made yet
            if (_currentMessage.HasChoices && !_currentMessage.ChoiceAlreadyMade)
            {
                OpenOptionsPopup();
                return;
            }

            // Task state (Accept or Complete handled by server)
            if (_currentMessage.MessageType == "TASK")
            {
                CRMManager.Instance.CompleteTask(_currentMessage.Id);
                return;
            }

            // Claim reward
            if (_currentMessage.MessageType == "REWARD")
            {
                CRMManager.Instance.ClaimReward(_currentMessage.Id);
                return;
            }

            // Default: archive message
            CRMManager.Instance.ArchiveMessage(_currentMessage.Id);
        }

        private void OnIgnoreButtonPressed()
        {
            // Sends the delete analytics event and archives the message. The list changes only
            // when the manager next raises OnMessagesUpdated.
            if (_currentMessage == null) return;

            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("crm_message_deleted", new Dictionary<string, object>
            {
                { "message_id", _currentMessage.Id },
                { "message_type", _currentMessage.MessageType ?? "unknown" }
            });
            CRMManager.Instance.ArchiveMessage(_currentMessage.Id);
        }

        // ========================================================================
        // OPTIONS POPUP
        // ========================================================================

        private void OpenOptionsPopup()
        {
            // Don't open if already open
            if (_currentOptionsPopup != null)
            {
                // Only one popup is allowed at a time. OnOptionsPopupClosed clears this field so
                // the popup can open again.
                return;
            }

            if (_currentMessage == null || !_currentMessage.HasChoices)
            {
                LorlaVo.Utilities.Log.W("PagerController: Cannot open Options popup - no choices available");
                return;
            }

            // Find canvas to parent popup to (make it a top-level UI element)
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                // When the pager has no parent canvas, FindObjectOfType takes the first active
                // Canvas it finds.
                canvas = FindObjectOfType<Canvas>();
            }

            if (canvas == null)
            {
                LorlaVo.Utilities.Log.E("PagerController: No canvas found for Options popup");
                return;
            }

            // The popup reports the selected choice id back through OnOptionsChoiceSelected.
            _currentOptionsPopup = OptionsPopup.Show(
                canvas.transform,
                _currentMessage,
                OnOptionsChoiceSelected,
                optionsChoiceFont,
                optionsButtonFontMaterial,
                optionsButtonSprite
            );

            if (_currentOptionsPopup != null)
            {
                // Without this listener, _currentOptionsPopup would stay set after closing and the
                // guard above would block every later open.
                _currentOptionsPopup.OnPopupClosed.AddListener(OnOptionsPopupClosed);
            }
        }

        private void OnOptionsPopupClosed()
        {
            _currentOptionsPopup = null;
        }

        private void OnOptionsChoiceSelected(int choiceId)
        {
            // The popup path tracks the choice and sets ChoiceMade before it checks for a
            // purchase. For a purchase choice, "Choice Made" is shown briefly and then replaced by
            // the processing text from InitiatePagerPurchase.
            if (_currentMessage == null) return;

            // Track choice made event
            TrackChoiceMade(_currentMessage.Id, choiceId);

            // Update UI optimistically BEFORE sending to server (so action data is still available)
            _currentMessage.ChoiceMade = choiceId;
            ShowChoiceMade(_currentMessage);

            // Check if this is a purchase choice before sending to server
            var chosenOption = _currentMessage.ChoiceData?.Choices?
                .Find(c => c.Id == choiceId);

            // Purchase choices stop here. The server hears about them only from
            // HandleIAPPurchaseSuccess, after the store reports success.
            if (chosenOption != null && chosenOption.IsPurchase &&
                !string.IsNullOrEmpty(chosenOption.ActionData?.ProductId))
            {
                string productId = chosenOption.ActionData.ProductId;

                // DO NOT send choice to server yet — purchase must succeed first
                InitiatePagerPurchase(_currentMessage.Id, choiceId, productId);
                return;
            }

            // Send choice to server
            CRMManager.Instance.MakeChoice(_currentMessage.Id, choiceId);

            // Handle join_table action: navigate to friend's table
            if (chosenOption != null && chosenOption.IsJoinTable)
            {
                // A join_table choice is reported to the server first, then the table is checked
                // before the scene changes. Without a TableId, the code falls through to the
                // navigate and survey checks.
                if (!string.IsNullOrEmpty(chosenOption.ActionData?.TableId))
                {
                    var joinData = chosenOption.ActionData;
                    // A host id of 0 or less becomes null. CheckTableAvailable then receives null,
                    // and the analytics event reports "unknown".
                    string hostId = joinData.HostUserId > 0 ? joinData.HostUserId.ToString() : null;

                    // Pre-check: is the table still available?
                    EnsureFriendsClient();
                    if (_friendsClient == null)
                    {
                        ShowJoinUnavailableMessage();
                        return;
                    }

                    // The callback runs when the availability check answers. If the table is
                    // available, the join request is stored for the poker scene, the pager closes
                    // and PokerScene loads; otherwise the unavailable message replaces the action
                    // box.
                    _friendsClient.CheckTableAvailable(joinData.TableId, hostId, available =>
                    {
                        if (available)
                        {
                            LorlaVo.Managers.AmplitudeManager.Instance?
                                .TrackFriendInviteAccepted(hostId ?? "unknown");
                            LorlaVo.Poker.PokerJoinRequest.Set(joinData.TableId, hostId, joinData.StakeLevel);
                            ClosePager();
                            LorlaVo.Managers.SceneTransitionManager.Instance.LoadScene("PokerScene", false);
                        }
                        else
                        {
                            ShowJoinUnavailableMessage();
                        }
                    });
                    return;
                }
            }

            // Handle navigate action: go to a scene
            if (chosenOption != null && chosenOption.IsNavigate)
            {
                // A navigate choice closes the pager before loading the named scene, after the
                // choice has already been sent to the server.
                if (!string.IsNullOrEmpty(chosenOption.ActionData?.Scene))
                {
                    string scene = chosenOption.ActionData.Scene;
                    ClosePager();
                    LorlaVo.Managers.SceneTransitionManager.Instance.LoadScene(scene, false);
                    return;
                }
            }

            // Handle survey_start action: open an in-app WebView for the survey
            if (chosenOption != null && chosenOption.IsSurvey)
            {
                // The survey panel is parented to the root canvas so it survives this pager being
                // destroyed straight after. If the prefab or canvas is missing, the pager stays
                // open and an error is logged.
                if (!string.IsNullOrEmpty(chosenOption.ActionData?.SurveySlug))
                {
                    string surveySlug = chosenOption.ActionData.SurveySlug;
                    Canvas canvas = GetComponentInParent<Canvas>();
                    if (canvas == null)
                        canvas = FindObjectOfType<Canvas>();
                    if (canvas == null || surveyPanelPrefab == null)
                    {
                        LorlaVo.Utilities.Log.E("PagerController: Survey panel prefab or canvas missing — cannot open survey");
                        return;
                    }
                    LorlaVo.Survey.SurveyPanelController.Show(surveyPanelPrefab, canvas.rootCanvas.transform, surveySlug);
                    ClosePager();
                }
            }
        }

        private void TrackChoiceMade(int messageId, int choiceId)
        {
            // Sends the crm_choice_made analytics event. Purchase choices reach it from
            // HandleIAPPurchaseSuccess in both paths, and popup choices also reach it from
            // OnOptionsChoiceSelected.
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("crm_choice_made", new Dictionary<string, object>
            {
                { "message_id", messageId },
                { "choice_id", choiceId }
            });
        }

        private void OnChoiceButtonPressed(int choiceId)
        {
            // Unlike the popup path, this checks for a purchase before tracking or setting
            // ChoiceMade, so a purchase shows only the processing state until IAP answers.
            if (_currentMessage == null) return;

            // Check if this is a purchase choice BEFORE sending to server
            var chosenOption = _currentMessage.ChoiceData?.Choices?
                .Find(c => c.Id == choiceId);

            if (chosenOption != null && chosenOption.IsPurchase &&
                !string.IsNullOrEmpty(chosenOption.ActionData?.ProductId))
            {
                string productId = chosenOption.ActionData.ProductId;

                // DO NOT send choice to server yet — purchase must succeed first
                // Clear choice buttons and initiate purchase with IAP system
                ClearChoiceButtons();
                InitiatePagerPurchase(_currentMessage.Id, choiceId, productId);
                return;
            }

            // Track choice made event
            TrackChoiceMade(_currentMessage.Id, choiceId);

            // Update UI optimistically BEFORE clearing (so ChoiceData is still available for text lookup)
            _currentMessage.ChoiceMade = choiceId;
            // ChoiceMade is set and the buttons are cleared before ShowChoiceMade, so the result
            // text can find the choice in ChoiceData and no stale buttons remain.
            ClearChoiceButtons();
            ShowChoiceMade(_currentMessage);

            // Send choice to server (happens after UI update so message data is still intact for lookup)
            CRMManager.Instance.MakeChoice(_currentMessage.Id, choiceId);
        }

        // ========================================================================
        // PURCHASE CHOICE PROCESSING (IAP Integration)
        // ========================================================================

        // Track pending purchase for purchase completion callback
        private int _pendingPurchaseChoiceId = -1;
        /// <summary>
        /// A value of -1 in both fields means nothing is pending. The IAP handlers test the choice
        /// id against &lt; 0 to ignore purchases this pager did not start.
        /// </summary>
        private int _pendingPurchaseMessageId = -1;

        /// <summary>
        /// Initiate an IAP purchase for a pager choice button.
        /// On success, the choice is sent to the server to update messageState.
        /// </summary>
        private void InitiatePagerPurchase(int messageId, int choiceId, string productId)
        {
            // Check client-side: Welcome Bundle single-purchase restriction
            if (productId == "welcome_bundle_999" &&
                LorlaVo.Managers.PlayerDataManager.Instance != null &&
                LorlaVo.Managers.PlayerDataManager.Instance.WelcomeBundlePurchased)
            {
                // Player already has Welcome Bundle badge - show friendly message immediately
                ClearChoiceButtons();
                // For an already-owned welcome bundle, no pending state is stored and neither the
                // store nor the server is contacted; only a notice and DELETE are shown.
                if (actionText != null)
                    actionText.text = "You've already claimed this offer!";
                if (acceptButton != null)
                    acceptButton.gameObject.SetActive(false);
                if (ignoreButton != null)
                {
                    ignoreButton.gameObject.SetActive(true);
                    if (ignoreButtonLabel != null)
                        ignoreButtonLabel.text = "DELETE";
                }
                return; // Don't initiate purchase or contact server
            }

            var iapManager = LorlaVo.Managers.IAPManager.Instance;

            // Without an IAP manager, nothing is pending and the error text replaces the action
            // text.
            if (iapManager == null)
            {
                LorlaVo.Utilities.Log.E("PagerController: IAPManager missing, cannot process purchase");
                ShowPurchaseError("Store not available. Please try again later.");
                return;
            }

            // Track pending purchase
            _pendingPurchaseMessageId = messageId;
            _pendingPurchaseChoiceId = choiceId;

            // Update UI to show processing
            if (actionText != null)
                actionText.text = "Processing purchase...";

            // Both buttons are hidden while the store works, which prevents a second purchase or a
            // delete in the meantime.
            if (acceptButton != null)
                acceptButton.gameObject.SetActive(false);

            if (ignoreButton != null)
                ignoreButton.gameObject.SetActive(false);

            // Track IAP purchase initiated event
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackPurchaseInitiated(productId, 0f, "Pager"); // Price unknown until IAP confirms
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("crm_purchase_initiated", new Dictionary<string, object>
            {
                { "message_id", messageId },
                { "choice_id", choiceId },
                { "product_id", productId }
            });

            // Initiate IAP purchase
            iapManager.PurchaseProduct(productId, null, "pager");
        }

        /// <summary>
        /// IAP purchase succeeded. NOW send the purchase choice to the server.
        /// </summary>
        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // Only process if this is our pending purchase
            if (_pendingPurchaseChoiceId < 0) return;

            // The ids are copied and then cleared at once, so a second success event for the same
            // purchase falls through the < 0 guard.
            int choiceId = _pendingPurchaseChoiceId;
            int messageId = _pendingPurchaseMessageId;

            // Clear pending purchase
            _pendingPurchaseChoiceId = -1;
            _pendingPurchaseMessageId = -1;

            // NOW send the choice to the server — purchase succeeded, server will grant rewards
            TrackChoiceMade(messageId, choiceId);

            // The result view is applied to whichever message is displayed now, while the server
            // call below uses the stored messageId.
            if (_currentMessage != null)
            {
                _currentMessage.ChoiceMade = choiceId;
                ShowChoiceMade(_currentMessage);
            }

            CRMManager.Instance.MakeChoice(messageId, choiceId);

            // Track purchase completed event
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("crm_purchase_completed", new Dictionary<string, object>
            {
                { "message_id", messageId },
                { "choice_id", choiceId },
                { "product_id", productId }
            });
        }

        /// <summary>
        /// IAP purchase failed - show error and re-display message
        /// </summary>
        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            // Only process if this is our pending purchase
            if (_pendingPurchaseChoiceId < 0) return;

            // Clear pending purchase
            _pendingPurchaseChoiceId = -1;
            // The failure is treated as a cancellation when the reason text contains
            // "UserCancelled"; a cancellation gets no error text.
            _pendingPurchaseMessageId = -1;

            // Check if user cancelled (don't show error in that case)
            bool wasCancelled = reason.Contains("UserCancelled");

            if (!wasCancelled)
            {
                ShowPurchaseError("Purchase failed. Please try again.");
            }

            // Re-display the message
            if (_currentMessage != null)
            {
                // DisplayMessage rebuilds the whole action box from the message's current fields.
                DisplayMessage(_currentMessage);
            }
        }

        private void ShowPurchaseError(string error)
        {
            // The text is written to actionText only; it is not shown when no label is assigned.
            if (actionText != null)
            {
                actionText.text = error;
            }
        }

        /// <summary>
        /// Show a short toast when the server rejects a tapped pager choice.
        /// </summary>
        private void HandleChoiceFailed(int messageId, string error)
        {
            // An empty or null server error is replaced by a generic retry line before the toast
            // is shown.
            string message = string.IsNullOrEmpty(error)
                ? "That didn't go through. Give it another try." : error;

            if (generalNotificationPrefab != null)
            {
                // The toast is parented to the pager's transform, so it is removed if the pager
                // closes while the toast is still showing.
                LorlaVo.UI.GeneralNotificationController.ShowNotification(
                    generalNotificationPrefab, transform, message, 4f);
            }
            else
            {
                LorlaVo.Utilities.Log.W($"PagerController: choice failed ({message}) — generalNotificationPrefab unwired, no toast shown");
            }
        }

        // ========================================================================
        // CRM MANAGER EVENT HANDLERS
        // ========================================================================

        private void HandleMessagesUpdated(List<CRMMessage> messages)
        {
            // Refresh the message list
            PopulateMessageList(messages);

            // If we had a message selected, try to keep it selected
            if (_currentMessage != null)
            {
                // Keeps the current message selected by id when it is still present. For example,
                // if message 7 was selected and the new list still has id 7, that fresh copy is
                // shown; otherwise messages[0] is shown, or the empty state when the list is
                // empty.
                var updatedMessage = messages.FirstOrDefault(m => m.Id == _currentMessage.Id);
                if (updatedMessage != null)
                {
                    DisplayMessage(updatedMessage);
                }
                else if (messages.Count > 0)
                {
                    // Select first message if current one is gone
                    DisplayMessage(messages[0]);
                }
                else
                {
                    ShowEmptyState();
                }
            }
            else if (messages.Count > 0)
            {
                // With nothing selected, the first message is auto-selected, the same as on first
                // load.
                DisplayMessage(messages[0]);
            }
            else
            {
                ShowEmptyState();
            }
        }
    }
}
