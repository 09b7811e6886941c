using System;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Tutorial
{
    /// <summary>
    /// Scene component that starts the scene's tutorial: when its TutorialStepsSO is not yet
    /// completed and has steps for the player's next visit, it counts the visit and opens the
    /// overlay (TutorialOverlayController) on the scene canvas with those steps. Popups that must
    /// not cover the tour wait for OnTutorialEnded.
    /// </summary>
    public class TutorialManager : MonoBehaviour
    {
        [Header("Tutorial")]
        [SerializeField] private TutorialStepsSO tutorialSteps;
        [SerializeField] private TutorialOverlayController overlayPrefab;
        [Tooltip("Canvas the overlay is placed on; the spotlight is computed in its space")]
        [SerializeField] private Canvas tutorialCanvas;

        /// <summary>Raised once when the overlay closes, finished or skipped.</summary>
        public event Action OnTutorialEnded;

        /// <summary>True while the overlay is on screen.</summary>
        public bool IsTutorialActive { get; private set; }

        private TutorialOverlayController activeOverlay;

        private void Start()
        {
            if (tutorialSteps == null || overlayPrefab == null || tutorialCanvas == null)
            {
                Log.W("[TutorialManager] Tutorial steps, overlay prefab or canvas not assigned - no tutorial");
                return;
            }

            if (tutorialSteps.IsCompleted || !tutorialSteps.HasStepsForCurrentVisit()) return;

            tutorialSteps.IncrementVisitCount();
            List<TutorialStep> steps = tutorialSteps.GetStepsForVisit(tutorialSteps.CurrentVisitCount);

            activeOverlay = Instantiate(overlayPrefab, tutorialCanvas.transform);
            activeOverlay.gameObject.SetActive(true);
            activeOverlay.OnTutorialClosed += HandleTutorialClosed;
            IsTutorialActive = true;

            activeOverlay.Initialize(tutorialSteps, tutorialCanvas, steps);
        }

        private void OnDestroy()
        {
            if (activeOverlay != null)
            {
                activeOverlay.OnTutorialClosed -= HandleTutorialClosed;
            }
        }

        private void HandleTutorialClosed()
        {
            if (activeOverlay != null)
            {
                activeOverlay.OnTutorialClosed -= HandleTutorialClosed;
                activeOverlay = null;
            }

            IsTutorialActive = false;
            OnTutorialEnded?.Invoke();
        }
    }
}
