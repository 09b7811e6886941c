/*
 * Holds a stake amount for the PowerPump screen and lets the player raise or lower it with plus
 * and minus buttons, by single taps or by holding a button down. A step size that grows with the
 * amount, together with the configured limits, decides each new value. Every accepted change
 * refreshes the label and raises OnBetChanged for listeners. The player's balance is kept from the
 * event bus, from the player data manager or from callers, and only SetBet uses it as an upper
 * limit. Initialize may run after Start, and it replaces the serialized limits and puts the stake
 * back to the minimum.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.PowerPump
{
    public class PowerPumpBetController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Button betPlusButton;
        [SerializeField] private Button betMinusButton;
        [SerializeField] private TextMeshProUGUI betAmountLabel;
        
        [Header("Configuration")]
        [SerializeField] private int minBet = 50;
        [SerializeField] private int maxBet = 100000;
        [SerializeField] private int betIncrement = 50;
        
        [Header("Long Press Settings")]
        [SerializeField] private float longPressInitialDelay = 0.5f;
        [SerializeField] private float longPressRepeatDelay = 0.1f;
        
        /// <summary>
        /// Kept as long so that callers and balances beyond int range fit, while the limits stay
        /// int.
        /// </summary>
        private long currentBet;
        private long playerBalance;
        private Coroutine longPressCoroutine;
        /// <summary>
        /// Key read by ExecuteLongPressAction on each repeat; null means no hold is active.
        /// </summary>
        private string currentLongPressAction;
        /// <summary>
        /// Checked by the press handlers themselves, so that repeats from a held button stop even
        /// though the pointer trigger entries ignore Button.interactable.
        /// </summary>
        private bool controlsEnabled = true;
        
        public event Action<long> OnBetChanged;
        
        public long CurrentBet => currentBet;
        public int MinBet => minBet;
        
        private void Awake()
        {
            // Starts at the minimum so the label has a valid value before Start or Initialize
            // runs.
            currentBet = minBet;
        }
        
        private void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
            }
        }
        
        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
            }
            
            // Clears the hold state so a repeat does not resume when the object is enabled again.
            StopLongPress();
        }
        
        private void Start()
        {
            SetupButtons();
            UpdateBetDisplay();
            
            // Get initial balance
            if (PlayerDataManager.Instance != null)
            {
                playerBalance = PlayerDataManager.Instance.Balance;
            }
        }
        
        /// <summary>
        /// Rewires the buttons and resets the stake to the new minimum, so any earlier selection is
        /// lost.
        /// </summary>
        public void Initialize(PowerPumpConfig config, long balance)
        {
            minBet = config.MinBet;
            maxBet = config.MaxBet;
            betIncrement = config.BetIncrement;
            longPressInitialDelay = config.LongPressInitialDelay;
            longPressRepeatDelay = config.LongPressRepeatDelay;
            playerBalance = balance;
            
            currentBet = minBet;
            SetupButtons();
            UpdateBetDisplay();
        }
        
        public void UpdateBalance(long newBalance)
        {
            playerBalance = newBalance;
        }
        
        private void SetupButtons()
        {
            if (betPlusButton != null)
            {
                // Clearing first keeps a second call (Start, then Initialize) from stacking
                // duplicate listeners, which would step twice per click.
                betPlusButton.onClick.RemoveAllListeners();
                betPlusButton.onClick.AddListener(OnBetPlusPressed);
                AddLongPressHandlers(betPlusButton.gameObject, "bet_plus");
            }
            
            if (betMinusButton != null)
            {
                betMinusButton.onClick.RemoveAllListeners();
                betMinusButton.onClick.AddListener(OnBetMinusPressed);
                AddLongPressHandlers(betMinusButton.gameObject, "bet_minus");
            }
        }
        
        private void AddLongPressHandlers(GameObject buttonObj, string action)
        {
            var trigger = buttonObj.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = buttonObj.AddComponent<EventTrigger>();
            }
            
            // Clear existing triggers
            trigger.triggers.Clear();
            
            // Pointer down
            var pointerDown = new EventTrigger.Entry();
            pointerDown.eventID = EventTriggerType.PointerDown;
            pointerDown.callback.AddListener((data) => StartLongPress(action));
            trigger.triggers.Add(pointerDown);
            
            // Pointer up
            var pointerUp = new EventTrigger.Entry();
            pointerUp.eventID = EventTriggerType.PointerUp;
            pointerUp.callback.AddListener((data) => StopLongPress());
            trigger.triggers.Add(pointerUp);
            
            // Pointer exit
            var pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            // Dragging off the button ends the hold, just as releasing does.
            pointerExit.callback.AddListener((data) => StopLongPress());
            trigger.triggers.Add(pointerExit);
        }
        
        private void StartLongPress(string action)
        {
            if (!controlsEnabled) return;
            
            currentLongPressAction = action;
            // The tap itself comes through onClick on release, and the coroutine only starts
            // stepping after the initial delay, so a short tap steps exactly once.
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
        /// Runs until StopLongPress or disabling stops it. With the defaults, a hold of 1.0s gives
        /// steps at 0.5s, 0.6s, … 1.0s.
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
            switch (currentLongPressAction)
            {
                case "bet_plus":
                    OnBetPlusPressed();
                    break;
                case "bet_minus":
                    OnBetMinusPressed();
                    break;
            }
        }
        
        private void OnBetMinusPressed()
        {
            if (!controlsEnabled) return;
            
            // Plays even when the stake is already at a limit and nothing changes.
            PlayTickSound();
            
            // Calculate decrement based on current bet value
            int decrement = GetBetIncrement(currentBet);
            long newBet = currentBet - decrement;
            // Only the minimum is enforced here, and balance is not checked.
            newBet = Math.Max(newBet, minBet);
            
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
            
            // Calculate increment based on current bet value
            int increment = GetBetIncrement(currentBet);
            long newBet = currentBet + increment;
            // Caps at maxBet only. Unlike SetBet, the player's balance is not consulted.
            newBet = Math.Min(newBet, maxBet);
            
            // The equality check suppresses events at the cap. Example: 100000 + 50000 is clamped
            // back to 100000, so nothing fires.
            if (newBet != currentBet && newBet >= minBet)
            {
                currentBet = newBet;
                UpdateBetDisplay();
                OnBetChanged?.Invoke(currentBet);
            }
        }
        
        /// <summary>
        /// Fixed tiers chosen by the amount. Each bound is exclusive, so 1000 falls in the 500-step
        /// tier.
        /// </summary>
        private int GetBetIncrement(long amount)
        {
            if (amount < 1000) return 50;           // 0-1k: increment by 50
            else if (amount < 5000) return 500;     // 1k-5k: increment by 500
            else if (amount < 20000) return 1000;   // 5k-20k: increment by 1k
            else if (amount < 100000) return 5000;  // 20k-100k: increment by 5k
            else if (amount < 1000000) return 50000; // 100k-1M: increment by 50k
            else return 100000;  // 1M+: increment by 100k
        }
        
        private void UpdateBetDisplay()
        {
            if (betAmountLabel != null)
            {
                // Shown in compact form, as formatted by UtilitiesManager.
                betAmountLabel.text = UtilitiesManager.FormatNumberCompact(currentBet);
            }
        }
        
        private void PlayTickSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("short-tick");
            }
        }
        
        private void HandleBalanceUpdated(long newBalance)
        {
            UpdateBalance(newBalance);
        }
        
        /// <summary>
        /// Disables both the button visuals and the press logic. A hold already running keeps its
        /// coroutine, but each step returns early.
        /// </summary>
        public void SetControlsEnabled(bool enabled)
        {
            controlsEnabled = enabled;
            if (betPlusButton != null)
                betPlusButton.interactable = enabled;
            if (betMinusButton != null)
                betMinusButton.interactable = enabled;
        }
        
        public void ResetBet()
        {
            // Skips the balance clamp and always raises the event, even when the value is
            // unchanged.
            currentBet = minBet;
            UpdateBetDisplay();
            OnBetChanged?.Invoke(currentBet);
        }
        
        public void SetBet(long amount)
        {
            // The upper bound is the smaller of balance and maxBet, but never less than minBet, so
            // Clamp always has min ≤ max. Example: with balance 300, SetBet(1000) gives 300. With
            // balance 20 the bound is 50, so the result is 50.
            long maxAllowedBet = Math.Min(playerBalance, maxBet);
            maxAllowedBet = Math.Max(maxAllowedBet, minBet);
            currentBet = System.Math.Clamp(amount, minBet, maxAllowedBet);
            UpdateBetDisplay();
            OnBetChanged?.Invoke(currentBet);
        }
    }
}
