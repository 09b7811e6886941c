using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Push permission flow for WonderPushManager: asks first with the in-game soft prompt
    /// (PushSoftPromptDialog) and only on "yes" hands over to the native subscribe call, which
    /// raises the system permission request. Asked at most once per session; nothing is persisted.
    /// </summary>
    public class PushPermissionFlow
    {
        // Values returned by WonderPushManager.NativeGetNotificationAuthStatus.
        private const int StatusUnknown = -1;   // no native layer (editor / desktop)
        private const int StatusNotDetermined = 0;
        private const int StatusDenied = 1;
        private const int StatusAuthorized = 2;
        private const int StatusProvisional = 3;

        private readonly WonderPushManager manager;
        private bool askedThisSession;
        private string currentScene;
        private string activeTrigger;

        public PushPermissionFlow(WonderPushManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Starts the flow. Already granted: subscribes without asking. Denied at system level, or
        /// already asked this session: does nothing. Otherwise shows the soft prompt.
        /// </summary>
        public void Begin(string trigger)
        {
            int status = manager.NativeGetNotificationAuthStatus();
            if (IsGranted(status))
            {
                manager.NativeSubscribe();
                return;
            }

            if (status == StatusDenied || askedThisSession || PushSoftPromptDialog.IsShowing)
            {
                return;
            }

            askedThisSession = true;
            activeTrigger = trigger;
            Log.D($"[PushPermissionFlow] Soft prompt shown (trigger: {trigger}, scene: {currentScene}, status: {status})");

            PushSoftPromptDialog.Show(
                "Stay in the game",
                "Turn on notifications to hear about free chips, daily rewards and your friends' tables.",
                "Turn on notifications",
                "Not now",
                OnAccepted,
                OnDeclined);
        }

        /// <summary>
        /// Kept so the flow knows which scene a prompt was shown in.
        /// </summary>
        public void OnSceneLoaded(string sceneName)
        {
            currentScene = sceneName;
        }

        /// <summary>
        /// Result of the native subscribe call that follows a "yes".
        /// </summary>
        public void OnNativeSubscriptionStatus(bool isSubscribed)
        {
            Log.D($"[PushPermissionFlow] Subscription status: {(isSubscribed ? "subscribed" : "not subscribed")} (trigger: {activeTrigger ?? "none"})");
            activeTrigger = null;
        }

        /// <summary>
        /// Re-subscribes without any prompt when the system permission is already granted, e.g.
        /// after a fresh login on a device that allowed notifications before.
        /// </summary>
        public void SilentResubscribeIfGranted(string trigger)
        {
            if (!IsGranted(manager.NativeGetNotificationAuthStatus()))
            {
                return;
            }

            Log.D($"[PushPermissionFlow] Permission already granted, resubscribing (trigger: {trigger})");
            manager.NativeSubscribe();
        }

        private void OnAccepted()
        {
            Log.D($"[PushPermissionFlow] Soft prompt accepted (trigger: {activeTrigger})");
            manager.NativeSubscribe();
        }

        private void OnDeclined()
        {
            Log.D($"[PushPermissionFlow] Soft prompt declined (trigger: {activeTrigger})");
            activeTrigger = null;
        }

        private static bool IsGranted(int status)
        {
            return status == StatusAuthorized || status == StatusProvisional;
        }
    }
}
