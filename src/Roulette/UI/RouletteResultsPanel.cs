using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.Managers;
using static LorlaVo.Managers.EventBus;
using LorlaVo.Roulette.Core;
using LorlaVo.Roulette.Data;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// UI panel for displaying roulette spin results and payouts.
    ///
    /// SETUP INSTRUCTIONS:
    /// 1. Create a Canvas/Panel for results at a high sorting order (e.g., 100) to appear above table
    /// 2. This panel should appear at the TOP CENTER of the screen
    /// 3. Add this script to the panel
    /// 4. Assign UI references in inspector
    ///
    /// RECOMMENDED LAYOUT (TOP CENTER):
    /// - Canvas/Panel anchored to TOP CENTER of screen
    /// - Large "Winning Number Display" showing the spin result
    /// - Background color changes based on result (red/black/green or win/lose color)
    /// - Win/Lose message text below the number
    /// - Optional payout list showing each winning bet and its payout
    /// </summary>
    public class RouletteResultsPanel : MonoBehaviour
    {
        [Header("Panel Background")]
        [Tooltip("The background overlay that appears behind results. Click to dismiss.")]
        [SerializeField] private GameObject panelBackground;
        [SerializeField] private Button backgroundDismissButton; // Button component on the background for click detection

        [Header("Result Display")]
        [SerializeField] private GameObject resultContainer;
        [SerializeField] private TextMeshProUGUI winningNumberText;
        [SerializeField] private Image winningNumberBackground;
        [SerializeField] private TextMeshProUGUI resultMessageText;

        [Header("Winning Number Image")]
        [Tooltip("Image component to display the winning number sprite (replaces text display)")]
        [SerializeField] private Image winningNumberImage;

        [SerializeField] private int maxHistoryItems = 9;

        [Header("Payout Display")]
        [SerializeField] private GameObject payoutContainer;
        [SerializeField] private TextMeshProUGUI totalPayoutText;
        [SerializeField] private TextMeshProUGUI netResultText;
        [SerializeField] private Transform payoutListContainer;
        [SerializeField] private GameObject payoutItemPrefab;

        [Header("Close Button")]
        [SerializeField] private Button closeButton;

        [Header("History Display")]
        [SerializeField] private Transform historyContainer;
        [SerializeField] private GameObject historyItemPrefab;

        [Header("Colors")]
        [SerializeField] private Color redColor = new Color(0.8f, 0.1f, 0.1f);
        [SerializeField] private Color blackColor = new Color(0.1f, 0.1f, 0.1f);
        [SerializeField] private Color greenColor = new Color(0f, 0.5f, 0f);
        [SerializeField] private Color winColor = new Color(0f, 0.8f, 0f);
        [SerializeField] private Color loseColor = new Color(0.8f, 0f, 0f);

        [Header("Animation")]
        [SerializeField] private float showDuration = 0.3f;

        // History tracking
        private List<HistoryItem> history = new List<HistoryItem>();

        // Pre-instantiated item pools
        private List<GameObject> payoutItemPool = new List<GameObject>();
        private List<GameObject> historyItemPool = new List<GameObject>();

        // Winning number sprite cache and lifecycle tracking
        private Dictionary<int, Sprite> winningNumberSpriteCache = new Dictionary<int, Sprite>();
        private Dictionary<int, AsyncOperationHandle<Sprite>> winningNumberHandles = new Dictionary<int, AsyncOperationHandle<Sprite>>();

        // Pending state from async events — rendered only after spin completes
        private RouletteResultEvent? pendingResult;
        private RoulettePayoutEvent? pendingPayout;
        private bool spinComplete;

        /// <summary>
        /// Forces this canvas to sort above other canvases regardless of hierarchy, and adds a
        /// GraphicRaycaster when missing, so the close and background buttons receive clicks.
        /// </summary>
        private void Awake()
        {
            // Ensure this canvas renders above the main camera's 3D scene
            Canvas resultsCanvas = GetComponent<Canvas>();
            if (resultsCanvas == null)
            {
                resultsCanvas = gameObject.AddComponent<Canvas>();
            }
            resultsCanvas.overrideSorting = true;
            resultsCanvas.sortingOrder = 100;

            // Ensure GraphicRaycaster exists for button interactions
            if (GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Hide everything initially
            if (panelBackground != null) panelBackground.SetActive(false);
            if (resultContainer != null) resultContainer.SetActive(false);
            if (payoutContainer != null) payoutContainer.SetActive(false);
            if (closeButton != null) closeButton.gameObject.SetActive(false);
            if (backgroundDismissButton != null) backgroundDismissButton.gameObject.SetActive(false);
            // Every element starts hidden and the pending state is cleared, so nothing renders
            // until a spin-complete event arrives after a result.
            if (winningNumberImage != null) winningNumberImage.gameObject.SetActive(false);

            // Clear pending state
            pendingResult = null;
            pendingPayout = null;
            spinComplete = false;
        }

        /// <summary>
        /// Subscriptions are made only while enabled; if EventBus.Instance is null at this point,
        /// this panel receives no roulette events until it is enabled again.
        /// </summary>
        private void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteResult += HandleRouletteResult;
                EventBus.Instance.OnRoulettePayout += HandlePayout;
                EventBus.Instance.OnRoulettePhaseChanged += HandlePhaseChanged;
                EventBus.Instance.OnRouletteSpinComplete += HandleSpinComplete;
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseClicked);
            }

            if (backgroundDismissButton != null)
            {
                backgroundDismissButton.onClick.AddListener(OnCloseClicked);
            }
        }

        /// <summary>
        /// Mirrors OnEnable exactly, so a disable/enable cycle never leaves duplicate handlers that
        /// would show the result twice.
        /// </summary>
        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteResult -= HandleRouletteResult;
                EventBus.Instance.OnRoulettePayout -= HandlePayout;
                EventBus.Instance.OnRoulettePhaseChanged -= HandlePhaseChanged;
                EventBus.Instance.OnRouletteSpinComplete -= HandleSpinComplete;
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseClicked);
            }

            if (backgroundDismissButton != null)
            {
                backgroundDismissButton.onClick.RemoveListener(OnCloseClicked);
            }
        }

        /// <summary>
        /// Addressables handles are released only here; hiding or disabling the panel keeps the
        /// cached sprites alive for the next spin.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseWinningNumberSprites();
        }

        /// <summary>
        /// Shows the result of a spin.
        /// </summary>
        public void ShowResult(int winningNumber, string displayText, string color)
        {
            StartCoroutine(ShowResultCoroutine(winningNumber, displayText, color));
        }

        /// <summary>
        /// Shows payout information for winning bets.
        /// </summary>
        public void ShowPayout(RouletteBetResult[] payouts, long totalPayout, long netResult)
        {
            StartCoroutine(ShowPayoutCoroutine(payouts, totalPayout, netResult));
        }

        /// <summary>
        /// Adds a result to the history display.
        /// </summary>
        public void AddToHistory(int number, string color)
        {
            var item = new HistoryItem { number = number, color = color };
            // Newest result goes first, so history[0] is always the latest number; the trim below
            // drops from the end, keeping the most recent maxHistoryItems. With maxHistoryItems =
            // 9, the tenth spin removes the oldest entry.
            history.Insert(0, item);

            // Trim history
            while (history.Count > maxHistoryItems)
            {
                history.RemoveAt(history.Count - 1);
            }

            UpdateHistoryDisplay();
        }

        /// <summary>
        /// Hides all elements.
        /// </summary>
        public void HideAll()
        {
            if (panelBackground != null) panelBackground.SetActive(false);
            if (resultContainer != null) resultContainer.SetActive(false);
            if (payoutContainer != null) payoutContainer.SetActive(false);
            if (closeButton != null) closeButton.gameObject.SetActive(false);
            if (backgroundDismissButton != null) backgroundDismissButton.gameObject.SetActive(false);
            if (winningNumberImage != null) winningNumberImage.gameObject.SetActive(false);

            // Restore text display elements so they're ready for the next spin
            if (winningNumberText != null) winningNumberText.gameObject.SetActive(true);
            if (winningNumberBackground != null) winningNumberBackground.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the history display.
        /// </summary>
        public void ClearHistory()
        {
            history.Clear();
            UpdateHistoryDisplay();
        }

        /// <summary>
        /// Order matters: the container fades in first and the winning number is set only
        /// afterwards, so the number appears once the fade ends rather than during it.
        /// </summary>
        private IEnumerator ShowResultCoroutine(int winningNumber, string displayText, string color)
        {
            // Show panel background
            if (panelBackground != null)
            {
                panelBackground.SetActive(true);
            }

            // Show close button
            if (closeButton != null)
            {
                closeButton.gameObject.SetActive(true);
            }

            // Show background dismiss button
            if (backgroundDismissButton != null)
            {
                backgroundDismissButton.gameObject.SetActive(true);
            }

            // Hide result text elements until the payout is shown
            if (resultMessageText != null) resultMessageText.gameObject.SetActive(false);
            if (totalPayoutText != null) totalPayoutText.gameObject.SetActive(false);
            if (netResultText != null) netResultText.gameObject.SetActive(false);

            // Show result container
            if (resultContainer != null)
            {
                resultContainer.SetActive(true);

                // Animate in
                CanvasGroup canvasGroup = resultContainer.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                    float elapsed = 0f;
                    // Alpha goes from 0 to 1 over showDuration using frame time. With showDuration
                    // = 0.3 at about 60 fps this takes roughly 18 frames. If showDuration is zero
                    // or less the loop does not run and alpha jumps straight to 1.
                    while (elapsed < showDuration)
                    {
                        elapsed += Time.deltaTime;
                        canvasGroup.alpha = elapsed / showDuration;
                        yield return null;
                    }
                    canvasGroup.alpha = 1f;
                }
                else
                {
                    // Yields one frame even without a fade, so the method stays a coroutine in
                    // every branch.
                    yield return null;
                }
            }
            else
            {
                yield return null;
            }

            // Now reveal winning number image (or fallback to text) at the very end
            if (winningNumberImage != null)
            {
                // On a cache miss that needs Addressables, null comes back at once and the text is
                // shown; the completion callback may swap in the image later.
                Sprite winningSprite = LoadWinningNumberSprite(winningNumber);
                if (winningSprite != null)
                {
                    winningNumberImage.sprite = winningSprite;
                    winningNumberImage.gameObject.SetActive(true);
                    if (winningNumberText != null) winningNumberText.gameObject.SetActive(false);
                    if (winningNumberBackground != null) winningNumberBackground.gameObject.SetActive(false);
                }
                else
                {
                    Log.W($"[RouletteResultsPanel] Could not load sprite for number {winningNumber}, falling back to text");
                    winningNumberImage.gameObject.SetActive(false);
                    SetWinningNumberText(displayText, color);
                }
            }
            else
            {
                SetWinningNumberText(displayText, color);
            }

            // History is added after the number is revealed, so the history list updates together
            // with the result rather than before it.
            AddToHistory(winningNumber, color);
        }

        private IEnumerator ShowPayoutCoroutine(RouletteBetResult[] payouts, long totalPayout, long netResult)
        {
            // Wait a moment for result to be seen first
            yield return new WaitForSeconds(0.3f);

            // Show payout with the credit icon (payouts are money)
            if (totalPayoutText != null)
            {
                totalPayoutText.gameObject.SetActive(true);
                totalPayoutText.text = $"<font=\"Lorlavo-icons SDF\">c</font> {FormatAmount(totalPayout)}";
            }
            if (netResultText != null)
            {
                netResultText.gameObject.SetActive(false);
            }

            // Show win/lose message
            if (resultMessageText != null)
            {
                resultMessageText.gameObject.SetActive(true);
                // Win or loss is decided by totalPayout alone, not netResult, so any payout above
                // zero shows "You Win!" even when the player lost money overall.
                if (totalPayout > 0)
                {
                    resultMessageText.text = "You Win!";
                    resultMessageText.color = winColor;
                }
                else
                {
                    resultMessageText.text = "No Win";
                    resultMessageText.color = loseColor;
                }
            }

            // Populate payout list
            PopulatePayoutList(payouts);
        }

        private void PopulatePayoutList(RouletteBetResult[] payouts)
        {
            if (payoutListContainer == null || payoutItemPrefab == null) return;

            // Deactivate all pooled items
            foreach (var item in payoutItemPool)
            {
                if (item != null) item.SetActive(false);
            }

            int activeIndex = 0;
            foreach (var payout in payouts)
            {
                // Bets paying zero or less are skipped, so the pool index advances only for
                // winning bets and an all-losing round leaves the list empty.
                if (payout.payout <= 0) continue; // Only show winning bets

                GameObject item;
                // Pool entries are reused by position; a null slot (an item destroyed elsewhere)
                // is refilled in place so later indexes stay aligned.
                if (activeIndex < payoutItemPool.Count && payoutItemPool[activeIndex] != null)
                {
                    item = payoutItemPool[activeIndex];
                }
                else
                {
                    item = Instantiate(payoutItemPrefab, payoutListContainer);
                    if (activeIndex < payoutItemPool.Count)
                        payoutItemPool[activeIndex] = item;
                    else
                        payoutItemPool.Add(item);
                }

                item.SetActive(true);
                // Moving each reused item to the end keeps on-screen order the same as payout
                // order, even when pooled items were made in a different order.
                item.transform.SetAsLastSibling();

                // Find text components in the pooled item
                var texts = item.transform.Find("BetTypeText")?.GetComponent<TextMeshProUGUI>();
                var amountText = item.transform.Find("PayoutText")?.GetComponent<TextMeshProUGUI>();

                if (texts != null)
                {
                    texts.text = GetBetTypeName(payout.betType);
                }
                if (amountText != null)
                {
                    amountText.text = "+" + FormatAmount(payout.payout);
                    amountText.color = winColor;
                }

                activeIndex++;
            }
        }

        private void UpdateHistoryDisplay()
        {
            if (historyContainer == null || historyItemPrefab == null) return;

            // Deactivate all pooled items
            foreach (var item in historyItemPool)
            {
                if (item != null) item.SetActive(false);
            }

            for (int i = 0; i < history.Count; i++)
            {
                var historyItem = history[i];
                GameObject item;

                // Uses the same positional pooling as the payout list: pooled items beyond
                // history.Count stay inactive, and the pool never shrinks.
                if (i < historyItemPool.Count && historyItemPool[i] != null)
                {
                    item = historyItemPool[i];
                }
                else
                {
                    item = Instantiate(historyItemPrefab, historyContainer);
                    if (i < historyItemPool.Count)
                        historyItemPool[i] = item;
                    else
                        historyItemPool.Add(item);
                }

                item.SetActive(true);
                item.transform.SetAsLastSibling();

                var text = item.GetComponentInChildren<TextMeshProUGUI>();
                if (text != null)
                {
                    // Number 37 stands for the "00" pocket here, the same as in the sprite name
                    // below.
                    text.text = historyItem.number == 37 ? "00" : historyItem.number.ToString();
                    text.color = GetHistoryTextColor(historyItem.color);
                }
            }
        }

        /// <summary>
        /// Loads a sprite for the winning number display with caching.
        /// Tries Resources.Load (synchronous, no memory leak), then falls back to
        /// async Addressables with proper handle tracking for cleanup.
        /// </summary>
        private Sprite LoadWinningNumberSprite(int winningNumber)
        {
            // Return cached sprite if already loaded
            if (winningNumberSpriteCache.TryGetValue(winningNumber, out var cached))
            {
                return cached;
            }

            // Format: "roulette_results-number_00-100x100px" or "roulette_results-number_7-100x100px"
            string numberStr = winningNumber == 37 ? "00" : winningNumber.ToString();

            // Try Resources.Load first (synchronous, cleaned up automatically by Unity)
            // This should be the primary path — no memory leak, no explicit release needed
            var sprite = Resources.Load<Sprite>($"Assets by Pages/Roulette/WinningNumbers/roulette_results-number_{numberStr}-100x100px");
            if (sprite != null)
            {
                winningNumberSpriteCache[winningNumber] = sprite;
                return sprite;
            }

            // Fallback: try Addressables with proper handle tracking
            string addressableKey = $"roulette_results-number_{numberStr}-100x100px";

            var handle = Addressables.LoadAssetAsync<Sprite>(addressableKey);
            // The number is copied into a local that the callback captures, so the callback caches
            // the sprite under the number it requested.
            int localNumber = winningNumber;

            // Subscribe for cleanup when the sprite loads
            handle.Completed += (op) =>
            {
                // The handle is stored only on success. On failure it is released right away, and
                // because nothing is cached the next request for the same number tries loading
                // again.
                if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                {
                    winningNumberSpriteCache[localNumber] = op.Result;
                    winningNumberHandles[localNumber] = op; // Track handle for cleanup
                    // The image is replaced only if it is still visible and the pending result is
                    // still this number, so a late load cannot overwrite a newer spin's display.
                    // Because the image was hidden on the miss, it usually stays hidden.
                    if (winningNumberImage != null && winningNumberImage.gameObject.activeSelf
                        && pendingResult.HasValue
                        && pendingResult.Value.winningNumber == localNumber)
                    {
                        // Still showing this number — update image
                        winningNumberImage.sprite = op.Result;
                    }
                }
                else
                {
                    Log.W($"[RouletteResultsPanel] Failed to load sprite from both Resources and Addressables: {addressableKey}");
                    if (op.IsValid())
                    {
                        Addressables.Release(op);
                    }
                }
            };

            return null; // Sprite not ready yet
        }

        /// <summary>
        /// Releases all cached winning number sprite handles to prevent memory leaks.
        /// Called automatically in OnDestroy().
        /// </summary>
        private void ReleaseWinningNumberSprites()
        {
            // The image is cleared before its handles are released so it does not go on pointing
            // at a sprite that has been unloaded.
            if (winningNumberImage != null)
            {
                winningNumberImage.sprite = null;
                winningNumberImage.enabled = false;
            }

            foreach (var handle in winningNumberHandles.Values)
            {
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }
            winningNumberHandles.Clear();
            winningNumberSpriteCache.Clear();
        }

        /// <summary>
        /// Sets the winning number to display as text.
        /// </summary>
        private void SetWinningNumberText(string displayText, string color)
        {
            if (winningNumberText != null)
            {
                winningNumberText.gameObject.SetActive(true);
                winningNumberText.text = displayText;
            }

            if (winningNumberBackground != null)
            {
                winningNumberBackground.gameObject.SetActive(true);
                winningNumberBackground.color = GetColorForResult(color);
            }
        }

        /// <summary>
        /// Returns a vibrant text color for history numbers.
        /// </summary>
        private Color GetHistoryTextColor(string color)
        {
            // In history, "black" is drawn in a yellow tone so it stays readable, and any
            // unrecognised or null colour falls back to the green tone.
            return color?.ToLower() switch
            {
                "red" => UnityEngine.ColorUtility.TryParseHtmlString("#EE574F", out var red) ? red : Color.red,
                "black" => UnityEngine.ColorUtility.TryParseHtmlString("#E0CA3C", out var black) ? black : Color.yellow,
                "green" => UnityEngine.ColorUtility.TryParseHtmlString("#0DE053", out var green) ? green : Color.green,
                _ => UnityEngine.ColorUtility.TryParseHtmlString("#0DE053", out var defaultGreen) ? defaultGreen : Color.green
            };
        }

        private Color GetColorForResult(string color)
        {
            // A null or unrecognised colour string falls through to greenColor, so a malformed
            // result shows as a green pocket.
            return color?.ToLower() switch
            {
                "red" => redColor,
                "black" => blackColor,
                _ => greenColor
            };
        }

        private string GetBetTypeName(string betType)
        {
            // Unknown bet types are shown as their raw key rather than hidden.
            return betType switch
            {
                "straight" => "Straight",
                "split" => "Split",
                "street" => "Street",
                "corner" => "Corner",
                "five_number" => "Five Number",
                "six_line" => "Six Line",
                "column" => "Column",
                "dozen" => "Dozen",
                "red" => "Red",
                "black" => "Black",
                "odd" => "Odd",
                "even" => "Even",
                "low" => "1-18",
                "high" => "19-36",
                _ => betType
            };
        }

        private string FormatAmount(long amount, bool showPlusSign = false)
        {
            string sign = showPlusSign && amount > 0 ? "+" : "";
            // Values are abbreviated to one decimal place, so 1,250,000 shows as "1.3M" and 1,500
            // as "1.5K". Below 1,000 the value uses group separators with no decimals. Callers
            // here never pass showPlusSign, so the "+" is added outside this method.
            if (Math.Abs(amount) >= 1000000)
            {
                return $"{sign}{amount / 1000000f:F1}M";
            }
            else if (Math.Abs(amount) >= 1000)
            {
                return $"{sign}{amount / 1000f:F1}K";
            }
            return $"{sign}{amount:N0}";
        }

        // Cached event args — storing args for rendering after spin completes
        private void HandleRouletteResult(RouletteResultEvent evt)
        {
            pendingResult = evt;
        }

        private void HandlePayout(RoulettePayoutEvent evt)
        {
            pendingPayout = evt;
        }

        /// <summary>
        /// The result comes from the cached event, but the payout is read from
        /// RouletteGameManager's lastResult, not from pendingPayout. Both coroutines start
        /// together, and the payout's 0.3 s delay is what makes it follow the number.
        /// </summary>
        private void HandleSpinComplete()
        {
            spinComplete = true;

            // Render results now that animation is done
            if (pendingResult.HasValue)
            {
                var result = pendingResult.Value;
                ShowResult(result.winningNumber, result.winningNumberDisplay, result.winningColor);
            }

            if (RouletteGameManager.Instance != null)
            {
                var gameState = RouletteGameManager.Instance.GameState;
                var lastResult = gameState?.lastResult;
                if (lastResult != null)
                {
                    ShowPayout(lastResult.payouts, lastResult.totalPayout, lastResult.netResult);
                }
            }
        }

        private void HandlePhaseChanged(RoulettePhaseChangedEvent evt)
        {
            // Clear stale pending state when transitioning away from spin/result
            if (evt.newPhase == RoulettePhase.Betting)
            {
                pendingResult = null;
                pendingPayout = null;
                spinComplete = false;
                HideAll();
            }
            else if (evt.newPhase == RoulettePhase.Spinning)
            {
                pendingResult = null;
                pendingPayout = null;
                spinComplete = false;
                // Don't hide yet — wait for round result to arrive
            }
        }

        /// <summary>
        /// Dismissing hides the panel locally first, then tells the game manager so it can advance
        /// the round. The history is kept.
        /// </summary>
        private void OnCloseClicked()
        {
            HideAll();

            // Notify game manager that results were dismissed
            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.OnResultsDismissed();
            }
        }

        // Helper class for history items
        private class HistoryItem
        {
            public int number;
            public string color;
        }
    }
}
