using System.Collections;
using UnityEngine;
using TMPro;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Visual representation of a slot bucket at the bottom of the board.
    /// Handles highlight animation when ball lands in this slot.
    /// </summary>
    public class PlinkoSlotBucket : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize. The serialized value only matters until Initialize runs.
        /// </summary>
        [Header("Slot Configuration")]
        [SerializeField] private int slotIndex;
        [SerializeField] private float multiplier = 1f;

        // Cached WaitForSeconds to avoid GC allocations in highlight coroutine
        private static readonly WaitForSeconds cachedFlashWait = new WaitForSeconds(0.15f);

        [Header("Sprites - Red (Low Multipliers: 0.1x, 0.2x, 0.5x)")]
        [SerializeField] private Sprite redOffSprite;
        [SerializeField] private Sprite redOnSprite;

        [Header("Sprites - Yellow (Medium Multipliers: 2x, 4x, 8x)")]
        [SerializeField] private Sprite yellowOffSprite;
        [SerializeField] private Sprite yellowOnSprite;

        [Header("Sprites - Green (High Multipliers: 20x, 100x)")]
        [SerializeField] private Sprite greenOffSprite;
        [SerializeField] private Sprite greenOnSprite;

        [Header("References")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private TextMeshPro multiplierLabel;
        /// <summary>
        /// Used only when no world-space TextMeshPro label is found. UpdateDisplay writes to just
        /// one of the two labels.
        /// </summary>
        [SerializeField] private TextMeshProUGUI multiplierLabelUGUI; // For UI version

        [Header("Highlight Settings")]
        [SerializeField] private float flashDuration = 0.15f;
        [SerializeField] private int flashCount = 5;

        [Header("Bounce Settings")]
        [SerializeField] private float bounceDistance = 0.12f;
        [SerializeField] private float bounceDownDuration = 0.08f;
        [SerializeField] private float bounceUpDuration = 0.15f;
        [SerializeField] private AnimationCurve bounceCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        private Sprite currentOffSprite;
        private Sprite currentOnSprite;
        private Coroutine highlightCoroutine;
        private Coroutine bounceCoroutine;
        private SlotColorType currentColorType;
        /// <summary>
        /// This is the rest position that StopBounce and BounceCoroutine return to. It stays
        /// Vector3.zero until Initialize captures it, so Initialize must run before Highlight or
        /// StopBounce.
        /// </summary>
        private Vector3 originalLocalPosition;

        public int SlotIndex => slotIndex;
        public float Multiplier => multiplier;

        /// <summary>
        /// Missing references are filled from this object and its children. The UGUI label is
        /// looked up only when no world-space label exists.
        /// </summary>
        private void Awake()
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            if (multiplierLabel == null)
                multiplierLabel = GetComponentInChildren<TextMeshPro>();

            if (multiplierLabel == null && multiplierLabelUGUI == null)
                multiplierLabelUGUI = GetComponentInChildren<TextMeshProUGUI>();
        }

        /// <summary>
        /// Initialize the slot with index and multiplier.
        /// </summary>
        public void Initialize(int index, float mult)
        {
            slotIndex = index;
            multiplier = mult;
            // Capture the position here, before any bounce moves the transform. Otherwise a bounce
            // offset would become the new rest position.
            originalLocalPosition = transform.localPosition;
            // Applies the off sprite and label text straight away, so the bucket never shows a
            // stale colour.
            UpdateDisplay();
        }

        /// <summary>
        /// Set a new multiplier value (updates display).
        /// </summary>
        public void SetMultiplier(float mult)
        {
            multiplier = mult;
            UpdateDisplay();
        }

        /// <summary>
        /// Update the visual display based on current multiplier.
        /// Called after ball lands to sync with server-provided multipliers.
        /// </summary>
        public void UpdateDisplay()
        {
            // Get color type for this multiplier
            currentColorType = GetColorTypeForMultiplier(multiplier);

            // Set sprites based on color type
            switch (currentColorType)
            {
                case SlotColorType.Red:
                    currentOffSprite = redOffSprite;
                    currentOnSprite = redOnSprite;
                    break;
                case SlotColorType.Green:
                    currentOffSprite = greenOffSprite;
                    currentOnSprite = greenOnSprite;
                    break;
                case SlotColorType.Yellow:
                default:
                    currentOffSprite = yellowOffSprite;
                    currentOnSprite = yellowOnSprite;
                    break;
            }

            // Apply off sprite
            if (spriteRenderer != null && currentOffSprite != null)
            {
                spriteRenderer.sprite = currentOffSprite;
            }

            // Update label
            var multiplierText = Mathf.Approximately(multiplier, Mathf.Floor(multiplier))
                ? $"{(int)multiplier}x"
                : $"{multiplier:F1}x";

            if (multiplierLabel != null)
            {
                multiplierLabel.text = multiplierText;
            }
            else if (multiplierLabelUGUI != null)
            {
                multiplierLabelUGUI.text = multiplierText;
            }
        }

        /// <summary>
        /// Start the highlight flash animation (when ball lands).
        /// </summary>
        public void Highlight()
        {
            // Restarting the flash from the off sprite keeps rapid repeat landings from leaving
            // the bucket lit.
            StopHighlight();
            highlightCoroutine = StartCoroutine(HighlightCoroutine());

            // Also trigger bounce
            StopBounce();
            bounceCoroutine = StartCoroutine(BounceCoroutine());
        }

        /// <summary>
        /// Stop the highlight animation and reset to default sprite.
        /// </summary>
        public void StopHighlight()
        {
            if (highlightCoroutine != null)
            {
                StopCoroutine(highlightCoroutine);
                highlightCoroutine = null;
            }

            // Reset to off sprite
            if (spriteRenderer != null && currentOffSprite != null)
            {
                // Applied even when no flash was running, so calling this is also a way to force
                // the idle look.
                spriteRenderer.sprite = currentOffSprite;
            }
        }

        /// <summary>
        /// Stop the bounce animation and reset position.
        /// </summary>
        public void StopBounce()
        {
            if (bounceCoroutine != null)
            {
                StopCoroutine(bounceCoroutine);
                bounceCoroutine = null;
            }

            // Reset to original position
            transform.localPosition = originalLocalPosition;
        }

        /// <summary>
        /// Reset the bucket to default state.
        /// </summary>
        public void Reset()
        {
            // Stops both animations before UpdateDisplay, so a running flash cannot overwrite the
            // refreshed off sprite.
            StopHighlight();
            StopBounce();
            UpdateDisplay();
        }

        private IEnumerator HighlightCoroutine()
        {
            // Each cycle is on for 0.15 s and then off for 0.15 s. With flashCount 5 the flash
            // lasts about 1.5 s.
            for (int i = 0; i < flashCount; i++)
            {
                // Flash to on sprite
                if (spriteRenderer != null && currentOnSprite != null)
                {
                    spriteRenderer.sprite = currentOnSprite;
                }
                yield return cachedFlashWait;

                // Flash back to off sprite
                if (spriteRenderer != null && currentOffSprite != null)
                {
                    spriteRenderer.sprite = currentOffSprite;
                }
                yield return cachedFlashWait;
            }

            // Stay on off sprite
            if (spriteRenderer != null && currentOffSprite != null)
            {
                spriteRenderer.sprite = currentOffSprite;
            }

            // Cleared here so StopHighlight does not try to stop a coroutine that has already
            // finished.
            highlightCoroutine = null;
        }

        /// <summary>
        /// Bounce animation - moves bucket down then back up with ease out.
        /// </summary>
        private IEnumerator BounceCoroutine()
        {
            Vector3 startPos = originalLocalPosition;
            // The dip is measured from the stored rest position, not the current one. Overlapping
            // bounces therefore cannot drift the bucket downward.
            Vector3 downPos = originalLocalPosition - new Vector3(0, bounceDistance, 0);

            // Move down (fast)
            float elapsed = 0f;
            while (elapsed < bounceDownDuration)
            {
                elapsed += Time.deltaTime;
                // The clamp keeps the final frame from lerping past downPos when deltaTime
                // overshoots the duration.
                float t = Mathf.Clamp01(elapsed / bounceDownDuration);
                transform.localPosition = Vector3.Lerp(startPos, downPos, t);
                yield return null;
            }
            // Snap exactly to the end point, because the loop can exit on a frame that landed
            // short of it.
            transform.localPosition = downPos;

            // Move back up (ease out)
            elapsed = 0f;
            while (elapsed < bounceUpDuration)
            {
                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / bounceUpDuration);
                // The curve shapes only the return. With the default EaseInOut, t = 0.5 maps to
                // 0.5 but starts and ends slowly.
                float easedT = bounceCurve.Evaluate(linearT);
                transform.localPosition = Vector3.Lerp(downPos, startPos, easedT);
                yield return null;
            }
            // Guarantees the bucket ends exactly at rest, whatever the curve's end value is.
            transform.localPosition = originalLocalPosition;

            bounceCoroutine = null;
        }

        /// <summary>
        /// Only 0.1, 0.2 and 0.5 count as red. 20 and above is green. Everything else, including
        /// 1x, falls through to yellow.
        /// </summary>
        private SlotColorType GetColorTypeForMultiplier(float mult)
        {
            // Use approximate comparison for floating-point safety
            if (Mathf.Approximately(mult, 0.1f) || Mathf.Approximately(mult, 0.2f) || Mathf.Approximately(mult, 0.5f))
                return SlotColorType.Red;
            else if (mult >= 20f)
                return SlotColorType.Green;
            else
                return SlotColorType.Yellow;
        }

        /// <summary>
        /// Runs in the editor, so references are filled in as soon as the component is added or
        /// edited.
        /// </summary>
        private void OnValidate()
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            if (multiplierLabel == null)
                multiplierLabel = GetComponentInChildren<TextMeshPro>();

            if (multiplierLabel == null && multiplierLabelUGUI == null)
                multiplierLabelUGUI = GetComponentInChildren<TextMeshProUGUI>();
        }
    }
}
