using System.Runtime.InteropServices;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Authentication
{
    /// <summary>
    /// Static bridge to native Google Sign-In on iOS via DllImport.
    /// </summary>
    internal static class GoogleSignInBridge
    {
#if UNITY_IOS && !UNITY_EDITOR
        [DllImport("__Internal")]
        private static extern void _PWRGoogleSignInConfigure(string iOSClientId, string webClientId);

        [DllImport("__Internal")]
        private static extern void _PWRGoogleSignInSignIn();

        [DllImport("__Internal")]
        private static extern void _PWRGoogleSignInSignOut();
#endif

        public static void Configure(string iOSClientId, string webClientId)
        {
#if UNITY_IOS && !UNITY_EDITOR
            _PWRGoogleSignInConfigure(iOSClientId, webClientId);
#endif
        }

        public static void SignIn()
        {
#if UNITY_IOS && !UNITY_EDITOR
            _PWRGoogleSignInSignIn();
#else
            Log.W("[GoogleSignInBridge] SignIn no-op in Editor");
#endif
        }

        public static void SignOut()
        {
#if UNITY_IOS && !UNITY_EDITOR
            _PWRGoogleSignInSignOut();
#endif
        }
    }
}
