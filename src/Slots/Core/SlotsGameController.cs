/*
 * Drives a three-state slot machine screen, from loading through spin, stop, payout and back to
 * idle. Start requests the machine config, and HandleConfigReceived sets up the reels and opening
 * bet. OnSpinPressed deducts the bet locally, spins the reels, sends the spin request and arms a
 * timeout watchdog. The server verdict goes through HandleSpinComplete and ScheduleStops, which
 * cascade the reels to the returned stops, then ResolveResult, which applies the server balance
 * and starts win lights, sound, haptics and the optional auto-spin loop. Every path goes through
 * SetState, which is the only place that enables or disables the spin, back, bet and tap-to-stop
 * controls.
 */
using System;
using System.Collections;
using DG.Tweening;
using LorlaVo.API;
using LorlaVo.Haptics;
using LorlaVo.Managers;
using LorlaVo.Monetization;
using LorlaVo.Slots.Data;
using LorlaVo.Slots.Networking;
using LorlaVo.Slots.UI;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaVo.Slots.Core
{
    /// <summary>
    /// MonoBehaviour that owns the whole spin lifecycle. The state field gates every input handler,
    /// and the spin-scoped fields (activeRequestId, pendingResult, balanceBeforeSpin,
    /// previousStops) are valid only between OnSpinPressed and ResolveResult or
    /// RecoverFromFailedSpin.
    /// </summary>
    public class SlotsGameController : MonoBehaviour
    {
        /// <summary>
        /// Machine id sent with both the config request and every spin request.
        /// </summary>
        [Header("Machine")]
        [SerializeField] private string machineId = "lucky7s_v1";
        /// <summary>
        /// Regular-mode delay added per reel index when scheduling stops, so reel i is asked to
        /// stop roughly i times this value after reel 0.
        /// </summary>
        [SerializeField] private float reelStaggerSeconds = 0.25f;
        // Minimum spin duration before the stop sequence may begin.
        [SerializeField] private float minSpinSeconds = 1.0f;
        [Tooltip("Regular spins only: the first reel lands this much earlier, to sit on the first landing thunk baked into the reelspin3 loop. Reels 2/3 keep their timing.")]
        [SerializeField] private float firstReelStopLeadSeconds = 0.15f;
        // Watchdog: recover reconcile state if no spin verdict arrives in this window.
        [SerializeField] private float responseTimeoutSeconds = 12.0f;

        /// <summary>
        /// Turbo values replace the regular minimum spin, stagger and deceleration whenever
        /// turboMode is on at the moment ScheduleStops runs.
        /// </summary>
        [Header("Turbo (lightning) mode")]
        [SerializeField] private float turboMinSpinSeconds = 0.3f;
        /// <summary>
        /// Turbo per-reel stop stagger; with three reels the stop delays are 0, 0.05 and 0.10
        /// seconds.
        /// </summary>
        [SerializeField] private float turboStaggerSeconds = 0.05f;
        /// <summary>
        /// Deceleration time handed to each reel's StopAt in turbo mode; regular mode uses a fixed
        /// 0.5 seconds instead.
        /// </summary>
        [SerializeField] private float turboDecelSeconds = 0.22f;

        /// <summary>
        /// Must line up index for index with the reel strips in the machine config, because
        /// HandleConfigReceived reads def.reels[i] for every entry here.
        /// </summary>
        [Header("Reels")]
        [SerializeField] private SlotReelView[] reels;

        /// <summary>
        /// spinButton and backButton are dereferenced without null checks in OnEnable, OnDisable
        /// and SetState, so both must be assigned; the other buttons are optional.
        /// </summary>
        [Header("UI")]
        [SerializeField] private Button spinButton;
        [SerializeField] private Button betMinusButton;
        [SerializeField] private Button betPlusButton;
        [SerializeField] private TextMeshProUGUI betLabel;
        [SerializeField] private Button lightningButton;
        [SerializeField] private Button autoSpinsButton;
        [SerializeField] private TextMeshProUGUI balanceLabel;
        [SerializeField] private TextMeshProUGUI statusLabel;
        [SerializeField] private Button backButton;
        /// <summary>
        /// Full-area button that is active only in the Stopping state; tapping it asks every reel
        /// to compress its stop.
        /// </summary>
        [SerializeField] private Button tapCatcher;
        /// <summary>
        /// Optional; when absent a winning spin returns straight to Idle only through its
        /// completion callback, so without a presenter the machine stays in Presenting after a win.
        /// </summary>
        [SerializeField] private SlotWinPresenter winPresenter;

        /// <summary>
        /// A long press starts repeating after betLongPressDelay and then steps every
        /// betLongPressRepeat seconds, with larger steps the longer it is held (see RepeatStep).
        /// </summary>
        [Header("Bet controls")]
        [Tooltip("Hold this long before a bet button starts repeating.")]
        [SerializeField] private float betLongPressDelay = 0.5f;
        [Tooltip("Seconds between repeats while held.")]
        [SerializeField] private float betLongPressRepeat = 0.1f;

        /// <summary>
        /// Example: with override 15 and a 100 bet, a win of 1500 or more is flagged as big; with
        /// override 0 and a server bigWinMultiple of 0 no win is ever flagged big.
        /// </summary>
        [Header("Big win")]
        // Win multiple that triggers the BIG WIN banner. 0 = use the server's bigWinMultiple.
        [Tooltip("Win multiple that triggers the BIG WIN banner. 0 = use the server's bigWinMultiple.")]
        [SerializeField] private int bigWinMultipleOverride = 15;

        [Tooltip("Entrance lights + cabinet pan. Runs until the first SPIN press.")]
        [SerializeField] private SlotEntrancePresenter entrancePresenter;

        [Header("Pay table")]
        [SerializeField] private Button payTableButton;
        [Tooltip("Root of the pay table overlay. Starts inactive; shown while the pay table is open.")]
        [SerializeField] private GameObject payTableContainer;
        [Tooltip("Click catcher that closes the pay table. Defaults to the container's BlurOverlay child.")]
        [SerializeField] private Button payTableCloseButton;

        private const long FallbackBetStep = 100;   // bet step when the machine is not in free-bet mode

        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [Tooltip("Any transform under the main canvas — prompts are parented to its root canvas.")]
        [SerializeField] private Transform notificationParent;
        [Tooltip("Designed LowBalancePopup prefab — replaces the GeneralNotification rebuy prompt when assigned")]
        [SerializeField] private GameObject lowBalancePopupPrefab;

        [Header("Surround lights (win flash)")]
        [Tooltip("Reel surround lights image. Blinks on/off after a winning spin.")]
        [SerializeField] private Image surroundLights;
        [SerializeField] private Sprite surroundLightsOnSprite;
        [SerializeField] private Sprite surroundLightsOffSprite;
        [Tooltip("Seconds each lit/unlit phase is held.")]
        [SerializeField] private float surroundLightsBlinkSeconds = 0.3f;
        [Tooltip("Blinking also stops at the next spin; this caps it for a player who walks away.")]
        [SerializeField] private float surroundLightsMaxSeconds = 6f;

        /// <summary>
        /// Sound ids handed to AudioManager; ResolveWinSfxId picks one of the win ids per payout.
        /// </summary>
        private const string SfxButtonClick = "button-click-mk.ogg";
        // LuckySaddles asset-pack IDs (plain names, same as the FX-page test buttons).
        private const string SfxSpinButton = "luckysaddles_bigbutton";
        private const string SfxToggleOn = "luckysaddles_smallbutton-on";
        private const string SfxToggleOff = "luckysaddles_smallbutton-off";
        private const string SfxBetStep = "luckysaddles_smallbutton2-click";
        private const string SfxReelSpinLoop = "luckysaddles_reelspin3-normal";      // one full reelspin3 per spin
        private const string SfxReelSpinLoopTurbo = "luckysaddles_reelcrank-lightningspins";
        private const string SfxError = "luckysaddles_neutralsound2";                // insufficient balance etc.
        private const string SfxWinCherry1 = "luckysaddles_positivebleep1";        // one_cherry win
        private const string SfxWinCherry2 = "luckysaddles_win-doubleding";        // two_cherry win
        private const string SfxWinCherry3 = "luckysaddles_win-doubleding2";       // three_cherry win
        private const string SfxWinMixedBars = "luckysaddles_win-shortburst2";     // any_bar win
        private const string SfxWinMid = "luckysaddles_bigwin-shortburst";         // ≥10× win
        private const string SfxWinBig = "luckysaddles_bigwin-longburst";          // >40× win
        private const string SfxWinCountUp = "slot_win_countup";                   // any other win

        // Casino background track, played as looping ambience.
        private const string CasinoAmbienceTrack = "luckysaddles_ambientroomsound2";

        // Win multiple of the bet at which the mid-tier win cue and haptic play.
        private const int MidWinMultiple = 10;
        // Win-tier sound thresholds: a win above this multiple of the bet counts as big.
        private const int BigWinSoundMultiple = 40;
        /// <summary>
        /// Used only for the missing-sprite warning text; the two full paths below are what
        /// Resources.Load actually receives.
        /// </summary>
        private const string SurroundLightsPath =
            "Assets by Pages/LuckySaddleSlot/JiraFinal/ReelSurroundLights/OrangeLights&OffLights/";
        private const string SurroundLightsOnSpritePath =
            "Assets by Pages/LuckySaddleSlot/JiraFinal/ReelSurroundLights/OrangeLights&OffLights/slot_luckysaddles_surroundlights_on_orange_504x212";
        private const string SurroundLightsOffSpritePath =
            "Assets by Pages/LuckySaddleSlot/JiraFinal/ReelSurroundLights/OrangeLights&OffLights/slot_luckysaddles_surroundlights_off_504x212";

        /// <summary>
        /// Handle of the running blink coroutine, kept so StopSurroundLights can cancel it before a
        /// new spin or on disable.
        /// </summary>
        private Coroutine surroundLightsRoutine;

        /// <summary>
        /// Each toggle swaps between its lit sprite here and the off sprite cached from the scene
        /// in CacheToggleArt.
        /// </summary>
        [Header("Toggle art (lit state)")]
        [Tooltip("Sprite shown on LightningButton while turbo is ON. Loaded from Resources if left unassigned.")]
        [SerializeField] private Sprite lightningOnSprite;
        [Tooltip("Sprite shown on AutoSpinsButton while auto-spin is ON. Loaded from Resources if left unassigned.")]
        [SerializeField] private Sprite autoSpinOnSprite;

        private const string LightningOnSpritePath =
            "Assets by Pages/LuckySaddleSlot/JiraFinal/Buttons/SmallButton/slot_luckysaddle-button_redlight_40px";
        private const string AutoSpinOnSpritePath =
            "Assets by Pages/LuckySaddleSlot/JiraFinal/Buttons/SmallButton/slot_luckysaddle-button_greenlight_40px";
        // Tint applied to a Button whose lit art is missing.
        private static readonly Color ToggleOffTint = new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Captured in Awake before any toggle art is applied, so it holds the scene's original
        /// sprite.
        /// </summary>
        private Sprite lightningOffSprite;   // cached from the button's scene sprite at startup
        private Sprite autoSpinOffSprite;

        /// <summary>
        /// Loading until the config arrives, Idle between spins, Spinning while waiting for the
        /// server, Stopping while reels decelerate, Presenting during a win display, Error when the
        /// config fails to load.
        /// </summary>
        private enum State { Loading, Idle, Spinning, Stopping, Presenting, Error }

        /// <summary>
        /// Created in Awake and disposed in OnDestroy; its events are subscribed in OnEnable and
        /// unsubscribed in OnDisable.
        /// </summary>
        private SlotsAPIClient apiClient;
        private SlotMachineDef machine;
        private State state;
        /// <summary>
        /// Stake used by the next spin; changed only by AdjustBet and ResolveOpeningBet.
        /// </summary>
        private long currentBet;
        /// <summary>
        /// Number of repeat steps already applied in the current long press; RepeatStep uses it to
        /// pick the step size.
        /// </summary>
        private int betRepeatCount;
        private Coroutine betRepeatRoutine;
        /// <summary>
        /// Balance read just before the local bet deduction; RecoverFromFailedSpin restores it when
        /// a spin fails.
        /// </summary>
        private long balanceBeforeSpin;
        /// <summary>
        /// Stop index per reel from before the current spin, so a failed spin can snap every reel
        /// back without showing a fake result.
        /// </summary>
        private int[] previousStops;
        /// <summary>
        /// Guid of the in-flight spin; the watchdog and its callbacks compare against it to ignore
        /// answers from a spin that has already been settled.
        /// </summary>
        private string activeRequestId;
        /// <summary>
        /// Server verdict held from HandleSpinComplete until ResolveResult consumes it after the
        /// reels land.
        /// </summary>
        private SlotsSpinResponse pendingResult;
        /// <summary>
        /// Time.time when the spin began; ScheduleStops measures the minimum spin against it.
        /// </summary>
        private float spinStartedAt;
        private Coroutine watchdogRoutine;
        private bool turboMode;
        private bool autoSpinMode;
        private Coroutine autoSpinRoutine;

        /// <summary>
        /// Runs before OnEnable, which relies on apiClient already existing here.
        /// </summary>
        private void Awake()
        {
            // The config asset is loaded from Resources by name and handed straight to the API
            // client.
            var apiConfig = Resources.Load<APIConfig>("APIConfig");
            apiClient = new SlotsAPIClient(apiConfig);
            CacheToggleArt();
            CachePayTableRefs();
            CacheSurroundLightArt();
            // The minus and plus buttons get pointer-down/up/exit triggers for hold-to-repeat in
            // addition to their normal click listeners added in OnEnable.
            AddBetLongPress(betMinusButton, -1);
            AddBetLongPress(betPlusButton, +1);
        }

        // Looks up the pay table close control at runtime when the prefab wires the root / container but
        // the scene forgot the close button reference. The overlay is a full-screen modal, so it needs a
        // close path or it swallows every click on the machine.
        private void CachePayTableRefs()
        {
            // Only when the Inspector left the close button empty; an assigned button is used as
            // is.
            if (payTableCloseButton == null && payTableContainer != null)
            {
                var blurOverlay = payTableContainer.transform.Find("BlurOverlay");
                if (blurOverlay != null)
                {
                    payTableCloseButton = blurOverlay.GetComponent<Button>();
                    if (payTableCloseButton == null)
                    {
                        // A BlurOverlay without a Button gets one added, with no transition so the
                        // overlay's look does not change on press.
                        payTableCloseButton = blurOverlay.gameObject.AddComponent<Button>();
                        payTableCloseButton.transition = Selectable.Transition.None;
                    }

                    // The overlay is a full-screen modal: make sure it actually blocks clicks on the machine.
                    var overlayImage = blurOverlay.GetComponent<Image>();
                    if (overlayImage != null)
                    {
                        overlayImage.raycastTarget = true;
                    }
                }
                else
                {
                    Log.W("[SlotsGameController] PayTableContainer has no BlurOverlay child — " +
                        "assign payTableCloseButton in the Inspector or the pay table cannot be closed.");
                }
            }

            // The pay table always starts hidden, whether or not a close control was found.
            if (payTableContainer != null)
            {
                // Hidden here in Awake so the overlay never appears before the player opens it.
                payTableContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Inspector sprites win; Resources is only consulted for the ones left empty. If either
        /// sprite is still missing, StartSurroundLights later refuses to blink.
        /// </summary>
        private void CacheSurroundLightArt()
        {
            if (surroundLightsOnSprite == null)
            {
                surroundLightsOnSprite = Resources.Load<Sprite>(SurroundLightsOnSpritePath);
            }

            if (surroundLightsOffSprite == null)
            {
                surroundLightsOffSprite = Resources.Load<Sprite>(SurroundLightsOffSpritePath);
            }

            // Warns only when a surround image is assigned, since without it the blink is not
            // expected anyway.
            if (surroundLights != null && (surroundLightsOnSprite == null || surroundLightsOffSprite == null))
            {
                Log.W("[SlotsGameController] Surround light sprites not found under " + SurroundLightsPath +
                      " — win blink disabled.");
            }
        }

        // Caches the "off" sprite from whatever the scene already shows, and loads the "on" sprites.
        // A missing on-sprite degrades gracefully to the old tint-based indication.
        private void CacheToggleArt()
        {
            if (lightningOnSprite == null)
            {
                lightningOnSprite = Resources.Load<Sprite>(LightningOnSpritePath);
            }

            if (autoSpinOnSprite == null)
            {
                autoSpinOnSprite = Resources.Load<Sprite>(AutoSpinOnSpritePath);
            }

            if (lightningOnSprite == null)
            {
                Log.W("[SlotsGameController] Lightning ON sprite not found: " + LightningOnSpritePath);
            }

            if (autoSpinOnSprite == null)
            {
                Log.W("[SlotsGameController] Auto-spin ON sprite not found: " + AutoSpinOnSpritePath);
            }

            // The scene's current sprite is taken as the off state; this must run before any
            // ApplyToggleArt call replaces it.
            if (lightningButton != null && lightningButton.image != null)
            {
                lightningOffSprite = lightningButton.image.sprite;
            }

            if (autoSpinsButton != null && autoSpinsButton.image != null)
            {
                autoSpinOffSprite = autoSpinsButton.image.sprite;
            }

            WarnIfTransitionOverridesArt(lightningButton, "lightningButton");
            WarnIfTransitionOverridesArt(autoSpinsButton, "autoSpinsButton");
        }

        /// <summary>
        /// Any Button transition other than None can change the image on hover or press and
        /// overwrite the swapped toggle sprite, so it is only logged, not changed.
        /// </summary>
        private void WarnIfTransitionOverridesArt(Button button, string label)
        {
            if (button == null || button.transition == Selectable.Transition.None)
            {
                return;
            }

            Log.W("[SlotsGameController] " + label + " uses Transition." + button.transition +
                  " — it will fight the toggle sprite swap. Set the Button's Transition to None in the scene.");
        }

        /// <summary>
        /// Subscriptions here mirror the removals in OnDisable one for one, so re-enabling the
        /// object does not stack duplicate listeners.
        /// </summary>
        private void OnEnable()
        {
            apiClient.OnConfigReceived.AddListener(HandleConfigReceived);
            apiClient.OnSpinComplete.AddListener(HandleSpinComplete);
            apiClient.OnError.AddListener(HandleApiError);
            // The balance subscription is skipped when no EventBus exists yet, and then the label
            // updates only through the explicit calls in Start.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
            }
            spinButton.onClick.AddListener(OnSpinPressed);
            if (betMinusButton != null)
            {
                betMinusButton.onClick.AddListener(OnBetMinusPressed);
            }

            if (betPlusButton != null)
            {
                betPlusButton.onClick.AddListener(OnBetPlusPressed);
            }
            if (lightningButton != null)
            {
                lightningButton.onClick.AddListener(OnLightningPressed);
            }

            if (autoSpinsButton != null)
            {
                autoSpinsButton.onClick.AddListener(OnAutoSpinsPressed);
            }
            if (payTableButton != null)
            {
                payTableButton.onClick.AddListener(OnPayTablePressed);
            }
            if (payTableCloseButton != null)
            {
                payTableCloseButton.onClick.AddListener(OnPayTableClosePressed);
            }
            backButton.onClick.AddListener(OnBackPressed);
            if (tapCatcher != null)
            {
                tapCatcher.onClick.AddListener(OnTapToStop);
            }
        }

        /// <summary>
        /// Besides unsubscribing, it cancels auto-spin, bet repeat and surround blinking and stops
        /// looping audio and continuous haptics, so nothing keeps running after the screen is
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            apiClient.OnConfigReceived.RemoveListener(HandleConfigReceived);
            apiClient.OnSpinComplete.RemoveListener(HandleSpinComplete);
            apiClient.OnError.RemoveListener(HandleApiError);
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
            }
            spinButton.onClick.RemoveListener(OnSpinPressed);
            if (betMinusButton != null)
            {
                betMinusButton.onClick.RemoveListener(OnBetMinusPressed);
            }

            if (betPlusButton != null)
            {
                betPlusButton.onClick.RemoveListener(OnBetPlusPressed);
            }
            if (lightningButton != null)
            {
                lightningButton.onClick.RemoveListener(OnLightningPressed);
            }

            if (autoSpinsButton != null)
            {
                autoSpinsButton.onClick.RemoveListener(OnAutoSpinsPressed);
            }
            if (payTableButton != null)
            {
                payTableButton.onClick.RemoveListener(OnPayTablePressed);
            }
            if (payTableCloseButton != null)
            {
                payTableCloseButton.onClick.RemoveListener(OnPayTableClosePressed);
            }
            backButton.onClick.RemoveListener(OnBackPressed);
            if (tapCatcher != null)
            {
                tapCatcher.onClick.RemoveListener(OnTapToStop);
            }
            CancelAutoSpinRoutine();
            StopBetRepeat();
            StopSurroundLights();
            AudioManager.Instance?.StopLoopingSFX();
            HapticsManager.Instance?.StopContinuousHaptic();
        }

        /// <summary>
        /// Runs after OnEnable, so the API listeners are already in place when GetConfig is sent at
        /// the end.
        /// </summary>
        private void Start()
        {
            SetState(State.Loading);
            SetStatus("Loading machine...");
            // Shows the current balance at once; with no PlayerDataManager the label reads 0.
            HandleBalanceUpdated(PlayerDataManager.Instance?.GetBalance() ?? 0);
            SlotSymbolVisuals.Preload();
            PreloadSlotSFX();
            PrepareEntranceAudio();
            // Hands the popup prefab to the rebuy service before any spin can call
            // TryShowRebuyPrompt.
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(
                lowBalancePopupPrefab, notificationParent);
            // The entrance presenter receives the ambience starter as a callback; without a
            // presenter nothing starts here, and PrepareEntranceAudio has already started the
            // ambience.
            entrancePresenter?.Begin(StartCasinoAmbience);
            // The config request is sent last; HandleConfigReceived or HandleApiError then moves
            // the machine out of Loading.
            apiClient.GetConfig(machineId);
        }

        private void OnDestroy()
        {
            apiClient?.Dispose();
            SlotSymbolVisuals.ReleaseAll();
        }

        /// <summary>
        /// Preloads the spin, toggle, bet and tier win sounds; the click, error and count-up cues
        /// are not included in this batch.
        /// </summary>
        private void PreloadSlotSFX()
        {
            AudioManager.Instance?.PreloadSFXBatch(new[]
            {
                SfxSpinButton, SfxReelSpinLoop, SfxReelSpinLoopTurbo,
                SfxToggleOn, SfxToggleOff, SfxBetStep,
                SfxWinCherry1, SfxWinCherry2, SfxWinCherry3, SfxWinMixedBars, SfxWinMid, SfxWinBig
            });
        }

        // Entrance: pausing the casino ambience lets the intro's own audio be heard; until then the
        // slot plays in silence. With no intro audio assigned, the ambience starts immediately as before.
        private void PrepareEntranceAudio()
        {
            // No presenter or no intro audio: the casino ambience starts right away and nothing is
            // silenced.
            if (entrancePresenter == null || !entrancePresenter.HasIntroAudio)
            {
                StartCasinoAmbience();
                return;
            }

            var audio = AudioManager.Instance;
            if (audio == null)
            {
                return;
            }

            // With intro audio, both music and ambience are stopped so the intro plays alone; the
            // ambience returns through StartCasinoAmbience when the presenter calls it.
            if (audio.IsMusicPlaying())
            {
                audio.StopMusic(true);
            }

            audio.StopAmbience();
        }

        /// <summary>
        /// Idempotent: it returns early when the casino track is already the playing ambience, so
        /// repeated calls from Begin, End and PrepareEntranceAudio do not restart the loop.
        /// </summary>
        private void StartCasinoAmbience()
        {
            var audio = AudioManager.Instance;
            if (audio == null)
            {
                return;
            }

            if (audio.IsAmbiencePlaying() && audio.GetCurrentAmbienceTrack() == CasinoAmbienceTrack)
            {
                return;   // loop transition is owned by AudioManager, never restart it here
            }

            // Only one ambience at a time — anything else (menu music) must not mix in.
            if (audio.IsMusicPlaying())
            {
                audio.StopMusic(true);
            }

            audio.PlayAmbience(CasinoAmbienceTrack, true);
        }

        /// <summary>
        /// Called once the config arrives. Each reel gets its strip and a random starting stop, and
        /// the opening bet, toggle visuals and state are set so spinning becomes possible.
        /// </summary>
        private void HandleConfigReceived(SlotMachineDef def)
        {
            machine = def;
            // Sized from the scene's reels, not from the config, so the config must carry at least
            // as many strips as there are reel views.
            previousStops = new int[reels.Length];

            for (int i = 0; i < reels.Length; i++)
            {
                // Start each reel on a random stop of its strip.
                previousStops[i] = UnityEngine.Random.Range(0, def.reels[i].Length);
                // Example: a strip of 20 symbols gives a starting stop from 0 to 19, since
                // Random.Range with ints excludes the upper bound.
                reels[i].Init(def.reels[i], previousStops[i]);
                int reelIndex = i;
                // reelIndex is a fresh copy per iteration, so each handler reports its own reel
                // index instead of the loop variable's final value.
                reels[i].OnLanded += () => HandleReelLanded(reelIndex);
            }

            // Bet and toggle visuals are set before the state becomes Idle; SetState then
            // refreshes bet button interactivity.
            currentBet = ResolveOpeningBet();
            UpdateBetControls();
            UpdateToggleVisuals();
            SetStatus(string.Empty);
            SetState(State.Idle);
        }

        /// <summary>
        /// Entry point for manual and automatic spins. Only in Idle with a loaded machine does it
        /// check funds, deduct the bet locally, start the reels and audio, send the request and arm
        /// the watchdog.
        /// </summary>
        private void OnSpinPressed()
        {
            if (state != State.Idle || machine == null)
            {
                return;
            }

            // The first spin press ends the entrance sequence and hands over the ambience starter.
            entrancePresenter?.End(StartCasinoAmbience);
            long bet = currentBet;
            long balance = PlayerDataManager.Instance?.GetBalance() ?? 0;
            // Example: balance 90 with a bet of 100 shows the low-balance path and nothing is
            // deducted.
            if (balance < bet)
            {
                ShowInsufficientBalance();
                return;
            }

            // Captured before the deduction below so a failed spin can restore the exact pre-spin
            // amount.
            balanceBeforeSpin = balance;

            // Records where each reel sits now, for the snap-back in RecoverFromFailedSpin.
            for (int i = 0; i < reels.Length; i++)
            {
                previousStops[i] = reels[i].CurrentStop;
            }

            // The bet is deducted locally before the server answers; ResolveResult later
            // overwrites it with the server's newBalance.
            PlayerDataManager.Instance?.UpdateBalance(balance - bet);
            // A new id per spin lets the watchdog and status callbacks tell this spin from any
            // earlier one.
            activeRequestId = System.Guid.NewGuid().ToString();
            pendingResult = null;
            // Start time for the minimum-spin check in ScheduleStops.
            spinStartedAt = Time.time;

            SetStatus(string.Empty);
            winPresenter?.HideAll();
            StopSurroundLights();
            // Entering Spinning disables the spin, back and bet buttons before the request goes
            // out.
            SetState(State.Spinning);

            AudioManager.Instance?.PlaySFX(SfxSpinButton);
            StartReelSpinAudio();
            HapticsManager.Instance?.StopContinuousHaptic();
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Light);

            foreach (SlotReelView ReelView in reels)
            {
                ReelView.StartSpin();
            }

            // The watchdog is armed right after the request and is cancelled by HandleSpinComplete
            // or HandleApiError.
            apiClient.Spin(machineId, bet, activeRequestId);
            watchdogRoutine = StartCoroutine(ResponseWatchdog(activeRequestId));
        }

        /// <summary>
        /// Turns auto-spin off first so a low balance cannot keep retrying, then plays error
        /// feedback and shows either the rebuy prompt or a plain status line.
        /// </summary>
        private void ShowInsufficientBalance()
        {
            SetAutoSpin(false);
            AudioManager.Instance?.PlaySFX(SfxError);
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Warning);
            // When the rebuy prompt appears the status line is cleared so the two messages do not
            // both show.
            bool promptShown = RebuyOfferPromptService.TryShowRebuyPrompt(
                "slots", generalNotificationPrefab, "Not enough chips to cover that bet.");
            if (promptShown)
            {
                SetStatus(string.Empty);
                return;
            }

            SetStatus("Not enough chips");
        }

        /// <summary>
        /// Accepts a verdict only while Spinning; a late or duplicate response after recovery or
        /// resolution is ignored.
        /// </summary>
        private void HandleSpinComplete(SlotsSpinResponse response)
        {
            if (state != State.Spinning)
            {
                return;
            }

            // The watchdog is cancelled before the stop sequence so it cannot reconcile a spin
            // that already has an answer.
            CancelWatchdog();
            pendingResult = response;
            StartCoroutine(ScheduleStops());
        }

        // Honours the minimum spin duration before cascading the reels to a stop.
        private IEnumerator ScheduleStops()
        {
            // The lead applies to the server-response timing only — the tap catcher snaps reels at their
            // nominal times.
            float firstReelLead = turboMode ? 0f : Mathf.Max(0f, firstReelStopLeadSeconds);
            // Example, regular mode: 1.0 minus the 0.15 lead gives 0.85 seconds minimum; turbo
            // uses 0.3 with no lead.
            float minSpin = (turboMode ? turboMinSpinSeconds : minSpinSeconds) - firstReelLead;
            // A response that arrives after the minimum has passed schedules the stops with no
            // wait.
            float elapsed = Time.time - spinStartedAt;
            if (elapsed < minSpin)
            {
                yield return new WaitForSeconds(minSpin - elapsed);
            }

            // Stopping activates the tap catcher and allows the turbo toggle to compress the
            // reels.
            SetState(State.Stopping);
            int[] stops = pendingResult.result.stops;
            float stagger = turboMode ? turboStaggerSeconds : reelStaggerSeconds;
            // The turbo toggle is read here once, so switching it later changes only audio and
            // compression, not the stagger already handed out.
            float decelSeconds = turboMode ? turboDecelSeconds : 0.5f;

            for (int i = 0; i < reels.Length; i++)
            {
                // Example, regular mode with the defaults: reel 0 stops at 0, reel 1 at 0.15 +
                // 0.25 = 0.40 and reel 2 at 0.15 + 0.50 = 0.65 seconds; reel 0 is pulled earlier
                // relative to the others by the lead.
                float delay = i == 0 ? 0f : firstReelLead + (i * stagger);
                reels[i].StopAt(stops[i], delay, decelSeconds);
            }

            // Polls once per frame until no reel reports busy, so a tap-to-stop compression simply
            // ends the wait sooner.
            while (AnyReelBusy())
            {
                yield return null;
            }

            ResolveResult();
        }

        /// <summary>
        /// Runs after every reel has landed. It records the landed stops, decides the big-win flag,
        /// stops the spin loop, lights winning reels, applies the server balance and then either
        /// presents the win or returns to Idle.
        /// </summary>
        private void ResolveResult()
        {
            SlotsSpinResult result = pendingResult.result;
            long newBalance = pendingResult.newBalance;

            // The landed stops become the snap-back positions for the next spin.
            for (int i = 0; i < reels.Length; i++)
            {
                previousStops[i] = reels[i].CurrentStop;
            }

            // Local override wins (Inspector tuning); otherwise use the server's value.
            int bigMult = bigWinMultipleOverride > 0 ? bigWinMultipleOverride : machine.bigWinMultiple;
            // The flag needs a positive multiple; with bet 100 and multiple 15, a win of exactly
            // 1500 counts as big.
            bool isBigWin = bigMult > 0 && result.winAmount >= result.bet * bigMult;

            // The spin loop ends before any win cue so the two do not overlap.
            AudioManager.Instance?.StopLoopingSFX();
            ApplyWinLights(result);
            // The server's balance replaces the locally deducted one, including any win.
            PlayerDataManager.Instance?.UpdateBalance(newBalance);

            // Only a positive win enters Presenting; Idle and the next auto-spin then wait for the
            // presenter's completion callback.
            if (result.winAmount > 0)
            {
                PlayWinHaptic(result);
                StartSurroundLights();
                SetState(State.Presenting);
                string tierSfx = ResolveWinSfxId(result);
                // The last boolean is true only for the top sound tier, which ResolveWinSfxId
                // picks from the winType label or the multiple of the bet.
                winPresenter?.ShowWin(result.winAmount, isBigWin, tierSfx, tierSfx == SfxWinBig,
                    () => { SetState(State.Idle); TryScheduleAutoSpin(); });
            }
            else
            {
                SetState(State.Idle);
                TryScheduleAutoSpin();
            }

            // Clears the spin-scoped fields so stale watchdog callbacks find no matching request.
            pendingResult = null;
            activeRequestId = null;
        }

        /// <summary>
        /// Picks the loop from the current turbo flag; calling it again replaces whatever loop is
        /// playing, which is how the lightning toggle swaps it mid-spin.
        /// </summary>
        private void StartReelSpinAudio()
        {
            AudioManager.Instance?.PlayLoopingSFX(turboMode ? SfxReelSpinLoopTurbo : SfxReelSpinLoop);
        }

        // Fires at each reel's settle — the prefab's lever-thunk moment. One light haptic per reel in
        // regular mode (turbo skips them; the stagger is ~50 ms there and the per-reel crank sound is
        // the dense feedback).
        private void HandleReelLanded(int reelIndex)
        {
            if (turboMode)
            {
                return;
            }

            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Light);
        }

        // Win-tier cue by the server's winType label, else by the win multiple of the bet.
        private string ResolveWinSfxId(SlotsSpinResult result)
        {
            // Named win types take precedence over the multiple, so a cherry or mixed-bar win
            // keeps its own cue whatever its size.
            switch (result.winType)
            {
                case "one_cherry":    return SfxWinCherry1;
                case "two_cherry":    return SfxWinCherry2;
                case "three_cherry":  return SfxWinCherry3;
                case "any_bar":       return SfxWinMixedBars;
            }

            // A zero or negative bet would make the division meaningless, so it falls back to the
            // plain count-up cue.
            if (result.bet <= 0)
            {
                return SfxWinCountUp;
            }

            // Example: bet 100, win 4100 gives 41, above 40, so the big cue; win 4000 gives
            // exactly 40, not above 40 but at least 10, so the mid cue.
            double multiple = (double)result.winAmount / result.bet;
            if (multiple > BigWinSoundMultiple)
            {
                return SfxWinBig;
            }

            if (multiple >= MidWinMultiple)
            {
                return SfxWinMid;
            }

            return SfxWinCountUp;
        }

        /// <summary>
        /// Same tier boundaries as the sound: above 40 times the bet a continuous pattern, 10 up to
        /// 40 a success notification, below that a light tap.
        /// </summary>
        private void PlayWinHaptic(SlotsSpinResult result)
        {
            if (HapticsManager.Instance == null)
            {
                return;
            }

            // A non-positive bet counts as multiple 0 and gets the light tap.
            double multiple = result.bet > 0 ? (double)result.winAmount / result.bet : 0;
            if (multiple > BigWinSoundMultiple)
            {
                HapticsManager.Instance.StartContinuousHaptic(HapticPattern.TriplePulse);   // loops until next spin
                return;
            }

            if (multiple >= MidWinMultiple)
            {
                HapticsManager.Instance.TriggerNotification(HapticNotificationType.Success);
                return;
            }

            HapticsManager.Instance.TriggerHaptic(HapticIntensity.Light);
        }

        /// <summary>
        /// Every reel's win light is set on each resolve, so lights from the previous spin are
        /// always cleared or replaced.
        /// </summary>
        private void ApplyWinLights(SlotsSpinResult result)
        {
            // For one- and two-cherry wins only reels showing the cherry lights up; any other
            // winning type lights all reels, and a loss lights none.
            bool cherryWin = result.winType == "one_cherry" || result.winType == "two_cherry";
            for (int i = 0; i < reels.Length; i++)
            {
                // Example: one_cherry with line ["CH", "X", "Y"] lights reel 0 only; a null or
                // shorter line leaves the uncovered reels unlit.
                bool lit = result.winAmount > 0 &&
                           (!cherryWin || (result.line != null && i < result.line.Length && result.line[i] == "CH"));
                reels[i].SetWinLight(lit);
            }
        }

        /// <summary>
        /// Tap-to-stop acts only while the reels are decelerating, matching when the tap catcher is
        /// shown.
        /// </summary>
        private void OnTapToStop()
        {
            if (state != State.Stopping)
            {
                return;
            }

            foreach (SlotReelView ReelView in reels)
            {
                ReelView.Compress();
            }
        }

        /// <summary>
        /// True while any reel reports busy; ScheduleStops loops on it before resolving.
        /// </summary>
        private bool AnyReelBusy()
        {
            foreach (SlotReelView ReelView in reels)
            {
                if (ReelView.IsBusy)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Waits the timeout, then asks the server for the status of this request instead of
        /// guessing, because the bet may or may not have been taken on the server.
        /// </summary>
        private IEnumerator ResponseWatchdog(string requestId)
        {
            yield return new WaitForSeconds(responseTimeoutSeconds);

            // Exits quietly if the spin was already resolved or recovered, or if a newer spin now
            // owns activeRequestId.
            if (state != State.Spinning || requestId != activeRequestId)
            {
                yield break;
            }

            // Response lost mid-flight: reconcile with the server before refunding the player.
            Log.W("[Slots] Spin response timeout, reconciling request " + requestId);
            // Each of the three callbacks rechecks state and request id, since the status call is
            // itself asynchronous and the spin may have settled meanwhile.
            apiClient.GetSpinStatus(requestId,
                completed =>
                {
                    if (state == State.Spinning && requestId == activeRequestId)
                    {
                        HandleSpinComplete(completed);
                    }
                },
                () =>
                {
                    // The argument-less outcome restores the pre-spin balance and reports a
                    // refund.
                    if (state == State.Spinning && requestId == activeRequestId)
                    {
                        RecoverFromFailedSpin("Connection problem — bet refunded");
                    }
                },
                err =>
                {
                    // A status query error also restores the local balance but asks the player to
                    // check it, since the server outcome is unknown.
                    if (state == State.Spinning && requestId == activeRequestId)
                    {
                        RecoverFromFailedSpin("Connection problem — please check your balance");
                    }
                });
        }

        /// <summary>
        /// During Loading a failure is terminal and leaves the machine in Error with no spin
        /// possible; during Spinning it rolls back the spin; in any other state it is ignored.
        /// </summary>
        private void HandleApiError(string error)
        {
            if (state == State.Loading)
            {
                SetState(State.Error);
                SetStatus("Could not load machine: " + error);
                return;
            }

            if (state != State.Spinning)
            {
                return;
            }

            // Cancelled before recovery so the watchdog cannot start a second reconcile for the
            // failed request.
            CancelWatchdog();
            RecoverFromFailedSpin(error);
            // Recovery runs first, so when the server error mentions insufficient funds the
            // low-balance prompt or status replaces the recovery message.
            if (!string.IsNullOrEmpty(error) &&
                error.IndexOf("insufficient", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ShowInsufficientBalance();
            }
        }

        /// <summary>
        /// Rolls a failed spin back: auto-spin off, reels snapped to their pre-spin stops, local
        /// balance restored, error feedback, spin fields cleared and state back to Idle.
        /// </summary>
        private void RecoverFromFailedSpin(string message)
        {
            SetAutoSpin(false);
            // Reels snap back to their pre-spin windows — no fake result is shown.
            for (int i = 0; i < reels.Length; i++)
            {
                // Snaps without animation to the recorded stops, so the reels show the same
                // windows as before the press.
                reels[i].SetImmediate(previousStops[i]);
            }

            // Restores the balance read before the local deduction in OnSpinPressed.
            PlayerDataManager.Instance?.UpdateBalance(balanceBeforeSpin);
            SetStatus(message);
            AudioManager.Instance?.StopLoopingSFX();
            AudioManager.Instance?.PlaySFX(SfxError);
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
            activeRequestId = null;
            pendingResult = null;
            SetState(State.Idle);
        }

        /// <summary>
        /// Safe to call when no watchdog is running; the null check makes repeated calls harmless.
        /// </summary>
        private void CancelWatchdog()
        {
            if (watchdogRoutine != null)
            {
                StopCoroutine(watchdogRoutine);
                watchdogRoutine = null;
            }
        }

        /// <summary>
        /// A single tap always moves by the base step; larger steps come only from the long-press
        /// repeat.
        /// </summary>
        private void OnBetMinusPressed()
        {
            AdjustBet(-1, BaseBetStep, feedback: true);
        }

        private void OnBetPlusPressed()
        {
            AdjustBet(+1, BaseBetStep, feedback: true);
        }

        // Free-bet manifests ride on the machine config: betStep > 0 with a real [minBet, maxBet] range.
        // Everything else keeps the server's legacy fixed stakes.
        private bool FreeBetMode
        {
            // Example: minBet 100, betStep 50, maxBet 0 is free-bet with a balance-based cap;
            // maxBet 50 below minBet 100 is not, and the stake tiers apply instead.
            get
            {
                return machine != null && machine.betStep > 0 && machine.minBet > 0 &&
                       (machine.maxBet == 0 || machine.maxBet >= machine.minBet);
            }
        }

        /// <summary>
        /// True only when the config lists at least one fixed stake.
        /// </summary>
        private bool HasStakeTiers
        {
            get { return machine != null && machine.stakes != null && machine.stakes.Length > 0; }
        }

        /// <summary>
        /// Outside free-bet mode the floor is the first stake tier, or 0 when there are none;
        /// UpdateBetControls compares against it to enable the minus button.
        /// </summary>
        private long BetMin
        {
            get
            {
                if (FreeBetMode) return machine.minBet;
                return HasStakeTiers ? machine.stakes[0] : 0L;
            }
        }

        // maxBet 0 → ten times the balance, snapped down to the bet grid.
        private long BetMax
        {
            // Example: free-bet with maxBet 0, step 100 and balance 1234 gives a ceiling of 12340,
            // snapped down to 12300; a balance of 0 gives 0, raised to minBet.
            get
            {
                if (!FreeBetMode)
                {
                    return HasStakeTiers ? machine.stakes[machine.stakes.Length - 1] : 0L;
                }

                if (machine.maxBet > 0) return machine.maxBet;
                long ceiling = (PlayerDataManager.Instance?.GetBalance() ?? 0L) * 10L;
                // Subtracting the remainder rounds down to a multiple of betStep.
                long cap = ceiling - (ceiling % machine.betStep);
                return Math.Max(machine.minBet, cap);
            }
        }

        /// <summary>
        /// Outside free-bet mode this is the fixed fallback of 100, though AdjustBet then ignores
        /// it and moves by tier instead.
        /// </summary>
        private long BaseBetStep
        {
            get { return FreeBetMode ? machine.betStep : FallbackBetStep; }
        }

        /// <summary>
        /// Opening bet is the first stake tier when tiers exist, otherwise BetMin, passed through
        /// ClampBet for free-bet grid alignment.
        /// </summary>
        private long ResolveOpeningBet()
        {
            return ClampBet(HasStakeTiers ? machine.stakes[0] : BetMin);
        }

        // Free-bet: snap the target onto the [minBet, maxBet] grid built from betStep and clamp it in
        // range. A max that is not grid-aligned still becomes reachable — the last real tap lands exactly
        // on it instead of overshooting past the cap.
        private long ClampBet(long bet)
        {
            // Fixed-stake machines are not clamped; their bet only ever comes from the tier list.
            if (!FreeBetMode)
            {
                return bet;
            }

            // Read once, since BetMax can depend on the live balance.
            long max = BetMax;
            // Anything at or under the minimum, including negative targets from repeated minus
            // steps, becomes exactly minBet.
            if (bet <= machine.minBet)
            {
                return machine.minBet;
            }

            if (bet >= max)
            {
                return max;
            }

            long step = machine.betStep;
            long offset = bet - machine.minBet;
            // Rounds to the nearest grid point. Example: minBet 100, step 50, bet 230 gives offset
            // 130, (130 + 25) / 50 = 3, so 100 + 150 = 250.
            long snapped = machine.minBet + ((offset + (step / 2)) / step) * step;
            // A rounded value past a max that is not on the grid is cut back to the max itself.
            return snapped <= max ? snapped : max;
        }

        // +1 in free-bet mode = one macro step (× repeat multiplier).
        private bool AdjustBet(int direction, long step, bool feedback)
        {
            if (state != State.Idle || machine == null)
            {
                return false;
            }

            // Free-bet moves by the given step amount; fixed stakes move by exactly one tier
            // regardless of step.
            long target = FreeBetMode ? ClampBet(currentBet + (direction * step))
                                      : NextStakeTier(direction);
            // No change means the limit was reached; returning false stops a running long-press
            // repeat.
            if (target == currentBet)
            {
                return false;
            }

            currentBet = target;
            UpdateBetControls();
            if (feedback)
            {
                AudioManager.Instance?.PlaySFX(SfxBetStep);
                HapticsManager.Instance?.TriggerSelectionFeedback();
            }
            return true;
        }

        /// <summary>
        /// Moves one tier up or down and clamps at both ends; a current bet not found in the list
        /// jumps to the first tier.
        /// </summary>
        private long NextStakeTier(int direction)
        {
            long[] tiers = machine.stakes;
            if (tiers == null || tiers.Length == 0)
            {
                return currentBet;
            }

            // Exact value match is required, so a bet set outside the tier list is not found here.
            int index = Array.IndexOf(tiers, currentBet);
            if (index < 0)
            {
                return tiers[0];
            }

            // At the top tier a plus press returns the same tier, which AdjustBet reports as no
            // change.
            int next = Mathf.Clamp(index + direction, 0, tiers.Length - 1);
            return tiers[next];
        }

        // Repeat-speed curve: repeat step multiplier vs taps already made
        // 0-4 ×1 · 5-14 ×5 · 15-29 ×10 · 30-44 ×50 · 45-59 ×100 · 60+ ×500
        private long RepeatStep(int repeatIndex)
        {
            // Example: with base step 100, the 20th repeat (index 20) falls in the 15 to 29 band
            // and moves the bet by 1000.
            if (repeatIndex < 5)
            {
                return BaseBetStep;
            }

            if (repeatIndex < 15)
            {
                return BaseBetStep * 5;
            }

            if (repeatIndex < 30)
            {
                return BaseBetStep * 10;
            }

            if (repeatIndex < 45)
            {
                return BaseBetStep * 50;
            }

            if (repeatIndex < 60)
            {
                return BaseBetStep * 100;
            }

            return BaseBetStep * 500;
        }

        /// <summary>
        /// Any previous repeat is cancelled first, so only one hold routine runs at a time.
        /// </summary>
        private void BeginBetRepeat(int direction)
        {
            StopBetRepeat();
            // Presses outside Idle start nothing, and SetState stops any repeat when the state
            // leaves Idle.
            if (state != State.Idle || machine == null)
            {
                return;
            }

            // Each new hold starts back at the smallest repeat step.
            betRepeatCount = 0;
            betRepeatRoutine = StartCoroutine(BetRepeatRoutine(direction));
        }

        private void StopBetRepeat()
        {
            if (betRepeatRoutine != null)
            {
                StopCoroutine(betRepeatRoutine);
                betRepeatRoutine = null;
            }
        }

        private IEnumerator BetRepeatRoutine(int direction)
        {
            // The first repeat comes only after the hold delay, so a short tap is handled by
            // onClick alone.
            yield return new WaitForSeconds(betLongPressDelay);
            while (true)
            {
                // Sound and haptic feedback on every fourth repeat (counts 0, 4, 8, …) to keep
                // rapid stepping from flooding feedback.
                bool feedback = betRepeatCount % 4 == 0;
                // Stops as soon as a step changes nothing, such as at the bet limit or when the
                // state leaves Idle.
                if (!AdjustBet(direction, RepeatStep(betRepeatCount), feedback))
                {
                    break;
                }

                betRepeatCount++;
                yield return new WaitForSeconds(betLongPressRepeat);
            }

            // Clears the handle when the routine ends by itself, so StopBetRepeat does not stop a
            // finished coroutine.
            betRepeatRoutine = null;
        }

        /// <summary>
        /// Reuses an existing EventTrigger on the button or adds one, and appends the hold entries
        /// to it.
        /// </summary>
        private void AddBetLongPress(Button button, int direction)
        {
            if (button == null)
            {
                return;
            }

            var trigger = button.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = button.gameObject.AddComponent<EventTrigger>();
            }

            AddTriggerEntry(trigger, EventTriggerType.PointerDown, () => BeginBetRepeat(direction));
            // Both release and sliding off the button end the repeat.
            AddTriggerEntry(trigger, EventTriggerType.PointerUp, StopBetRepeat);
            AddTriggerEntry(trigger, EventTriggerType.PointerExit, StopBetRepeat);
        }

        private static void AddTriggerEntry(EventTrigger trigger, EventTriggerType type, System.Action action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            // The event data argument is ignored; the entry just runs the parameterless action.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Refreshes the bet label and enables minus or plus only while Idle and not already at the
        /// limit; before the config arrives it does nothing.
        /// </summary>
        private void UpdateBetControls()
        {
            if (machine == null)
            {
                return;
            }

            if (betLabel != null)
            {
                betLabel.text = UtilitiesManager.FormatNumber(currentBet, 4);
            }

            // Outside Idle both bet buttons are disabled whatever the bet.
            bool idle = state == State.Idle;
            if (betMinusButton != null)
            {
                betMinusButton.interactable = idle && currentBet > BetMin;
            }

            if (betPlusButton != null)
            {
                // BetMax can follow the balance in free-bet mode, which is why
                // HandleBalanceUpdated also calls this.
                betPlusButton.interactable = idle && currentBet < BetMax;
            }
        }

        /// <summary>
        /// Flips turbo at any time, including mid-spin; the new value affects the loop audio at
        /// once and the stop timing of the next ScheduleStops.
        /// </summary>
        private void OnLightningPressed()
        {
            turboMode = !turboMode;
            UpdateToggleVisuals();
            AudioManager.Instance?.PlaySFX(turboMode ? SfxToggleOn : SfxToggleOff);
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Toggling mid-flight swaps the loop too.
            if (state == State.Spinning || state == State.Stopping)
            {
                // Restarting the loop plays the other mode's sound in place of the current one.
                StartReelSpinAudio();
            }

            // Toggling on during the stop sequence snaps to the faster deceleration.
            if (turboMode && state == State.Stopping)
            {
                // Switching to turbo while reels decelerate compresses their stops, the same
                // action as the tap catcher.
                foreach (SlotReelView ReelView in reels)
                {
                    ReelView.Compress();
                }
            }
        }

        /// <summary>
        /// Toggles auto-spin and, when turning it on in Idle, spins at once; turning it off cancels
        /// any pending scheduled spin.
        /// </summary>
        private void OnAutoSpinsPressed()
        {
            SetAutoSpin(!autoSpinMode);
            AudioManager.Instance?.PlaySFX(autoSpinMode ? SfxToggleOn : SfxToggleOff);
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Enabling while idle starts the cycle immediately rather than waiting for next tap.
            if (autoSpinMode && state == State.Idle)
            {
                // OnSpinPressed still checks state and balance, so this can lead to the
                // low-balance path, which switches auto-spin back off.
                OnSpinPressed();
            }
        }

        /// <summary>
        /// The single place auto-spin changes, so the pending routine and the toggle art always
        /// follow the flag.
        /// </summary>
        private void SetAutoSpin(bool enabled)
        {
            autoSpinMode = enabled;
            if (!enabled)
            {
                CancelAutoSpinRoutine();
            }
            UpdateToggleVisuals();
        }

        /// <summary>
        /// Called when a spin result finishes presenting; schedules the next automatic spin only
        /// while auto-spin is on and the machine is Idle.
        /// </summary>
        private void TryScheduleAutoSpin()
        {
            if (!autoSpinMode || state != State.Idle)
            {
                return;
            }

            // Cancels any earlier pending spin so at most one is waiting.
            CancelAutoSpinRoutine();
            autoSpinRoutine = StartCoroutine(AutoSpinAfterDelay());
        }

        private IEnumerator AutoSpinAfterDelay()
        {
            // Example: the default 0.6 seconds becomes 0.18 seconds in turbo.
            yield return new WaitForSeconds(turboMode ? autoSpinDelaySeconds * 0.3f : autoSpinDelaySeconds);
            // Cleared before spinning so the handle never points at a finished routine.
            autoSpinRoutine = null;
            if (autoSpinMode && state == State.Idle)
            {
                OnSpinPressed();
            }
        }

        /// <summary>
        /// Safe to call with nothing scheduled.
        /// </summary>
        private void CancelAutoSpinRoutine()
        {
            if (autoSpinRoutine != null)
            {
                StopCoroutine(autoSpinRoutine);
                autoSpinRoutine = null;
            }
        }

        /// <summary>
        /// Pause between the end of one result and the next automatic spin.
        /// </summary>
        [Header("Auto-spin")]
        [SerializeField] private float autoSpinDelaySeconds = 0.6f;

        private void OnPayTablePressed()
        {
            SetPayTableVisible(true);
        }

        private void OnPayTableClosePressed()
        {
            SetPayTableVisible(false);
        }

        /// <summary>
        /// Shows or hides the pay table overlay with click feedback; without a container both
        /// buttons do nothing, not even play a sound.
        /// </summary>
        private void SetPayTableVisible(bool visible)
        {
            if (payTableContainer == null)
            {
                return;
            }

            payTableContainer.SetActive(visible);
            AudioManager.Instance?.PlaySFX(SfxButtonClick);
            HapticsManager.Instance?.TriggerSelectionFeedback();
        }

        /// <summary>
        /// Restarts the blink from the lit phase after a win; with any sprite or the image missing
        /// it does nothing.
        /// </summary>
        private void StartSurroundLights()
        {
            if (surroundLights == null || surroundLightsOnSprite == null || surroundLightsOffSprite == null)
            {
                return;
            }

            // Stopping first prevents two blink routines from alternating the same image.
            StopSurroundLights();
            surroundLightsRoutine = StartCoroutine(SurroundLightsRoutine());
        }

        /// <summary>
        /// Cancels the blink and forces the off sprite, so lights never stay lit after a new spin
        /// or on disable.
        /// </summary>
        private void StopSurroundLights()
        {
            if (surroundLightsRoutine != null)
            {
                StopCoroutine(surroundLightsRoutine);
                surroundLightsRoutine = null;
            }

            if (surroundLights != null && surroundLightsOffSprite != null)
            {
                surroundLights.sprite = surroundLightsOffSprite;
            }
        }

        // Blinks on/off until the next spin or the cap, then settles back to off.
        private IEnumerator SurroundLightsRoutine()
        {
            // The phase is floored at 0.05 seconds so a zero or negative setting cannot spin the
            // loop every frame.
            float phase = Mathf.Max(0.05f, surroundLightsBlinkSeconds);
            float elapsed = 0f;
            bool lit = true;

            // Example: 0.3-second phases under a 6-second cap give 20 phases, ten lit and ten
            // unlit, and the loop then leaves the lights off.
            while (elapsed < surroundLightsMaxSeconds)
            {
                surroundLights.sprite = lit ? surroundLightsOnSprite : surroundLightsOffSprite;
                lit = !lit;
                yield return new WaitForSeconds(phase);
                elapsed += phase;
            }

            // Clears the handle before the final off sprite so a later StopSurroundLights does not
            // stop a finished routine.
            surroundLightsRoutine = null;
            surroundLights.sprite = surroundLightsOffSprite;
        }

        // Lit state = the red/green "on" art swapped onto the button's own Image.
        private void UpdateToggleVisuals()
        {
            ApplyToggleArt(lightningButton, turboMode, lightningOnSprite, lightningOffSprite);
            ApplyToggleArt(autoSpinsButton, autoSpinMode, autoSpinOnSprite, autoSpinOffSprite);
        }

        // Swaps the button's own Image between its off-art (cached from the scene at startup) and the
        // lit-art sprite assigned/loaded for it. Clears any stray off-tint.
        private void ApplyToggleArt(Button button, bool isOn, Sprite onSprite, Sprite offSprite)
        {
            // Three cases: no lit art shows ON/OFF by tint alone, no off-art keeps the lit sprite
            // and tints it when off, and otherwise the sprites swap with a white tint.
            if (button == null || button.image == null)
            {
                return;
            }

            if (onSprite == null)
            {
                // No lit art assigned/loaded for this toggle: tint the button dark when
                // it's off so ON/OFF reads at a glance.
                button.image.color = isOn ? Color.white : ToggleOffTint;
                return;
            }

            // Only the off state needs the cached off-art; the on state can always use the lit
            // sprite.
            if (!isOn && offSprite == null)
            {
                // No off-art cached: keep the sprite we have and rely on the tint.
                button.image.sprite = onSprite;
                button.image.color = ToggleOffTint;
                return;
            }

            // The white tint clears any off-tint left by the fallback branches.
            button.image.sprite = isOn ? onSprite : offSprite;
            button.image.color = Color.white;
        }

        /// <summary>
        /// Leaving is blocked while reels move; in any other state auto-spin is switched off before
        /// the hub scene loads.
        /// </summary>
        private void OnBackPressed()
        {
            // Matches the back button being non-interactable in these two states.
            if (state == State.Spinning || state == State.Stopping)
            {
                return;
            }

            SetAutoSpin(false);
            SceneTransitionManager.Instance.LoadScene("MainHub", false);
        }

        /// <summary>
        /// Updates the balance label and re-evaluates the bet buttons, since the free-bet cap can
        /// depend on the balance.
        /// </summary>
        private void HandleBalanceUpdated(long newBalance)
        {
            if (balanceLabel != null)
            {
                balanceLabel.text = UtilitiesManager.FormatNumber(newBalance, 4);
            }

            UpdateBetControls();
        }

        /// <summary>
        /// An empty message hides the status label entirely, not just its text.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusLabel != null)
            {
                statusLabel.text = message;
                statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(message));
            }
        }

        /// <summary>
        /// Every state change goes through here, so button interactivity always follows the state.
        /// </summary>
        private void SetState(State next)
        {
            state = next;
            // Leaving Idle ends any bet long-press still repeating.
            if (state != State.Idle)
            {
                StopBetRepeat();
            }

            // Spin is pressable only in Idle, which is also what OnSpinPressed checks.
            spinButton.interactable = state == State.Idle;
            // Back stays usable in Loading, Presenting and Error as well as Idle.
            backButton.interactable = state != State.Spinning && state != State.Stopping;
            if (tapCatcher != null)
            {
                // The tap catcher exists only during the stop sequence, when OnTapToStop acts.
                tapCatcher.gameObject.SetActive(state == State.Stopping);
            }

            // Bet buttons refresh with the new state, disabling them whenever the machine is not
            // Idle.
            UpdateBetControls();
        }
    }
}
