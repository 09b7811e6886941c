using System;
using System.Collections;
using LorlaVo.Managers;
using UnityEngine;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Spins the wheel to the pocket of each spin result. It listens for the result on the EventBus
    /// itself; the scene controller only hears when the ball lands (OnBallLanding, for its sound
    /// and haptic) and when the wheel has stopped (OnSpinComplete, which moves the round on).
    /// The pockets are laid out clockwise from the top of the wheel image, 38 of them, and the
    /// result's wheelPosition is the index of the winning pocket in that order.
    /// </summary>
    public class RouletteWheelController : MonoBehaviour
    {
        [Header("Wheel")]
        [SerializeField] private RectTransform wheelTransform;

        [Header("Timing")]
        [SerializeField] private float spinDuration = 4f;
        [Tooltip("Full turns made before the wheel settles on the winning pocket")]
        [SerializeField] private int extraRotations = 4;
        [Tooltip("Seconds before the wheel stops at which the ball drops into its pocket")]
        [SerializeField] private float ballLandLead = 0.6f;

        /// <summary>Raised when the wheel has stopped on the winning pocket.</summary>
        public event Action OnSpinComplete;
        /// <summary>Raised as the ball drops into the winning pocket, shortly before the wheel stops.</summary>
        public event Action OnBallLanding;

        private const int PocketCount = 38; // 0, 00 and 1-36

        private Coroutine spinCoroutine;

        private void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteResult += HandleRouletteResult;
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteResult -= HandleRouletteResult;
            }

            // A spin cut short by leaving the scene raises neither event.
            if (spinCoroutine != null)
            {
                StopCoroutine(spinCoroutine);
                spinCoroutine = null;
            }
        }

        private void HandleRouletteResult(EventBus.RouletteResultEvent evt)
        {
            // A new result replaces a spin still running.
            if (spinCoroutine != null)
            {
                StopCoroutine(spinCoroutine);
            }
            spinCoroutine = StartCoroutine(SpinToPocket(evt.wheelPosition));
        }

        private IEnumerator SpinToPocket(int wheelPosition)
        {
            float startAngle = wheelTransform != null ? Mathf.Repeat(wheelTransform.localEulerAngles.z, 360f) : 0f;
            // Turning the wheel counter-clockwise by the pocket's angle brings that pocket to the top.
            float pocketAngle = Mathf.Repeat(wheelPosition, PocketCount) * (360f / PocketCount);
            float targetAngle = pocketAngle + 360f * extraRotations;

            float landAt = Mathf.Max(0f, spinDuration - ballLandLead);
            bool ballLanded = false;
            float elapsed = 0f;

            while (elapsed < spinDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / spinDuration);
                // Ease out cubic: fast at first, slowing into the pocket
                float easedT = 1f - Mathf.Pow(1f - t, 3f);

                if (wheelTransform != null)
                {
                    wheelTransform.localEulerAngles = new Vector3(0f, 0f, Mathf.Lerp(startAngle, targetAngle, easedT));
                }

                if (!ballLanded && elapsed >= landAt)
                {
                    ballLanded = true;
                    OnBallLanding?.Invoke();
                }

                yield return null;
            }

            if (wheelTransform != null)
            {
                wheelTransform.localEulerAngles = new Vector3(0f, 0f, pocketAngle);
            }
            if (!ballLanded)
            {
                OnBallLanding?.Invoke();
            }

            spinCoroutine = null;
            OnSpinComplete?.Invoke();
        }
    }
}
