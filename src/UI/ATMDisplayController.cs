/*
 * Plays an animated ATM receipt for a chip and flash credit. DisplayTransaction stores the
 * starting balances and credits, resets the visuals to that state and restarts
 * TransactionSequence. That coroutine runs five steps split by pauses: it reveals the credit
 * amounts, counts credits down while balances count up, shows the info text, swaps the background
 * and plays the cash frames. The coroutine steps read the four stored amounts, and the two audio
 * sources are put on the binder's SFX channel while the component is enabled.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    public class ATMDisplayController : MonoBehaviour
    {
        [Header("Visual Elements")]
        [SerializeField] private Image atmBackground;
        [SerializeField] private Image cashAnimation;
        [SerializeField] private TextMeshProUGUI infoText;
        [SerializeField] private TextMeshProUGUI creditHeader;

        [Header("Balance Display")]
        [SerializeField] private TextMeshProUGUI chipBalanceText;
        [SerializeField] private TextMeshProUGUI flashBalanceText;

        [Header("Credit Display")]
        [SerializeField] private TextMeshProUGUI chipCreditText;
        [SerializeField] private TextMeshProUGUI flashCreditText;

        [Header("Textures")]
        [SerializeField] private Sprite atm1Texture;
        [SerializeField] private Sprite atm2Texture;
        [SerializeField] private Sprite[] cashTextures;

        [Header("Audio")]
        [SerializeField] private AudioSource cashSound;
        [SerializeField] private AudioSource transferSound;

        [Header("Timing Configuration")]
        [SerializeField] private float cashFrameDuration = 0.5f;
        [SerializeField] private float transferDuration = 2f;
        [SerializeField] private float pauseDuration = 0.5f;

        private readonly AudioChannelBinder audioBinder = new AudioChannelBinder();

        /// <summary>
        /// These four amounts are a snapshot of the arguments. Only DisplayTransaction writes them,
        /// and every later step of the sequence reads them.
        /// </summary>
        private long initialChipBalance;
        private long initialFlashBalance;
        private long chipCreditAmount;
        private long flashCreditAmount;

        /// <summary>
        /// Holds the running outer sequence so that a new DisplayTransaction or OnDestroy can stop
        /// it.
        /// </summary>
        private Coroutine transactionCoroutine;

        [Header("Events")]
        public UnityEvent OnTransactionCompleted = new UnityEvent();
        public UnityEvent OnInfoDisplayed = new UnityEvent();

        /// <summary>
        /// The sources are added and bound on each enable and unbound on disable, so the binder
        /// only holds them while the display is active.
        /// </summary>
        void OnEnable()
        {
            audioBinder.AddSource(cashSound, AudioChannelBinder.Channel.SFX);
            audioBinder.AddSource(transferSound, AudioChannelBinder.Channel.SFX);
            audioBinder.Bind();
        }

        void OnDisable()
        {
            audioBinder.Unbind();
        }

        public void DisplayTransaction(long currentChips, long currentFlash, long creditChips, long creditFlash)
        {
            initialChipBalance = currentChips;
            initialFlashBalance = currentFlash;
            chipCreditAmount = creditChips;
            flashCreditAmount = creditFlash;

            // The reset comes before the coroutine starts, so the initial balances show at once
            // and the credit texts, info text and cash image are hidden until their steps run.
            ResetDisplay();

            // Only one outer sequence may drive the texts at a time, so a call during a running
            // transaction stops it and starts over from the new amounts.
            if (transactionCoroutine != null)
            {
                StopCoroutine(transactionCoroutine);
            }

            transactionCoroutine = StartCoroutine(TransactionSequence());
        }
        
        private void ResetDisplay()
        {
            if (atmBackground != null && atm1Texture != null)
            {
                atmBackground.sprite = atm1Texture;
            }

            if (chipBalanceText != null)
            {
                chipBalanceText.text = UtilitiesManager.FormatNumber(initialChipBalance);
            }
            if (flashBalanceText != null)
            {
                flashBalanceText.text = UtilitiesManager.FormatNumber(initialFlashBalance);
            }

            // The credit texts are emptied and then hidden. ShowCredits later re-enables them and
            // writes the stored credit amounts.
            if (chipCreditText != null)
            {
                chipCreditText.text = "";
            }
            if (flashCreditText != null)
            {
                flashCreditText.text = "";
            }

            if (chipCreditText != null)
            {
                chipCreditText.gameObject.SetActive(false);
            }
            if (flashCreditText != null)
            {
                flashCreditText.gameObject.SetActive(false);
            }

            if (infoText != null)
            {
                infoText.gameObject.SetActive(false);
            }
            if (cashAnimation != null)
            {
                cashAnimation.gameObject.SetActive(false);
            }
        }
        
        private IEnumerator TransactionSequence()
        {
            yield return new WaitForSeconds(pauseDuration);

            ShowCredits();
            yield return new WaitForSeconds(pauseDuration);

            yield return StartCoroutine(AnimateCreditTransfer());
            yield return new WaitForSeconds(pauseDuration);

            if (infoText != null)
            {
                infoText.gameObject.SetActive(true);
                // Text that is already in the label is kept. The default message is only written
                // when the label is empty, and ResetDisplay never clears it.
                if (string.IsNullOrEmpty(infoText.text))
                {
                    infoText.text = "Your balance has been updated";
                }
            }
            else
            {
                Log.W("[ATMDisplay] InfoText is null - not assigned in Inspector!");
            }

            OnInfoDisplayed?.Invoke();
            yield return new WaitForSeconds(pauseDuration);

            // The swap needs both the image and the second sprite. If either is missing, the first
            // background stays.
            if (atmBackground != null && atm2Texture != null)
            {
                atmBackground.sprite = atm2Texture;
            }

            yield return StartCoroutine(AnimateCash());
            yield return new WaitForSeconds(pauseDuration);

            OnTransactionCompleted?.Invoke();
        }
        
        private IEnumerator AnimateCash()
        {
            // If any cash element is missing, the animation is skipped but the sequence still goes
            // on to OnTransactionCompleted.
            if (cashAnimation == null || cashTextures == null || cashTextures.Length == 0)
            {
                Log.W("[ATMDisplay] Cash animation elements missing");
                yield break;
            }

            cashAnimation.gameObject.SetActive(true);
            if (cashSound != null)
            {
                cashSound.Play();
            }

            foreach (Sprite cashFrame in cashTextures)
            {
                if (cashFrame != null)
                {
                    cashAnimation.sprite = cashFrame;
                }
                // The wait also runs for null frames, so a null entry keeps the previous sprite on
                // screen for one more frame duration.
                yield return new WaitForSeconds(cashFrameDuration);
            }
        }
        
        private void ShowCredits()
        {
            if (chipCreditText != null)
            {
                chipCreditText.gameObject.SetActive(true);
                chipCreditText.text = UtilitiesManager.FormatNumber(chipCreditAmount);
            }

            if (flashCreditText != null)
            {
                flashCreditText.gameObject.SetActive(true);
                flashCreditText.text = UtilitiesManager.FormatNumber(flashCreditAmount);
            }
        }
        
        private IEnumerator AnimateCreditTransfer()
        {
            if (transferSound != null)
            {
                transferSound.Play();
            }

            // The end values are computed once, before the loop, so every frame interpolates
            // toward the same targets.
            long chipFinalBalance = initialChipBalance + chipCreditAmount;
            long flashFinalBalance = initialFlashBalance + flashCreditAmount;

            float elapsedTime = 0f;
            // If transferDuration is zero or negative, the loop never runs and SetFinalValues
            // jumps straight to the end values.
            while (elapsedTime < transferDuration)
            {
                elapsedTime += Time.deltaTime;
                // The clamp stops the last frame, whose elapsed time passes the duration, from
                // overshooting the final numbers.
                float progress = Mathf.Clamp01(elapsedTime / transferDuration);

                UpdateChipValues(progress, chipFinalBalance);
                UpdateFlashValues(progress, flashFinalBalance);

                yield return null;
            }

            // Writes the exact end state, with credits shown as "0", whatever progress the last
            // frame reached.
            SetFinalValues(chipFinalBalance, flashFinalBalance);

            if (transferSound != null && transferSound.isPlaying)
            {
                transferSound.Stop();
            }
        }
        
        private void UpdateChipValues(float progress, long finalBalance)
        {
            if (chipCreditText != null)
            {
                // The remaining credit shrinks linearly. For example, a credit of 1000 at progress
                // 0.25 shows Round(750) = 750.
                long currentCreditAmount = (long)System.Math.Round(chipCreditAmount * (1d - progress));
                chipCreditText.text = UtilitiesManager.FormatNumber(currentCreditAmount);
            }

            if (chipBalanceText != null)
            {
                // The balance grows by the same share. For example, a start of 5000 with a credit
                // of 1000 at progress 0.25 shows 5000 + 1000 × 0.25 = 5250, so credit plus balance
                // stays 6000.
                long currentBalance = (long)System.Math.Round(initialChipBalance + (double)(finalBalance - initialChipBalance) * progress);
                chipBalanceText.text = UtilitiesManager.FormatNumber(currentBalance);
            }
        }
        
        private void UpdateFlashValues(float progress, long finalBalance)
        {
            if (flashCreditText != null)
            {
                long currentCreditAmount = (long)System.Math.Round(flashCreditAmount * (1d - progress));
                flashCreditText.text = UtilitiesManager.FormatNumber(currentCreditAmount);
            }

            if (flashBalanceText != null)
            {
                long currentBalance = (long)System.Math.Round(initialFlashBalance + (double)(finalBalance - initialFlashBalance) * progress);
                flashBalanceText.text = UtilitiesManager.FormatNumber(currentBalance);
            }
        }
        
        private void SetFinalValues(long chipFinalBalance, long flashFinalBalance)
        {
            if (chipCreditText != null)
            {
                chipCreditText.text = "0";
            }
            if (flashCreditText != null)
            {
                flashCreditText.text = "0";
            }

            if (chipBalanceText != null)
            {
                chipBalanceText.text = UtilitiesManager.FormatNumber(chipFinalBalance);
            }
            if (flashBalanceText != null)
            {
                flashBalanceText.text = UtilitiesManager.FormatNumber(flashFinalBalance);
            }
        }
        
        /// <summary>
        /// Stops the stored sequence and any playing sound when the object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (transactionCoroutine != null)
            {
                StopCoroutine(transactionCoroutine);
                transactionCoroutine = null;
            }

            if (cashSound != null && cashSound.isPlaying)
            {
                cashSound.Stop();
            }
            if (transferSound != null && transferSound.isPlaying)
            {
                transferSound.Stop();
            }
        }
    }
}
