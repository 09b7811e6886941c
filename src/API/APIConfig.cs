/*
 * Holds per-environment settings in a Unity asset made from the editor's create menu. It covers
 * push-service identifiers, the HTTP and WebSocket base addresses, the request and roulette
 * timeouts, and the token lifetime. It also joins the base address with a relative endpoint path.
 */
using UnityEngine;

namespace LorlaVo.API
{
    /// <summary>
    /// ScriptableObject for storing API configuration settings
    /// </summary>
    [CreateAssetMenu(fileName = "APIConfig", menuName = "LorlaVo/API Config")]
    public class APIConfig : ScriptableObject
    {
        [Header("Environment Settings")]
        [Tooltip("Current environment (Development, Staging, Production)")]
        public EnvironmentType environment = EnvironmentType.Development;

        [Header("OneSignal")]
        [Tooltip("OneSignal App ID for this environment. Found in OneSignal dashboard -> Settings -> Keys & IDs.")]
        public string oneSignalAppId;

        [Header("WonderPush")]
        [Tooltip("WonderPush Client ID for this environment. From the dashboard's Native SDK setup page.")]
        public string wonderPushClientId;
        [Tooltip("WonderPush Client Secret for this environment. From the dashboard's Native SDK setup page.")]
        public string wonderPushClientSecret;

        [Header("API Endpoints")]
        [Tooltip("Base URL for API requests")]
        public string baseURL = "http://localhost:3000";

        [Tooltip("WebSocket URL for real-time communication")]
        public string webSocketURL = "ws://localhost:3000";

        [Header("Timeouts")]
        [Tooltip("Request timeout in seconds")]
        public int requestTimeout = 30;

        [Tooltip("Roulette spin watchdog timeout in seconds. If no response by this point we trigger reconciliation.")]
        public float rouletteSpinResponseTimeoutSeconds = 12f;

        [Tooltip("Roulette reconcile lookup timeout in seconds.")]
        public float rouletteReconcileTimeoutSeconds = 6f;

        [Header("Token Settings")]
        [Tooltip("Token expiry time in hours (180 days = 4320 hours to match backend JWT expiry)")]
        public int tokenExpiryHours = 4320;

        public enum EnvironmentType
        {
            Development,
            Staging,
            Production
        }

        /// <summary>
        /// Unity calls this each time the asset is loaded or enabled. The active environment and
        /// base address therefore appear in the log at every start, at warning level, and a
        /// mismatch between the environment label and the address shows up straight away.
        /// </summary>
        private void OnEnable()
        {
            // Always log environment so we never guess which URL is active
            Debug.LogWarning($"[APIConfig] Environment: {environment} | baseURL: {baseURL}");
        }

        /// <summary>
        /// Build the full URL for an endpoint from the base URL
        /// </summary>
        public string GetEndpoint(string endpoint)
        {
            // Remove leading slash if present
            if (endpoint.StartsWith("/"))
                endpoint = endpoint.Substring(1);

            return $"{baseURL}/{endpoint}";
        }
    }
}
