/*
 * Displays an SNG's jackpot multiplier and prize pool as text labels, a sprite chosen by
 * multiplier with a shadow sprite behind it, and an optional tinted background panel. Initialize
 * subscribes to the websocket client's starting and reconnected events and hides the display, and
 * OnDestroy removes those same two listeners. A starting event stores the values and Show runs 7.5
 * seconds later through Invoke. A reconnect with a positive multiplier shows the display at once.
 * Show and SetPrizepoolInfo both lead into UpdateDisplay, which draws from the two cached fields
 * that every path writes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.SNG
{
    public class SNGPrizepoolDisplayController : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private GameObject displayContainer;
        /// <summary>
        /// Show and Hide set both the container's active state and this group's alpha; either
        /// reference may be left unassigned because each is null-checked.
        /// </summary>
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("Text Elements")]
        [SerializeField] private TextMeshProUGUI multiplierLabel;
        [SerializeField] private TextMeshProUGUI prizepoolLabel;

        [Header("Prizepool Image")]
        [SerializeField] private Image prizepoolImage;
        [Tooltip("Shadow image displayed behind the prizepool image with multiply blend")]
        [SerializeField] private Image prizepoolShadowImage;
        [Tooltip("Material for multiply blend effect on shadow (UIMultiplyBlendMat2)")]
        [SerializeField] private Material multiplyBlendMaterial;

        /// <summary>
        /// Each sprite maps to one of the six multipliers handled by GetSpriteForMultiplier; any
        /// other multiplier value falls back to the 2x sprite.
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

        /// <summary>
        /// These pair one-to-one with the multiplier sprites and are chosen the same way, including
        /// the fallback to the 2x shadow for unlisted values.
        /// </summary>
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

        [Header("Optional Styling")]
        [SerializeField] private Image backgroundPanel;

        private SNGWebSocketClient webSocketClient;
        /// <summary>
        /// Both event handlers and SetPrizepoolInfo write currentMultiplier and currentPrizepool,
        /// and Show reads them, so Show displays whichever values arrived last from any of these
        /// sources.
        /// </summary>
        private int currentMultiplier;
        private int currentPrizepool;
        private bool isInitialized;

        /// <summary>
        /// A null client is accepted; no events are then received and the display stays hidden
        /// until Show is called directly.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient)
        {
            webSocketClient = wsClient;

            if (webSocketClient != null)
            {
                webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            }

            Hide(); // Hidden until SNG starts
            isInitialized = true;
        }

        /// <summary>
        /// Removes exactly the two listeners added in Initialize so the client stops calling into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
            }
        }

        private void HandleSNGStarting(SNGStartingMessage msg)
        {
            // Store multiplier/prizepool but DON'T show yet
            // Display will appear 7.5s from now (after jackpot reveal animation)
            currentMultiplier = msg.jackpotMultiplier;
            currentPrizepool = msg.prizePool;

            // nameof keeps the string passed to Invoke in step with the method's name, since
            // Invoke looks the method up by that name on this MonoBehaviour.
            Invoke(nameof(ShowAfterJackpotReveal), 7.5f);
        }

        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // A reconnect message whose multiplier is 0 or negative leaves both the stored values
            // and the visibility untouched.
            if (msg.jackpotMultiplier <= 0)
            {
                return;
            }

            currentMultiplier = msg.jackpotMultiplier;
            currentPrizepool = msg.prizePool;
            Show(); // Show immediately on reconnect (no jackpot reveal sequence)
        }

        /// <summary>
        /// Shows whatever is cached; if nothing has been received yet, this gives '0x', a prize
        /// pool of 0 and the 2x fallback sprites.
        /// </summary>
        public void Show()
        {
            if (displayContainer != null)
            {
                displayContainer.SetActive(true);
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }

            UpdateDisplay(currentMultiplier, currentPrizepool);
        }

        public void Hide()
        {
            if (displayContainer != null)
            {
                displayContainer.SetActive(false);
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Updates the cache and redraws, but does not activate the container or restore alpha, so
        /// a hidden display stays hidden until Show runs.
        /// </summary>
        public void SetPrizepoolInfo(int multiplier, int prizepool)
        {
            currentMultiplier = multiplier;
            currentPrizepool = prizepool;
            UpdateDisplay(multiplier, prizepool);
        }

        /// <summary>
        /// Target of the delayed Invoke. It runs Show with whatever values are cached when the 7.5
        /// seconds elapse, which may be newer than the starting message's values.
        /// </summary>
        private void ShowAfterJackpotReveal()
        {
            Show();
        }

        /// <summary>
        /// Each element is optional and updated independently. The sprite lookup returns null only
        /// when the matching sprite field is unassigned; in that case the image is hidden and a
        /// warning is logged.
        /// </summary>
        private void UpdateDisplay(int multiplier, int prizepool)
        {
            if (multiplierLabel != null)
            {
                // For example, multiplier 5 with prizepool 2500 gives 'Multiplier: 5x' and
                // 'Prizepool: ' followed by FormatNumber's rendering of 2500 and ' Chips'.
                multiplierLabel.text = $"Multiplier: {multiplier}x";
            }

            if (prizepoolLabel != null)
            {
                prizepoolLabel.text = $"Prizepool: {FormatChips(prizepool)} Chips";
            }

            // Update prizepool image
            if (prizepoolImage != null)
            {
                Sprite spriteForMultiplier = GetSpriteForMultiplier(multiplier);
                if (spriteForMultiplier != null)
                {
                    prizepoolImage.sprite = spriteForMultiplier;
                    // SetNativeSize resizes the rect to the new sprite's pixel size, so sprites of
                    // different sizes are not drawn at the previous sprite's dimensions.
                    prizepoolImage.SetNativeSize();
                    prizepoolImage.gameObject.SetActive(true);
                }
                else
                {
                    Log.W($"[SNGPrizepoolDisplayController] No sprite assigned for {multiplier}x multiplier");
                    prizepoolImage.gameObject.SetActive(false);
                }
            }

            // Update shadow image with multiply blend
            if (prizepoolShadowImage != null)
            {
                Sprite shadowSprite = GetShadowSpriteForMultiplier(multiplier);
                if (shadowSprite != null)
                {
                    prizepoolShadowImage.sprite = shadowSprite;
                    prizepoolShadowImage.SetNativeSize();
                    prizepoolShadowImage.gameObject.SetActive(true);
                    
                    // Apply multiply blend material
                    if (multiplyBlendMaterial != null)
                    {
                        // The material is only ever assigned here and never cleared, so once set
                        // it stays on the shadow image for later multipliers.
                        prizepoolShadowImage.material = multiplyBlendMaterial;
                    }
                }
                else
                {
                    Log.W($"[SNGPrizepoolDisplayController] No shadow sprite assigned for {multiplier}x multiplier");
                    prizepoolShadowImage.gameObject.SetActive(false);
                }
            }

            if (backgroundPanel != null)
            {
                Color jackpotColor = JackpotMultipliers.GetColor(multiplier);
                // Only alpha is overridden; the RGB channels come from JackpotMultipliers for this
                // multiplier.
                jackpotColor.a = 0.2f; // Slightly transparent
                backgroundPanel.color = jackpotColor;
            }
        }

        /// <summary>
        /// Unlisted values such as 0, 4 or 50 hit the discard arm and get the 2x sprite, so the
        /// null branch in UpdateDisplay is reached only through unassigned fields.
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
        /// Wraps UtilitiesManager.FormatNumber; the caller appends the ' Chips' suffix.
        /// </summary>
        private string FormatChips(int amount)
        {
            return UtilitiesManager.FormatNumber(amount);
        }
    }
}
