// Stand-in for Sign in with Apple (not rebuilt): the game's Apple auth manager answers every sign-in with "not supported".
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Authentication
{
    /// <summary>
    /// Sign in with Apple. The native Apple sign-in is not available here, so the manager reports
    /// itself unsupported and every sign-in completes as failed through OnAppleSignInCompleted.
    /// </summary>
    public class AppleAuthManager : MonoBehaviour
    {
        private const string NotSupportedMessage = "Sign in with Apple is not supported on this device.";

        private static AppleAuthManager _instance;

        /// <summary>
        /// Never null: finds an instance in the scene or creates one that lives across scene loads.
        /// </summary>
        public static AppleAuthManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<AppleAuthManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("AppleAuthManager");
                        _instance = go.AddComponent<AppleAuthManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        public UnityEvent<bool, string> OnAppleSignInCompleted = new UnityEvent<bool, string>();

        private bool isInitialized = false;

        /// <summary>
        /// False: the login screen hides its Apple buttons.
        /// </summary>
        public bool IsSupported => false;

        public bool IsReady => isInitialized;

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

        private void Start()
        {
            InitializeFirebase();
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// There is nothing to set up; the manager is ready to answer at once.
        /// </summary>
        public void InitializeFirebase()
        {
            isInitialized = true;
        }

        /// <summary>
        /// Sign-in never reaches the server here, so the client is not kept.
        /// </summary>
        public void SetAPIClient(AuthAPIClient client)
        {
        }

        /// <summary>
        /// Completes at once as failed, with the reason, so the caller re-enables its inputs.
        /// </summary>
        public void SignIn()
        {
            Log.W("[AppleAuth] " + NotSupportedMessage);
            OnAppleSignInCompleted?.Invoke(false, NotSupportedMessage);
        }
    }
}
