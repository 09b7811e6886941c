using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Attach to a button to toggle password visibility in an input field.
    /// Changes the displayed icon between "hidden" (eye closed) and "visible" (eye open).
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class PasswordRevealButton : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("The password input field to control. If not set, will search parent for TMP_InputField.")]
        [SerializeField] private TMP_InputField passwordInput;

        [Header("Icons")]
        [Tooltip("Icon to show when password is hidden (eye closed)")]
        [SerializeField] private Sprite hiddenIcon;

        [Tooltip("Icon to show when password is visible (eye open)")]
        [SerializeField] private Sprite visibleIcon;

        private Button button;
        private Image iconImage;
        private bool isPasswordVisible = false;

        private void Awake()
        {
            button = GetComponent<Button>();
            iconImage = GetComponent<Image>();

            // Increase tap target size
            if (iconImage != null)
            {
                // Negative padding expands the raycast area beyond the image rect by 20 units on
                // each side.
                iconImage.raycastPadding = new Vector4(-20f, -20f, -20f, -20f);
            }

            // Auto-find password input if not assigned
            if (passwordInput == null)
            {
                // Searches this object and its ancestors, so the button must sit inside the input
                // field's hierarchy for auto-binding to work.
                passwordInput = GetComponentInParent<TMP_InputField>();

                if (passwordInput == null)
                {
                    Log.E($"[PasswordRevealButton] No TMP_InputField found for {gameObject.name}. Please assign one in the Inspector.");
                }
            }
        }

        private void OnEnable()
        {
            if (button != null)
            {
                button.onClick.AddListener(TogglePasswordVisibility);
            }
        }

        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(TogglePasswordVisibility);
            }
        }

        /// <summary>
        /// Toggle password visibility and update icon.
        /// </summary>
        public void TogglePasswordVisibility()
        {
            if (passwordInput == null)
            {
                Log.W($"[PasswordRevealButton] Cannot toggle - no password input assigned");
                return;
            }

            // State is local to this component and starts hidden; it is not read from the field's
            // current contentType, so the two can disagree if the field starts as Standard.
            isPasswordVisible = !isPasswordVisible;

            // Changing contentType alone does not re-render text already entered, hence the forced
            // label update below.
            if (isPasswordVisible)
            {
                // Show password as normal text
                passwordInput.contentType = TMP_InputField.ContentType.Standard;
            }
            else
            {
                // Hide password with dots/asterisks
                passwordInput.contentType = TMP_InputField.ContentType.Password;
            }

            // Force the input field to refresh its display
            passwordInput.ForceLabelUpdate();

            // Update icon
            UpdateIcon();
        }

        /// <summary>
        /// Update the button icon based on visibility state.
        /// </summary>
        private void UpdateIcon()
        {
            // The icon is only changed on toggle, so the sprite shown at start comes from the
            // Image itself, not from hiddenIcon.
            if (iconImage == null)
                return;

            // A missing sprite for the new state leaves the previous icon in place.
            if (isPasswordVisible && visibleIcon != null)
            {
                iconImage.sprite = visibleIcon;
            }
            else if (!isPasswordVisible && hiddenIcon != null)
            {
                iconImage.sprite = hiddenIcon;
            }
        }

        /// <summary>
        /// Reset to hidden password state. Call when opening auth screens.
        /// </summary>
        public void ResetToHidden()
        {
            // Routed through the toggle so the field, label refresh and icon stay in step; already
            // hidden means no change.
            if (isPasswordVisible)
            {
                TogglePasswordVisibility();
            }
        }
    }
}
