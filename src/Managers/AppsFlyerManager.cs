// Stand-in for the AppsFlyer SDK (not rebuilt): the game's AppsFlyer manager keeps its calls and logs what it is told.
// The install's deep link is a setting: its referral code is read from LORLAVO_REFERRAL_CODE (none when unset) and
// handed to ReferralManager on start, as the SDK's deep-link callback hands it.
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Attribution bridge. Without the AppsFlyer SDK every call is written to the log instead.
    /// </summary>
    public class AppsFlyerManager : MonoBehaviour
    {
        private static AppsFlyerManager _instance;
        private const string ReferralCodeVariable = "LORLAVO_REFERRAL_CODE";

        /// <summary>
        /// Lazily finds an instance in the scene or creates one, so callers always get a manager.
        /// </summary>
        public static AppsFlyerManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<AppsFlyerManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject("AppsFlyerManager");
                        _instance = go.AddComponent<AppsFlyerManager>();
                    }
                }
                return _instance;
            }
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            ReferralManager.Instance.PendingReferralCode = System.Environment.GetEnvironmentVariable(ReferralCodeVariable);
        }

        public void SetCustomerUserId(string userId)
        {
            Log.D($"[AppsFlyerManager] Customer user id: {userId}");
        }

        public void TrackLogin(string method)
        {
            Log.D($"[AppsFlyerManager] Login: {method}");
        }

        public void TrackRegistration(string method)
        {
            Log.D($"[AppsFlyerManager] Registration: {method}");
        }

        /// <summary>
        /// The App Tracking Transparency prompt exists only on iOS devices; here it is only logged.
        /// </summary>
        public void RequestTrackingAuthorization()
        {
            Log.D("[AppsFlyerManager] Tracking authorization requested");
        }

        public void TrackDailyTaskRewardClaimed(string taskId, string rewardType, long rewardAmount)
        {
            Log.D($"[AppsFlyerManager] Daily task reward claimed: {taskId} ({rewardType} {rewardAmount})");
        }

        public void TrackPokerHandPlayed(string mode)
        {
            Log.D($"[AppsFlyerManager] Poker hand played: {mode}");
        }
    }
}
