using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the Season Pass button's alert indicator based on unclaimed season pass milestones.
    /// Swaps button sprite between normal and alert states.
    /// Also triggers a background refresh whenever the button becomes active.
    /// </summary>
    public class SeasonPassAlertController : MonoBehaviour
    {
        [Header("Button Sprites")]
        [Tooltip("The Image component on the button to swap sprites on")]
        [SerializeField] private Image buttonImage;
        [Tooltip("Sprite shown when there are NO unclaimed milestones")]
        [SerializeField] private Sprite normalSprite;
        [Tooltip("Sprite shown when milestones ARE available to claim")]
        [SerializeField] private Sprite alertSprite;

        private void OnEnable()
        {
            // If there is no manager at enable time, nothing is subscribed, and the button stays
            // on the normal sprite until it is re-enabled with a manager present.
            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnUnclaimedCountChanged += OnUnclaimedCountChanged;
                SeasonPassManager.Instance.OnSeasonPassRefreshed += UpdateAlertVisibility;
            }

            // Apply whatever the manager already knows, then refresh in the
            // background unless a fetch is already running.
            UpdateAlertVisibility();

            // Handlers are attached before the refresh starts, so its completion is never missed.
            // When a fetch is already running, its result arrives through OnSeasonPassRefreshed.
            if (SeasonPassManager.Instance != null && !SeasonPassManager.Instance.IsFetching)
            {
                SeasonPassManager.Instance.RefreshUnclaimedStatus();
            }
        }

        private void OnDisable()
        {
            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnUnclaimedCountChanged -= OnUnclaimedCountChanged;
                SeasonPassManager.Instance.OnSeasonPassRefreshed -= UpdateAlertVisibility;
            }
        }

        private void OnUnclaimedCountChanged(int count)
        {
            // The count is ignored; HasUnclaimedMilestones is re-read so both events take the same
            // path.
            UpdateAlertVisibility();
        }

        private void UpdateAlertVisibility()
        {
            if (buttonImage == null)
            {
                Utilities.Log.W($"[SeasonPassAlertController] buttonImage not assigned on {gameObject.name}");
                return;
            }

            // With no manager, the button shows the normal sprite.
            bool hasUnclaimed = SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasUnclaimedMilestones;

            if (hasUnclaimed)
            {
                buttonImage.sprite = alertSprite;
            }
            else
            {
                buttonImage.sprite = normalSprite;
            }
        }
    }
}
