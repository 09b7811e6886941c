using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// A single rolling digit display using sprite cropping.
    /// Supports inspector-placed usage (pre-placed RectTransform) or fully programmatic setup via Setup().
    /// </summary>
    public class RollingDigit : MonoBehaviour
    {
        /// <summary>
        /// Sprite asset references for inspector setup.
        /// If stripSprite is set, Setup() runs automatically in Awake().
        /// </summary>
        [Header("Sprite Assets (for Inspector setup)")]
        [SerializeField] private Sprite stripSprite;
        /// <summary>
        /// Optional; when null no Background child is created.
        /// </summary>
        [SerializeField] private Sprite backgroundSprite;

        [Header("Animation")]
        [SerializeField] private float animationDuration = 0.3f;
        [SerializeField] private AnimationCurve easeCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        // Components created in Setup()
        private Image backgroundImage;
        private RectTransform digitStripRect;
        private Image digitStripImage;

        // State
        private float digitHeight;
        private int currentDigit;

        // Animation state
        private float animStartY;
        private float animTargetY;
        private float animElapsed;
        private bool isAnimatingRoll;

        /// <summary>
        /// Tracks whether Setup() has been called (either manually or via auto-setup in Awake).
        /// </summary>
        private bool isSetUp;

        /// <summary>
        /// Awake runs when the component is added, before an AddComponent caller can call Setup;
        /// with no strip assigned it only logs and waits.
        /// </summary>
        private void Awake()
        {
            // Auto-call Setup in Awake if sprite references are assigned in the Inspector
            if (!isSetUp && stripSprite != null)
            {
                RectTransform rect = GetComponent<RectTransform>();
                // The current RectTransform size is used as the cell size, so the height must
                // equal one digit cell in the strip.
                Setup(stripSprite, backgroundSprite, rect.sizeDelta.x, rect.sizeDelta.y);
            }
            else if (!isSetUp)
            {
                Log.W($"[RollingDigit] '{gameObject.name}': No stripSprite assigned, waiting for Setup() call");
            }
        }

        /// <summary>
        /// Sets up the rolling digit with required sprite assets.
        /// Called programmatically by RollingNumberDisplay when auto-creating digit slots,
        /// or automatically in Awake when used as a pre-configured inspector object.
        /// </summary>
        /// <param name="strip">Digit strip sprite (spritesheet with digits 0-9 vertically stacked) — REQUIRED</param>
        /// <param name="bg">Background/base sprite shown behind the digit strip (optional, null for no background)</param>
        /// <param name="width">Width of the digit display area in pixels</param>
        /// <param name="height">Height of the digit display area in pixels (must match per-digit height within the strip)</param>
        public void Setup(Sprite strip, Sprite bg, float width, float height)
        {
            // Setup runs only once; later calls are ignored even with different sprites or sizes.
            if (isSetUp)
            {
                return;
            }

            isSetUp = true;

            digitHeight = height;

            // Set root RectTransform size
            RectTransform rootRect = GetComponent<RectTransform>();
            // Setup forces the root size to the given width and height, overriding whatever was
            // there.
            rootRect.sizeDelta = new Vector2(width, height);

            // =====================================================
            // Create Background sprite
            // =====================================================
            if (bg != null)
            {
                GameObject bgObj = new GameObject("Background");
                bgObj.transform.SetParent(transform, false);
                backgroundImage = bgObj.AddComponent<Image>();
                backgroundImage.sprite = bg;

                RectTransform bgRect = bgObj.GetComponent<RectTransform>();
                bgRect.anchorMin = Vector2.zero;
                bgRect.anchorMax = Vector2.one;
                bgRect.sizeDelta = Vector2.zero;
                bgRect.anchoredPosition = Vector2.zero;
            }

            // =====================================================
            // Create DigitMask with RectMask2D
            // =====================================================
            GameObject maskObj = new GameObject("DigitMask");
            maskObj.transform.SetParent(transform, false);

            RectTransform maskRect = maskObj.AddComponent<RectTransform>();
            maskRect.anchorMin = Vector2.zero;
            maskRect.anchorMax = Vector2.one;
            maskRect.sizeDelta = Vector2.zero;
            maskRect.anchoredPosition = Vector2.zero;

            // Use RectMask2D instead of Mask for cleaner clipping (no shader needed)
            maskObj.AddComponent<RectMask2D>();

            // =====================================================
            // Create DigitStrip sprite with width, height*10
            // =====================================================
            GameObject stripObj = new GameObject("DigitStrip");
            stripObj.transform.SetParent(maskObj.transform, false);

            digitStripImage = stripObj.AddComponent<Image>();
            digitStripImage.sprite = strip;

            digitStripRect = stripObj.GetComponent<RectTransform>();
            digitStripRect.anchorMin = new Vector2(0.5f, 1f);
            digitStripRect.anchorMax = new Vector2(0.5f, 1f);
            digitStripRect.pivot = new Vector2(0.5f, 1f);
            // The strip is ten cells tall, with digit 0 in the top cell and 9 in the bottom one,
            // so the sprite must be stacked in that order.
            digitStripRect.sizeDelta = new Vector2(width, height * 10);
            digitStripRect.anchoredPosition = new Vector2(0, 0);

            currentDigit = 0;
        }

        /// <summary>
        /// Sets the displayed digit (0-9) with optional roll animation.
        /// </summary>
        public void SetDigit(int digit, bool animate = true)
        {
            digit = Mathf.Clamp(digit, 0, 9);

            if (!isSetUp)
            {
                Log.W($"[RollingDigit] '{gameObject.name}': SetDigit({digit}) called but not set up yet!");
                return;
            }

            // A running roll is not skipped even for the same digit, so it restarts from its
            // current position toward that digit.
            if (digit == currentDigit && !isAnimatingRoll) return;

            // The strip is pinned by its top edge, so raising it by digit * height shows that
            // cell; with height 58, digit 3 moves the strip up 174.
            float targetY = digit * digitHeight;

            if (digitStripRect == null)
            {
                Log.E($"[RollingDigit] '{gameObject.name}': digitStripRect is null! Cannot scroll to digit {digit}");
                return;
            }

            if (animate)
            {
                // A roll starts from where the strip is now, so an interrupted roll carries on
                // without jumping.
                animStartY = digitStripRect.anchoredPosition.y;
                animTargetY = targetY;
                animElapsed = 0f;
                isAnimatingRoll = true;
            }
            else
            {
                digitStripRect.anchoredPosition = new Vector2(0, targetY);
                isAnimatingRoll = false;
            }

            currentDigit = digit;
        }

        /// <summary>
        /// Sets the color tint of the digit for feedback (e.g., green when correct).
        /// </summary>
        public void SetColor(Color color)
        {
            if (digitStripImage != null)
            {
                digitStripImage.color = color;
            }
        }

        /// <summary>
        /// Returns true if the digit is currently animating to a new value.
        /// </summary>
        public bool IsAnimating => isAnimatingRoll;

        private void Update()
        {
            if (!isAnimatingRoll || digitStripRect == null) return;

            animElapsed += Time.deltaTime;
            // A zero duration gives infinity or NaN here; Clamp01 brings that to 1 or 0.
            float t = Mathf.Clamp01(animElapsed / animationDuration);

            // Apply ease curve for spring-like roll animation
            float easedT = easeCurve.Evaluate(t);

            float currentY = Mathf.Lerp(animStartY, animTargetY, easedT);
            digitStripRect.anchoredPosition = new Vector2(0, currentY);

            // The final frame lands exactly on the target, since t is clamped to 1.
            if (t >= 1f)
            {
                isAnimatingRoll = false;
            }
        }
    }
}
