using System;
using System.Collections;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Store-init retry policy for IAPManager. Watches each init attempt for a timeout, plans the
    /// next attempt after a failure with a doubling delay, and retries at once when the app
    /// regains focus while the store is still not initialized.
    ///
    /// The first attempt is IAPManager's own InitializePurchasing call from Start; it is counted
    /// as attempt 1 and timed from when the scheduler is made (IAPManager's Awake). Later
    /// attempts are started by the scheduler.
    /// </summary>
    public class IAPInitRetryScheduler
    {
        // An attempt still initializing after this long is reported through onTimeout.
        private const float INIT_TIMEOUT_SECONDS = 15f;
        // Delay before the first retry; doubles on each failure up to the cap.
        private const float FIRST_RETRY_DELAY_SECONDS = 2f;
        private const float MAX_RETRY_DELAY_SECONDS = 60f;
        // Failures past this many attempts are not retried on a timer; focus regain still retries.
        private const int MAX_SCHEDULED_ATTEMPTS = 5;

        private readonly MonoBehaviour host;
        private readonly Func<bool> isInitialized;
        private readonly Func<bool> isInitializing;
        private readonly Action initialize;
        private readonly Action onTimeout;

        private float attemptStartedAt;
        private Coroutine timeoutWatch;
        private Coroutine pendingRetry;

        /// <summary>Number of the current (or last) init attempt, counting from 1.</summary>
        public int AttemptNumber { get; private set; }

        public IAPInitRetryScheduler(MonoBehaviour host, Func<bool> isInitialized, Func<bool> isInitializing,
            Action initialize, Action onTimeout)
        {
            this.host = host;
            this.isInitialized = isInitialized;
            this.isInitializing = isInitializing;
            this.initialize = initialize;
            this.onTimeout = onTimeout;

            AttemptNumber = 1;
            attemptStartedAt = Time.realtimeSinceStartup;
            timeoutWatch = host.StartCoroutine(WatchForTimeout());
        }

        /// <summary>
        /// Ends the current attempt: stops its timeout watch and returns how long it ran, in
        /// milliseconds.
        /// </summary>
        public int NoteAttemptEnded()
        {
            StopTimeoutWatch();
            return Mathf.RoundToInt((Time.realtimeSinceStartup - attemptStartedAt) * 1000f);
        }

        /// <summary>
        /// Plans the next attempt after a failed one, unless the scheduled attempts are used up.
        /// </summary>
        public void OnAttemptFailed()
        {
            if (AttemptNumber >= MAX_SCHEDULED_ATTEMPTS)
            {
                Log.W($"[IAPInitRetryScheduler] Store init failed {AttemptNumber} times - waiting for app focus to retry");
                return;
            }

            CancelPendingRetry();
            float delay = Mathf.Min(FIRST_RETRY_DELAY_SECONDS * Mathf.Pow(2f, AttemptNumber - 1), MAX_RETRY_DELAY_SECONDS);
            pendingRetry = host.StartCoroutine(RetryAfter(delay));
        }

        /// <summary>
        /// Coming back to the app retries at once when the store is neither initialized nor
        /// initializing.
        /// </summary>
        public void OnAppFocusRegained()
        {
            if (isInitialized() || isInitializing())
            {
                return;
            }
            CancelPendingRetry();
            StartAttempt();
        }

        private IEnumerator RetryAfter(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            pendingRetry = null;
            if (isInitialized() || isInitializing())
            {
                yield break;
            }
            StartAttempt();
        }

        private void StartAttempt()
        {
            StopTimeoutWatch();
            AttemptNumber++;
            attemptStartedAt = Time.realtimeSinceStartup;
            timeoutWatch = host.StartCoroutine(WatchForTimeout());
            initialize?.Invoke();
        }

        private IEnumerator WatchForTimeout()
        {
            yield return new WaitForSecondsRealtime(INIT_TIMEOUT_SECONDS);
            timeoutWatch = null;
            // Only an attempt that is still waiting for its store callback has timed out; one that
            // failed or succeeded has already reported.
            if (!isInitialized() && isInitializing())
            {
                onTimeout?.Invoke();
            }
        }

        private void StopTimeoutWatch()
        {
            if (timeoutWatch != null && host != null)
            {
                host.StopCoroutine(timeoutWatch);
            }
            timeoutWatch = null;
        }

        private void CancelPendingRetry()
        {
            if (pendingRetry != null && host != null)
            {
                host.StopCoroutine(pendingRetry);
            }
            pendingRetry = null;
        }
    }
}
