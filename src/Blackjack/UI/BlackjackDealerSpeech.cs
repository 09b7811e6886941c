/*
 * Shows the dealer's speech bubble with a randomly chosen line from one of several serialized
 * message pools. Public entry points pick a pool, ShowRandomMessage picks one entry, and
 * ShowMessage starts ShowSpeechCoroutine, which fades and scales the bubble in, holds it, then
 * fades and scales it out before deactivating the container. At most one speech coroutine is
 * tracked at a time in currentSpeechCoroutine, so a new message cuts off the previous one.
 * ShowRoundSummary turns a list of hand outcomes and the round's net chip change into a single
 * pool choice using a fixed priority order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using DG.Tweening;
using LorlaVo.Blackjack.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Handles dealer speech bubbles and visual feedback
    /// Shows contextual messages based on game state with fade in/out animations
    /// </summary>
    public class BlackjackDealerSpeech : MonoBehaviour
    {
        /// <summary>
        /// The container is switched active and inactive and gets a CanvasGroup added on first use;
        /// if it or speechText is unassigned, every message is skipped without a warning.
        /// </summary>
        [Header("Speech Bubble")]
        [SerializeField] private GameObject speechBubbleContainer;
        [SerializeField] private TextMeshProUGUI speechText;
        [SerializeField] private UnityEngine.UI.Image bubbleBackground;

        [Header("Animation Settings")]
        [SerializeField] private float fadeInDuration = 0.3f;
        /// <summary>
        /// Total time on screen is fade in plus display plus fade out: with the defaults, 0.3 + 2.5
        /// + 0.3 = 3.1 seconds.
        /// </summary>
        [SerializeField] private float displayDuration = 2.5f;
        [SerializeField] private float fadeOutDuration = 0.3f;

        /// <summary>
        /// These arrays are serialized, so values set in the Inspector replace these defaults; an
        /// array left empty logs a warning and shows nothing.
        /// </summary>
        [Header("Welcome Messages")]
        [SerializeField] private string[] welcomeMessages = new string[]
        {
            "Money talks. Place your bets.",
            "Cash on the felt, pal.",
            "Another round, another dollar..."
        };

        [Header("Dealing Messages")]
        [SerializeField] private string[] dealingMessages = new string[]
        {
            "Here we go.",
            "Let's dance.",
            "Moment of truth."
        };

        [Header("Round Summary - Big Win")]
        [SerializeField] private string[] bigWinMessages = new string[]
        {
            "The pit boss is watching you now.",
            "Nice score. Uncle Sam thanks you.",
            "Hot streak. Makes the job interesting."
        };

        [Header("Round Summary - Win")]
        [SerializeField] private string[] winMessages = new string[]
        {
            "Winner winner, chicken dinner.",
            "Not bad. For an amateur.",
            "The house remembers."
        };

        [Header("Round Summary - Loss")]
        [SerializeField] private string[] lossMessages = new string[]
        {
            "The house thanks you for your donation.",
            "Better luck next time, champ.",
            "Want me to call you a cab?"
        };

        [Header("Round Summary - Big Loss")]
        [SerializeField] private string[] bigLossMessages = new string[]
        {
            "Ouch. That's gonna leave a mark.",
            "I've seen worse. Not often, but I've seen it.",
            "You know there's an ATM in the lobby, right?",
            "Rough night. Happens to the best of 'em."
        };

        [Header("Round Summary - Push")]
        [SerializeField] private string[] pushMessages = new string[]
        {
            "A tie. How boring.",
            "Nobody wins. Story of my life.",
            "Even Steven."
        };

        [Header("Round Summary - Blackjack")]
        [SerializeField] private string[] blackjackMessages = new string[]
        {
            "Blackjack! Now that's what I'm talking about.",
            "Twenty-one. Clean as they come.",
            "Natural. Beautiful."
        };

        [Header("Round Summary - All Bust")]
        [SerializeField] private string[] allBustMessages = new string[]
        {
            "Busted. All of 'em.",
            "Got greedy, huh?",
            "Twenty-two isn't blackjack, pal."
        };

        [Header("Round Summary - Mixed Results")]
        [SerializeField] private string[] mixedResultsMessages = new string[]
        {
            "Win some, lose some. That's the game.",
            "Mixed bag tonight.",
            "Can't win 'em all.",
            "Hedging your bets, I see."
        };

        /// <summary>
        /// Handle to the running bubble, so ShowMessage and Hide can stop it; it is set back to
        /// null when the coroutine finishes or Hide runs.
        /// </summary>
        private Coroutine currentSpeechCoroutine;

        void Awake()
        {
            // Start hidden
            if (speechBubbleContainer != null)
            {
                // The bubble stays hidden until a message is shown.
                speechBubbleContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Show welcome message (first round)
        /// </summary>
        public void ShowWelcomeMessage()
        {
            ShowRandomMessage(welcomeMessages);
        }

        /// <summary>
        /// Show dealing message (card deal)
        /// </summary>
        public void ShowDealingMessage()
        {
            ShowRandomMessage(dealingMessages);
        }

        /// <summary>
        /// Show consolidated round summary message based on all player hand outcomes
        /// </summary>
        public void ShowRoundSummary(List<HandOutcome> outcomes, long netChange, long bigThreshold)
        {
            // A null or empty list produces a warning and no message, and it also means the
            // TrueForAll checks below never see an empty list, where they would return true.
            if (outcomes == null || outcomes.Count == 0)
            {
                Log.W("[BlackjackDealerSpeech] No outcomes to summarize");
                return;
            }

            // Check for special cases first
            bool hasBlackjack = outcomes.Contains(HandOutcome.Blackjack);
            bool allBust = outcomes.TrueForAll(o => o == HandOutcome.Bust);
            bool allPush = outcomes.TrueForAll(o => o == HandOutcome.Push);
            // Checks run in a fixed priority order: blackjack, all bust, push, mixed, then net
            // change. For example, [Blackjack, Bust] shows a blackjack line even though it also
            // counts as mixed.
            bool mixedResults = HasMixedResults(outcomes);

            // Special cases take priority
            if (hasBlackjack)
            {
                ShowRandomMessage(blackjackMessages);
                return;
            }

            if (allBust)
            {
                ShowRandomMessage(allBustMessages);
                return;
            }

            // A zero net change counts as a push even when hands differ, and this check comes
            // before the mixed check. For example, [Win, Lose] with equal bets and netChange 0
            // shows a push line, not a mixed one.
            if (allPush || netChange == 0)
            {
                ShowRandomMessage(pushMessages);
                return;
            }

            if (mixedResults)
            {
                ShowRandomMessage(mixedResultsMessages);
                return;
            }

            // Overall result based on net change
            if (netChange >= bigThreshold)
            {
                // With bigThreshold 1000: a netChange of 1000 gives a big win, 999 a win, -1000 a
                // big loss and -1 a plain loss. With a threshold of 0, every positive change is a
                // big win and every negative change a big loss.
                ShowRandomMessage(bigWinMessages);
            }
            else if (netChange > 0)
            {
                ShowRandomMessage(winMessages);
            }
            else if (netChange <= -bigThreshold)
            {
                // Only negative changes reach here, because 0 was handled by the push check.
                ShowRandomMessage(bigLossMessages);
            }
            else
            {
                ShowRandomMessage(lossMessages);
            }
        }

        /// <summary>
        /// Show a custom message with fade animations
        /// </summary>
        public void ShowMessage(string message, float? duration = null)
        {
            // Stopping the previous coroutine keeps two bubbles from driving the same container at
            // once; its leftover tweens are killed when the new coroutine starts.
            if (currentSpeechCoroutine != null)
            {
                StopCoroutine(currentSpeechCoroutine);
            }

            // A duration only changes the hold phase; the fade in and fade out times stay the
            // same.
            currentSpeechCoroutine = StartCoroutine(ShowSpeechCoroutine(message, duration ?? displayDuration));
        }

        /// <summary>
        /// Hide the speech bubble immediately
        /// </summary>
        public void Hide()
        {
            if (currentSpeechCoroutine != null)
            {
                StopCoroutine(currentSpeechCoroutine);
                currentSpeechCoroutine = null;
            }

            // Deactivating directly skips the fade out; the next bubble resets alpha and scale to
            // zero, so it still animates in from nothing.
            if (speechBubbleContainer != null)
            {
                speechBubbleContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Show outcome-specific message (DEPRECATED - use ShowRoundSummary instead)
        /// </summary>
        [System.Obsolete("Use ShowRoundSummary() for consolidated round-end messages")]
        public void ShowOutcomeMessage(HandOutcome outcome)
        {
            // Win, Lose, Blackjack, Bust and Push each map to one pool; any other value shows
            // nothing.
            switch (outcome)
            {
                case HandOutcome.Win:
                    ShowRandomMessage(winMessages);
                    break;

                case HandOutcome.Lose:
                    ShowRandomMessage(lossMessages);
                    break;

                case HandOutcome.Blackjack:
                    ShowRandomMessage(blackjackMessages);
                    break;

                case HandOutcome.Bust:
                    // A single bust reuses the all-bust lines.
                    ShowRandomMessage(allBustMessages);
                    break;

                case HandOutcome.Push:
                    ShowRandomMessage(pushMessages);
                    break;
            }
        }

        /// <summary>
        /// Show player turn message (DEPRECATED - messages removed to reduce frequency)
        /// </summary>
        [System.Obsolete("Player turn messages removed to reduce frequency")]
        public void ShowPlayerTurnMessage()
        {
            // Intentionally empty - messages removed to reduce frequency
        }

        /// <summary>
        /// Show dealer turn message (DEPRECATED - messages removed to reduce frequency)
        /// </summary>
        [System.Obsolete("Dealer turn messages removed to reduce frequency")]
        public void ShowDealerTurnMessage()
        {
            // Intentionally empty - messages removed to reduce frequency
        }

        /// <summary>
        /// Check if outcomes contain both wins and losses
        /// </summary>
        private bool HasMixedResults(List<HandOutcome> outcomes)
        {
            // A single hand can never count as mixed.
            if (outcomes.Count <= 1)
                return false;

            bool hasWin = false;
            bool hasLoss = false;

            foreach (HandOutcome outcome in outcomes)
            {
                // Blackjack counts as a win and Bust as a loss, while Push counts as neither. So
                // [Win, Push] is not mixed, but [Blackjack, Bust] is.
                if (outcome == HandOutcome.Win || outcome == HandOutcome.Blackjack)
                    hasWin = true;
                if (outcome == HandOutcome.Lose || outcome == HandOutcome.Bust)
                    hasLoss = true;

                // Returns as soon as both a win and a loss have been seen.
                if (hasWin && hasLoss)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Display a random message from the list
        /// </summary>
        private void ShowRandomMessage(string[] messages)
        {
            if (messages == null || messages.Length == 0)
            {
                Log.W("[BlackjackDealerSpeech] No messages available");
                return;
            }

            // With int arguments, Random.Range excludes the upper bound, so the index runs from 0
            // to Length - 1 and every entry is equally likely.
            string message = messages[UnityEngine.Random.Range(0, messages.Length)];
            ShowMessage(message);
        }

        /// <summary>
        /// Coroutine to handle speech bubble lifecycle
        /// </summary>
        private IEnumerator ShowSpeechCoroutine(string message, float duration)
        {
            // With a missing reference the coroutine ends at once and no bubble appears.
            if (speechText == null || speechBubbleContainer == null)
                yield break;

            // Set text
            speechText.text = message;

            // Activate container
            speechBubbleContainer.SetActive(true);

            // Get or add CanvasGroup for fading
            CanvasGroup canvasGroup = speechBubbleContainer.GetComponent<CanvasGroup>();
            // The CanvasGroup is added once and reused for every later bubble.
            if (canvasGroup == null)
            {
                canvasGroup = speechBubbleContainer.AddComponent<CanvasGroup>();
            }

            // Stop any tweens still running from an earlier bubble
            canvasGroup.DOKill();
            // Killing the tweens on both targets stops an interrupted fade out's OnComplete from
            // deactivating this new bubble part way through.
            speechBubbleContainer.transform.DOKill();

            // Start fully transparent
            canvasGroup.alpha = 0f;
            // The bubble never catches clicks or touches meant for the UI behind it.
            canvasGroup.blocksRaycasts = false;

            // Fade in
            canvasGroup.DOFade(1f, fadeInDuration);
            // Scaling from zero with OutBack overshoots slightly, giving a pop-in that runs
            // alongside the fade.
            speechBubbleContainer.transform.localScale = Vector3.zero;
            speechBubbleContainer.transform.DOScale(Vector3.one, fadeInDuration).SetEase(Ease.OutBack);

            yield return new WaitForSeconds(fadeInDuration);

            // Display for duration
            yield return new WaitForSeconds(duration);

            // Fade out
            canvasGroup.DOFade(0f, fadeOutDuration);
            // The container is deactivated only when the shrink tween completes, so it stays
            // active through the whole fade out.
            speechBubbleContainer.transform.DOScale(Vector3.zero, fadeOutDuration).SetEase(Ease.InBack)
                .OnComplete(() =>
                {
                    speechBubbleContainer.SetActive(false);
                });

            yield return new WaitForSeconds(fadeOutDuration);

            // Clearing the handle lets the next ShowMessage or Hide know there is nothing left to
            // stop.
            currentSpeechCoroutine = null;
        }

        private void OnDestroy()
        {
            // Kill tweens on this object
            DOTween.Kill(transform);
        }
    }
}
