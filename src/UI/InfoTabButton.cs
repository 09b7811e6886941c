using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Visual style controller for Info tab buttons
    /// Handles Z-index sorting for overlapping effect and active/inactive states
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class InfoTabButton : MonoBehaviour
    {


        /// <summary>
        /// Values are Canvas sortingOrder values, so a higher number draws on top of the
        /// neighbouring tabs.
        /// </summary>
        [Header("Visual Settings")]
        [Tooltip("Z-index when this tab is inactive (set in Inspector based on tab order)")]
        [SerializeField] private int inactiveZIndex = 0;

        /// <summary>
        /// The active value must be above every inactive value for the selected tab to overlap the
        /// others.
        /// </summary>
        [Tooltip("Z-index when this tab is active (should be highest, typically 8)")]
        [SerializeField] private int activeZIndex = 8;


        [Header("Style Overrides (Optional)")]
        [Tooltip("Optional border color for inactive state")]
        [SerializeField] private Color inactiveBorderColor = new Color(0.2f, 0.2f, 0.2f, 0.5f);
        /// <summary>
        /// The border colour and width are not read anywhere in this class.
        /// </summary>
        [Tooltip("Border width for inactive state")]
        [SerializeField] private float inactiveBorderWidth = 2f;

        private RectTransform rectTransform;
        private Image buttonImage;
        private Canvas sortingCanvas;

        private bool isActive = false;

        /// <summary>
        /// Awake runs before the controller's first SetActiveState, so the Canvas exists before any
        /// sort order is applied.
        /// </summary>
        private void Awake()
        {
            // Get components
            rectTransform = GetComponent<RectTransform>();
            buttonImage = GetComponent<Image>();
            sortingCanvas = GetComponent<Canvas>();

            // Add Canvas component if not present (needed for sorting)
            if (sortingCanvas == null)
            {
                // The button needs its own Canvas so that its sortingOrder is independent of its
                // siblings.
                sortingCanvas = gameObject.AddComponent<Canvas>();
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Enable Canvas override sorting for independent Z-ordering
            sortingCanvas.overrideSorting = true;

            // Set initial sort order to inactive state
            sortingCanvas.sortingOrder = inactiveZIndex;
        }

        /// <summary>
        /// Set active state and update visual appearance
        /// Called by InfoOverlayController when tab changes
        /// </summary>
        public void SetActiveState(bool active)
        {
            isActive = active;
            UpdateVisualState();
        }

        /// <summary>
        /// Update Z-sorting based on active/inactive state
        /// </summary>
        private void UpdateVisualState()
        {
            // Update Z-sorting
            if (sortingCanvas != null)
            {
                // Without override sorting set in Awake, this value would have no visible effect.
                sortingCanvas.sortingOrder = isActive ? activeZIndex : inactiveZIndex;
            }
        }

        /// <summary>
        /// Set Z-indices dynamically (can be called if needed)
        /// </summary>
        public void SetZIndices(int inactive, int active)
        {
            // The new values are only applied at the next SetActiveState call.
            inactiveZIndex = inactive;
            activeZIndex = active;
        }

        /// <summary>
        /// Get current Z-index
        /// </summary>
        public int GetCurrentZIndex()
        {
            return isActive ? activeZIndex : inactiveZIndex;
        }

        /// <summary>
        /// Check if this tab is currently active
        /// </summary>
        public bool IsActive()
        {
            return isActive;
        }
    }
}
