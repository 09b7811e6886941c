/*
 * Sends a tournament result to a fixed server endpoint and reports the outcome through one boolean
 * event. RecordSNGResult starts a coroutine that hands the request to the base class's PostRequest
 * and judges the response in its callback. Nothing is returned to the caller, so listeners
 * subscribe to OnRecordComplete before calling.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.Utilities;
using LorlaVo.API;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// API client for recording SNG tournament results.
    /// </summary>
    public class SNGRecordingAPIClient : BaseAPIClient
    {
        #region Unity Events
        /// <summary>
        /// Raised from the response callback with true on success and false otherwise.
        /// </summary>
        public UnityEvent<bool> OnRecordComplete = new UnityEvent<bool>(); // success
        #endregion

        #region Constructor
        public SNGRecordingAPIClient(APIConfig config) : base(config)
        {
        }
        #endregion

        #region Public API Methods

        /// <summary>
        /// Records SNG tournament result to the database.
        /// </summary>
        /// <param name="request">The result data to record.</param>
        public void RecordSNGResult(SNGRecordRequest request)
        {
            // Returns at once; the result arrives later through OnRecordComplete.
            StartCoroutine(RecordSNGResultCoroutine(request));
        }
        #endregion

        #region Coroutine Implementations

        private IEnumerator RecordSNGResultCoroutine(SNGRecordRequest request)
        {
            yield return PostRequest<SNGRecordRequest, SNGRecordResponse>(
                "api/poker/record-sng",
                request,
                (response) =>
                {
                    // Success needs three things: the outer flag, a non-null data block and its
                    // own flag; any other mix counts as failure.
                    if (response.success && response.data != null && response.data.success)
                    {
                        OnRecordComplete?.Invoke(true);
                    }
                    else
                    {
                        Log.W($"[SNGRecordingAPI] Failed to record SNG result: {response.message}");
                        // A missing data block also ends here, so listeners get false without a
                        // separate error path.
                        OnRecordComplete?.Invoke(false);
                    }
                },
                false
            );
        }
        #endregion
    }

    #region Response Data Classes

    [System.Serializable]
    public class SNGRecordResponse
    {
        public bool success;
        public string message;
        public SNGRecordResponseData data;
    }

    [System.Serializable]
    public class SNGRecordResponseData
    {
        public int id;
    }
    #endregion
}
