/*
 * Drives the main hub screen: it refreshes the signed-in player's data, asks the server over the
 * WebSocket whether an SNG game is still running, and touches or configures the popup managers
 * shown on the hub. Start hides the resume button and runs a coroutine that spreads this work over
 * three frames. Player data arrives through the AuthAPIClient event and is pushed into
 * PlayerDataManager. The SNG status arrives as a WebSocket message that is handled only once per
 * enable and reveals and animates the resume button. Clicking that button stores an entry-fee
 * index in PlayerPrefs and loads the SNG scene.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.UI;
using LorlaVo.Storage;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using LorlaVo.CRM;
using LorlaVo.Monetization;

namespace LorlaVo.UI
{
    public class MainHubController : MonoBehaviour
    {
        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        [Header("SNG Resume")]
        [SerializeField] private Button resumeSNGButton;

        [Header("Next-Login Offer Popup")]
        [Tooltip("GeneralNotification prefab (Assets/Prefabs/UI/GeneralNotification.prefab) — " +
                 "powers the server-granted next-login offer modal")]
        [SerializeField] private GameObject generalNotificationPrefab;

        [Tooltip("Designed OfferModal prefab (two package cards + countdown) — preferred over the " +
                 "GeneralNotification text modal when assigned")]
        [SerializeField] private GameObject offerModalPrefab;

        /// <summary>
        /// Stays null until InitializeAndFetchUserData creates it. The first OnEnable runs before
        /// Start, so it skips this subscription, and the listener is added when the client is
        /// created; later re-enables add it back.
        /// </summary>
        private AuthAPIClient authAPI;
        /// <summary>
        /// Set only when OnEnable finds a WebSocketManager. It is cleared after the first
        /// sng_active_status message and in OnDisable, so at most one status message is acted on
        /// per enable.
        /// </summary>
        private bool isListeningForSNGStatus = false;
        /// <summary>
        /// Still 0 if no active game was reported, and EntryFeeToIndex maps 0 to index 0.
        /// </summary>
        private int activeSNGEntryFee = 0;

        private void OnEnable()
        {
            if (authAPI != null)
            {
                authAPI.OnUserDataReceived.AddListener(OnUserDataReceived);
            }

            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.data_received.AddListener(OnWebSocketMessage);
                isListeningForSNGStatus = true;
            }
        }

        private void OnDisable()
        {
            if (authAPI != null)
            {
                authAPI.OnUserDataReceived.RemoveListener(OnUserDataReceived);
            }

            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.data_received.RemoveListener(OnWebSocketMessage);
            }

            // Cleared even when no WebSocketManager existed, so a later enable must set it again.
            isListeningForSNGStatus = false;
        }

        private void Start()
        {
            if (resumeSNGButton != null)
            {
                resumeSNGButton.gameObject.SetActive(false);
                // The button stays hidden until the server reports an active SNG.
                resumeSNGButton.onClick.AddListener(OnResumeSNGClicked);
            }

            StartCoroutine(InitializeHubCoroutine());
        }

        private IEnumerator InitializeHubCoroutine()
        {
            // Step 1: Fetch user data
            InitializeAndFetchUserData();
            yield return null; // Wait 1 frame for initial data processing

            // Step 2: Run background checks and fetch tasks
            CheckForActiveSNG();

            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.FetchDailyTasks();
            }
            else
            {
                Log.W("[MainHub] DailyActionManager not found!");
            }

            yield return null; // Wait 1 frame for the checks to settle

            // Step 3: Finalize UI and Managers
            if (LeaderboardRewardPopupManager.Instance != null)
            {
                LeaderboardRewardPopupManager.Instance.CheckForPendingRewards();
            }

            _ = LoginStreakPopupManager.Instance; // Ensure it spawns

            // Next-login offer: hand the manager the designed OfferModal prefab with the
            // GeneralNotification prefab as fallback.
            NextLoginOfferPopupManager.Instance.Configure(generalNotificationPrefab, offerModalPrefab);

            _ = InsideTrackPromoPopupManager.Instance; // Ensure it spawns

            _ = SeasonIntroPopupManager.Instance; // Ensure it spawns

            // Report the MainHub scene visit to CRM analytics.
            {
                var crmScene = CRMManager.Instance;
                if (crmScene != null)
                {
                    crmScene.TriggerEvent("scene_visit", new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "scene", "MainHub" }
                    });
                }
            }
        }

        private void InitializeAndFetchUserData()
        {
            if (apiConfig == null)
            {
                Log.W("[MainHub] APIConfig not assigned - skipping user data refresh");
                return;
            }

            // A fresh client is built on each call, and its listener is attached here because
            // OnEnable ran before the client existed.
            authAPI = new AuthAPIClient(apiConfig);
            authAPI.OnUserDataReceived.AddListener(OnUserDataReceived);

            // Load tokens from SecureStorage (persists across sessions)
            var (userToken, refreshToken, _) = SecureStorage.LoadAuthTokens();

            // With no stored token no request is sent, so OnUserDataReceived never fires and
            // PlayerDataManager gets no update from this controller.
            if (!string.IsNullOrEmpty(userToken))
            {
                authAPI.UserToken = userToken;
                authAPI.RefreshToken = refreshToken;
                authAPI.GetUserData();
            }
            else
            {
                Log.W("[MainHub] No auth token available - cannot fetch user data");
            }
        }

        private void OnUserDataReceived(UserData userData)
        {
            // Update PlayerDataManager with fresh data from server
            if (userData != null && PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdatePlayerData(userData);
            }
        }

        private void CheckForActiveSNG()
        {
            // When the socket is down no request is sent, but the listening flag stays set, so a
            // status message that arrives later is still handled.
            if (WebSocketManager.Instance == null || !WebSocketManager.Instance.IsConnected)
            {
                return;
            }

            WebSocketManager.Instance.SendMessage("sng_check_active", null);
        }

        private void OnWebSocketMessage(string rawJson)
        {
            // After the first status message every further message is ignored, including other
            // message types.
            if (!isListeningForSNGStatus)
                return;

            try
            {
                // Bad JSON or a wrong value type lands in the catch below. The flag is cleared
                // before the data is read, so even a malformed status payload ends listening.
                JObject msg = JObject.Parse(rawJson);
                string msgType = msg["type"]?.ToString();

                if (msgType == "sng_active_status")
                {
                    isListeningForSNGStatus = false; // Process only once on launch

                    var data = msg["data"];
                    // A missing data object or key counts as no active game.
                    bool hasActive = data?["hasActiveSNG"]?.Value<bool>() ?? false;

                    if (hasActive)
                    {
                        // A missing fee becomes 0, which resumes into the first room index.
                        int entryFee = data?["entryFee"]?.Value<int>() ?? 0;
                        activeSNGEntryFee = entryFee;

                        ShowResumeSNGButton();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.W($"[MainHub] Failed to parse WS message while awaiting SNG status: {ex.Message}");
            }
        }

        private void ShowResumeSNGButton()
        {
            if (resumeSNGButton == null) return;
            resumeSNGButton.gameObject.SetActive(true);

            // Subtle bounce animation to draw attention
            RectTransform btnRect = resumeSNGButton.GetComponent<RectTransform>();
            if (btnRect != null)
            {
                // The coroutine belongs to this MonoBehaviour, so it stops if this component is
                // disabled or destroyed.
                StartCoroutine(BounceAnimation(btnRect));
            }
        }

        private IEnumerator BounceAnimation(RectTransform target)
        {
            // Scale from 0 to 1.15 to 1.0
            target.localScale = Vector3.zero;
            float elapsed = 0f;
            float duration = 0.5f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                // A decaying sine is multiplied by a ramp that grows with t. For example, at t=0.2
                // this gives 1+1*0.8*0.3=1.24, then 1.24*0.2*1.2≈0.30. At t=0.5 it gives
                // 1-0.707*0.5*0.3≈0.894, then ≈0.54.
                float scale = 1f + Mathf.Sin(t * Mathf.PI * 2.5f) * (1f - t) * 0.3f;

                // Ease out elasticity
                scale = Mathf.Max(0f, scale * t * 1.2f);
                // Over the last 20% the scale blends toward 1. At t=0.9 the raw value ≈1.103 is
                // lerped halfway to 1.05, so the snap to 1 afterwards is barely visible.
                // Mathf.Lerp clamps overshoot when t passes 1.
                if (t >= 0.8f)
                {
                    scale = Mathf.Lerp(scale, 1f, (t - 0.8f) / 0.2f);
                }

                // Caps the overshoot at 1.15.
                target.localScale = Vector3.one * Mathf.Min(scale, 1.15f);
                yield return null;
            }

            // The last frame may stop short of t=1, so the scale is set exactly to 1 here.
            target.localScale = Vector3.one;

            // Infinite pulse loop
            while (target != null && target.gameObject.activeInHierarchy)
            {
                float pulse = 1f + Mathf.Sin(Time.time * 3f) * 0.05f; // Subtle pulse
                target.localScale = Vector3.one * pulse;
                yield return null;
            }
        }

        private void OnResumeSNGClicked()
        {
            // Finding selected index to load appropriate room
            int entryFeeIdx = EntryFeeToIndex(activeSNGEntryFee);

            // Save writes the preference out before the scene change begins.
            PlayerPrefs.SetInt("SNG_SelectedEntryFee", entryFeeIdx);
            PlayerPrefs.Save();

            // Load Scene
            if (SceneTransitionManager.Instance != null)
            {
                // Without a SceneTransitionManager the index is saved but no scene loads.
                SceneTransitionManager.Instance.LoadScene("SNGScene", false);
            }
        }

        /// <summary>
        /// Only fees of 1000, 10000 and 100000 map to distinct indexes 0, 1 and 2. Any other value,
        /// including the default 0, falls back to index 0.
        /// </summary>
        private int EntryFeeToIndex(int entryFee)
        {
            switch (entryFee)
            {
                case 1000: return 0;
                case 10000: return 1;
                case 100000: return 2;
                default: return 0;
            }
        }
    }
}
