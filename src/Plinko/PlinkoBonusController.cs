using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// The bonus cart: fills with bonus progress, empties on reset, and offers the start-bonus
    /// button once the bonus is ready. Every fill change animates over CartAnimationDuration.
    /// </summary>
    public class PlinkoBonusController : MonoBehaviour
    {
        [Header("Cart")]
        [SerializeField] private Image cartFillImage;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField] private float cartAnimationDuration = 0.5f;

        [Header("Start Bonus")]
        [SerializeField] private Button startBonusButton;

        private int maxProgress = 1;
        private int currentProgress;
        private Coroutine fillCoroutine;

        public event Action OnStartBonusPressed;

        public float CartAnimationDuration => cartAnimationDuration;

        public void Initialize(int max)
        {
            maxProgress = Mathf.Max(1, max);
            currentProgress = 0;

            if (startBonusButton != null)
            {
                startBonusButton.onClick.RemoveListener(HandleStartBonusClicked);
                startBonusButton.onClick.AddListener(HandleStartBonusClicked);
            }

            ShowStartBonusButton(false);
            SetFillImmediate(0f);
            UpdateProgressLabel();
        }

        public void SetProgress(int current, int max)
        {
            maxProgress = Mathf.Max(1, max);
            currentProgress = Mathf.Clamp(current, 0, maxProgress);
            UpdateProgressLabel();
            AnimateFill((float)currentProgress / maxProgress);
        }

        /// <summary>
        /// Empties the cart; the emptying takes CartAnimationDuration.
        /// </summary>
        public void ResetProgress()
        {
            currentProgress = 0;
            UpdateProgressLabel();
            AnimateFill(0f);
        }

        public void ShowStartBonusButton(bool show)
        {
            if (startBonusButton != null)
            {
                startBonusButton.gameObject.SetActive(show);
                startBonusButton.interactable = show;
            }
        }

        private void HandleStartBonusClicked()
        {
            OnStartBonusPressed?.Invoke();
        }

        private void UpdateProgressLabel()
        {
            if (progressLabel != null)
            {
                progressLabel.text = $"{currentProgress}/{maxProgress}";
            }
        }

        private void AnimateFill(float target)
        {
            if (cartFillImage == null)
            {
                return;
            }

            if (fillCoroutine != null)
            {
                StopCoroutine(fillCoroutine);
            }
            fillCoroutine = StartCoroutine(FillTo(target));
        }

        private IEnumerator FillTo(float target)
        {
            float start = cartFillImage.fillAmount;
            float elapsed = 0f;
            while (elapsed < cartAnimationDuration)
            {
                elapsed += Time.deltaTime;
                cartFillImage.fillAmount = Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / cartAnimationDuration));
                yield return null;
            }

            cartFillImage.fillAmount = target;
            fillCoroutine = null;
        }

        private void SetFillImmediate(float value)
        {
            if (fillCoroutine != null)
            {
                StopCoroutine(fillCoroutine);
                fillCoroutine = null;
            }

            if (cartFillImage != null)
            {
                cartFillImage.fillAmount = value;
            }
        }
    }
}
