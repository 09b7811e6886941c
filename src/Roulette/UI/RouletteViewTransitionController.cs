using System;
using System.Collections;
using UnityEngine;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Cross-fades between the betting view (the board) and the spin view (the wheel). Both views
    /// stay active, so the wheel keeps its EventBus subscription and can spin while hidden views
    /// fade; only their alpha and raycast blocking change. The betting view is shown on start.
    /// </summary>
    public class RouletteViewTransitionController : MonoBehaviour
    {
        [Header("Views")]
        [SerializeField] private CanvasGroup bettingView;
        [SerializeField] private CanvasGroup spinView;

        [Header("Timing")]
        [SerializeField] private float transitionDuration = 0.4f;

        public event Action OnTransitionToSpinComplete;
        public event Action OnTransitionToBettingComplete;

        /// <summary>
        /// Set as soon as a transition is asked for, so a second request during the fade is seen.
        /// </summary>
        public bool IsInSpinView { get; private set; }

        private Coroutine transitionCoroutine;

        private void Awake()
        {
            IsInSpinView = false;
            ApplySpinViewAmount(0f);
        }

        public void TransitionToSpinView()
        {
            StartTransition(true);
        }

        public void TransitionToBettingView()
        {
            StartTransition(false);
        }

        private void StartTransition(bool toSpinView)
        {
            IsInSpinView = toSpinView;

            // A new request replaces a fade still running; the replaced one raises no event.
            if (transitionCoroutine != null)
            {
                StopCoroutine(transitionCoroutine);
            }
            transitionCoroutine = StartCoroutine(Fade(toSpinView));
        }

        private IEnumerator Fade(bool toSpinView)
        {
            float from = spinView != null ? spinView.alpha : (toSpinView ? 0f : 1f);
            float to = toSpinView ? 1f : 0f;
            float elapsed = 0f;

            while (elapsed < transitionDuration)
            {
                elapsed += Time.deltaTime;
                ApplySpinViewAmount(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / transitionDuration)));
                yield return null;
            }
            ApplySpinViewAmount(to);

            transitionCoroutine = null;
            if (toSpinView)
            {
                OnTransitionToSpinComplete?.Invoke();
            }
            else
            {
                OnTransitionToBettingComplete?.Invoke();
            }
        }

        /// <summary>
        /// 0 shows only the betting view, 1 only the spin view. Only the view fully shown takes input.
        /// </summary>
        private void ApplySpinViewAmount(float amount)
        {
            if (spinView != null)
            {
                spinView.alpha = amount;
                spinView.blocksRaycasts = amount >= 1f;
                spinView.interactable = amount >= 1f;
            }
            if (bettingView != null)
            {
                bettingView.alpha = 1f - amount;
                bettingView.blocksRaycasts = amount <= 0f;
                bettingView.interactable = amount <= 0f;
            }
        }
    }
}
