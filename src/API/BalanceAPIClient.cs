/*
 * Pushes the client's chip balance to the server with a single PUT and reports the outcome two
 * ways: through OnBalanceUpdated and through an optional per-call callback. The event's long
 * argument is the server's new balance on success but the value that was sent on failure, so it
 * has to be read together with the flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace LorlaVo.API
{
    /// <summary>
    /// Balance API client for syncing balance with backend
    /// </summary>
    public class BalanceAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Success flag first, then the balance figure described in the branches below.
        /// </summary>
        [Serializable]
        public class BalanceUpdateEvent : UnityEvent<bool, long> { }

        public BalanceUpdateEvent OnBalanceUpdated = new BalanceUpdateEvent();

        public BalanceAPIClient(APIConfig config) : base(config)
        {
        }

        /// <summary>
        /// Sync user balance to backend
        /// </summary>
        public void SyncBalance(long balance, Action<bool> onComplete = null)
        {
            UpdateChipsRequest request = new UpdateChipsRequest
            {
                balance = balance
            };

            StartCoroutine(SyncBalanceCoroutine(request, onComplete));
        }

        private IEnumerator SyncBalanceCoroutine(UpdateChipsRequest request, Action<bool> onComplete = null)
        {
            yield return PutRequest<UpdateChipsRequest, UpdateChipsResponse>(
                "balance/update-chips",
                request,
                (APIResponse<UpdateChipsResponse> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        // In both branches the event fires before onComplete, so global listeners
                        // update before the caller's continuation runs.
                        OnBalanceUpdated?.Invoke(true, response.data.new_balance);
                        onComplete?.Invoke(true);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[BalanceAPIClient] Failed to sync balance: {response.message}");
                        // Failure reports request.balance, the value the client tried to store,
                        // because no server figure is available.
                        OnBalanceUpdated?.Invoke(false, request.balance);
                        onComplete?.Invoke(false);
                    }
                }
            );
        }
    }

    // Request data structures

    /// <summary>
    /// Request data for updating chips/balance
    /// </summary>
    [Serializable]
    public class UpdateChipsRequest
    {
        public long balance;
    }

    /// <summary>
    /// Response from update chips endpoint
    /// </summary>
    [Serializable]
    public class UpdateChipsResponse
    {
        public bool success;
        public long new_balance;
        public long old_balance;
        public long difference;
        public string message;
    }
}
