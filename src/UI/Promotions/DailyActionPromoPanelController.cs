using LorlaVo.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Daily Action promotions panel — shows the time until the daily reset
    /// and sends the player to the daily-action scene. Call RefreshData() when
    /// the panel opens.
    /// </summary>
    public class DailyActionPromoPanelController : MonoBehaviour
    {
        [Header("Timer")]
        [SerializeField] private TextMeshProUGUI timerLabel;

        [Header("Navigation")]
        [SerializeField] private Button goButton;

        private void OnEnable()
        {
            if (goButton != null)
            {
                goButton.onClick.AddListener(OnGoPressed);
            }

            // The reset clock ticks for as long as the panel is enabled.
            InvokeRepeating(nameof(UpdateResetTimer), 0f, 1f);
        }

        private void OnDisable()
        {
            if (goButton != null)
            {
                goButton.onClick.RemoveListener(OnGoPressed);
            }

            CancelInvoke(nameof(UpdateResetTimer));
        }

        /// <summary>Called by the router each time the panel opens — refresh the clock immediately.</summary>
        public void RefreshData()
        {
            UpdateResetTimer();
        }

        private void UpdateResetTimer()
        {
            if (timerLabel == null) return;

            DailyActionManager dam = DailyActionManager.Instance;
            if (dam == null)
            {
                timerLabel.text = "--:--";
                return;
            }

            // Hours:minutes only.
            int seconds = dam.GetTimeUntilReset();
            // Seconds are truncated and not rounded: 3725 s gives 1 h and (125)/60 = 2 min, shown
            // "01:02"; 59 s shows "00:00".
            int hours = seconds / 3600;
            int minutes = (seconds % 3600) / 60;
            timerLabel.text = $"{hours:D2}:{minutes:D2}";
        }

        private void OnGoPressed()
        {
            AmplitudeManager.Instance?.TrackEvent("promotion_panel_tapped", new System.Collections.Generic.Dictionary<string, object>
            {
                { "promo_type", "daily-action" },
            });
            SceneTransitionManager.Instance?.GoToDailyActionScene();
        }
    }
}
