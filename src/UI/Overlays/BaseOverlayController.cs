/*
 * Gives modal panels shared close behaviour: the Escape key, a close button, or a tap on the dark
 * overlay behind the panel. Button listeners are added in OnEnable and removed in OnDisable. Both
 * button paths play the close sound and then call CloseOverlay. The Escape path calls CloseOverlay
 * without a sound. CloseOverlay runs the OnOverlayClosed hook and then destroys the whole
 * GameObject. Subclasses that override the virtual methods must call the base versions to keep
 * this behaviour.
 */
using LorlaVo.Haptics;
using LorlaVo.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Reusable overlay base for modal panels.
    /// Provides: standard close button, dark overlay tap-to-close, Escape key close.
    /// </summary>
    public abstract class BaseOverlayController : MonoBehaviour
    {
        [Header("Base Overlay References")]
        [SerializeField] protected Button closeButton;
        [SerializeField] protected Button darkOverlayButton;

        [Header("Audio")]
        [SerializeField] protected string closeSFX = "button-standard-click2.ogg";

        protected virtual void OnEnable()
        {
            // Adding here and removing in OnDisable keeps exactly one listener per button, even if
            // the panel is disabled and enabled again.
            SubscribeToBaseEvents();
        }

        protected virtual void OnDisable()
        {
            UnsubscribeFromBaseEvents();
        }

        protected virtual void Update()
        {
            // This is polled every frame, so each active overlay that keeps this Update closes on
            // the same Escape press.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseOverlay();
            }
        }

        protected virtual void SubscribeToBaseEvents()
        {
            if (closeButton != null)
                closeButton.onClick.AddListener(OnCloseButtonClicked);

            if (darkOverlayButton != null)
                darkOverlayButton.onClick.AddListener(OnDarkOverlayClicked);
        }

        protected virtual void UnsubscribeFromBaseEvents()
        {
            if (closeButton != null)
                closeButton.onClick.RemoveListener(OnCloseButtonClicked);

            if (darkOverlayButton != null)
                darkOverlayButton.onClick.RemoveListener(OnDarkOverlayClicked);
        }

        protected virtual void OnCloseButtonClicked()
        {
            PlayCloseSound();
            CloseOverlay();
        }

        protected virtual void OnDarkOverlayClicked()
        {
            PlayCloseSound();
            CloseOverlay();
        }

        public virtual void CloseOverlay()
        {
            // The hook runs while the object is still intact. Unity's Destroy only takes effect at
            // the end of the frame, so OnDisable and the unsubscribe follow afterwards.
            OnOverlayClosed();
            Destroy(gameObject);
        }

        /// <summary>Subclasses can override for cleanup/analytics before destruction.</summary>
        protected virtual void OnOverlayClosed()
        {
        }

        protected void PlayCloseSound()
        {
            // With no AudioManager or an empty clip name, the sound is skipped silently and
            // closing still goes ahead.
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(closeSFX))
            {
                AudioManager.Instance.PlaySFX(closeSFX);
            }
        }

        protected void PlayButtonSound(string sfx = "button-standard-click2.ogg")
        {
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(sfx))
            {
                AudioManager.Instance.PlaySFX(sfx);
            }
        }
    }
}
