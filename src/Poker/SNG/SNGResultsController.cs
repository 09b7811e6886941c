/*
 * Runs the end-of-SNG results overlay. It tracks which player finished in which place, the jackpot
 * multiplier and the local player's winnings, then fades the overlay in and fills it. Initialize
 * subscribes to four websocket events and the continue button, and OnDestroy detaches the same
 * listeners. Starting events reset placements, elimination events record names by finish position,
 * and the finished event overwrites placements from the final results, works out the local
 * winnings and starts the delayed results coroutine. The continue button invokes a registered
 * callback or, when none is set, loads the MainHub scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.SNG
{
    public class SNGResultsController : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private GameObject overlayContainer;
        [SerializeField] private CanvasGroup canvasGroup;

        /// <summary>
        /// Each overlay fill replaces the title text with 'Winnings:', so the text set in the scene
        /// is only seen before that.
        /// </summary>
        [Header("Prizepool Display")]
        [Tooltip("Title label (e.g., 'Prizepool =') — will be changed to 'Winnings:'")]
        [SerializeField] private TextMeshProUGUI prizepoolTitleLabel;
        [Tooltip("Displays the prizepool amount (e.g., '10,000')")]
        [SerializeField] private TextMeshProUGUI prizepoolAmountLabel;

        /// <summary>
        /// Filled from placementNames for positions 1, 2 and 3; a position with no recorded name
        /// shows '???'.
        /// </summary>
        [Header("Placement Labels")]
        [Tooltip("FirstPlace/Player - displays winner name or '???' if unknown")]
        [SerializeField] private TextMeshProUGUI firstPlacePlayerLabel;
        [Tooltip("SecondPlace/Player - displays 2nd place name or '???' if unknown")]
        [SerializeField] private TextMeshProUGUI secondPlacePlayerLabel;
        [Tooltip("ThirdPlace/Player - displays 3rd place name")]
        [SerializeField] private TextMeshProUGUI thirdPlacePlayerLabel;

        [Header("Prizepool Image")]
        [Tooltip("PrizepoolDisplay/PrizepoolImage - displays multiplier-specific image")]
        [SerializeField] private Image prizepoolImage;
        [Tooltip("Shadow image displayed behind the prizepool image with multiply blend")]
        [SerializeField] private Image prizepoolShadowImage;
        [Tooltip("Material for multiply blend effect on shadow (UIMultiplyBlendMat2)")]
        [SerializeField] private Material multiplyBlendMaterial;

        /// <summary>
        /// Chosen by the same six-value lookup as the display controller; values other than 2, 3,
        /// 5, 10, 100 and 1000 use the 2x sprite.
        /// </summary>
        [Header("Multiplier Sprites")]
        [Tooltip("Sprite for 2x multiplier")]
        [SerializeField] private Sprite sprite2x;
        [Tooltip("Sprite for 3x multiplier")]
        [SerializeField] private Sprite sprite3x;
        [Tooltip("Sprite for 5x multiplier")]
        [SerializeField] private Sprite sprite5x;
        [Tooltip("Sprite for 10x multiplier")]
        [SerializeField] private Sprite sprite10x;
        [Tooltip("Sprite for 100x multiplier")]
        [SerializeField] private Sprite sprite100x;
        [Tooltip("Sprite for 1000x multiplier")]
        [SerializeField] private Sprite sprite1000x;

        [Header("Shadow Sprites")]
        [Tooltip("Shadow sprite for 2x multiplier")]
        [SerializeField] private Sprite sprite2xShadow;
        [Tooltip("Shadow sprite for 3x multiplier")]
        [SerializeField] private Sprite sprite3xShadow;
        [Tooltip("Shadow sprite for 5x multiplier")]
        [SerializeField] private Sprite sprite5xShadow;
        [Tooltip("Shadow sprite for 10x multiplier")]
        [SerializeField] private Sprite sprite10xShadow;
        [Tooltip("Shadow sprite for 100x multiplier")]
        [SerializeField] private Sprite sprite100xShadow;
        [Tooltip("Shadow sprite for 1000x multiplier")]
        [SerializeField] private Sprite sprite1000xShadow;

        [Header("Buttons")]
        [SerializeField] private Button continueButton;

        [Header("Timing")]
        [Tooltip("Delay before showing results overlay after tournament ends (allows final showdown to play)")]
        [SerializeField] private float showResultsDelay = 3f;

        // Mapping from finish position to player name (1st, 2nd, 3rd)
        private Dictionary<int, string> placementNames = new Dictionary<int, string>();

        private SNGWebSocketClient webSocketClient;
        private bool isInitialized;
        /// <summary>
        /// SetContinueCallback and SetCloseCallback both write this one field, so whichever was
        /// called last decides what the continue button does.
        /// </summary>
        private System.Action onContinueCallback;
        private int cachedMultiplier;
        private int cachedPrizepool;
        /// <summary>
        /// Reset to 0 on each finished event before being recomputed, so a local player missing
        /// from the results shows 0 chips.
        /// </summary>
        private int myWinnings;
        private bool isWinner;

        /// <summary>
        /// Found or created once by EnsureOverlaySortingOrder and then reused. Its override sorting
        /// at order 100 draws the overlay above canvases with a lower order.
        /// </summary>
        private Canvas overlayCanvas;
        private const int OVERLAY_SORTING_ORDER = 100;

        /// <summary>
        /// Missing button or container references are logged as errors, but the rest of the setup
        /// still runs.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient)
        {
            webSocketClient = wsClient;

            if (webSocketClient != null)
            {
                webSocketClient.OnSNGFinished.AddListener(HandleSNGFinished);
                webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
                webSocketClient.OnPlayerEliminated.AddListener(HandlePlayerEliminated);
            }

            if (continueButton != null)
            {
                continueButton.onClick.AddListener(OnContinueClicked);
            }
            else
            {
                Log.E("[SNGResultsController] continueButton is NULL - wire it in Inspector!");
            }

            if (overlayContainer != null)
            {
                overlayContainer.SetActive(false);
            }
            else
            {
                Log.E("[SNGResultsController] overlayContainer is NULL - wire it in Inspector!");
            }

            // Each initialization starts with an empty placement map.
            placementNames.Clear();
            isInitialized = true;
        }

        /// <summary>
        /// Removes exactly the listeners Initialize added, both on the client and on the button.
        /// </summary>
        private void OnDestroy()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnSNGFinished.RemoveListener(HandleSNGFinished);
                webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
                webSocketClient.OnPlayerEliminated.RemoveListener(HandlePlayerEliminated);
            }

            if (continueButton != null)
            {
                continueButton.onClick.RemoveListener(OnContinueClicked);
            }
        }

        /// <summary>
        /// Emptying the map here keeps earlier eliminations out of the new tournament's overlay.
        /// </summary>
        private void HandleSNGStarting(SNGStartingMessage msg)
        {
            cachedMultiplier = msg.jackpotMultiplier;
            cachedPrizepool = msg.prizePool;
            placementNames.Clear();
        }

        /// <summary>
        /// A multiplier of 0 or below leaves the cached values as they were.
        /// </summary>
        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            if (msg.jackpotMultiplier > 0)
            {
                cachedMultiplier = msg.jackpotMultiplier;
                cachedPrizepool = msg.prizePool;
            }
        }

        /// <summary>
        /// Assigning through the indexer overwrites an existing entry, so a repeated finish
        /// position keeps the latest name instead of throwing as Add would.
        /// </summary>
        private void HandlePlayerEliminated(SNGPlayerEliminatedMessage msg)
        {
            placementNames[msg.finishPosition] = msg.playerName;
        }

        /// <summary>
        /// ShowResults is started last. With no delay and no canvas group, the coroutine reaches
        /// UpdateResultsDisplay before StartCoroutine returns, so the fields must already be set.
        /// </summary>
        private void HandleSNGFinished(SNGFinishedMessage msg)
        {
            cachedMultiplier = msg.jackpotMultiplier;
            // For this event the cached prizepool holds the prize won, not the pool total.
            cachedPrizepool = msg.prizeWon;

            if (msg.results != null)
            {
                foreach (var result in msg.results)
                {
                    // Final results overwrite names recorded from eliminations at the same
                    // positions; positions absent from the results keep their earlier names.
                    placementNames[result.position] = result.playerName;
                }
            }

            string myPlayerId = GetMyPlayerId();
            // The winner is found by comparing the message's winner id with the local player's id
            // as a string.
            isWinner = msg.winnerId == myPlayerId;

            myWinnings = 0;
            // Example: if the local player is not the winner but appears in results with prize
            // 300, myWinnings becomes 300; if the player appears nowhere, it stays 0.
            if (isWinner)
            {
                myWinnings = msg.prizeWon;
            }
            else if (msg.results != null)
            {
                foreach (var result in msg.results)
                {
                    if (result.playerId == myPlayerId)
                    {
                        myWinnings = result.prize;
                        break;
                    }
                }
            }

            ShowResults(msg, isWinner);
        }

        /// <summary>
        /// The displayed winnings come from myWinnings, not from msg; the isWinner argument only
        /// picks the sound. Each call starts its own coroutine, so repeated calls run their delays
        /// and fades side by side.
        /// </summary>
        public void ShowResults(SNGFinishedMessage msg, bool isWinner)
        {
            StartCoroutine(ShowResultsAnimation(msg, isWinner));
        }

        public void SetContinueCallback(System.Action callback)
        {
            onContinueCallback = callback;
        }

        /// <summary>
        /// Same effect as SetContinueCallback: it overwrites the one shared callback field.
        /// </summary>
        public void SetCloseCallback(System.Action callback)
        {
            onContinueCallback = callback;
        }

        /// <summary>
        /// Records the name at finishPosition and shows the overlay at once, without
        /// showResultsDelay, playing the lose sound.
        /// </summary>
        public void ShowEliminationResult(string playerName, int finishPosition)
        {
            StartCoroutine(ShowEliminationAnimation(playerName, finishPosition));
        }

        /// <summary>
        /// Turns off input and deactivates the container but leaves alpha as it is; the show
        /// coroutines set alpha back to 0 before fading in.
        /// </summary>
        public void Hide()
        {
            if (canvasGroup != null)
            {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }

            if (overlayContainer != null)
            {
                overlayContainer.SetActive(false);
            }
        }

        private IEnumerator ShowResultsAnimation(SNGFinishedMessage msg, bool isWinner)
        {
            if (showResultsDelay > 0)
            {
                yield return new WaitForSeconds(showResultsDelay);
            }

            if (overlayContainer != null)
            {
                overlayContainer.SetActive(true);
            }

            // Runs on every show, after the container is active; it adds components only when they
            // are missing.
            EnsureOverlaySortingOrder();

            if (canvasGroup != null)
            {
                // Input is enabled before the fade starts, so the continue button can be clicked
                // during the 0.3 second fade-in.
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                yield return FadeCanvasGroup(canvasGroup, 0f, 1f, 0.3f);
            }

            // Text and images are filled only after the fade finishes, so during the fade the
            // overlay shows whatever it held before.
            UpdateResultsDisplay();

            if (AudioManager.Instance != null)
            {
                if (isWinner)
                {
                    AudioManager.Instance.PlaySFX("sng_win", 1f);
                }
                else
                {
                    AudioManager.Instance.PlaySFX("sng_lose", 1f);
                }
            }
        }

        private IEnumerator ShowEliminationAnimation(string playerName, int finishPosition)
        {
            placementNames[finishPosition] = playerName;

            if (overlayContainer != null)
            {
                overlayContainer.SetActive(true);
            }

            EnsureOverlaySortingOrder();

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                yield return FadeCanvasGroup(canvasGroup, 0f, 1f, 0.3f);
            }

            UpdateResultsDisplay();

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("sng_lose", 1f);
            }
        }

        /// <summary>
        /// Override sorting lets this object sort independently of its parent canvas. A nested
        /// Canvas also needs its own GraphicRaycaster for its buttons to receive clicks, which is
        /// why the second check exists.
        /// </summary>
        private void EnsureOverlaySortingOrder()
        {
            if (overlayContainer == null) return;

            if (overlayCanvas == null)
            {
                overlayCanvas = overlayContainer.GetComponent<Canvas>();
                if (overlayCanvas == null)
                {
                    overlayCanvas = overlayContainer.AddComponent<Canvas>();
                }
            }

            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingOrder = OVERLAY_SORTING_ORDER;

            var raycaster = overlayContainer.GetComponent<GraphicRaycaster>();
            if (raycaster == null)
            {
                overlayContainer.AddComponent<GraphicRaycaster>();
            }
        }

        /// <summary>
        /// Reads only fields and placementNames, never a message, so it shows whatever state the
        /// handlers or the public setters last left.
        /// </summary>
        private void UpdateResultsDisplay()
        {
            if (prizepoolTitleLabel != null)
            {
                prizepoolTitleLabel.text = "Winnings:";
            }

            // MY WINNINGS in prizepool amount
            if (prizepoolAmountLabel != null)
            {
                prizepoolAmountLabel.text = $"{FormatChips(myWinnings)} Chips";
            }

            // Update placement labels (replace labels with names, "???" if unknown)
            if (firstPlacePlayerLabel != null)
            {
                firstPlacePlayerLabel.text = GetPlacementName(1);
            }

            if (secondPlacePlayerLabel != null)
            {
                secondPlacePlayerLabel.text = GetPlacementName(2);
            }

            if (thirdPlacePlayerLabel != null)
            {
                thirdPlacePlayerLabel.text = GetPlacementName(3);
            }

            if (prizepoolImage != null)
            {
                Sprite spriteForMultiplier = GetSpriteForMultiplier(cachedMultiplier);
                if (spriteForMultiplier != null)
                {
                    prizepoolImage.sprite = spriteForMultiplier;
                    prizepoolImage.SetNativeSize();
                    // Centering after SetNativeSize resets anchors, pivot and position, so the
                    // resized image sits at the parent's center whatever its new size.
                    CenterInParent(prizepoolImage.rectTransform);
                    prizepoolImage.gameObject.SetActive(true);
                }
                else
                {
                    Log.W($"[SNGResultsController] No sprite assigned for {cachedMultiplier}x multiplier");
                    prizepoolImage.gameObject.SetActive(false);
                }
            }

            // Update shadow image with multiply blend
            if (prizepoolShadowImage != null)
            {
                Sprite shadowSprite = GetShadowSpriteForMultiplier(cachedMultiplier);
                if (shadowSprite != null)
                {
                    prizepoolShadowImage.sprite = shadowSprite;
                    prizepoolShadowImage.SetNativeSize();
                    CenterInParent(prizepoolShadowImage.rectTransform);
                    prizepoolShadowImage.gameObject.SetActive(true);
                    
                    // Apply multiply blend material
                    if (multiplyBlendMaterial != null)
                    {
                        // The material is only ever assigned here, so it stays on the shadow image
                        // for later fills.
                        prizepoolShadowImage.material = multiplyBlendMaterial;
                    }
                }
                else
                {
                    prizepoolShadowImage.gameObject.SetActive(false);
                }
            }

        }

        /// <summary>
        /// Returns the player's name for a placement position, or "???" if unknown.
        /// </summary>
        private string GetPlacementName(int position)
        {
            return placementNames.TryGetValue(position, out string name) ? name : "???";
        }

        /// <summary>
        /// Unlisted values fall back to the 2x sprite, including a cachedMultiplier of 0 when no
        /// start, reconnect or finished event has set it.
        /// </summary>
        private Sprite GetSpriteForMultiplier(int multiplier)
        {
            return multiplier switch
            {
                2 => sprite2x,
                3 => sprite3x,
                5 => sprite5x,
                10 => sprite10x,
                100 => sprite100x,
                1000 => sprite1000x,
                _ => sprite2x
            };
        }

        private Sprite GetShadowSpriteForMultiplier(int multiplier)
        {
            return multiplier switch
            {
                2 => sprite2xShadow,
                3 => sprite3xShadow,
                5 => sprite5xShadow,
                10 => sprite10xShadow,
                100 => sprite100xShadow,
                1000 => sprite1000xShadow,
                _ => sprite2xShadow
            };
        }

        /// <summary>
        /// A registered callback replaces the default navigation entirely; neither path calls Hide.
        /// </summary>
        private void OnContinueClicked()
        {
            if (onContinueCallback != null)
            {
                onContinueCallback.Invoke();
            }
            else
            {
                NavigateToMainHub();
            }
        }

        /// <summary>
        /// When SceneTransitionManager has no instance, nothing happens and the button has no
        /// visible effect.
        /// </summary>
        private void NavigateToMainHub()
        {
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub");
            }
        }

        /// <summary>
        /// Alpha follows elapsed divided by duration, clamped by Lerp; with duration 0.3 and 0.1 s
        /// frames it steps through about 0.33, 0.67 and then 1. The final assignment sets the exact
        /// target, also when duration is 0 or less and the loop never runs.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                cg.alpha = Mathf.Lerp(from, to, elapsed / duration);
                yield return null;
            }
            cg.alpha = to;
        }

        /// <summary>
        /// Anchors and pivot at (0.5, 0.5) with a zero anchored position put the rect's center on
        /// its parent's center.
        /// </summary>
        private void CenterInParent(RectTransform rt)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
        }

        private string FormatChips(int amount)
        {
            return UtilitiesManager.FormatNumber(amount);
        }

        /// <summary>
        /// Falls back to an empty string when the manager or its current player data is missing;
        /// otherwise it converts the id with ToString so it can be compared with the string ids in
        /// messages.
        /// </summary>
        private string GetMyPlayerId()
        {
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                return PlayerDataManager.Instance.CurrentPlayerData.id.ToString();
            }
            return "";
        }

        /// <summary>
        /// Only updates the cache and redraws nothing now; the next UpdateResultsDisplay picks up
        /// cachedMultiplier.
        /// </summary>
        public void SetPrizepoolInfo(int multiplier, int prizepool)
        {
            cachedMultiplier = multiplier;
            cachedPrizepool = prizepool;
        }

        /// <summary>
        /// Overwrites any name already stored at that position; the new name shows on the next
        /// overlay fill.
        /// </summary>
        public void SetPlacementName(int position, string playerName)
        {
            placementNames[position] = playerName;
        }
    }
}
