using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Component for individual message items in the message list.
    /// Attach this to the message list item prefab.
    /// </summary>
    public class CRMMessageItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Header("UI References")]
        [SerializeField] private GameObject readStatus; // Checkmark for read messages
        [SerializeField] private Image senderIcon;
        [Tooltip("Optional. AvatarDisplayNode used to render a friend's COMPOSITE avatar on poker table-invite messages (the single senderIcon can't show a layered avatar).")]
        [SerializeField] private AvatarDisplayNode senderAvatarNode;
        [SerializeField] private TextMeshProUGUI fromInfo;
        [SerializeField] private TextMeshProUGUI subjectInfo;
        
        [Header("Hover Effect")]
        [SerializeField] private Color normalColor = Color.white;
        /// <summary>
        /// Channels above 1 are clamped when the color is shown, so this may look no different from
        /// white unless the material allows overdriven color.
        /// </summary>
        [SerializeField] private Color hoverColor = new Color(1.1f, 1.1f, 1.1f, 1f); // Slightly brighter
        
        [Header("Selection Highlight")]
        [SerializeField] private GameObject selectionHighlight; // Optional: GameObject to show when selected
        
        public UnityEvent<int> OnMessageSelected = new UnityEvent<int>();
        
        private int _messageId;
        private bool _isSelected = false;
        private bool _isRead = false;
        private Image _panelImage;
        
        private void Awake()
        {
            _panelImage = GetComponent<Image>();
        }
        
        /// <summary>
        /// Setup the message item with data.
        /// </summary>
        /// <param name="message">CRM message data</param>
        public void Setup(CRMMessage message)
        {
            // Returns before any field is set, so a reused row keeps whatever it showed before.
            if (message == null)
            {
                Log.E("CRMMessageItem: Cannot setup with null message");
                return;
            }

            _messageId = message.Id;
            _isRead = message.Read;

            // Update UI elements
            if (fromInfo != null)
            {
                fromInfo.text = message.SenderName ?? "System";
            }

            if (subjectInfo != null)
            {
                subjectInfo.text = message.Title ?? "No Subject";
            }

            // Update read status
            UpdateReadStatus();

            // Load sender icon. Friend table-invite messages carry an AvatarDisplayData JSON
            // blob too composite (layered) to fit a single Image, so when that node is wired
            // we render the full layered avatar there and hide the plain icon.
            bool useAvatarNode = senderAvatarNode != null && !string.IsNullOrEmpty(message.InviterAvatarData);
            if (senderAvatarNode != null)
            {
                // Turned off every time as well, so a pooled row that once showed an invite avatar
                // hides it for ordinary messages.
                senderAvatarNode.gameObject.SetActive(useAvatarNode);
            }

            if (useAvatarNode)
            {
                if (senderIcon != null)
                {
                    senderIcon.gameObject.SetActive(false);
                }
                senderAvatarNode.UpdateAvatar(FriendAvatar.Parse(message.InviterAvatarData));
            }
            else
            {
                if (senderIcon != null)
                {
                    senderIcon.gameObject.SetActive(true);
                }
                LoadSenderIcon(message.GetSenderAvatarData());
            }
            
            // Ensure selection highlight is off by default
            if (selectionHighlight != null)
            {
                selectionHighlight.SetActive(false);
            }
        }
        
        /// <summary>
        /// Update read status.
        /// </summary>
        /// <param name="isRead">Whether the message is read</param>
        public void SetRead(bool isRead)
        {
            // Skips the redraw when the state is the same; Setup always redraws because it calls
            // UpdateReadStatus directly.
            if (_isRead == isRead) return; // No change needed
            
            _isRead = isRead;
            UpdateReadStatus();
        }
        
        private void UpdateReadStatus()
        {
            // Set active true and use helper component with text
            if (readStatus != null)
            {
                // The badge always stays visible and only its text and color change between read
                // and unread.
                readStatus.SetActive(true);

                // Get helper component for text display
                var helper = readStatus.GetComponentInChildren<TextMeshProUGUI>();
                if (helper != null)
                {
                    helper.text = _isRead ? "Read" : "Unread";
                    // Read = muted grey, Unread = red
                    helper.color = _isRead
                        ? new Color(194f / 255f, 197f / 255f, 196f / 255f) // 0xC2C5C4
                        : new Color(239f / 255f, 88f / 255f, 79f / 255f);  // 0xEF584F
                }
            }
        }
        
        private void LoadSenderIcon(CRMCharacter avatarData)
        {
            if (senderIcon == null) return;
            
            if (avatarData != null && avatarData.HasImagePath)
            {
                string path = avatarData.ImagePath;
                // Remove res:// prefix and .png/.jpg extension
                path = path.Replace("res://assets/", "").Replace(".png", "").Replace(".jpg", "");
                
                // Load sprite from Resources
                // Path is relative to Resources folder, no extension
                Sprite avatarSprite = Resources.Load<Sprite>(path);
                // When loading fails or there is no image path, the previous sprite stays, so a
                // reused row may keep an earlier sender's icon.
                if (avatarSprite != null)
                {
                    senderIcon.sprite = avatarSprite;
                    return;
                }
                else
                {
                    Log.W($"CRMMessageItem: Failed to load avatar from {path}. Make sure the sprite is in Assets/Resources/{path}.png");
                }
            }
        }
        
        /// <summary>
        /// Set selection state.
        /// </summary>
        /// <param name="selected">Whether this item is selected</param>
        public void SetSelected(bool selected)
        {
            _isSelected = selected;
            
            // Show/hide selection highlight if it exists
            if (selectionHighlight != null)
            {
                selectionHighlight.SetActive(selected);
            }
            
            // When selected, keep panel color normal (selection highlight shows the selection)
            if (selected && _panelImage != null)
            {
                // Clears any hover tint still applied when the row is selected.
                _panelImage.color = normalColor;
            }
            // When deselected, hover effect will be handled by OnPointerExit/OnPointerEnter
        }
        
        public int GetMessageId()
        {
            return _messageId;
        }
        
        // Hover effect
        public void OnPointerEnter(PointerEventData eventData)
        {
            // A selected row never takes the hover tint, but OnPointerExit resets the color
            // whatever the selection.
            if (!_isSelected && _panelImage != null)
            {
                _panelImage.color = hoverColor;
            }
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_panelImage != null)
            {
                _panelImage.color = normalColor;
            }
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            OnMessageSelected?.Invoke(_messageId);
        }
    }
}
