using System;
using System.Collections;
using UnityEngine;

namespace LorlaVo.Authentication
{
    // Stub — Google Play Integrity is not used in this build.
    // IsSupported is always false so onComplete is called with null immediately.
    // OnAttestationStarted is declared so callers can subscribe without an
    // #if guard (it is never actually invoked in this build).
    public static class PlayIntegrityService
    {
        public static event Action OnAttestationStarted;
        public const float TimeoutSeconds = 8f;

        public static bool IsSupported => false;
        /// <summary>
        /// Calls onComplete with null before its first yield, so a waiting caller resumes at once
        /// with no token.
        /// </summary>
        public static IEnumerator RequestToken(string nonce, System.Action<string> onComplete) { onComplete?.Invoke(null); yield break; }
    }
}
