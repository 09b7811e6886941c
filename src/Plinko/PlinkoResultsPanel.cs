using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LorlaVo.Managers;
using LorlaVo.Plinko.API;
using TMPro;
using UnityEngine;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// End-of-round results: one line per validated ball, then the total win counts up. When the
    /// count and the hold are over, OnAnimationComplete fires so the balance can move.
    /// </summary>
    public class PlinkoResultsPanel : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private GameObject panelRoot;
        [SerializeField] private TMP_Text ballResultsLabel;
        [SerializeField] private TMP_Text totalWinLabel;

        [Header("Animation")]
        [SerializeField] private float countUpDuration = 0.8f;
        [SerializeField] private float holdDuration = 1.2f;

        private Coroutine showCoroutine;

        public event Action OnAnimationComplete;

        public void ShowResults(List<BallResult> results, long totalWin)
        {
            if (showCoroutine != null)
            {
                StopCoroutine(showCoroutine);
            }

            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }

            if (ballResultsLabel != null)
            {
                // Balls are listed in drop order, whatever order their validations arrived in.
                var ordered = new List<BallResult>(results);
                ordered.Sort((a, b) => a.BallIndex.CompareTo(b.BallIndex));

                var text = new StringBuilder();
                foreach (BallResult result in ordered)
                {
                    text.AppendLine($"BALL {result.BallIndex + 1}: x{result.Multiplier:0.##}  {UtilitiesManager.FormatNumberWithCommas(result.WinAmount)}");
                }
                ballResultsLabel.text = text.ToString();
            }

            showCoroutine = StartCoroutine(CountUpTotal(totalWin));
        }

        public void Hide()
        {
            if (showCoroutine != null)
            {
                StopCoroutine(showCoroutine);
                showCoroutine = null;
            }

            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        public void ClearResults()
        {
            if (ballResultsLabel != null)
            {
                ballResultsLabel.text = string.Empty;
            }

            if (totalWinLabel != null)
            {
                totalWinLabel.text = "0";
            }
        }

        private IEnumerator CountUpTotal(long totalWin)
        {
            float elapsed = 0f;
            while (elapsed < countUpDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / countUpDuration);
                SetTotalWin((long)(totalWin * t));
                yield return null;
            }

            // The count always ends on the exact total.
            SetTotalWin(totalWin);

            yield return new WaitForSeconds(holdDuration);

            showCoroutine = null;
            OnAnimationComplete?.Invoke();
        }

        private void SetTotalWin(long amount)
        {
            if (totalWinLabel != null)
            {
                totalWinLabel.text = UtilitiesManager.FormatNumberWithCommas(amount);
            }
        }
    }
}
