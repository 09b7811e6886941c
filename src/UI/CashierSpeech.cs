using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// The purchase scene cashier's speech bubble. Each Show call picks a random line for the
    /// moment (free chips, purchase success or failure, pack opened, not enough gems) and pops the
    /// bubbles in: Phase1, 0.15s, Phase2, 0.15s, the main bubble, each scaling 0 to 1 over 0.2s.
    /// The bubble hides itself after displaySeconds; a new line replaces the one showing.
    /// </summary>
    public class CashierSpeech : MonoBehaviour
    {
        [Header("Bubble")]
        [SerializeField] private GameObject speechBubblePhase1;
        [SerializeField] private GameObject speechBubblePhase2;
        [SerializeField] private GameObject speechBubble;
        [SerializeField] private TMP_Text speechText;
        [SerializeField] private float displaySeconds = 4f;

        [Header("Lines")]
        [SerializeField] private string[] freeChipsLines = { "On the house. Come back tomorrow!" };
        [SerializeField] private string[] purchaseSuccessLines = { "Pleasure doing business!" };
        [SerializeField] private string[] bonusPurchaseSuccessLines = { "Nice pick - that one comes with a bonus!" };
        [SerializeField] private string[] purchaseFailedLines = { "Hmm, that didn't go through. Try again?" };
        [SerializeField] private string[] packOpenedLines = { "Let's see what's inside!" };
        [SerializeField] private string[] notEnoughGemsLines = { "You'll need a few more gems for that one." };

        private Coroutine speechRoutine;

        private void Awake()
        {
            HideBubbles();
        }

        private void OnDisable()
        {
            speechRoutine = null;
            HideBubbles();
        }

        public void ShowFreeChipsMessage()
        {
            Say(freeChipsLines);
        }

        public void ShowPurchaseSuccessMessage(bool isBonus)
        {
            Say(isBonus ? bonusPurchaseSuccessLines : purchaseSuccessLines);
        }

        public void ShowPurchaseFailedMessage()
        {
            Say(purchaseFailedLines);
        }

        public void ShowPackOpenedMessage()
        {
            Say(packOpenedLines);
        }

        public void ShowNotEnoughGemsMessage()
        {
            Say(notEnoughGemsLines);
        }

        private void Say(string[] lines)
        {
            // An empty pool or a missing label leaves the bubble as it is.
            if (lines == null || lines.Length == 0 || speechText == null || !isActiveAndEnabled)
            {
                return;
            }

            if (speechRoutine != null)
            {
                StopCoroutine(speechRoutine);
            }
            HideBubbles();
            speechText.text = lines[Random.Range(0, lines.Length)];
            speechRoutine = StartCoroutine(SpeechRoutine());
        }

        private IEnumerator SpeechRoutine()
        {
            var wait = new WaitForSeconds(0.15f);
            foreach (GameObject bubble in new[] { speechBubblePhase1, speechBubblePhase2, speechBubble })
            {
                if (bubble == null) continue;
                bubble.SetActive(true);
                bubble.transform.localScale = Vector3.zero;
                bubble.transform.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack).SetLink(bubble);
                yield return wait;
            }

            yield return new WaitForSeconds(displaySeconds);
            speechRoutine = null;
            HideBubbles();
        }

        private void HideBubbles()
        {
            foreach (GameObject bubble in new[] { speechBubblePhase1, speechBubblePhase2, speechBubble })
            {
                if (bubble == null) continue;
                bubble.transform.DOKill();
                bubble.SetActive(false);
            }
        }
    }
}
