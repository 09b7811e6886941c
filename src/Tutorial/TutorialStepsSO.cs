using UnityEngine;
using System.Collections.Generic;

namespace LorlaVo.Tutorial
{
    /// <summary>
    /// ScriptableObject that defines tutorial steps for a mini-game/screen.
    /// Create via: Right-click in Project → LorlaVo → Tutorial Steps
    /// </summary>
    [CreateAssetMenu(fileName = "TutorialSteps", menuName = "LorlaVo/Tutorial Steps")]
    public class TutorialStepsSO : ScriptableObject
    {
        [Header("Tutorial Identification")]
        [Tooltip("Unique ID for this tutorial (e.g., 'blackjack', 'poker', 'plinko'). Used for PlayerPrefs key.")]
        public string tutorialId;

        [Tooltip("Display name shown in debug logs")]
        public string displayName;

        [Header("Tutorial Steps")]
        [Tooltip("The sequence of tutorial steps. Order matters.")]
        public List<TutorialStep> steps = new List<TutorialStep>();

        [Header("Styling")]
        [Tooltip("Color of the dark overlay (recommended: black at 70-80% opacity)")]
        public Color overlayColor = new Color(0, 0, 0, 0.75f);

        [Tooltip("Color of the glow ring around the spotlight")]
        public Color glowColor = new Color(1, 1, 1, 0.5f);

        [Tooltip("Intensity of the edge glow effect")]
        [Range(0f, 1f)]
        public float glowIntensity = 0.3f;

        [Tooltip("Softness of the spotlight edge (higher = more gradual fade)")]
        [Range(0.01f, 0.1f)]
        public float edgeSoftness = 0.03f;

        /// <summary>
        /// Generates the PlayerPrefs key for tracking completion.
        /// </summary>
        public string CompletionKey => $"Tutorial_{tutorialId}_Completed";

        /// <summary>
        /// Generates the PlayerPrefs key for tracking visit count.
        /// </summary>
        public string VisitCountKey => $"Tutorial_{tutorialId}_VisitCount";

        /// <summary>
        /// Generates the PlayerPrefs key for last completed visit.
        /// </summary>
        public string LastCompletedVisitKey => $"Tutorial_{tutorialId}_LastCompletedVisit";

        /// <summary>
        /// Checks if this tutorial has been completed by the player.
        /// </summary>
        public bool IsCompleted => PlayerPrefs.GetInt(CompletionKey, 0) == 1;

        /// <summary>
        /// Gets the current visit count for this tutorial.
        /// </summary>
        public int CurrentVisitCount => PlayerPrefs.GetInt(VisitCountKey, 0);

        /// <summary>
        /// Gets the last completed visit number.
        /// </summary>
        public int LastCompletedVisit => PlayerPrefs.GetInt(LastCompletedVisitKey, 0);

        /// <summary>
        /// Gets the maximum visit number defined in the steps.
        /// </summary>
        public int MaxVisitNumber
        {
            // A step with showOnVisit 0 shows on every visit, and zero never raises the maximum. A
            // list that only has such steps gives 0.
            get
            {
                int max = 0;
                foreach (var step in steps)
                {
                    if (step.showOnVisit > max)
                    {
                        max = step.showOnVisit;
                    }
                }
                return max;
            }
        }

        /// <summary>
        /// Checks if there are tutorial steps available for the current visit.
        /// </summary>
        /// <returns>True if steps are available for the current visit, false otherwise.</returns>
        public bool HasStepsForCurrentVisit()
        {
            // The count is the number of visits already recorded, so the visit about to start is
            // one higher. With nothing saved yet, that is visit 1.
            int nextVisitNumber = CurrentVisitCount + 1;
            return GetStepsForVisit(nextVisitNumber).Count > 0;
        }

        /// <summary>
        /// Gets the tutorial steps that should be shown for the specified visit number.
        /// </summary>
        /// <param name="visitNumber">The visit number to filter by.</param>
        /// <returns>List of tutorial steps for the specified visit.</returns>
        public List<TutorialStep> GetStepsForVisit(int visitNumber)
        {
            List<TutorialStep> stepsForVisit = new List<TutorialStep>();

            foreach (var step in steps)
            {
                // Show step if showOnVisit is 0 (show always) or matches the visit number
                if (step.showOnVisit == 0 || step.showOnVisit == visitNumber)
                {
                    stepsForVisit.Add(step);
                }
            }

            return stepsForVisit;
        }

        /// <summary>
        /// Increments the visit count for this tutorial.
        /// Should be called when the tutorial is first shown in a session.
        /// </summary>
        public void IncrementVisitCount()
        {
            // Each call adds one and saves at once. Calling this twice in one session skips a
            // visit number, and steps set for that visit never show.
            int newVisitCount = CurrentVisitCount + 1;
            PlayerPrefs.SetInt(VisitCountKey, newVisitCount);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Marks the tutorial as completed for a specific visit.
        /// </summary>
        /// <param name="visitNumber">The visit number that was completed.</param>
        public void MarkVisitCompleted(int visitNumber)
        {
            PlayerPrefs.SetInt(LastCompletedVisitKey, visitNumber);
            PlayerPrefs.Save();

            // If this is the last visit with steps, mark as fully completed
            if (visitNumber >= MaxVisitNumber)
            {
                MarkCompleted();
            }
        }

        /// <summary>
        /// Marks the tutorial as completed in PlayerPrefs.
        /// </summary>
        public void MarkCompleted()
        {
            PlayerPrefs.SetInt(CompletionKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Resets the completion status (useful for testing).
        /// </summary>
        public void ResetCompletion()
        {
            PlayerPrefs.DeleteKey(CompletionKey);
            PlayerPrefs.DeleteKey(VisitCountKey);
            PlayerPrefs.DeleteKey(LastCompletedVisitKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Validation: Ensures tutorialId is set.
        /// </summary>
        private void OnValidate()
        {
            // An ID is generated only when the field is empty, so renaming displayName later never
            // changes the prefs keys. For example, "Plinko Board" becomes "plinko_board".
            if (string.IsNullOrEmpty(tutorialId) && !string.IsNullOrEmpty(displayName))
            {
                tutorialId = displayName.ToLower().Replace(" ", "_");
            }
        }
    }
}
