using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Bar showing the player's AP between the last milestone reached and the next one to unlock.
    /// </summary>
    public class SeasonPassProgressBar : MonoBehaviour
    {
        [SerializeField] private Image fillImage;
        [Tooltip("Shows e.g. '150 / 200 AP'")]
        [SerializeField] private TextMeshProUGUI progressText;

        /// <summary>
        /// Fills the bar from the previous milestone's required AP (0 when there is none) to the
        /// next milestone's. With no next milestone every milestone is reached and the bar is full.
        /// </summary>
        public void Initialize(int playerProgress, MilestoneData previousMilestone, MilestoneData nextMilestone)
        {
            int fromPoints = previousMilestone != null ? previousMilestone.requiredPoints : 0;

            float fill;
            if (nextMilestone == null)
            {
                fill = 1f;
            }
            else if (nextMilestone.requiredPoints > fromPoints)
            {
                fill = Mathf.Clamp01((float)(playerProgress - fromPoints) / (nextMilestone.requiredPoints - fromPoints));
            }
            else
            {
                // No span to measure: full once the next milestone's AP is reached.
                fill = playerProgress >= nextMilestone.requiredPoints ? 1f : 0f;
            }

            if (fillImage != null)
                fillImage.fillAmount = fill;

            if (progressText != null)
                progressText.text = nextMilestone != null ? $"{playerProgress} / {nextMilestone.requiredPoints} AP" : $"{playerProgress} AP";
        }
    }
}
