/*
 * Shows each peg as an off sprite that briefly switches to an on sprite when OnBallHit is called,
 * using a normal or bonus sprite pair. SetBonusMode picks the pair and shows its off sprite; a
 * flash coroutine runs the on-then-off swap, and Reset cancels any running flash. The coroutine
 * handle is shared state: a new hit restarts the flash rather than stacking a second one.
 */
using System.Collections;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Controls the visual state and physics of a single plinko peg.
    /// Physics materials are now applied by PlinkoBoardController for consistency.
    /// </summary>
    [RequireComponent(typeof(CircleCollider2D))]
    public class PlinkoPeg : MonoBehaviour
    {
        [Header("Sprites")]
        [SerializeField] private Sprite normalOffSprite;
        [SerializeField] private Sprite normalOnSprite;
        [SerializeField] private Sprite bonusOffSprite;
        [SerializeField] private Sprite bonusOnSprite;

        [Header("Flash Settings")]
        [SerializeField] private float flashDuration = 0.1f;

        [Header("References")]
        [SerializeField] private SpriteRenderer spriteRenderer;

        private bool isBonusMode;
        private Sprite currentOffSprite;
        private Sprite currentOnSprite;
        private Coroutine flashCoroutine;

        /// <summary>
        /// A single wait object is shared by every peg, so each flash holds the on sprite for 0.1
        /// seconds.
        /// </summary>
        private static readonly WaitForSeconds cachedFlashWait = new WaitForSeconds(0.1f);

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (spriteRenderer == null)
            {
                spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            }

            // Sets the sprite pair before any hit, so the renderer starts on the normal off
            // sprite.
            SetBonusMode(false);

            // Fallback to colored circle if sprites not assigned
            if (normalOffSprite == null && spriteRenderer != null)
            {
                Log.W($"PlinkoPeg: No sprites assigned on {gameObject.name} - using fallback color");
                spriteRenderer.color = Color.white;
            }
        }

        public void OnBallHit()
        {
            if (flashCoroutine != null)
            {
                // Stopping the earlier flash first keeps its later switch back to off from cutting
                // the new flash short.
                StopCoroutine(flashCoroutine);
            }
            flashCoroutine = StartCoroutine(FlashCoroutine());
        }

        public void SetBonusMode(bool isBonus)
        {
            isBonusMode = isBonus;

            // A bonus pair missing either sprite falls back to the whole normal pair, so
            // mismatched sprites are never mixed.
            if (isBonus && bonusOffSprite != null && bonusOnSprite != null)
            {
                currentOffSprite = bonusOffSprite;
                currentOnSprite = bonusOnSprite;
            }
            else
            {
                currentOffSprite = normalOffSprite;
                currentOnSprite = normalOnSprite;
            }

            // With no off sprite, the renderer keeps whatever sprite it already showed.
            if (spriteRenderer != null && currentOffSprite != null)
            {
                spriteRenderer.sprite = currentOffSprite;
            }
        }

        public void Reset()
        {
            if (flashCoroutine != null)
            {
                StopCoroutine(flashCoroutine);
                // Clearing the handle records that no flash is running.
                flashCoroutine = null;
            }

            if (spriteRenderer != null && currentOffSprite != null)
            {
                spriteRenderer.sprite = currentOffSprite;
            }
        }

        private IEnumerator FlashCoroutine()
        {
            // Switch to On sprite
            if (spriteRenderer != null && currentOnSprite != null)
            {
                spriteRenderer.sprite = currentOnSprite;
            }

            yield return cachedFlashWait;

            // Switch back to Off sprite
            if (spriteRenderer != null && currentOffSprite != null)
            {
                // Reads the current pair at the end, so a mode change during a flash ends on the
                // new mode's off sprite.
                spriteRenderer.sprite = currentOffSprite;
            }

            // Clearing the handle on completion lets OnBallHit and Reset skip stopping a finished
            // coroutine.
            flashCoroutine = null;
        }

        private void OnValidate()
        {
            // Auto-assign sprite renderer
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }
        }
    }
}
