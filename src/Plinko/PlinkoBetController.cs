/*
 * Lets the player choose a bet amount and a ball count with plus and minus buttons, shows the
 * balance, and animates balance changes. Initialize must run first: it reads the limits from the
 * board config, sets the bet to minBet and the ball count to minBalls, wires the buttons and draws
 * the labels. A tap runs the button's onClick handler. Holding a button starts a coroutine that,
 * after a delay, keeps calling the same handler through an action key until pointer up or exit.
 * Any step that changes a value raises OnBetChanged or OnBallCountChanged, and controlsEnabled
 * gates every handler.
 */
using System;
using System.Collections;
using DG.Tweening;
using LorlaVo.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaVo.Plinko
{
    public class PlinkoBetController : MonoBehaviour
    {
        [Header("Bet Controls")]
        [SerializeField] private Button betMinusButton;
        [SerializeField] private Button betPlusButton;
        [SerializeField] private TMP_Text betValueLabel;

        [Header("Long Press Settings")]
        [SerializeField] private float longPressInitialDelay = 0.5f;
        [SerializeField] private float longPressRepeatDelay = 0.1f;

        [Header("Ball Count Controls")]
        [SerializeField] private Button ballMinusButton;
        [SerializeField] private Button ballPlusButton;
        [SerializeField] private TMP_Text ballCountLabel;

        [Header("Balance Display")]
        [SerializeField] private TMP_Text balanceLabel;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip tickSound;

        [Header("Balance Animation")]
        [SerializeField] private float balanceCountDuration = 0.8f;
        /// <summary>
        /// The label goes back to this colour after the win or lose flash at the end of
        /// AnimateBalanceUpdate.
        /// </summary>
        [SerializeField] private Color balanceDefaultColor = new Color(1f, 0.996f, 0.937f);
        [SerializeField] private Color balanceWinColor = new Color(0.024f, 0.631f, 0.482f);
        [SerializeField] private Color balanceLoseColor = new Color(0.937f, 0.345f, 0.31f);

        private PlinkoBoardConfig config;
        /// <summary>
        /// The bet handlers keep this between config.minBet and config.maxBet, and the ball
        /// handlers keep the count between minBalls and maxBalls.
        /// </summary>
        private long currentBet;
        private int currentBallCount = 1;
        private long playerBalance;
        private bool controlsEnabled = true;

        // Audio channel binder
        private readonly AudioChannelBinder audioBinder = new AudioChannelBinder();

        // Long press handling
        private Coroutine longPressCoroutine;
        /// <summary>
        /// Holds one of the four keys matched in ExecuteLongPressAction while a button is held, and
        /// null otherwise.
        /// </summary>
        private string currentLongPressAction;

        // Balance animation
        private Coroutine balanceAnimationCoroutine;

        // Events
        public event Action<long> OnBetChanged;
        public event Action<int> OnBallCountChanged;

        // Separate properties for bet and ball count
        public long CurrentBet => currentBet;
        public int CurrentBallCount => currentBallCount;

        private void OnEnable()
        {
            // Register audio source with SFX channel
            AudioChannelBinder.Channel channel = AudioChannelBinder.Channel.SFX;

            audioBinder.AddSource(audioSource, channel, 1f);

            // Bind to audio channels
            audioBinder.Bind();
        }

        private void OnDisable()
        {
            audioBinder.Unbind();
        }

        public void Initialize(PlinkoBoardConfig boardConfig, long balance)
        {
            config = boardConfig;
            playerBalance = balance;
            // Every Initialize resets the bet and ball count to the config minimums, so earlier
            // choices are discarded.
            currentBet = config.minBet;
            currentBallCount = config.minBalls;

            SetupButtonListeners();
            UpdateBetDisplay();
            UpdateBallCountDisplay();
            UpdateBalanceDisplay();
        }

        /// <summary>
        /// Redraws the label at once with no count animation; AnimateBalanceUpdate is the animated
        /// path.
        /// </summary>
        public void UpdateBalance(long newBalance)
        {
            playerBalance = newBalance;
            UpdateBalanceDisplay();
        }

        public void SetControlsEnabled(bool enabled)
        {
            // Each press handler and StartLongPress checks this flag, so disabled controls ignore
            // both taps and new holds.
            controlsEnabled = enabled;

            if (betMinusButton != null)
                betMinusButton.interactable = enabled;
            if (betPlusButton != null)
                betPlusButton.interactable = enabled;
            if (ballMinusButton != null)
                ballMinusButton.interactable = enabled;
            if (ballPlusButton != null)
                ballPlusButton.interactable = enabled;

            // Ends any hold already running so its coroutine stops instead of repeating handlers
            // that would now return early.
            StopLongPress();
        }

        /// <summary>
        /// Each button gets a tap listener and pointer triggers tagged with an action key, and
        /// ExecuteLongPressAction maps that key back to the same handler.
        /// </summary>
        private void SetupButtonListeners()
        {
            if (betMinusButton != null)
            {
                betMinusButton.onClick.AddListener(OnBetMinusPressed);
                AddLongPressHandlers(betMinusButton.gameObject, "bet_minus");
            }

            if (betPlusButton != null)
            {
                betPlusButton.onClick.AddListener(OnBetPlusPressed);
                AddLongPressHandlers(betPlusButton.gameObject, "bet_plus");
            }

            if (ballMinusButton != null)
            {
                ballMinusButton.onClick.AddListener(OnBallMinusPressed);
                AddLongPressHandlers(ballMinusButton.gameObject, "ball_minus");
            }

            if (ballPlusButton != null)
            {
                ballPlusButton.onClick.AddListener(OnBallPlusPressed);
                AddLongPressHandlers(ballPlusButton.gameObject, "ball_plus");
            }
        }

        private void AddLongPressHandlers(GameObject buttonObj, string action)
        {
            // An existing EventTrigger is reused but its entries are cleared first, so a repeat
            // call replaces the pointer handlers instead of stacking them.
            EventTrigger trigger = buttonObj.GetComponent<EventTrigger>();
            if (trigger == null)
                trigger = buttonObj.AddComponent<EventTrigger>();
            else
                trigger.triggers.Clear();

            // Pointer Down
            EventTrigger.Entry pointerDown = new EventTrigger.Entry();
            pointerDown.eventID = EventTriggerType.PointerDown;
            pointerDown.callback.AddListener((data) =>
            {
                StartLongPress(action);
            });
            trigger.triggers.Add(pointerDown);

            // Pointer Up
            EventTrigger.Entry pointerUp = new EventTrigger.Entry();
            pointerUp.eventID = EventTriggerType.PointerUp;
            pointerUp.callback.AddListener((data) =>
            {
                StopLongPress();
            });
            trigger.triggers.Add(pointerUp);

            // Pointer Exit (in case finger slides off button)
            EventTrigger.Entry pointerExit = new EventTrigger.Entry();
            // Sliding a finger off the button also ends the hold, so repeats don't continue after
            // the pointer leaves the button.
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener((data) =>
            {
                StopLongPress();
            });
            trigger.triggers.Add(pointerExit);
        }

        private void OnBetMinusPressed()
        {
            if (!controlsEnabled) return;

            PlayTickSound();

            // The step is taken from the bet before subtracting, so going down across a band edge
            // uses the higher band's step: 2000 minus 1000 gives 1000, then 1000 minus 100 gives
            // 900.
            long increment = GetBetIncrement(currentBet);

            long newBet = currentBet - increment;

            // Clamp to min bet
            newBet = System.Math.Max(newBet, (long)config.minBet);

            // Only a real change redraws the label and raises OnBetChanged. At minBet the clamp
            // leaves the value unchanged, so nothing fires, though the tick has already played.
            if (newBet != currentBet)
            {
                currentBet = newBet;
                UpdateBetDisplay();
                OnBetChanged?.Invoke(currentBet);
            }
        }

        private void OnBetPlusPressed()
        {
            if (!controlsEnabled) return;

            PlayTickSound();

            long increment = GetBetIncrement(currentBet);

            long newBet = currentBet + increment;

            // Clamp to max bet
            newBet = System.Math.Min(newBet, (long)config.maxBet);

            // The minBet check rejects the result if maxBet is set below minBet, because the clamp
            // would otherwise push the bet under the minimum.
            if (newBet != currentBet && newBet >= config.minBet)
            {
                currentBet = newBet;
                UpdateBetDisplay();
                OnBetChanged?.Invoke(currentBet);
            }
        }

        /// <summary>
        /// Picks the step by band. For example, starting from 400, the plus button gives 450, then
        /// 500, then 600, because 500 falls into the 100 band.
        /// </summary>
        private long GetBetIncrement(long currentAmount)
        {
            // Piecewise function dynamically adapts to current bet value
            if (currentAmount < 500) return 50;       // 100 → 150
            if (currentAmount < 2000) return 100;     // 1000 → 1100
            if (currentAmount < 10000) return 1000;   // 2000 → 3000
            if (currentAmount < 100000) return 10000; // 10000 → 20000
            if (currentAmount < 10000000) return 100000; // 100000 → 200000
            return 10000000;                          // 10000000 → 20000000
        }

        private void OnBallMinusPressed()
        {
            if (!controlsEnabled) return;

            // Unlike the bet buttons, the ball buttons play the tick only when the count actually
            // moves.
            if (currentBallCount > config.minBalls)
            {
                PlayTickSound();
                currentBallCount--;
                UpdateBallCountDisplay();
                OnBallCountChanged?.Invoke(currentBallCount);
            }
        }

        private void OnBallPlusPressed()
        {
            if (!controlsEnabled) return;

            if (currentBallCount < config.maxBalls)
            {
                PlayTickSound();
                currentBallCount++;
                UpdateBallCountDisplay();
                OnBallCountChanged?.Invoke(currentBallCount);
            }
        }

        /// <summary>
        /// Each pointer down stores a new coroutine, which StopLongPress ends on pointer up or
        /// exit.
        /// </summary>
        private void StartLongPress(string action)
        {
            if (!controlsEnabled) return;

            currentLongPressAction = action;
            longPressCoroutine = StartCoroutine(LongPressCoroutine());
        }

        private void StopLongPress()
        {
            if (longPressCoroutine != null)
            {
                StopCoroutine(longPressCoroutine);
                longPressCoroutine = null;
            }
            currentLongPressAction = null;
        }

        /// <summary>
        /// With the default delays, a one-second hold gives about six repeats: the first at 0.5 s
        /// and then one every 0.1 s. The loop only ends through StopCoroutine.
        /// </summary>
        private IEnumerator LongPressCoroutine()
        {
            // Initial delay
            yield return new WaitForSeconds(longPressInitialDelay);

            // Repeat action
            while (true)
            {
                ExecuteLongPressAction();
                yield return new WaitForSeconds(longPressRepeatDelay);
            }
        }

        private void ExecuteLongPressAction()
        {
            // A null key, left after StopLongPress clears it, matches no case and does nothing.
            switch (currentLongPressAction)
            {
                case "bet_minus":
                    OnBetMinusPressed();
                    break;
                case "bet_plus":
                    OnBetPlusPressed();
                    break;
                case "ball_minus":
                    OnBallMinusPressed();
                    break;
                case "ball_plus":
                    OnBallPlusPressed();
                    break;
            }
        }

        private void UpdateBetDisplay()
        {
            if (betValueLabel != null)
            {
                betValueLabel.text = FormatNumber(currentBet);
            }
        }

        private void UpdateBallCountDisplay()
        {
          if (ballCountLabel != null)
          {
              ballCountLabel.text = UtilitiesManager.FormatNumber(currentBallCount, 4);
          }
        }

        private void UpdateBalanceDisplay()
        {
            if (balanceLabel != null)
            {
                balanceLabel.text = FormatNumber(playerBalance);
            }
        }

        private string FormatNumber(long number)
        {
            return UtilitiesManager.FormatNumber(number, 4);
        }

        private void PlayTickSound()
        {
            if (audioSource != null && tickSound != null)
            {
                audioSource.PlayOneShot(tickSound);
            }
        }

        /// <summary>
        /// Stops any running count and the label's tweens, so the new animation starts from
        /// oldBalance instead of running alongside the previous one.
        /// </summary>
        public void AnimateBalanceUpdate(long oldBalance, long newBalance)
        {
            if (balanceLabel == null)
            {
                return;
            }

            if (balanceAnimationCoroutine != null)
            {
                StopCoroutine(balanceAnimationCoroutine);
            }

            // Passing false kills the tweens without completing them, so a half-finished colour
            // fade stays where it is until the new flash replaces it.
            balanceLabel.DOKill(false);

            balanceAnimationCoroutine = StartCoroutine(AnimateBalanceCoroutine(oldBalance, newBalance));
        }

        private IEnumerator AnimateBalanceCoroutine(long oldBalance, long newBalance)
        {
            float elapsed = 0f;
            // Equal balances count as not a win, so they flash the lose colour.
            bool isWin = newBalance - oldBalance > 0;

            // Flash color
            if (balanceLabel != null)
            {
                Color flashColor = isWin ? balanceWinColor : balanceLoseColor;
                balanceLabel.DOColor(flashColor, 0.1f)
                    .SetLink(gameObject);
            }

            // Count up animation
            while (elapsed < balanceCountDuration)
            {
                elapsed += Time.deltaTime;
                // A cubic ease-out maps time to progress: at half the duration t goes from 0.5 to
                // 0.875, so a change from 1000 to 2000 shows 1875.
                float t = elapsed / balanceCountDuration;

                // Ease out cubic
                t = 1f - Mathf.Pow(1f - t, 3f);

                // The value is interpolated in double and then rounded, so small changes still
                // show whole intermediate steps instead of being truncated.
                long displayValue = (long)System.Math.Round(oldBalance + (double)(newBalance - oldBalance) * t);

                if (balanceLabel != null)
                {
                    balanceLabel.text = UtilitiesManager.FormatNumber(displayValue, 4);
                }

                yield return null;
            }

            // Ensure final value is correct
            if (balanceLabel != null)
            {
                // Writes the exact newBalance after the loop, because the last eased frame need
                // not land on it.
                balanceLabel.text = UtilitiesManager.FormatNumber(newBalance, 4);

                // Flash scale
                balanceLabel.rectTransform.DOPunchScale(Vector3.one * 0.15f, 0.2f, 5, 1f)
                    .SetLink(gameObject);

                // Reset color to default
                yield return new WaitForSeconds(0.5f);

                // Checked again after the half-second wait because the label may have been
                // destroyed in the meantime.
                if (balanceLabel != null)

                {
                    balanceLabel.DOColor(balanceDefaultColor, 0.3f)
                        .SetLink(gameObject);
                }
            }

            // An animation that a new AnimateBalanceUpdate or OnDestroy stops early never reaches
            // this line, so playerBalance keeps its earlier value.
            playerBalance = newBalance;
            balanceAnimationCoroutine = null;
        }

        /// <summary>
        /// Stops the hold, the label's tweens and any balance animation when the component is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            StopLongPress();

            if (balanceLabel != null)
            {
                balanceLabel.DOKill(false);
            }

            if (balanceAnimationCoroutine != null)
            {
                StopCoroutine(balanceAnimationCoroutine);
                balanceAnimationCoroutine = null;
            }
        }
    }
}
