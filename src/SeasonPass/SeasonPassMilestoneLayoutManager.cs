using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Legacy scrolling season pass: spawns one milestone prefab per milestone in a row along the
    /// scroll content, evenly spaced from the left edge.
    /// </summary>
    public class SeasonPassMilestoneLayoutManager : MonoBehaviour
    {
        [Header("Layout")]
        [SerializeField] private RectTransform contentContainer;
        [SerializeField] private GameObject milestonePrefab;
        [Tooltip("Distance between the centres of neighbouring milestones")]
        [SerializeField] private float milestoneSpacing = 300f;
        [Tooltip("Distance from the content's left edge to the first milestone's centre (and from the last to the right edge)")]
        [SerializeField] private float edgePadding = 200f;

        private readonly List<SeasonPassMilestoneController> spawnedMilestones = new List<SeasonPassMilestoneController>();

        /// <summary>
        /// Replaces the spawned milestones with one per entry, in list order, and returns their
        /// controllers at the same indices.
        /// </summary>
        public List<SeasonPassMilestoneController> SpawnMilestones(List<MilestoneData> milestones, bool hasInsideTrack)
        {
            ClearMilestones();

            if (contentContainer == null || milestonePrefab == null)
            {
                Log.W("[SeasonPassMilestoneLayoutManager] Content container or milestone prefab not assigned");
                return new List<SeasonPassMilestoneController>();
            }

            for (int i = 0; i < milestones.Count; i++)
            {
                GameObject milestoneObj = Instantiate(milestonePrefab, contentContainer);
                var controller = milestoneObj.GetComponent<SeasonPassMilestoneController>();
                if (controller == null)
                {
                    Log.E("[SeasonPassMilestoneLayoutManager] Milestone prefab missing SeasonPassMilestoneController");
                    Destroy(milestoneObj);
                    return new List<SeasonPassMilestoneController>(spawnedMilestones);
                }

                var rect = milestoneObj.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(GetMilestoneX(i), rect.anchoredPosition.y);
                }

                controller.Initialize(milestones[i], hasInsideTrack);
                spawnedMilestones.Add(controller);
            }

            return new List<SeasonPassMilestoneController>(spawnedMilestones);
        }

        /// <summary>
        /// Horizontal centre of the milestone at this index, measured from the content's left edge.
        /// </summary>
        public float GetMilestoneX(int index)
        {
            return edgePadding + index * milestoneSpacing;
        }

        private void ClearMilestones()
        {
            foreach (var milestone in spawnedMilestones)
            {
                if (milestone != null)
                {
                    Destroy(milestone.gameObject);
                }
            }
            spawnedMilestones.Clear();
        }
    }
}
