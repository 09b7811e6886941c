/*
 * Manages push-notification state on one persistent object. It marks itself initialized only when
 * APIConfig carries a WonderPush client ID, and it turns tag updates into typed JSON through
 * WonderPushSerialization. Permission prompting goes to a PushPermissionFlow that it creates and
 * feeds with scene loads and subscription-status changes. Opened notifications are tracked in
 * Amplitude and mapped to a scene load. The native-facing members here return fixed values:
 * IsSubscribed gives false and the auth status gives -1. Property writes end at PutPropertiesJson.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// WonderPush integration manager for push notifications.
    /// Delegates the permission flow to PushPermissionFlow.
    /// </summary>
    public class WonderPushManager : MonoBehaviour
    {
        private const string GameObjectName = "WonderPushManager";
        private const string BridgeClass = "com.lorlavo.wonderpush.WonderPushBridge";
        private static WonderPushManager _instance;

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = true;

        private bool isInitialized;
        private PushPermissionFlow promptFlow;

        /// <summary>
        /// Finds an existing manager or creates a GameObject with one; AddComponent runs Awake at
        /// once, which registers the new instance and makes it persistent.
        /// </summary>
        public static WonderPushManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<WonderPushManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject(GameObjectName);
                        _instance = go.AddComponent<WonderPushManager>();
                    }
                }
                return _instance;
            }
        }

        public bool IsInitialized => isInitialized;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Log("Duplicate WonderPushManager detected, destroying...");
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            // Every surviving manager gets the same object name, including one placed in a scene
            // under a different name.
            gameObject.name = GameObjectName;

            // InitializeSDK runs first; the flow and the sceneLoaded hook exist only on the
            // surviving instance.
            InitializeSDK();
            promptFlow = new PushPermissionFlow(this);
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void OnDestroy()
        {
            // Only the registered instance unhooks, since a destroyed duplicate returned from
            // Awake before subscribing.
            if (_instance == this)
            {
                SceneManager.sceneLoaded -= HandleSceneLoaded;
            }
        }

        private void InitializeSDK()
        {
            if (isInitialized)
            {
                Log("Already initialized");
                return;
            }

            var apiConfig = Resources.Load<APIConfig>("APIConfig");
            if (apiConfig == null)
            {
                LogError("APIConfig not found in Resources folder!");
                return;
            }

            // A missing client ID leaves isInitialized false, so SetTag, SetTags and RemoveTag
            // then return without effect; InitializeSDK is called only from Awake, so this is not
            // retried.
            if (string.IsNullOrEmpty(apiConfig.wonderPushClientId))
            {
                LogError($"WonderPush Client ID not configured in APIConfig for environment {apiConfig.environment}!");
                return;
            }

            Log($"Using WonderPush client for environment: {apiConfig.environment}");
            isInitialized = true;
            Log("WonderPush manager initialized");
        }

        // Properties are written with type-prefixed keys (see WonderPushPropertyKeys).
        public void SetTag(string key, string value)
        {
            if (!isInitialized)
            {
                return;
            }

            // Example: SetTag("int_tz_offset", "-5") builds {"int_tz_offset":-5}, with the number
            // unquoted because of the int prefix.
            var props = WonderPushSerialization.WrapSingleProperty(key, value);
            PutPropertiesJson(props);
            Log($"Property set: {key}={value}");
        }

        public void SetTags(Dictionary<string, string> tags)
        {
            // A null or empty dictionary is ignored instead of sending an empty object.
            if (!isInitialized || tags == null || tags.Count == 0)
            {
                return;
            }

            var props = WonderPushSerialization.WrapProperties(tags);
            PutPropertiesJson(props);
            Log($"Properties set: {tags.Count}");
        }

        public void RemoveTag(string key)
        {
            if (!isInitialized)
            {
                return;
            }

            Log($"Property removed: {key}");
        }

        private void PutPropertiesJson(string json)
        {
            // Editor-only: no native bridge call is made here.
            Log($"[editor] putProperties -> {json}");
        }

        public bool IsSubscribed()
        {
            return false;
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            promptFlow?.OnSceneLoaded(scene.name);
        }

        internal int NativeGetNotificationAuthStatus()
        {
            return -1; // editor default
        }

        internal void NativeSubscribe()
        {
            // Editor stub — no-op.
        }

        private void OnSubscriptionStatusChangedFromNative(string subscribedFlag)
        {
            // Only "1" or "true" in any letter case count as subscribed; "0", "yes" and null all
            // give false.
            bool isSubscribed = subscribedFlag == "1" || string.Equals(subscribedFlag, "true", StringComparison.OrdinalIgnoreCase);
            promptFlow?.OnNativeSubscriptionStatus(isSubscribed);
        }

        public void SetExternalUserId(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                LogWarning("Cannot set empty user ID");
                return;
            }

            // Example: userId 42 becomes user_42, which is the value the analytics event records.
            string wonderPushUserId = $"user_{userId}";
            // The null-conditional skips the event when no AmplitudeManager exists.
            AmplitudeManager.Instance?.TrackEvent("wonderpush_user_id_set", new Dictionary<string, object>
            {
                { "user_id", wonderPushUserId },
                { "platform", Application.platform.ToString() }
            });
            Log($"External user ID set: {wonderPushUserId}");
        }

        public void ClearUser()
        {
            Log("User cleared");
        }

        public void RequestPermission()
        {
            // The string passed to Begin names where the request came from; this entry point
            // passes unknown.
            promptFlow?.Begin("unknown");
        }

        public void RequestPermissionFromWelcomeIntro()
        {
            promptFlow?.Begin("welcome_intro_path");
        }

        public void ResubscribeIfPermissionGranted(string trigger)
        {
            promptFlow?.SilentResubscribeIfGranted(trigger);
        }

        private void HandleNotificationNavigation(string targetScene)
        {
            if (SceneTransitionManager.Instance == null)
            {
                LogWarning("SceneTransitionManager not available for notification navigation");
                return;
            }

            Log($"Navigating from notification: {targetScene}");

            // Keys match exactly and case-sensitively: "daily" loads DailyAction, while "Daily" or
            // any unlisted value falls to MainHub.
            switch (targetScene)
            {
                case "purchase":
                    SceneTransitionManager.Instance.LoadScene("PurchaseScene");
                    break;
                case "daily":
                    SceneTransitionManager.Instance.LoadScene("DailyAction");
                    break;
                case "leaderboard":
                    SceneTransitionManager.Instance.LoadScene("LeaderBoardScene");
                    break;
                case "season_pass":
                    SceneTransitionManager.Instance.LoadScene("SeasonPass");
                    break;
                default:
                    SceneTransitionManager.Instance.LoadScene("MainHub");
                    break;
            }
        }

        /// Relay for the notification-opened event: tracks the click and navigates
        /// to the scene named by the payload's 'scene' key, if present.
        private void OnNotificationOpenedFromNative(string payloadJson)
        {
            Log($"Notification opened: {payloadJson}");
            // The click is tracked before parsing, so it is recorded even when the payload is
            // invalid JSON or has no scene key.
            TrackPushClicked(payloadJson);

            try
            {
                // Parse failures are caught below with only a warning, so no navigation happens; a
                // non-string scene value is turned into text, so 5 becomes "5" and falls to
                // MainHub.
                var openOptions = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (openOptions != null &&
                    openOptions.TryGetValue("scene", out var sceneValue) &&
                    sceneValue != null)
                {
                    HandleNotificationNavigation(sceneValue.ToString());
                }
            }
            catch (Exception ex)
            {
                LogWarning($"Could not parse notification payload: {ex.Message}");
            }
        }

        /// Pass the raw JSON through unchanged.
        private static void TrackPushClicked(string payloadJson)
        {
            if (AmplitudeManager.Instance == null)
            {
                return;
            }

            // A null payload is sent as an empty string.
            AmplitudeManager.Instance.TrackEvent("push_clicked", new Dictionary<string, object>
            {
                { "raw_payload", payloadJson ?? string.Empty }
            });
        }

        private void Log(string message)
        {
            if (!enableDebugLogs) return;
        }

        private void LogWarning(string message)
        {
            // Warnings and errors are written regardless of enableDebugLogs.
            Utilities.Log.W($"[WonderPushManager] {message}");
        }

        private void LogError(string message)
        {
            Utilities.Log.E($"[WonderPushManager] {message}");
        }
    }
}
