using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Utilities;
using LorlaVo.UI;
using LorlaVo.API;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Controls the individual CRM message popup that slides down from top right
    /// Attach this to the top-level CRMMessagePopup prefab
    /// </summary>
    public class CRMMessagePopupController : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        [Header("Animation Settings")]
        [SerializeField] private float slideInDuration = 0.3f;
        [SerializeField] private float holdDuration = 3f;
        [Tooltip("Shortened hold used when HurryCheck reports another popup is waiting for the shared slot")]
        [SerializeField] private float hurriedHoldDuration = 1f;
        [SerializeField] private float fadeOutDuration = 0.5f;
        [SerializeField] private float slideDistance = 100f; // How far to slide down

        [Header("UI References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform popupContainer; // Separate container for slide animation
        [SerializeField] private GameObject readStatus;
        [SerializeField] private Image senderIcon;
        [Tooltip("Optional. AvatarDisplayNode used to render a friend's COMPOSITE avatar on poker table-invite notifications (the single senderIcon can't show a layered avatar).")]
        [SerializeField] private AvatarDisplayNode senderAvatarNode;
        [SerializeField] private TextMeshProUGUI fromInfo;
        [SerializeField] private TextMeshProUGUI subjectInfo;

        [Header("Behavior")]
        [SerializeField] private bool openPagerOnClick = true;
        [SerializeField] private GameObject pagerPrefab;

        /// <summary>
        /// Set by the manager. While it returns true (another popup is waiting for the
        /// shared slot), a hold in progress shortens to <see cref="hurriedHoldDuration"/>.
        /// </summary>
        public System.Func<bool> HurryCheck;

        private Coroutine currentAnimation;
        private CRMMessage currentMessage;
        private SwipeToDismiss swipeToDismiss;

        // Cached lazily — avoids a per-popup GetComponent<RectTransform>() lookup.
        private RectTransform cachedSlideTarget;

        // Resolved once: the container's inspector-placed position.
        private Vector2 canonicalRestPos;
        private bool restPosCaptured;

        public event System.Action OnPopupDismissed;

        void Awake()
        {
            // Validate references
            ValidateReferences();

            // CRITICAL: Ensure popup doesn't block raycasts initially
            if (canvasGroup != null)
            {
                // The popup starts with raycasts off so the hidden popup cannot catch taps.
                // AnimatePopup enables them only while it is on screen.
                canvasGroup.blocksRaycasts = false;
            }
        }

        private void OnDestroy()
        {
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }
        }

        /// <summary>
        /// A second call while a popup is showing restarts the animation from hiddenPos with the
        /// new message. Any swipe handler already enabled is disabled before the restart.
        /// </summary>
        public void ShowMessage(CRMMessage message)
        {
            if (message == null)
            {
                Log.E("[CRMMessagePopup] Cannot show null message");
                return;
            }

            currentMessage = message;

            // Cancel any running animation
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                DisableSwipeToDismiss();
            }

            SetupUI(message);
            gameObject.SetActive(true);

            // Reset to the canonical rest position before animating in, so a swiped-off
            // popup starts from a clean slate
            var slideTarget = EnsureSlideTarget();
            if (slideTarget != null)
            {
                // EnsureSlideTarget is called before this assignment so the rest position is
                // captured before it is overwritten with itself. Capturing it after a swipe moved
                // the target would store the wrong spot.
                slideTarget.anchoredPosition = canonicalRestPos;
            }
            currentAnimation = StartCoroutine(AnimatePopup());
        }

        /// <summary>
        /// Immediately hide popup without animation
        /// </summary>
        public void Hide()
        {
            // Stop any running animations
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }
            DisableSwipeToDismiss();

            // Hide immediately
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            // Reset position for next time
            if (cachedSlideTarget != null && restPosCaptured)
            {
                cachedSlideTarget.anchoredPosition = canonicalRestPos;
            }

            gameObject.SetActive(false);

            // Notify manager immediately
            OnPopupDismissed?.Invoke();
        }

        /// <summary>
        /// Calculate total time popup will be visible
        /// </summary>
        public float GetTotalAnimationDuration()
        {
            // The manager waits this long before freeing the slot. It uses the full holdDuration,
            // so a hurried hold ends sooner than this, and the early release then comes from
            // OnPopupDismissed. The defaults give 0.3 + 3 + 0.5 + 0.1 = 3.9 seconds.
            return slideInDuration + holdDuration + fadeOutDuration + 0.1f; // Small buffer
        }

        private void SetupUI(CRMMessage message)
        {
            // Set sender name
            if (fromInfo != null)
            {
                fromInfo.text = message.SenderName ?? "System";
            }

            // Set message title
            if (subjectInfo != null)
            {
                subjectInfo.text = message.Title ?? "New Message";
            }

            // Always show read status as "New"
            if (readStatus != null)
            {
                readStatus.SetActive(true);

                var readText = readStatus.GetComponentInChildren<TextMeshProUGUI>();
                if (readText != null)
                {
                    readText.text = "New";
                    readText.color = Color.yellow; // Make it stand out
                }
            }

            // Set sender icon - prefer a struct avatarData (a friend's COMPOSITE avatar),
            // falling back to the image-path sprite otherwise.
            bool useAvatar = senderAvatarNode != null && !string.IsNullOrEmpty(message.InviterAvatarData);
            if (senderAvatarNode != null) senderAvatarNode.gameObject.SetActive(useAvatar);
            if (useAvatar)
            {
                if (senderIcon != null) senderIcon.gameObject.SetActive(false);
                senderAvatarNode.UpdateAvatar(FriendAvatar.Parse(message.InviterAvatarData));
            }
            else
            {
                if (senderIcon != null) senderIcon.gameObject.SetActive(true);
                LoadSenderIcon(message.GetSenderAvatarData());
            }
        }

        private void LoadSenderIcon(CRMCharacter avatarData)
        {
            if (senderIcon == null) return;

            if (avatarData != null && avatarData.HasImagePath)
            {
                // Load sprite from resources
                var spritePath = avatarData.ImagePath.Replace("res://assets/", "").Replace(".png", "").Replace(".jpg", "");
                var sprite = Resources.Load<Sprite>(spritePath);

                if (sprite != null)
                {
                    senderIcon.sprite = sprite;
                }
                else
                {
                    Log.W("[CRMMessagePopup] Failed to load avatar from " + spritePath);
                }
            }
        }

        // Resolves the transform that actually slides (popupContainer, or the root
        // when unassigned). Cached and the inspector-placed rest position captured
        // once, so repeated component lookups are avoided.
        private RectTransform EnsureSlideTarget()
        {
            if (cachedSlideTarget == null)
            {
                cachedSlideTarget = popupContainer != null ? popupContainer : GetComponent<RectTransform>();
            }
            if (!restPosCaptured && cachedSlideTarget != null)
            {
                canonicalRestPos = cachedSlideTarget.anchoredPosition;
                restPosCaptured = true;
            }
            return cachedSlideTarget;
        }

        private IEnumerator AnimatePopup()
        {
            // Without a CanvasGroup the coroutine ends at once, so OnPopupDismissed never fires.
            // The manager then frees the slot only after its timer.
            if (canvasGroup == null) yield break;

            // Enable blocking immediately so popup can't be obstructed by other UI
            canvasGroup.blocksRaycasts = true;

            // Use popupContainer if available, otherwise use root transform
            var slideTarget = EnsureSlideTarget();
            if (slideTarget == null) yield break;

            // canonicalRestPos is captured once from the inspector layout and never re-read. If a
            // swipe left the transform offset, taking the current position instead would shift the
            // rest point on every showing.
            Vector2 startPos = canonicalRestPos; // The resting position (inspector-placed)
            // Positive y moves up, so hiddenPos sits slideDistance above rest. With the default
            // 100 the popup enters from 100 canvas units higher and leaves to the same point.
            Vector2 hiddenPos = new Vector2(startPos.x, startPos.y + slideDistance); // Slide down from above

            // Set initial state
            slideTarget.anchoredPosition = hiddenPos;
            canvasGroup.alpha = 1; // Always visible now (no fade in)

            // Slide in
            float elapsed = 0;
            while (elapsed < slideInDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0, 1, elapsed / slideInDuration);

                slideTarget.anchoredPosition = Vector2.Lerp(hiddenPos, startPos, t);

                yield return null;
            }

            slideTarget.anchoredPosition = startPos;

            // Enable swipe-up-to-dismiss now that the popup is settled; disabled again
            // before the auto-hide slide so it doesn't fight the entrance/exit tween
            EnableSwipeToDismiss(slideTarget, startPos);

            // Hold — or hold a shortened time once another popup needs the shared
            // slot, so the next message isn't delayed by this one's full visibility
            float holdElapsed = 0f;
            // The loop exits once holdDuration elapses, or earlier when a popup is waiting and at
            // least hurriedHoldDuration has passed. With the defaults 3 and 1, a queued message
            // cuts the hold from 3 to about 1 second. The check is made only before each frame, so
            // overshoot is up to one frame.
            while (holdElapsed < holdDuration)
            {
                if (holdElapsed >= hurriedHoldDuration
                    && HurryCheck != null && HurryCheck())
                {
                    break;
                }
                holdElapsed += Time.deltaTime;
                yield return null;
            }

            // Swipe is switched off before the exit tween because both would otherwise write
            // anchoredPosition in the same frames.
            DisableSwipeToDismiss();

            // Slide back up (keep visible)
            elapsed = 0;
            // The exit uses fadeOutDuration as its length but only slides, with linear t, and
            // alpha stays at 1 until the object is deactivated.
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / fadeOutDuration;

                slideTarget.anchoredPosition = Vector2.Lerp(startPos, hiddenPos, t);

                yield return null;
            }

            // Disable blocking
            canvasGroup.blocksRaycasts = false;
            // Deactivating the object stops this coroutine once it next yields. The code after
            // this line still runs because there is no yield before the end of the method.
            gameObject.SetActive(false);

            currentAnimation = null;

            // Reset to rest position for next time
            slideTarget.anchoredPosition = startPos;

            // Notify manager
            OnPopupDismissed?.Invoke();
        }

        private void EnableSwipeToDismiss(RectTransform slideTarget, Vector2 restPos)
        {
            if (swipeToDismiss == null)
            {
                swipeToDismiss = gameObject.AddComponent<SwipeToDismiss>();
            }
            swipeToDismiss.Initialize(slideTarget, canvasGroup, restPos);
            // Each call subscribes OnSwipedAway again. Balance depends on DisableSwipeToDismiss
            // running between calls, which the hold exit, ShowMessage, Hide and OnSwipedAway do.
            swipeToDismiss.OnSwipeDismissed += OnSwipedAway;
            swipeToDismiss.enabled = true;
        }

        private void DisableSwipeToDismiss()
        {
            if (swipeToDismiss != null)
            {
                swipeToDismiss.OnSwipeDismissed -= OnSwipedAway;
                swipeToDismiss.enabled = false;
            }
        }

        /// <summary>
        /// Hide raises OnPopupDismissed. The manager then releases the slot at once, without
        /// waiting for the full animation time.
        /// </summary>
        private void OnSwipedAway()
        {
            DisableSwipeToDismiss();
            Hide();
        }

        private void OpenPager()
        {
            // Try to find and click the pager button
            var pagerButton = FindObjectOfType<PagerButton>();
            if (pagerButton != null)
            {
                var button = pagerButton.GetComponent<Button>();
                if (button != null)
                {
                    button.onClick.Invoke();
                    return;
                }
            }
            // Fallback: open pager prefab directly
            else if (pagerPrefab != null)
            {
                var canvas = FindRootCanvas();
                if (canvas != null)
                {
                    var pagerInstance = Instantiate(pagerPrefab, canvas.transform);
                    var pagerRect = pagerInstance.GetComponent<RectTransform>();
                    if (pagerRect != null)
                    {
                        pagerRect.anchorMin = new Vector2(0.5f, 0.5f);
                        pagerRect.anchorMax = new Vector2(0.5f, 0.5f);
                        pagerRect.anchoredPosition = Vector2.zero;
                    }
                }
            }
            else
            {
                Log.W("[CRMMessagePopup] Cannot open Pager - no PagerButton found and no pagerPrefab assigned");
            }
        }

        private Canvas FindRootCanvas()
        {
            // Find the root-most canvas (not a child canvas)
            var canvases = FindObjectsOfType<Canvas>();
            foreach (var c in canvases)
            {
                // Skip if it's a child canvas (has parent canvas)
                if (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null)
                {
                    // Also skip if it's the popup's own canvas
                    if (!c.name.Contains("CRMMessagePopup"))
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        private void ValidateReferences()
        {
            // Auto-find components if not assigned
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            // PopupContainer is optional - animation will fallback to root transform
            if (popupContainer == null)
            {
                Log.W("[CRMMessagePopup] PopupContainer not assigned - slide animation will use root transform");
            }

            // Log missing references
            if (fromInfo == null)
                Log.W("[CRMMessagePopup] FromInfo (sender name) not assigned");
            if (subjectInfo == null)
                Log.W("[CRMMessagePopup] SubjectInfo (message title) not assigned");
        }

        #region IPointerClickHandler Implementation

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!openPagerOnClick) return;

            // Hide runs before OpenPager so the shared slot is released first.
            Hide();
            OpenPager();
        }

        #endregion
    }
}
