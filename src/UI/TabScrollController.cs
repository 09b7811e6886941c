using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Manages horizontal scrolling window for tabs in InfoOverlay
    /// Shows 7 tabs at a time with left/right arrow controls
    /// </summary>
    public class TabScrollController : MonoBehaviour
    {


        [Header("UI References")]
        [SerializeField] private Button leftArrow;
        [SerializeField] private Button rightArrow;

        /// <summary>
        /// Example: 11 tabs with 7 visible allow window starts from 0 to 4.
        /// </summary>
        [Header("Window Settings")]
        [Tooltip("Maximum number of tabs visible at once")]
        [SerializeField] private int visibleTabCount = 7;

        private Button[] tabButtons;
        private int windowStartIndex = 0;
        private int totalTabCount;

        private void OnEnable()
        {
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            if (leftArrow != null)
            {
                leftArrow.onClick.AddListener(OnLeftArrowClicked);
            }

            if (rightArrow != null)
            {
                rightArrow.onClick.AddListener(OnRightArrowClicked);
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (leftArrow != null)
            {
                leftArrow.onClick.RemoveListener(OnLeftArrowClicked);
            }

            if (rightArrow != null)
            {
                rightArrow.onClick.RemoveListener(OnRightArrowClicked);
            }
        }

        /// <summary>
        /// Initialize with tab buttons
        /// </summary>
        public void Initialize(Button[] buttons)
        {
            // The array is shared with the caller, not copied, so later changes to it show here.
            tabButtons = buttons;
            totalTabCount = buttons != null ? buttons.Length : 0;
            windowStartIndex = 0;

            UpdateVisibleTabs();
            UpdateArrowVisibility();
        }

        /// <summary>
        /// Scroll left by one tab
        /// </summary>
        private void OnLeftArrowClicked()
        {
            if (windowStartIndex > 0)
            {
                windowStartIndex--;
                UpdateVisibleTabs();
                UpdateArrowVisibility();
            }
        }

        /// <summary>
        /// Scroll right by one tab
        /// </summary>
        private void OnRightArrowClicked()
        {
            // Example: 11 tabs and 7 visible give a maximum start of 4; with 7 or fewer tabs it is
            // 0, so the right arrow does nothing.
            int maxStartIndex = Mathf.Max(0, totalTabCount - visibleTabCount);
            if (windowStartIndex < maxStartIndex)
            {
                windowStartIndex++;
                UpdateVisibleTabs();
                UpdateArrowVisibility();
            }
        }

        /// <summary>
        /// Show/hide tabs based on current window position
        /// </summary>
        private void UpdateVisibleTabs()
        {
            if (tabButtons == null) return;

            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] == null) continue;

                // Tab is visible if it's within the window
                bool isVisible = i >= windowStartIndex && i < windowStartIndex + visibleTabCount;
                // Hiding a button deactivates its GameObject, which also stops its clicks until it
                // is shown again.
                tabButtons[i].gameObject.SetActive(isVisible);
            }
        }

        /// <summary>
        /// Show/hide arrows based on whether scrolling is needed
        /// </summary>
        private void UpdateArrowVisibility()
        {
            // Hide all arrows if we can see all tabs (no scrolling needed)
            if (totalTabCount <= visibleTabCount)
            {
                if (leftArrow != null) leftArrow.gameObject.SetActive(false);
                if (rightArrow != null) rightArrow.gameObject.SetActive(false);
                return;
            }

            // Show/hide left arrow
            if (leftArrow != null)
            {
                leftArrow.gameObject.SetActive(windowStartIndex > 0);
            }

            // Show/hide right arrow
            if (rightArrow != null)
            {
                // This cannot be negative here, because the early return above covers the case of
                // fewer tabs than visibleTabCount.
                int maxStartIndex = totalTabCount - visibleTabCount;
                rightArrow.gameObject.SetActive(windowStartIndex < maxStartIndex);
            }
        }

        /// <summary>
        /// Ensure a specific tab is visible in the current window
        /// </summary>
        public void EnsureTabVisible(int tabIndex)
        {
            // Indices past the tab count are ignored, so a panel beyond the last button can be
            // selected without moving the window.
            if (tabButtons == null || tabIndex < 0 || tabIndex >= totalTabCount)
            {
                return;
            }

            // If tab is already visible, no need to scroll
            if (tabIndex >= windowStartIndex && tabIndex < windowStartIndex + visibleTabCount)
            {
                return;
            }

            // Adjust window to show the tab
            if (tabIndex < windowStartIndex)
            {
                // Tab is to the left, scroll left
                windowStartIndex = tabIndex;
            }
            else
            {
                // Tab is to the right, scroll right
                windowStartIndex = tabIndex - visibleTabCount + 1;
            }

            // Clamp to valid range
            int maxStartIndex = Mathf.Max(0, totalTabCount - visibleTabCount);
            // Clamping keeps the window full at either end even if the computed start runs past
            // the last tab.
            windowStartIndex = Mathf.Clamp(windowStartIndex, 0, maxStartIndex);

            UpdateVisibleTabs();
            UpdateArrowVisibility();
        }

        /// <summary>
        /// Get current window start index
        /// </summary>
        public int GetWindowStartIndex()
        {
            return windowStartIndex;
        }

        /// <summary>
        /// Get visible tab count
        /// </summary>
        public int GetVisibleTabCount()
        {
            return visibleTabCount;
        }
    }
}
