/*
 * Exposes three referral calls: fetching the user's code, fetching referral stats and applying a
 * code. Each runs as a coroutine that reports through UnityEvents. Unlike the purchase and season
 * pass clients, these coroutines do not load tokens from storage first; they send requests with
 * whatever credentials the base client already holds. Every failure path logs a warning and raises
 * OnError with the server message, or "Unknown error" when that message is null.
 */
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for referral system endpoints
    /// </summary>
    public class ReferralAPIClient : BaseAPIClient
    {
        public UnityEvent<ReferralCodeResponse> OnCodeReceived = new UnityEvent<ReferralCodeResponse>();
        public UnityEvent<ReferralStatsResponse> OnStatsReceived = new UnityEvent<ReferralStatsResponse>();
        public UnityEvent<ApplyCodeResponse> OnCodeApplied = new UnityEvent<ApplyCodeResponse>();
        /// <summary>
        /// Shared by all three calls, so a listener cannot tell from the event alone which request
        /// failed.
        /// </summary>
        public UnityEvent<string> OnError = new UnityEvent<string>();

        public ReferralAPIClient(APIConfig config) : base(config) { }

        /// <summary>
        /// Get the user's referral code (generates if doesn't exist yet)
        /// </summary>
        public void GetMyReferralCode()
        {
            StartCoroutine(GetCodeCoroutine());
        }

        /// <summary>
        /// Get quick stats about referrals
        /// </summary>
        public void GetReferralStats()
        {
            StartCoroutine(GetStatsCoroutine());
        }

        /// <summary>
        /// Apply a referral code
        /// </summary>
        /// <param name="code">The referral code to apply</param>
        public void ApplyReferralCode(string code)
        {
            StartCoroutine(ApplyCodeCoroutine(code));
        }

        IEnumerator GetCodeCoroutine()
        {
            // Success needs both a successful wrapper and a non-null data payload; a success with
            // no data is reported as an error.
            yield return GetRequest<ReferralCodeResponse>("referral/my-code", response =>
            {
                if (response.success && response.data != null)
                {
                    OnCodeReceived?.Invoke(response.data);
                }
                else
                {
                    var message = response.message ?? "Unknown error";
                    Log.W($"[ReferralAPI] Get code failed: {message}");
                    OnError?.Invoke(message);
                }
            });
        }

        IEnumerator GetStatsCoroutine()
        {
            yield return GetRequest<ReferralStatsResponse>("referral/stats", response =>
            {
                if (response.success && response.data != null)
                {
                    OnStatsReceived?.Invoke(response.data);
                }
                else
                {
                    var message = response.message ?? "Unknown error";
                    Log.W($"[ReferralAPI] Get stats failed: {message}");
                    OnError?.Invoke(message);
                }
            });
        }

        IEnumerator ApplyCodeCoroutine(string code)
        {
            var request = new ApplyCodeRequest { referral_code = code };

            // Only the outer wrapper's success decides between OnCodeApplied and OnError. The
            // success and message inside ApplyCodeResponse are passed to listeners without being
            // checked, so a payload whose own success is false still raises OnCodeApplied.
            yield return PostRequest<ApplyCodeRequest, ApplyCodeResponse>(
                "referral/apply-code",
                request,
                response =>
                {
                    if (response.success && response.data != null)
                    {
                        OnCodeApplied?.Invoke(response.data);
                    }
                    else
                    {
                        var message = response.message ?? "Unknown error";
                        Log.W($"[ReferralAPI] Apply code failed: {message}");
                        OnError?.Invoke(message);
                    }
                },
                includeAuth: false
            );
        }
    }

    #region Response Models

    [System.Serializable]
    public class ReferralCodeResponse
    {
        public string referral_code;
    }

    [System.Serializable]
    public class ReferralStatsResponse
    {
        public string referral_code;
        public int total_referred;
        public int total_rewards_earned;
        public bool can_refer;              // True if user can generate referral codes
        public string ineligible_reason;     // Why user can't refer (empty if eligible)
    }

    [System.Serializable]
    public class ApplyCodeRequest
    {
        /// <summary>
        /// Sent as the request body by ApplyReferralCode and holds the code exactly as it was
        /// passed in.
        /// </summary>
        public string referral_code;
    }

    [System.Serializable]
    public class ApplyCodeResponse
    {
        /// <summary>
        /// These result fields travel in the data payload, separate from the outer wrapper's
        /// success and message.
        /// </summary>
        public bool success;
        public int referrer_reward;
        public int referred_reward;
        public string message;
    }

    #endregion
}
