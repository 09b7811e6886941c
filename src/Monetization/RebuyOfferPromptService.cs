using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using LorlaVo.UI;
using LorlaVo.UI.Overlays;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Monetization
{
    /// <summary>
    /// Compact 20-second re-buy offering shown in the play scenes when the player's
    /// stack is empty: GET CHIPS → opens the PurchaseOverlay, NOT NOW / timeout →
    /// dismiss. Uses the registered LowBalancePopup prefab when there is one,
    /// otherwise the GeneralNotificationPrefab through the stock
    /// ShowWithCountdown + two‑button path.
    /// Caps: at most 10 prompts per trailing 24h (persisted in PlayerPrefs).
    /// Tracking: offer_shown / offer_tapped / offer_dismissed / store_opened.
    /// </summary>
    public static class RebuyOfferPromptService
    {
        /// <summary>
        /// Compared against the number of impressions newer than 24 hours, so the limit rolls over
        /// a trailing window rather than resetting at midnight.
        /// </summary>
        private const int DAILY_CAP = 10;
        /// <summary>
        /// Only the message-box path uses this countdown. The branded popup's controller runs its
        /// own timing.
        /// </summary>
        private const float COUNTDOWN_SECONDS = 20f;
        /// <summary>
        /// Holds a JSON array of Unix-second impression timestamps, such as
        /// [1700000000,1700003600].
        /// </summary>
        private const string DAILY_TIMES_KEY = "rebuy_prompt_times_json";
        // Slot id registered in PopupSlotManager while this popup is up.
        private const string POPUP_SLOT_ID = "rebuy_prompt";
        // Surface value shared by this prompt's tracking events.
        private const string SURFACE = "rebuy_prompt";

        /// <summary>
        /// Shared static state. It is set by AcquirePopupSlot and cleared by whichever dismissal
        /// path releases the slot, so only one prompt's slot is tracked at a time.
        /// </summary>
        private static bool holdsPopupSlot;
        /// <summary>
        /// Unity's overloaded null check treats a destroyed instance as null, so IsPromptShowing
        /// turns false once the popup object is gone.
        /// </summary>
        private static GameObject activeInstance;

        // Branded prompt from the optional registered prefab (LowBalancePopup — the
        // "Your {Game} chips are running low" popup). Fallback: the pre-built
        // GeneralNotificationPrefab message box.
        private static GameObject lowBalancePopupPrefab;
        private static Transform registeredPromptParent;

        public static bool IsPromptShowing => activeInstance != null;

        /// <summary>
        /// AfterSceneLoad fires once after the first scene loads. Later loads are caught by the
        /// sceneLoaded hook installed here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallSceneResetHook()
        {
            // Removing before adding keeps a repeated install from subscribing the handler twice.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        /// <summary>
        /// Clears the LowBalancePopup registration on every single-mode scene load,
        /// since the registration is scene-scoped. Registrations are expected to
        /// be re-made OnEnable of the play screen.
        /// </summary>
        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads keep the registration because the play scene that registered it stays
            // loaded.
            if (mode == LoadSceneMode.Single)
            {
                lowBalancePopupPrefab = null;
                registeredPromptParent = null;
            }
        }

        /// <summary>
        /// Registers the scene's LowBalancePopup prefab (GalbezaStore_Game_Low_Balance_Popup)
        /// and the canvas to parent it under. Called from a play screen's OnEnable.
        /// When registered, the prompt uses the branded popup instead of the
        /// pre-built GeneralNotificationPrefab message box.
        /// </summary>
        public static void RegisterLowBalancePopupPrefab(GameObject prefab, Transform promptParent = null)
        {
            lowBalancePopupPrefab = prefab;
            registeredPromptParent = promptParent;
        }

        /// <summary>
        /// Shows the re-buy offering popup. Never shows once the daily cap is reached,
        /// when no prompt prefab is available or when no parent canvas is found.
        /// GET CHIPS: closes this popup, then opens the normal per-platform
        /// PurchaseOverlay. NOT NOW / 20s timeout: closes the popup.
        /// Returns false when the prompt was skipped so callers can keep the
        /// manual games-selection fallback path.
        /// </summary>
        public static bool TryShowRebuyPrompt(string gameType, GameObject notificationPrefab, string message = null)
        {
            // This runs before any early return, so the notifier gets the prefab even when the
            // prompt is skipped.
            IAPFailureNotifier.RegisterNotificationPrefab(notificationPrefab);

            // The skip checks run in this order: prefab, then cap, then parent. Every skip returns
            // before RecordPromptShown, so only prompts actually shown count toward the daily cap.
            if (notificationPrefab == null && lowBalancePopupPrefab == null)
            {
                Log.W($"[RebuyPrompt] No prompt prefab available in {gameType} — prompt skipped");
                return false;
            }

            if (!CapsAllowPrompt(gameType))
            {
                return false;
            }

            // A registered parent resolves to its root canvas. Without one, the best active root
            // canvas in the scene is used.
            Transform promptParent = ResolvePromptParent();
            if (promptParent == null)
            {
                Log.W("[RebuyPrompt] No root canvas found — prompt skipped");
                return false;
            }

            // Branded popup first — fall through to the GeneralNotification message
            // box only when no branded prefab is registered or it failed to present.
            if (lowBalancePopupPrefab != null && TryShowLowBalancePopup(gameType, promptParent))
            {
                return true;
            }

            // Reached both when no branded prefab is registered and when it failed for lack of a
            // controller.
            if (notificationPrefab == null)
            {
                Log.W($"[RebuyPrompt] LowBalancePopup failed and no GeneralNotification fallback in {gameType}");
                return false;
            }
            // The slot is attempted before instantiation, but the prompt is shown whether or not
            // the slot was granted.
            AcquirePopupSlot();
            GameObject instance = UnityEngine.Object.Instantiate(notificationPrefab, promptParent);
            activeInstance = instance;

            GeneralNotificationController controller = instance.GetComponent<GeneralNotificationController>();
            if (controller == null)
            {
                // GeneralNotificationPrefab is expected to carry the controller; wire it at
                // runtime if the prefab was saved without one.
                controller = instance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            // The impression is recorded before the countdown starts, so it counts even if the
            // player never reacts.
            RecordPromptShown(gameType);
            TrackOfferEvent("offer_shown", gameType);

            // The timeout and either button can both fire. This guard keeps it to one outcome
            // event, one slot release and one Destroy.
            bool resolved = false;
            Action<string> resolve = (outcome) =>
            {
                if (resolved) return;
                resolved = true;
                if (holdsPopupSlot)
                {
                    holdsPopupSlot = false;
                    PopupSlotManager.Release(POPUP_SLOT_ID);
                }
                if (outcome != null)
                {
                    TrackOfferEvent(outcome, gameType);
                }
                // The instance may already be destroyed, for example by a single-mode scene
                // unload, before the callback runs.
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
                // Clears the field only if it still points at this prompt, so a newer prompt's
                // reference is not wiped.
                if (activeInstance == instance)
                {
                    activeInstance = null;
                }
            };

            controller.ShowWithCountdownAndTwoButtons(
                message ?? "Empty stack. Happens to everyone in Galbeza, sooner or later.",
                COUNTDOWN_SECONDS,
                onCountdownComplete: () => resolve("offer_dismissed"),
                buttonLabel: "GET CHIPS",
                onButtonClick: () =>
                {
                    // Resolving first destroys the popup and releases the slot before the store
                    // overlay opens. It also logs offer_tapped ahead of store_opened.
                    resolve("offer_tapped");
                    OpenPurchaseStore("rebuy_prompt");
                },
                secondaryLabel: "NOT NOW",
                onSecondaryClick: () => resolve("offer_dismissed"),
                countdownFormat: "{0}s"
            );
            return true;
        }

        /// <summary>
        /// Branded "running low" popup (LowBalancePopup prefab). The controller reports
        /// the outcome event name, which is tracked as is; "offer_tapped" keeps the
        /// popup slot, any other outcome releases it. Returns false when the
        /// instantiated prefab carries no controller so the caller falls back to the
        /// message box.
        /// </summary>
        private static bool TryShowLowBalancePopup(string gameType, Transform parent)
        {
            // Instantiated before the controller check. The instance is destroyed again if the
            // check fails, so nothing is left behind.
            GameObject instance = UnityEngine.Object.Instantiate(lowBalancePopupPrefab, parent);
            LowBalancePopupController controller = instance.GetComponent<LowBalancePopupController>();
            if (controller == null)
            {
                Log.E("[RebuyPrompt] LowBalancePopup prefab missing LowBalancePopupController — falling back");
                UnityEngine.Object.Destroy(instance);
                return false;
            }

            AcquirePopupSlot();

            activeInstance = instance;
            RecordPromptShown(gameType);
            TrackOfferEvent("offer_shown", gameType);

            // Guards against the controller invoking the callback more than once with dismissal
            // outcomes.
            bool slotReleased = false;
            controller.Show(outcome =>
            {
                if (outcome != null)
                {
                    TrackOfferEvent(outcome, gameType);
                }

                if (outcome != "offer_tapped")
                {
                    // Dismissal outcomes release the popup slot here; the tapped
                    // path keeps it.
                    if (!slotReleased)
                    {
                        slotReleased = true;
                        if (holdsPopupSlot)
                        {
                            holdsPopupSlot = false;
                            PopupSlotManager.Release(POPUP_SLOT_ID);
                        }
                    }
                    // Only dismissal outcomes clear activeInstance. After offer_tapped,
                    // IsPromptShowing keeps returning true while the instance exists.
                    if (activeInstance == instance)
                    {
                        activeInstance = null;
                    }
                }
            });
            return true;
        }

        /// <summary>
        /// Tries to take the popup slot for this rebuy popup; when the slot is not
        /// granted, the slot id is released right away.
        /// </summary>
        private static void AcquirePopupSlot()
        {
            // The returned flag, not the call itself, decides whether the resolvers later release
            // the slot.
            holdsPopupSlot = PopupSlotManager.TryAcquire(POPUP_SLOT_ID, null);
            if (!holdsPopupSlot)
            {
                PopupSlotManager.Release(POPUP_SLOT_ID);
            }
        }

        /// <summary>
        /// Opens the per-platform purchase store (the "PurchaseOverlay" button in the
        /// scene).
        /// </summary>
        public static bool OpenPurchaseStore(string surface)
        {
            // Inactive objects are included. The first button whose prefab name contains
            // "Purchase" in any letter case is used.
            OverlayButtonController purchaseButton = UnityEngine.Object.FindObjectsOfType<OverlayButtonController>(true)
                .FirstOrDefault(b => b.OverlayPrefabName != null && b.OverlayPrefabName.IndexOf("Purchase", StringComparison.OrdinalIgnoreCase) >= 0);

            if (purchaseButton == null)
            {
                Log.W("[RebuyPrompt] No PurchaseOverlay button found in scene — cannot open store");
                return false;
            }

            purchaseButton.ShowOverlay();
            // store_opened is only tracked when a purchase button was found and its overlay shown.
            AmplitudeManager.Instance?.TrackEvent("store_opened", new Dictionary<string, object>
            {
                { "source_screen", surface }
            });
            return true;
        }

        // Caps: at most DAILY_CAP (10) prompt impressions in any trailing 24h
        // window, counted from the impression times persisted in PlayerPrefs.
        private static bool CapsAllowPrompt(string gameType)
        {
            // Counts only impressions left after pruning entries 24 hours old or older.
            if (LoadRecentPromptTimes().Count >= DAILY_CAP)
            {
                return false;
            }

            return true;
        }

        private static void RecordPromptShown(string gameType)
        {
            // Stored entries are pruned on every write, so the persisted list holds at most the
            // recent impressions plus the new one.
            List<long> times = LoadRecentPromptTimes();
            times.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            PlayerPrefs.SetString(DAILY_TIMES_KEY, JsonConvert.SerializeObject(times));
            PlayerPrefs.Save();
        }

        private static List<long> LoadRecentPromptTimes()
        {
            try
            {
                string json = PlayerPrefs.GetString(DAILY_TIMES_KEY, "");
                List<long> times = string.IsNullOrEmpty(json) ? new List<long>() : (JsonConvert.DeserializeObject<List<long>>(json) ?? new List<long>());
                // 86400 seconds is 24 hours. An impression at t=1000 stops counting once now
                // reaches 87400, because the filter keeps only t > cutoff.
                long cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
                return times.Where(t => t > cutoff).ToList();
            }
            catch
            {
                // Corrupt persisted state — count it as two recent impressions.
                return new List<long> { long.MaxValue, long.MaxValue };
            }
        }

        /// <summary>
        /// Prefers the root canvas of the parent the caller registered with
        /// RegisterLowBalancePopupPrefab; otherwise falls back to the active root
        /// canvas with the highest sorting order, preferring overlay canvases.
        /// </summary>
        private static Transform ResolvePromptParent()
        {
            // A caller-registered parent wins over scene search, even if that canvas is lower in
            // sorting order.
            if (registeredPromptParent != null)
            {
                // Use the root canvas of the registered parent when there is one.
                Canvas registeredCanvas = registeredPromptParent.GetComponentInParent<Canvas>();
                if (registeredCanvas != null)
                {
                    return registeredCanvas.rootCanvas.transform;
                }
                // A registered parent with no canvas above it is used as is.
                return registeredPromptParent;
            }

            return FindPromptParent();
        }

        internal static Transform FindPromptParent()
        {
            // Objects on inactive GameObjects are excluded, and the activeInHierarchy check below
            // skips any that slip through.
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            Canvas best = null;
            Canvas bestScreenSpace = null;

            foreach (Canvas c in canvases)
            {
                if (!c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Nested canvases are skipped, so the prompt is only ever parented to a root
                // canvas.
                if (c.transform.parent != null && c.transform.parent.GetComponentInParent<Canvas>() != null)
                {
                    continue; // not a root canvas
                }
                // World-space canvases match neither branch and are never chosen.
                if (c.renderMode == RenderMode.ScreenSpaceCamera)
                {
                    if (bestScreenSpace == null || c.sortingOrder > bestScreenSpace.sortingOrder)
                    {
                        bestScreenSpace = c;
                    }
                }
                else if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    if (best == null || c.sortingOrder > best.sortingOrder)
                    {
                        best = c;
                    }
                }
            }

            // An overlay canvas wins whenever one exists. A camera-space canvas is used only as a
            // fallback.
            Canvas chosen = best != null ? best : bestScreenSpace;
            return chosen != null ? chosen.transform : null;
        }

        private static void TrackOfferEvent(string eventName, string gameType)
        {
            // Every offer event carries the same three properties, so shown, tapped and dismissed
            // counts can be joined by game_type.
            AmplitudeManager.Instance?.TrackEvent(eventName, new Dictionary<string, object>
            {
                { "surface", SURFACE },
                { "trigger", "out_of_chips" },
                { "game_type", gameType }
            });
        }
    }
}
