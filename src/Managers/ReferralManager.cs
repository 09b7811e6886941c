using System;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.API;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Holds the referral code waiting to be sent with the next sign-up and runs the
    /// refer-a-friend share flow against the referral endpoints.
    /// </summary>
    public class ReferralManager : MonoBehaviour
    {
        private static ReferralManager _instance;

        /// <summary>
        /// Lazily finds an instance in the scene or creates one, so callers always get a manager.
        /// </summary>
        public static ReferralManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<ReferralManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject("ReferralManager");
                        _instance = go.AddComponent<ReferralManager>();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Code from install attribution, sent with the next registration. AppsFlyerManager sets it
        /// from the install's deep link.
        /// </summary>
        public string PendingReferralCode { get; internal set; }

        private ReferralAPIClient referralAPI;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Called once the code has been accepted with a registration.
        /// </summary>
        public void ClearPendingReferralCode()
        {
            PendingReferralCode = null;
        }

        /// <summary>
        /// Fetches the player's referral stats; the callback gets null when the request fails.
        /// </summary>
        public void GetReferralStats(Action<ReferralStatsResponse> callback)
        {
            ReferralAPIClient api = GetAPIClient();
            if (api == null)
            {
                callback?.Invoke(null);
                return;
            }

            UnityAction<ReferralStatsResponse> onStats = null;
            UnityAction<string> onError = null;
            onStats = stats =>
            {
                api.OnStatsReceived.RemoveListener(onStats);
                api.OnError.RemoveListener(onError);
                callback?.Invoke(stats);
            };
            onError = message =>
            {
                api.OnStatsReceived.RemoveListener(onStats);
                api.OnError.RemoveListener(onError);
                callback?.Invoke(null);
            };

            api.OnStatsReceived.AddListener(onStats);
            api.OnError.AddListener(onError);
            api.GetReferralStats();
        }

        /// <summary>
        /// Shares the player's invite when they may refer; otherwise onIneligible gets the reason
        /// to show.
        /// </summary>
        public void ShareInviteLink(Action<string> onIneligible)
        {
            GetReferralStats(stats =>
            {
                if (stats == null)
                {
                    onIneligible?.Invoke("Couldn't load your invite. Please try again.");
                    return;
                }

                if (!stats.can_refer || string.IsNullOrEmpty(stats.referral_code))
                {
                    onIneligible?.Invoke(string.IsNullOrEmpty(stats.ineligible_reason)
                        ? "You can't invite friends yet."
                        : stats.ineligible_reason);
                    return;
                }

                // The native share sheet is not rebuilt, so the invite is written to the log.
                string message = $"Join me in LorlaVo! Use my referral code {stats.referral_code} when you sign up.";
                Log.D($"[ReferralManager] Share invite: {message}");
            });
        }

        /// <summary>
        /// The client is made on first use; the stored token is applied before every request so a
        /// later login is picked up.
        /// </summary>
        private ReferralAPIClient GetAPIClient()
        {
            if (referralAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    Log.E("[ReferralManager] APIConfig not found in Resources!");
                    return null;
                }
                referralAPI = new ReferralAPIClient(config);
            }

            var (userToken, refreshToken, _) = SecureStorage.LoadAuthTokens();
            referralAPI.UserToken = userToken;
            referralAPI.RefreshToken = refreshToken;
            return referralAPI;
        }
    }
}
