using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Sits on the hub's Daily Action button (beside its OverlayButtonController) and swaps the
    /// button sprite to alertSprite while DailyActionManager holds a reward waiting to be
    /// collected, normalSprite otherwise. The task-progress popups find the button through it.
    /// </summary>
    public class DailyActionAlertController : MonoBehaviour
    {
        [Header("Button Sprites")]
        [Tooltip("The Image component on the button to swap sprites on")]
        [SerializeField] private Image buttonImage;
        [Tooltip("Sprite shown when NO task reward is waiting")]
        [SerializeField] private Sprite normalSprite;
        [Tooltip("Sprite shown when a task reward IS waiting to be collected")]
        [SerializeField] private Sprite alertSprite;

        // Kept from OnEnable so OnDisable does not create a DailyActionManager during teardown.
        private DailyActionManager manager;

        private void OnEnable()
        {
            manager = DailyActionManager.Instance;
            manager.OnDailyTasksUpdated += UpdateAlertVisibility;
            manager.OnTaskCompleted += OnTaskCompleted;
            manager.OnLevelCompleted += OnLevelCompleted;
            manager.OnRewardCollected += OnRewardCollected;

            UpdateAlertVisibility();
        }

        private void OnDisable()
        {
            if (manager == null) return;

            manager.OnDailyTasksUpdated -= UpdateAlertVisibility;
            manager.OnTaskCompleted -= OnTaskCompleted;
            manager.OnLevelCompleted -= OnLevelCompleted;
            manager.OnRewardCollected -= OnRewardCollected;
        }

        private void OnTaskCompleted(string taskId, string rewardType, long amount)
        {
            UpdateAlertVisibility();
        }

        private void OnLevelCompleted(string taskId, int level)
        {
            UpdateAlertVisibility();
        }

        private void OnRewardCollected(string taskId, int level, string rewardType, long amount)
        {
            UpdateAlertVisibility();
        }

        private void UpdateAlertVisibility()
        {
            if (buttonImage == null)
            {
                Utilities.Log.W($"[DailyActionAlertController] buttonImage not assigned on {gameObject.name}");
                return;
            }

            buttonImage.sprite = manager.HasPendingRewards() ? alertSprite : normalSprite;
        }
    }
}
