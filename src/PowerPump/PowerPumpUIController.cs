/*
 * Drives the PowerPump screen from the phase the game manager sets. SetPhase switches the panels,
 * the play and cashout buttons, the bet controls and the pump display. The manager also pushes
 * round parameters, winnings, balance and round outcomes through the public Update and Show
 * methods. Button clicks call back into the manager given to Initialize; until it is set, those
 * callbacks do nothing. At game over a coroutine waits, shows the result panel, slides a switch
 * out and back, and then reveals the cashout or game-over content. The choice comes from a flag
 * that ShowCashoutResult or ShowRoundFail must set before SetPhase(GameOver).
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Monetization;
using LorlaVo.UI;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Main UI controller for PowerPump. Handles all phase-based UI transitions.
    /// </summary>
    public class PowerPumpUIController : MonoBehaviour
    {
        [Header("Notification")]
        [Tooltip("GeneralNotification prefab (Assets/Prefabs/UI/GeneralNotification.prefab) — powers error toasts + the rebuy prompt")]
        [SerializeField] private GameObject generalNotificationPrefab;
        /// <summary>
        /// Registered with RebuyOfferPromptService in Start, under the parent canvas when there is
        /// one.
        /// </summary>
        [Tooltip("Designed LowBalancePopup prefab — replaces the GeneralNotification rebuy prompt when assigned")]
        [SerializeField] private GameObject lowBalancePopupPrefab;

        [Header("Main Panels")]
        [SerializeField] private GameObject bettingPanel;
        [SerializeField] private GameObject gamePanel;
        [SerializeField] private GameObject resultPanel;

        [Header("Betting Panel")]
        [SerializeField] private PowerPumpBetController betController;
        [SerializeField] private Button playButton;
        [SerializeField] private TextMeshProUGUI playButtonLabel;

        [Header("Game Panel")]
        [SerializeField] private PumpDisplayController pumpDisplay;
        [SerializeField] private GasPumpVisualController gasPumpVisuals;
        [SerializeField] private TextMeshProUGUI roundLabel;

        [Header("Text Rolling Displays (preferred)")]
        [SerializeField] private TextRollingNumberDisplay textTargetDisplay;
        [SerializeField] private TextRollingNumberDisplay textMarginDisplay;

        [Header("Sprite Rolling Displays (fallback)")]
        [SerializeField] private RollingNumberDisplay targetDisplay;
        [SerializeField] private RollingNumberDisplay marginDisplay;

        [Header("Multiplier Display")]
        [SerializeField] private TextMeshProUGUI multiplierLowerBound;
        [SerializeField] private TextMeshProUGUI multiplierUpperBound;
        [SerializeField] private Image multiplierBackground1;
        [SerializeField] private Image multiplierBackground2;
        [SerializeField] private Sprite multiplierBackgroundNormal;
        [SerializeField] private Sprite multiplierBackgroundGolden;
        [SerializeField] private Color multiplierTextColorNormal = Color.white;
        [SerializeField] private Color multiplierTextColorGolden = new Color32(0x13, 0x0F, 0x21, 0xFF);

        [Header("Legacy TMP Fallbacks (optional)")]
        [SerializeField] private TextMeshProUGUI targetLabel;
        [SerializeField] private TextMeshProUGUI marginLabel;

        [Header("Winnings Display")]
        [SerializeField] private TextMeshProUGUI cumulativeWinningsLabel;
        [SerializeField] private Button cashoutButton;
        [SerializeField] private TextMeshProUGUI cashoutButtonLabel;

        [Header("Result Panel Children")]
        [SerializeField] private RectTransform switchObject;
        [SerializeField] private GameObject gameOverObject;
        [SerializeField] private GameObject cashoutObject;
        [SerializeField] private TextMeshProUGUI winAmountLabel;
        [SerializeField] private TextMeshProUGUI finalMultiplierLabel;
        [SerializeField] private Button continueButton;

        [Header("Result Animation")]
        [SerializeField] private float switchSlideOutDuration = 0.4f;
        [SerializeField] private float switchSlideBackDuration = 0.6f;
        [SerializeField] private AnimationCurve slideOutCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [SerializeField] private AnimationCurve slideBackCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [Header("Balance Display")]
        [SerializeField] private TextMeshProUGUI balanceLabel;

        [Header("Navigation")]
        [SerializeField] private Button backButton;

        [Header("Colors")]
        [SerializeField] private Color winColor = new Color(0.2f, 0.8f, 0.2f);
        [SerializeField] private Color loseColor = new Color(0.8f, 0.2f, 0.2f);

        // State
        private PowerPumpPhase currentPhase;
        private PowerPumpGameManager gameManager;
        /// <summary>
        /// Round number whose golden jingle has already played. It is reset to -1 when invalid
        /// params arrive, so the same round number can play the jingle again in a later game.
        /// </summary>
        private int lastGoldenRevealRound = -1;
        /// <summary>
        /// Read both when ResultSequence starts and later when the content is revealed. Round wins
        /// leave it unchanged, so it keeps whatever the last cashout or fail set.
        /// </summary>
        private bool pendingResultIsCashout = false;
        /// <summary>
        /// Running result sequence. It is kept so that a new game over or a hidden result panel can
        /// stop it before it reveals stale content.
        /// </summary>
        private Coroutine resultAnimCoroutine;

        private void Awake()
        {
            // Listeners are added in Awake, before any Start, so buttons respond as soon as the
            // object is live. Awake runs only once, so they are not added twice.
            SetupButtonListeners();
        }

        private void Start()
        {
            // The popup is parented to the enclosing canvas so it draws over the whole UI. Without
            // a canvas it falls back to this object's transform.
            var canvas = GetComponentInParent<Canvas>();
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(
                lowBalancePopupPrefab,
                canvas != null ? canvas.transform : transform);
        }

        public void Initialize(PowerPumpGameManager manager)
        {
            // Must be called before players act. Every button callback and the ReadyToStart
            // winnings lookup use gameManager through null-conditional calls and do nothing
            // without it.
            gameManager = manager;
        }

        private void SetupButtonListeners()
        {
            if (playButton != null)
                playButton.onClick.AddListener(OnPlayButtonClicked);

            if (cashoutButton != null)
                cashoutButton.onClick.AddListener(OnCashoutButtonClicked);

            if (continueButton != null)
                continueButton.onClick.AddListener(OnNewGameButtonClicked);

            if (backButton != null)
                backButton.onClick.AddListener(OnBackButtonClicked);
        }

        public void SetPhase(PowerPumpPhase phase)
        {
            // The phase is stored before the UI changes because UpdateCumulativeWinnings and the
            // play button read it later to decide what is allowed.
            currentPhase = phase;

            // Phases not listed here only update currentPhase and leave the UI as it is.
            switch (phase)
            {
                case PowerPumpPhase.Betting:
                    ShowBettingPhase();
                    break;
                case PowerPumpPhase.ReadyToStart:
                    ShowReadyToStartPhase();
                    break;
                case PowerPumpPhase.Pumping:
                    ShowPumpingPhase();
                    break;
                case PowerPumpPhase.GameOver:
                    ShowGameOverPhase();
                    break;
            }
        }

        private void ShowBettingPhase()
        {
            // Betting shows the bet and game panels together and hides the result panel. Hiding it
            // also stops any result animation still running.
            SetPanelVisibility(true, true, false);

            if (betController != null)
                betController.SetControlsEnabled(true);

            UpdatePlayButton("PLAY", true);
            UpdateCashoutButton(false, 0);

            if (pumpDisplay != null)
                pumpDisplay.Reset();
        }

        private void ShowReadyToStartPhase()
        {
            SetPanelVisibility(true, true, false);

            // During ReadyToStart the bet is locked, but Play stays enabled so the manager can
            // start the next round.
            if (betController != null)
                betController.SetControlsEnabled(false);

            UpdatePlayButton("PLAY", true);

            long winnings = gameManager?.CumulativeWinnings ?? 0;
            // Cashout appears only once something has been won. For example, 0 winnings hide the
            // button and 500 show it.
            UpdateCashoutButton(winnings > 0, winnings);

            if (pumpDisplay != null)
                pumpDisplay.Reset();
        }

        private void ShowPumpingPhase()
        {
            // The same play button becomes STOP. OnPlayButtonClicked sends both phases to
            // gameManager.OnPlayButtonPressed.
            UpdatePlayButton("STOP", true);
            UpdateCashoutButton(false, 0);

            if (pumpDisplay != null)
                pumpDisplay.StartPumping();

            if (gasPumpVisuals != null)
                gasPumpVisuals.StartPumping();

            // This loop keeps playing until ShowRoundWin or ShowRoundFail calls StopPumpSound.
            if (AudioManager.Instance != null)
                AudioManager.Instance.PlayLoopingSFX("pump");
        }

        private void ShowGameOverPhase()
        {
            if (betController != null)
                betController.SetControlsEnabled(false);

            // Panels are not changed here; ResultSequence does it after its delay. Any earlier
            // sequence is stopped first so two sequences never move the switch at once.
            if (resultAnimCoroutine != null)
                StopCoroutine(resultAnimCoroutine);
            resultAnimCoroutine = StartCoroutine(ResultSequence());
        }

        // ==================== RESULT ANIMATION ====================

        private IEnumerator ResultSequence()
        {
            // Hide children until animation completes
            SetResultChildrenVisible(false);

            // Hold so the result panel doesn't overlap the field animation.
            // Cashout (instant release) skips the wait.
            if (!pendingResultIsCashout)
                yield return new WaitForSeconds(1f);

            // Show result panel with switch at origin, content behind covered.
            SetPanelVisibility(true, true, true);
            // The switch starts at its origin, where it covers the result content. The content was
            // hidden above and stays hidden until the slide-back.
            if (switchObject != null)
                switchObject.gameObject.SetActive(true);

            // Brief pause before slide-out.
            yield return new WaitForSeconds(0.6f);

            // Play the slide-out → slide-back animation
            yield return ResultSwitchAnimation();

            // The reference is cleared so SetPanelVisibility and ShowGameOverPhase do not try to
            // stop a coroutine that has already finished.
            resultAnimCoroutine = null;
        }

        /// <summary>
        /// The continue button is hidden with the result content. ResultSwitchAnimation shows it
        /// again only after the animation, so players cannot continue mid-animation.
        /// </summary>
        private void SetResultChildrenVisible(bool visible)
        {
            if (gameOverObject != null)
                gameOverObject.SetActive(visible);
            if (cashoutObject != null)
                cashoutObject.SetActive(visible);
            if (winAmountLabel != null)
                winAmountLabel.gameObject.SetActive(visible);
            if (finalMultiplierLabel != null)
                finalMultiplierLabel.gameObject.SetActive(visible);
            if (continueButton != null)
                continueButton.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Slides the switchObject to the right, then slides it
        /// back to reveal the result text underneath.
        /// </summary>
        private IEnumerator ResultSwitchAnimation()
        {
            // With no switch assigned, the result is revealed at once and the slide is skipped.
            if (switchObject == null)
            {
                RevealResultContent();
                if (continueButton != null)
                    continueButton.gameObject.SetActive(true);
                yield break;
            }

            Vector2 originPos = switchObject.anchoredPosition;

            // Right-hand destination (panel width − switch width).
            float offRightX = 523f - switchObject.sizeDelta.x;
            // The panel's sizeDelta equals its width only when its anchors do not stretch. With
            // stretched anchors, sizeDelta is the size difference from the parent instead. The 523
            // fallback is used only when the result panel has no RectTransform.
            var panelRT = resultPanel.GetComponent<RectTransform>();
            if (panelRT != null)
                offRightX = panelRT.sizeDelta.x - switchObject.sizeDelta.x;
            Vector2 rightPos = new Vector2(offRightX, originPos.y);

            PlaySound("short-bang");

            // Slide out to right
            float elapsed = 0f;
            // elapsed is the sum of frame times and t is clamped to 0..1, so a long frame cannot
            // push the switch past rightPos.
            while (elapsed < switchSlideOutDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / switchSlideOutDuration);
                float curveVal = slideOutCurve.Evaluate(t);
                switchObject.anchoredPosition = Vector2.Lerp(originPos, rightPos, curveVal);
                yield return null;
            }
            // Snaps to the exact end position, since the last frame may stop short of t = 1 on the
            // curve, for example if the curve's last key is below 1.
            switchObject.anchoredPosition = rightPos;

            yield return new WaitForSeconds(0.15f);

            PlaySound("short-bang");

            // Slide back to origin, revealing content underneath
            bool contentRevealed = false;
            elapsed = 0f;
            // Slides the switch back to the origin, revealing the result content partway through.
            while (elapsed < switchSlideBackDuration)
            {
                elapsed += Time.deltaTime;
                // With the default 0.6 second slide-back, t reaches 0.4 after about 0.24 seconds,
                // which is when the content appears.
                float t = Mathf.Clamp01(elapsed / switchSlideBackDuration);
                float curveVal = slideBackCurve.Evaluate(t);
                switchObject.anchoredPosition = Vector2.Lerp(rightPos, originPos, curveVal);

                // Reveal content once 40% of the slide-back has elapsed.
                if (!contentRevealed && t >= 0.4f)
                {
                    // The flag makes the reveal happen once, though t stays at or above 0.4 for
                    // every later frame.
                    contentRevealed = true;
                    RevealResultContent();
                }

                yield return null;
            }

            switchObject.anchoredPosition = originPos;

            // Covers a slide-back duration of zero or less: the loop never runs, so the content
            // would otherwise stay hidden.
            if (!contentRevealed)
                RevealResultContent();

            if (continueButton != null)
                continueButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Reveals only the relevant result panel (cashout vs game over).
        /// </summary>
        private void RevealResultContent()
        {
            // Only the winning content is shown for a cashout and only gameOverObject for a fail.
            // The continue button is handled by the caller.
            if (pendingResultIsCashout)
            {
                if (cashoutObject != null) cashoutObject.SetActive(true);
                if (winAmountLabel != null) winAmountLabel.gameObject.SetActive(true);
                if (finalMultiplierLabel != null) finalMultiplierLabel.gameObject.SetActive(true);
            }
            else
            {
                if (gameOverObject != null) gameOverObject.SetActive(true);
            }
        }

        private void SetPanelVisibility(bool betting, bool game, bool result)
        {
            if (bettingPanel != null) bettingPanel.SetActive(betting);
            if (gamePanel != null) gamePanel.SetActive(game);
            if (resultPanel != null)
            {
                resultPanel.SetActive(result);
                // Hiding the result panel cancels a running result sequence so it cannot
                // reactivate the panel or reveal content later.
                if (!result && resultAnimCoroutine != null)
                {
                    StopCoroutine(resultAnimCoroutine);
                    resultAnimCoroutine = null;
                }
            }
        }

        // ==================== PUBLIC UI UPDATES ====================

        public void UpdateRoundParams(RoundParams roundParams)
        {
            // Params without a positive target are treated as invalid and
            // shown as zero / placeholder values.
            bool hasValidParams = roundParams.Target > 0;

            // Invalid params show 0 on the rolling displays but a dash on the plain labels.
            if (textTargetDisplay != null)
                textTargetDisplay.SetValue(hasValidParams ? roundParams.Target : 0f);
            else if (targetDisplay != null)
                targetDisplay.SetValue(hasValidParams ? roundParams.Target : 0f);
            else if (targetLabel != null)
                targetLabel.text = hasValidParams ? roundParams.Target.ToString("F2") : "—";

            // The margin follows the same fallback order as the target. The plain label shows it
            // as ±value, for example MarginValue 0.5 becomes "±0.50".
            if (textMarginDisplay != null)
                textMarginDisplay.SetValue(hasValidParams ? roundParams.MarginValue : 0f);
            else if (marginDisplay != null)
                marginDisplay.SetValue(hasValidParams ? roundParams.MarginValue : 0f);
            else if (marginLabel != null)
                marginLabel.text = hasValidParams ? $"±{roundParams.MarginValue:F2}" : "—";

            if (roundLabel != null)
            {
                if (!hasValidParams)
                {
                    // A Target of 0 or less is treated as no round, for example before a game
                    // starts, and the label becomes "ROUND —".
                    roundLabel.text = "ROUND —";
                }
                else
                {
                    // Without a manager or config, every round is labelled as a normal round.
                    bool isFinalRound = gameManager != null
                                     && gameManager.Config != null
                                     && gameManager.Config.IsFinalRound(roundParams.Round);
                    roundLabel.text = isFinalRound
                        ? $"FINAL ROUND {roundParams.Round}"
                        : $"ROUND {roundParams.Round}";
                }
            }

            UpdateMultiplierDisplay(hasValidParams, roundParams);

            // The pump display's target is left unchanged for invalid params, unlike the text
            // displays, which drop to zero.
            if (pumpDisplay != null && hasValidParams)
                pumpDisplay.SetTarget(roundParams.Target, roundParams.MarginValue);
        }

        public void UpdateCumulativeWinnings(long winnings)
        {
            if (cumulativeWinningsLabel != null)
                cumulativeWinningsLabel.text = UtilitiesManager.FormatNumberCompact(winnings);

            // Cashout is offered only between rounds. During Betting, Pumping or GameOver any
            // winnings are shown but the button stays hidden.
            bool canCashout = winnings > 0 && currentPhase == PowerPumpPhase.ReadyToStart;
            UpdateCashoutButton(canCashout, winnings);
        }

        public void UpdateBalance(long balance)
        {
            if (balanceLabel != null)
                balanceLabel.text = UtilitiesManager.FormatNumberCompact(balance);
        }

        /// <summary>
        /// Stopping the loop and the pump display first freezes the shown value at result.PumpValue
        /// before the win effects play.
        /// </summary>
        public void ShowRoundWin(RoundWinResult result)
        {
            StopPumpSound();
            if (pumpDisplay != null)
            {
                pumpDisplay.StopPumping(result.PumpValue);
                pumpDisplay.Flash(winColor, 0.5f);
            }
            if (gasPumpVisuals != null)
                gasPumpVisuals.PlayWinEffect(2f);
            // Replaces the range with the exact multiplier won. The next UpdateRoundParams shows
            // the lower bound again if the new round has a valid range.
            ShowSingleMultiplier(result.RoundMultiplier);
            PlaySound("special-achievement1");
        }

        public void ShowRoundFail(RoundFailResult result)
        {
            StopPumpSound();
            if (pumpDisplay != null)
            {
                pumpDisplay.StopPumping(result.PumpValue);
                pumpDisplay.Flash(loseColor, 0.5f);
            }
            if (gasPumpVisuals != null)
                gasPumpVisuals.PlayLoseEffect(2f);
            // Marks the coming game-over sequence as a loss. That keeps the one-second hold and
            // reveals gameOverObject.
            pendingResultIsCashout = false;
        }

        public void ShowCashoutResult(CashoutResult result)
        {
            // Set here so the next SetPhase(GameOver) skips the one-second hold and reveals the
            // cashout content. The labels are filled now while they are still hidden.
            pendingResultIsCashout = true;

            if (winAmountLabel != null)
                winAmountLabel.text = UtilitiesManager.FormatNumberCompact(result.TotalPayout);

            if (finalMultiplierLabel != null)
            {
                // The shown multiplier is total payout over bet, rounded to a whole number. For
                // example 1000 / 200 shows "x5" and 750 / 200 = 3.75 shows "x4". With a bet of 0
                // the completed round count is shown instead.
                float avgMult = result.BetAmount > 0 ? (float)result.TotalPayout / result.BetAmount : (float)result.RoundsCompleted;
                finalMultiplierLabel.text = $"x{avgMult:F0}";
            }
        }

        public void ShowError(string message)
        {
            Utilities.Log.E($"[PowerPumpUI] Error: {message}");

            // A case-insensitive search, so "Insufficient balance" from OnPlayButtonClicked
            // counts. Any message containing that word is replaced by the fixed chips text.
            bool insufficientFunds = !string.IsNullOrEmpty(message) && message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0;
            // When the rebuy prompt reports that it was shown, no toast is added. Otherwise the
            // same case falls through to a general notification.
            if (insufficientFunds &&
                RebuyOfferPromptService.TryShowRebuyPrompt("powerpump", generalNotificationPrefab, "Not enough chips to cover that bet."))
            {
                return;
            }

            if (generalNotificationPrefab != null)
            {
                var canvas = GetComponentInParent<Canvas>();
                Transform parentForNotification = canvas != null ? canvas.transform : transform;
                GeneralNotificationController.ShowNotification(
                    generalNotificationPrefab,
                    parentForNotification,
                    insufficientFunds ? "Not enough chips to cover that bet." : message,
                    4f);
            }
        }

        // ==================== PRIVATE UI HELPERS ====================

        private void UpdatePlayButton(string text, bool interactable)
        {
            if (playButtonLabel != null)
                playButtonLabel.text = text;
            if (playButton != null)
                playButton.interactable = interactable;
        }

        private void UpdateCashoutButton(bool visible, long winnings)
        {
            if (cashoutButton != null)
                cashoutButton.gameObject.SetActive(visible);
            // The label is only written when the button is shown, so a hidden button keeps its
            // last text.
            if (cashoutButtonLabel != null && visible)
                cashoutButtonLabel.text = "CASH OUT";
        }

        // ==================== BUTTON CALLBACKS ====================

        private void OnPlayButtonClicked()
        {
            PlaySound("button-click-mk");

            switch (currentPhase)
            {
                case PowerPumpPhase.Betting:
                    // Without a bet controller the bet defaults to 200. The balance check here is
                    // made on the client before StartGame is called.
                    long bet = betController?.CurrentBet ?? 200L;
                    var playerData = PlayerDataManager.Instance;
                    // A missing PlayerDataManager reads as a balance of 0, so any positive bet is
                    // refused.
                    long balance = playerData?.Balance ?? 0;
                    if (bet > balance)
                    {
                        ShowError("Insufficient balance");
                        return;
                    }
                    gameManager?.StartGame(bet);
                    break;
                // Both phases go to the manager, which decides between starting a round and
                // stopping the pump. GameOver clicks are ignored.
                case PowerPumpPhase.ReadyToStart:
                case PowerPumpPhase.Pumping:
                    gameManager?.OnPlayButtonPressed();
                    break;
            }
        }

        private void OnCashoutButtonClicked()
        {
            PlaySound("win_pot");
            gameManager?.Cashout();
        }

        private void OnNewGameButtonClicked()
        {
            PlaySound("button-click-mk");
            // Only the manager is reset here. The UI changes when the manager calls SetPhase in
            // response.
            gameManager?.ResetGame();
        }

        private void OnBackButtonClicked()
        {
            PlaySound("button-click-mk");
            // The session is reported only when a scene controller is found. The scene change to
            // MainHub is requested either way.
            var sceneCtrl = UnityEngine.Object.FindObjectOfType<PowerPumpSceneController>();
            sceneCtrl?.TrackSessionEnded("normal_exit");
            SceneTransitionManager.Instance?.LoadScene("MainHub");
        }

        private void UpdateMultiplierDisplay(bool hasValidParams, RoundParams roundParams)
        {
            // Golden reveal — when this round IS golden, fire the jingle once
            // and swap to the gold background.
            bool isGolden = hasValidParams && roundParams.IsGolden;
            // The jingle plays once per golden round number. A repeat update for the same round
            // changes visuals only.
            if (isGolden && roundParams.Round != lastGoldenRevealRound)
            {
                lastGoldenRevealRound = roundParams.Round;
                PlaySound("special-achievement4");
            }
            else if (!hasValidParams)
            {
                // A non-golden valid round keeps the last golden number. Only invalid params clear
                // it.
                lastGoldenRevealRound = -1;
            }

            Sprite bgSprite = isGolden ? multiplierBackgroundGolden : multiplierBackgroundNormal;
            // A missing sprite leaves the current background in place rather than clearing it.
            if (multiplierBackground1 != null && bgSprite != null)
                multiplierBackground1.sprite = bgSprite;
            if (multiplierBackground2 != null && bgSprite != null)
                multiplierBackground2.sprite = bgSprite;

            Color textColor = isGolden ? multiplierTextColorGolden : multiplierTextColorNormal;
            if (multiplierLowerBound != null)
                multiplierLowerBound.color = textColor;
            if (multiplierUpperBound != null)
                multiplierUpperBound.color = textColor;

            // A valid range shows Min and Max, for example 1.5 and 3 become "1.50x" and "3.00x".
            // The lower label is reactivated in case ShowSingleMultiplier hid it earlier.
            if (hasValidParams && roundParams.MultiplierRange.IsValid)
            {
                if (multiplierLowerBound != null)
                {
                    multiplierLowerBound.gameObject.SetActive(true);
                    multiplierLowerBound.text = $"{roundParams.MultiplierRange.Min:F2}x";
                }
                if (multiplierUpperBound != null)
                    multiplierUpperBound.text = $"{roundParams.MultiplierRange.Max:F2}x";
            }
            else
            {
                // Final round: no range, show exact multiplier
                if (hasValidParams && gameManager?.Config != null)
                {
                    // Returning here skips the dash placeholders below, which are only for invalid
                    // params or a missing config.
                    float mult = gameManager.Config.GetRoundMultiplier(roundParams.Round);
                    ShowSingleMultiplier(mult);
                    return;
                }

                if (multiplierLowerBound != null)
                {
                    multiplierLowerBound.gameObject.SetActive(true);
                    multiplierLowerBound.text = "—";
                }
                if (multiplierUpperBound != null)
                    multiplierUpperBound.text = "—";
            }
        }

        private void ShowSingleMultiplier(float multiplier)
        {
            // One value is shown by hiding the lower label and writing into the upper one.
            if (multiplierLowerBound != null)
                multiplierLowerBound.gameObject.SetActive(false);
            if (multiplierUpperBound != null)
                multiplierUpperBound.text = $"{multiplier:F2}x";
        }

        // ==================== SOUND ====================

        private void PlaySound(string soundName)
        {
            // Sounds are skipped without error when there is no AudioManager, for example in a
            // scene loaded without one.
            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX(soundName);
        }

        private void StopPumpSound()
        {
            // Stops the looping sound started in ShowPumpingPhase.
            if (AudioManager.Instance != null)
                AudioManager.Instance.StopLoopingSFX();
        }

        // ==================== CHILD CONTROLLER ACCESS ====================

        public PowerPumpBetController BetController => betController;
        /// <summary>
        /// These expose the serialized child controllers as they are, so other code drives the same
        /// instances this controller uses.
        /// </summary>
        public PumpDisplayController PumpDisplay => pumpDisplay;
        public GasPumpVisualController GasPumpVisuals => gasPumpVisuals;
    }
}
