/*
 * Shows a label's message with a dot suffix that cycles until End is called. Begin takes over the
 * label, UpdateMessage swaps the text the next tick uses, and End or disabling stops the cycle.
 */
using System.Collections;
using UnityEngine;
using TMPro;

namespace LorlaVo.UI
{
    /// <summary>
    /// Animates a status label with a 0-to-3 dot suffix while a blocking
    /// auth/network operation runs. Animation waits in real time so
    /// it keeps cycling even when Time.timeScale is 0.
    /// </summary>
    public class AuthBusyIndicator : MonoBehaviour
    {
        private const float DotIntervalSeconds = 0.4f;

        private TextMeshProUGUI label;
        private string baseMessage;
        private Coroutine animRoutine;

        public bool IsActive { get; private set; }

        public void Begin(TextMeshProUGUI target, string message)
        {
            // Ending first makes sure only one routine runs and releases any earlier label.
            End();

            if (target == null)
            {
                return;
            }

            label = target;
            baseMessage = message ?? string.Empty;
            IsActive = true;
            animRoutine = StartCoroutine(Animate());
        }

        /// <summary>
        /// Only the stored text changes. The label shows it on the next tick, within 0.4 s.
        /// </summary>
        public void UpdateMessage(string message)
        {
            baseMessage = message ?? string.Empty;
        }

        public void End()
        {
            if (animRoutine != null)
            {
                StopCoroutine(animRoutine);
                animRoutine = null;
            }
            IsActive = false;
            // The released label keeps whatever text was written last; it is not restored.
            label = null;
        }

        private IEnumerator Animate()
        {
            int dots = 0;
            while (true)
            {
                if (label != null)
                {
                    label.text = baseMessage + new string('.', dots);
                }
                // The suffix goes "", ".", "..", "...", then back to "".
                dots = (dots + 1) % 4;
                yield return new WaitForSecondsRealtime(DotIntervalSeconds);
            }
        }

        private void OnDisable()
        {
            End();
        }
    }
}
