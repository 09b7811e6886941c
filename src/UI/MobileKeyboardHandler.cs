using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

namespace LorlaVo.UI
{
    /// <summary>
    /// Handles scrolling content when on-screen keyboard appears on mobile devices.
    /// Attach to a ScrollRect containing input fields to ensure they remain visible when keyboard opens.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class MobileKeyboardHandler : MonoBehaviour
    {
        [Header("Settings")]
        [Tooltip("Estimated keyboard height as percentage of screen height")]
        [SerializeField] [Range(0.3f, 0.6f)] private float keyboardHeightPercent = 0.45f;
        
        /// <summary>
        /// With a 1000 pixel screen and 45% keyboard, 550 pixels stay visible; 0.3 places the field
        /// 165 pixels below the top of that area.
        /// </summary>
        [Tooltip("Position of input field in visible area (0 = top, 1 = bottom)")]
        [SerializeField] [Range(0f, 1f)] private float fieldPositionPercent = 0.3f;
        
        [Tooltip("Delay before scrolling (allows keyboard animation to start)")]
        [SerializeField] private float scrollDelay = 0.3f;

        private ScrollRect scrollRect;
        private TMP_InputField[] inputFields;

        private void Awake()
        {
            scrollRect = GetComponent<ScrollRect>();
            inputFields = GetComponentsInChildren<TMP_InputField>(true);
        }

        private void Start()
        {
            // Subscribe to input field selection events
            foreach (var inputField in inputFields)
            {
                // The loop variable is captured per iteration, so each listener scrolls to its own
                // field.
                inputField.onSelect.AddListener((text) => OnInputFieldSelected(inputField));
                inputField.onDeselect.AddListener((text) => OnInputFieldDeselected(inputField));
            }
        }

        private void OnInputFieldSelected(TMP_InputField field)
        {
            // Start scrolling to keep the selected field visible
            StartCoroutine(ScrollToField(field));
        }

        private void OnInputFieldDeselected(TMP_InputField field)
        {
        }

        /// <summary>
        /// The keyboard height is an estimate from keyboardHeightPercent, not a measured value, so
        /// devices with other keyboard sizes may leave the field partly covered.
        /// </summary>
        private IEnumerator ScrollToField(TMP_InputField field)
        {
            // Wait for keyboard to start appearing
            yield return new WaitForSeconds(scrollDelay);

            // Calculate the visible area when keyboard is open
            float screenHeight = Screen.height;
            float keyboardHeight = screenHeight * keyboardHeightPercent;
            float visibleHeight = screenHeight - keyboardHeight;

            // Get field position in world space
            RectTransform fieldRect = field.GetComponent<RectTransform>();
            RectTransform contentRect = scrollRect.content;
            
            // Calculate visible area in content space
            float visibleTop = visibleHeight * fieldPositionPercent;
            
            // Convert field world position to content space
            Vector3[] fieldCorners = new Vector3[4];
            fieldRect.GetWorldCorners(fieldCorners);
            // Corner 0 is the bottom-left, so this is the field's lower edge despite the variable
            // name.
            float fieldWorldTop = fieldCorners[0].y; // Bottom-left corner
            
            // Get content position
            Vector3[] contentCorners = new Vector3[4];
            contentRect.GetWorldCorners(contentCorners);
            // Calculate how much content we need to scroll down to reach the field
            // contentCorners[1] = top-left of content, contentCorners[0] = bottom-left of content
            float fieldRelativeToContentTop = ((contentCorners[1].y - fieldWorldTop) - visibleTop) / contentRect.lossyScale.y;
            
            // Get scroll bounds
            float contentHeight = contentRect.rect.height;
            float viewportHeight = scrollRect.viewport.rect.height;
            float maxScroll = contentHeight - viewportHeight;
            
            // When the content fits inside the viewport there is nothing to scroll, and dividing
            // by a zero or negative range would be meaningless.
            if (maxScroll > 0)
            {
                // Calculate new normalized position
                // verticalNormalized: 1 = top, 0 = bottom
                float targetOffset = Mathf.Clamp01(fieldRelativeToContentTop / maxScroll);
                // Normalized position runs from 1 at the top to 0 at the bottom, so the offset
                // from the top is inverted.
                scrollRect.verticalNormalizedPosition = 1f - targetOffset;
            }
        }

        private void OnDestroy()
        {
            // Clean up event subscriptions
            if (inputFields != null)
            {
                foreach (var field in inputFields)
                {
                    if (field != null)
                    {
                        // This removes every listener on the field, including ones that other
                        // components added, not only the two added in Start.
                        field.onSelect.RemoveAllListeners();
                        field.onDeselect.RemoveAllListeners();
                    }
                }
            }
        }
    }
}
