using System;
using LorlaVo.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// One row in the friends panel — either an incoming friend-request row (Accept/Reject),
    /// an established-friend row, or an outgoing pending row (request sent, awaiting
    /// accept — status "Request sent", no controls). The prefab holds all of the superset
    /// under a canvas group; the panel controller calls Bind* to shape it. Data-driven: the
    /// friend's presence drives the status line, and JOIN GAME shows only for a joinable table.
    ///
    /// Scene wiring (program-run mutations): name_text/status_text labels, the
    /// AvatarDisplayNode, accept_button/reject_button, join_game_button.
    /// </summary>
    public class FriendRowView : MonoBehaviour
    {
        public enum RowType
        {
            IncomingRequest,
            OutgoingRequest,  // request sent — pending your side
            Friend            // accepted — includes the Figma "blocked" display
        }

        [Header("Common")]
        [Tooltip("AvatarDisplayNode that renders avatar_data. Optional.")]
        [SerializeField] private AvatarDisplayNode avatar;
        [SerializeField] private TextMeshProUGUI nameLabel;

        [Tooltip("Activity / status label (\"OFFLINE\", or \"PLAYING POKER\"/\"LOBBY\" from presence).")]
        [SerializeField] private TextMeshProUGUI statusLabel;

        [Tooltip("Status icon. Shows onlineIcon when the friend is online (lobby or in a game), offlineIcon otherwise. Hidden on request rows.")]
        [SerializeField] private Image statusIcon;
        [SerializeField] private Sprite onlineIcon;
        [SerializeField] private Sprite offlineIcon;

        [Header("Incoming-request controls")]
        [Tooltip("Container shown only for incoming-request rows (holds Accept/Reject).")]
        [SerializeField] private GameObject requestControls;
        [SerializeField] private Button acceptButton;
        [SerializeField] private Button rejectButton;

        [Header("Outgoing request")]
        [Tooltip("Status text shown on an outgoing pending request row (a request you sent, awaiting accept).")]
        [SerializeField] private string outgoingPendingText = "REQUEST SENT";

        [Header("Friend controls")]
        [Tooltip("Container shown only for established-friend rows (holds the JoinGame stub).")]
        [SerializeField] private GameObject friendControls;

        [Tooltip("JOIN GAME button — presence-gated.")]
        [SerializeField] private Button joinGameButton;

        [Header("Row tap")]
        [Tooltip("Button on the friend's NAME (put it on the name label). On friend rows it opens the profile popup; disabled on request rows.")]
        [SerializeField] private Button profileButton;

        // Bound data, kept for the button callbacks.
        private FriendPendingEntry pendingData;
        private FriendEntry friendData;
        private Action<FriendPendingEntry> onAccept;
        private Action<FriendPendingEntry> onReject;
        private Action<FriendEntry> onOpenProfile;
        private Action<FriendEntry> onJoinGame;

        /// <summary>Bind an incoming-request row (status line and icon hidden).</summary>
        public void BindRequest(
            FriendPendingEntry entry,
            Action<FriendPendingEntry> acceptCallback,
            Action<FriendPendingEntry> rejectCallback)
        {
            // Both data fields are reset on every bind because pooled rows can switch between
            // request, outgoing and friend shapes.
            pendingData = entry;
            friendData = null;
            onAccept = acceptCallback;
            onReject = rejectCallback;

            // Falls back to the user id when the nested user object is missing, e.g. "User 42".
            string displayName = entry.User != null ? entry.User.display_name : $"User {entry.user_id}";
            var avatarData = entry.User != null ? entry.User.AvatarDict : null;

            SetCommon(displayName, avatarData, rawStatus: null, gameType: null, showStatus: false);
            SetGroups(RowType.IncomingRequest);

            // Callbacks read pendingData at click time, so they always act on the row's latest
            // bound entry.
            WireButton(acceptButton, () => onAccept?.Invoke(pendingData));
            WireButton(rejectButton, () => onReject?.Invoke(pendingData));

            if (profileButton != null)
            {
                // Listeners are cleared, not just disabled, so a row reused from a friend binding
                // cannot still open that friend's profile.
                profileButton.onClick.RemoveAllListeners();
                profileButton.interactable = false;
            }
        }

        /// <summary>
        /// Bind an outgoing pending row — a request YOU sent, not yet accepted.
        /// Status shows "REQUEST SENT"; no avatar action beyond display; no accept/reject
        /// (those are server-gated to recipients anyway).
        /// </summary>
        public void BindOutgoing(FriendOutgoingEntry entry)
        {
            // Accept/reject callbacks are left as they were but their container is hidden by
            // SetGroups, and pendingData is null here.
            pendingData = null;
            friendData = null;

            string displayName = entry.Friend != null ? entry.Friend.display_name : $"User {entry.friend_id}";
            var avatarData = entry.Friend != null ? entry.Friend.AvatarDict : null;

            SetCommon(displayName, avatarData, rawStatus: null, gameType: null, showStatus: false);
            SetGroups(RowType.OutgoingRequest);

            // SetCommon hid the status line; it is turned back on here only to show the fixed
            // pending text, while the status icon stays hidden.
            if (statusLabel != null)
            {
                statusLabel.gameObject.SetActive(true);
                statusLabel.text = outgoingPendingText;
            }

            if (profileButton != null)
            {
                profileButton.onClick.RemoveAllListeners();
                profileButton.interactable = false;
            }
        }

        /// <summary>
        /// Bind an established-friend row. JOIN GAME shows only for a friend reported as playing a
        /// joinable poker table (from presence); otherwise it's hidden (default/lobby rows).
        /// </summary>
        public void BindFriend(FriendEntry entry, Action<FriendEntry> openProfileCallback, Action<FriendEntry> joinGameCallback = null)
        {
            friendData = entry;
            pendingData = null;
            onOpenProfile = openProfileCallback;
            // Passing no join callback hides JOIN GAME even for a joinable friend.
            onJoinGame = joinGameCallback;

            SetCommon(entry.display_name, entry.AvatarDict, entry.status, entry.gameType, showStatus: true);
            SetGroups(RowType.Friend);

            // Name/avatar/status → friend profile popup.
            if (profileButton != null)
            {
                profileButton.interactable = true;
                WireButton(profileButton, () => onOpenProfile?.Invoke(friendData));
            }

            bool showJoin = onJoinGame != null && CanJoin(entry);
            if (joinGameButton != null)
            {
                // The button is set inactive on every bind so a reused row never keeps a join
                // button from an earlier friend.
                joinGameButton.gameObject.SetActive(showJoin);
                if (showJoin)
                {
                    WireButton(joinGameButton, () => onJoinGame?.Invoke(friendData));
                }
            }
        }

        /// <summary>A friend is joinable when their presence says in-game poker with a concrete table.</summary>
        private static bool CanJoin(FriendEntry entry)
        {
            // All three fields must match exactly; a poker player without a table id, or any other
            // game type, is not joinable.
            return entry != null
                   && entry.status == "online-in-game"
                   && entry.gameType == "poker"
                   && !string.IsNullOrEmpty(entry.tableId);
        }

        // ===== SHARED BINDING =====

        private void SetCommon(string displayName, System.Collections.Generic.Dictionary<string, string> avatarDict, string rawStatus, string gameType, bool showStatus)
        {
            if (nameLabel != null)
            {
                nameLabel.text = displayName;
                // Underline the name (it's the profile tap target).
                nameLabel.fontStyle |= FontStyles.Underline;
            }

            if (avatar != null)
            {
                avatar.UpdateAvatar(avatarDict);
            }

            if (statusLabel != null)
            {
                statusLabel.gameObject.SetActive(showStatus);
                if (showStatus)
                {
                    statusLabel.text = ActivityText(rawStatus, gameType);
                }
            }

            if (statusIcon != null)
            {
                statusIcon.gameObject.SetActive(showStatus);
                if (showStatus)
                {
                    // Any status starting with "online" counts as online, case-insensitively, so
                    // "online-in-game" shows the online icon even when the text differs.
                    Sprite icon = IsOnline(rawStatus) ? onlineIcon : offlineIcon;
                    statusIcon.sprite = icon;
                    // A missing sprite disables the Image instead of drawing an empty box.
                    statusIcon.enabled = icon != null;
                }
            }
        }

        private void SetGroups(RowType type)
        {
            if (requestControls != null)
            {
                requestControls.SetActive(type == RowType.IncomingRequest);
            }

            if (friendControls != null)
            {
                friendControls.SetActive(type == RowType.Friend);
            }
        }

        /// <summary>
        /// Activity text from the backend's presence: "online-in-lobby" → "ONLINE";
        /// "online-in-game" → "PLAYING POKER"/"PLAYING SNG"/… From game over the backend returns
        /// the row to default presence, so nothing game-flavored can ever go stale here.
        /// Any other status ("online" while playing an unadvertising game, "blocked") shows OFFLINE.
        /// </summary>
        private static string ActivityText(string status, string gameType)
        {
            // Matching is exact and case-sensitive, so any unlisted status, including null, reads
            // as OFFLINE.
            switch (status)
            {
                case "online-in-lobby":
                    return "ONLINE";
                case "online-in-game":
                    return string.IsNullOrEmpty(gameType) ? "PLAYING" : $"PLAYING {GameLabel(gameType)}";
                default:
                    return "OFFLINE";
            }
        }

        /// <summary>
        /// Display label for a game type code: known codes get their title, others are uppercased.
        /// </summary>
        private static string GameLabel(string gameType)
        {
            switch (gameType)
            {
                case "powerpump": return "POWER PUMP";
                case "sng": return "SNG";
                // Unknown codes are shown uppercased, e.g. "blackjack" gives "PLAYING BLACKJACK".
                default: return gameType.ToUpperInvariant();
            }
        }

        private static bool IsOnline(string status)
        {
            return !string.IsNullOrEmpty(status) && status.StartsWith("online", StringComparison.OrdinalIgnoreCase);
        }

        private static void WireButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null) return;
            // Clearing first keeps one listener per button when a pooled row is bound repeatedly.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }

        private void OnDestroy()
        {
            if (acceptButton != null) acceptButton.onClick.RemoveAllListeners();
            if (rejectButton != null) rejectButton.onClick.RemoveAllListeners();
            if (profileButton != null) profileButton.onClick.RemoveAllListeners();
            if (joinGameButton != null) joinGameButton.onClick.RemoveAllListeners();
        }
    }
}
