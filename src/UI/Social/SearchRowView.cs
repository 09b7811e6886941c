using System;
using LorlaVo.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// One search-result row under SearchPanel.Content: avatar + display name
    /// and a right-hand action button whose label and interactability follow
    /// the result's relationship (ADD FRIEND / PENDING / FRIENDS / LIMIT
    /// REACHED). Only ADD FRIEND rows are tappable.
    /// </summary>
    public class SearchRowView : MonoBehaviour
    {
        [Header("Avatar")]
        [Tooltip("AvatarDisplayNode that renders avatar_data. Optional — leave null if the row shows no avatar.")]
        [SerializeField] private AvatarDisplayNode avatar;

        [Header("Text")]
        [SerializeField] private TextMeshProUGUI nameLabel;

        [Header("Action button")]
        [SerializeField] private Button actionButton;
        [SerializeField] private TextMeshProUGUI actionLabel;

        [Header("Action button copy")]
        [SerializeField] private string addFriendText = "ADD FRIEND";
        [SerializeField] private string pendingText = "PENDING";
        [Tooltip("Shown (disabled) on accepted-friend rows. Manage friends from the Friends tab.")]
        [SerializeField] private string alreadyFriendsText = "FRIENDS";
        [Tooltip("Shown (disabled) when this user has rejected the max re-sends (SS2-3 anti-spam cap).")]
        [SerializeField] private string limitReachedText = "LIMIT REACHED";

        private FriendSearchResult data;
        private Action<FriendSearchResult> onAddFriend;

        /// <summary>
        /// Bind a result + the ADD FRIEND callback, refreshing the name,
        /// avatar and action button for this row.
        /// </summary>
        public void Bind(FriendSearchResult result, Action<FriendSearchResult> addFriendCallback)
        {
            data = result;
            onAddFriend = addFriendCallback;

            if (nameLabel != null)
            {
                nameLabel.text = result.display_name;
            }

            if (avatar != null)
            {
                avatar.UpdateAvatar(result.AvatarDict);
            }

            if (actionButton != null)
            {
                // Rows can be re-bound, so old listeners are removed first to keep one tap from
                // firing the callback more than once.
                actionButton.onClick.RemoveAllListeners();
                actionButton.onClick.AddListener(OnActionClicked);
            }

            ApplyRelationship(result.relationship);
        }

        /// <summary>
        /// Optimistically marks this row as a pending outgoing request and
        /// disables the action button.
        /// </summary>
        public void SetPendingOptimistic()
        {
            if (data != null)
            {
                // The stored relationship is updated too, so a second tap hits the display-only
                // branch and cannot send a duplicate request.
                data.relationship = "pending_outgoing";
            }
            ApplyRelationship("pending_outgoing");
        }

        private void ApplyRelationship(string relationship)
        {
            bool isAddable;
            string badge;

            switch (relationship)
            {
                case "accepted":
                    badge = alreadyFriendsText;
                    isAddable = false;
                    break;
                case "pending_outgoing":
                case "pending_incoming":
                    badge = pendingText;
                    isAddable = false;
                    break;
                case "request_limit_reached":
                    // SS2-3 anti-spam: explicit cap-reached badge.
                    badge = limitReachedText;
                    isAddable = false;
                    break;
                // Any unknown or null relationship, including a value added later on the server,
                // falls through to an addable ADD FRIEND row.
                default:
                    badge = addFriendText;
                    isAddable = true;
                    break;
            }

            if (actionLabel != null)
            {
                actionLabel.text = badge;
            }
            if (actionButton != null)
            {
                actionButton.interactable = isAddable;
            }
        }

        private void OnActionClicked()
        {
            if (data == null)
            {
                return;
            }

            // A second guard next to interactable=false, so a click that still arrives cannot
            // resend on a row that is not addable.
            switch (data.relationship)
            {
                // Rows for people you're already friends with / already have a
                // pending request with are display-only on the search tab.
                case "accepted":
                case "pending_outgoing":
                case "pending_incoming":
                case "request_limit_reached":
                    return; // display-only

                default:
                    // Disable + optimistic Pending until the request settles.
                    SetPendingOptimistic();
                    onAddFriend?.Invoke(data);
                    break;
            }
        }

        private void OnDestroy()
        {
            if (actionButton != null)
            {
                actionButton.onClick.RemoveAllListeners();
            }
        }
    }
}
