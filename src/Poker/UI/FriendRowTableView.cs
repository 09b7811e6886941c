/*
 * Displays one friend as a list row: the name, the avatar and an online or offline icon. It also
 * has an invite button that, once tapped, locks and relabels itself, then passes the friend's
 * entry to the callback given to Bind.
 */
using System;
using LorlaVo.API;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Friend row view with event-based invite.
    /// </summary>
    public class FriendRowTableView : MonoBehaviour
    {
        [SerializeField] private AvatarDisplayNode avatar;
        [SerializeField] private TextMeshProUGUI nameLabel;
        [Tooltip("Optional online/offline indicator.")]
        [SerializeField] private Image statusIcon;
        [SerializeField] private Sprite onlineIcon;
        [SerializeField] private Sprite offlineIcon;

        [Header("Invite")]
        [SerializeField] private Button inviteButton;
        [SerializeField] private TextMeshProUGUI inviteLabel;
        [SerializeField] private string inviteText = "INVITE";
        [SerializeField] private string inviteSentText = "INVITE SENT";

        private FriendEntry friendData;
        private Action<FriendEntry> onInvite;

        /// <summary>
        /// Rows can be bound again; all previous click listeners are cleared first, so only the
        /// latest callback fires, and only when invites are enabled.
        /// </summary>
        public void Bind(FriendEntry entry, Action<FriendEntry> inviteCallback, bool inviteEnabled)
        {
            friendData = entry;
            onInvite = inviteCallback;

            if (nameLabel != null) nameLabel.text = entry.display_name;

            // Apply avatar from the friend entry
            if (avatar != null)
                avatar.UpdateAvatar(entry.AvatarDict);

            if (statusIcon != null)
            {
                Sprite s = IsOnline(entry.status) ? onlineIcon : offlineIcon;
                statusIcon.sprite = s;
                // The icon is hidden when the sprite chosen for the current status is unassigned.
                statusIcon.enabled = s != null;
            }

            if (inviteLabel != null) inviteLabel.text = inviteText;
            if (inviteButton != null)
            {
                inviteButton.onClick.RemoveAllListeners();
                inviteButton.interactable = inviteEnabled;
                if (inviteEnabled) inviteButton.onClick.AddListener(OnInviteClicked);
            }
        }

        /// <summary>
        /// The button is locked and relabeled before the callback runs, so a second tap cannot send
        /// a duplicate invite.
        /// </summary>
        private void OnInviteClicked()
        {
            if (inviteButton != null) inviteButton.interactable = false;
            if (inviteLabel != null) inviteLabel.text = inviteSentText;
            onInvite?.Invoke(friendData);
        }

        /// <summary>
        /// Restores the label and unlocks the button, for example after a failed invite, without
        /// rebinding the row.
        /// </summary>
        public void ResetInvite()
        {
            if (inviteLabel != null) inviteLabel.text = inviteText;
            if (inviteButton != null) inviteButton.interactable = true;
        }

        /// <summary>
        /// Any status beginning with online, in any letter case, counts as online; a null or empty
        /// status counts as offline.
        /// </summary>
        private static bool IsOnline(string status)
        {
            return !string.IsNullOrEmpty(status) &&
                   status.StartsWith("online", StringComparison.OrdinalIgnoreCase);
        }

        private void OnDestroy()
        {
            if (inviteButton != null) inviteButton.onClick.RemoveAllListeners();
        }
    }
}
