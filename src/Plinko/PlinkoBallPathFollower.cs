/*
 * Animates one purely visual Plinko ball along a precomputed path of lane steps instead of
 * simulating physics. Initialize stores the sequence and board geometry, checks that the summed
 * steps end over the target slot, and starts AnimatePath. AnimatePath arcs from anchor to anchor
 * row by row, raises a peg hit with a squash and a peg light at each row, then drops the ball into
 * the bucket. Landing raises OnSlotEntered and OnBallLanded and hides the sprite; one frame later
 * it raises OnBallFinished and deactivates the object. Awake must run first so the sprite scale is
 * captured and any Rigidbody2D and colliders are switched off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Visual-only ball. Walks the server's bounce sequence row by row: airborne
    /// arcs between anchors, a pop and a peg highlight at each row. The path is
    /// computed from <c>bounceSequence</c>, not from a live physics simulation.
    /// </summary>
    public class PlinkoBallPathFollower : MonoBehaviour, IPlinkoBall
    {
        /// <summary>
        /// Nudge from the pivot to the peg's visual centre.
        /// </summary>
        private const float PegYOffset = 0.03f;
        [Header("Visuals")]
        [SerializeField] private SpriteRenderer spriteRenderer;

        private int ballIndex;
        private int targetSlot;
        /// <summary>
        /// Per-row lane steps from the outcome; LaneAfter sums them, and each unit shifts x by half
        /// a peg spacing.
        /// </summary>
        private int[] bounceSequence;
        private PlinkoBoardConfig config;
        private PlinkoCoordinateSystem coordinateSystem;
        private Vector3 boardOrigin;
        private IReadOnlyList<PlinkoPeg> pegs;
        /// <summary>
        /// Scale restored after each squash pulse; taken from the sprite's own transform when there
        /// is one, else from the ball root.
        /// </summary>
        private Vector3 spriteBaseScale;
        /// <summary>
        /// Running squash pulse, kept so the next bounce can stop it before starting another.
        /// </summary>
        private Coroutine squashRoutine;

        public event Action<int, Vector2> OnPegHit;
        public event Action<int, int> OnSlotEntered;
        public event Action<int, int> OnBallLanded;
        public event Action<int> OnBallFinished;

        public int BallIndex => ballIndex;
        public int TargetSlot => targetSlot;
        public bool HasLanded { get; private set; }

        private void Awake()
        {
            // Looks on this object first, then in children; both may fail and leave it null, so
            // each later sprite use is guarded by a null check.
            if (!spriteRenderer)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }
            if (!spriteRenderer)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            spriteBaseScale = spriteRenderer != null
                ? spriteRenderer.transform.localScale
                : transform.localScale;

            // Path only — no live physics on the ball.
            if (TryGetComponent(out Rigidbody2D rb))
            {
                // With simulation off, physics contacts cannot move the ball while the coroutines
                // set transform.position directly.
                rb.isKinematic = true;
                rb.simulated = false;
            }
            foreach (var col in GetComponents<Collider2D>())
            {
                col.enabled = false;
            }
        }

        /// <summary>
        /// Call after the ball is placed at its drop point, because AnimatePath starts from the
        /// current transform.position. The sequence should hold at least config.rows entries;
        /// LaneAfter stops at its length, so a shorter or null sequence leaves later rows in the
        /// last lane reached.
        /// </summary>
        public void Initialize(int index, int target, int[] sequence,
            Vector3 origin, PlinkoCoordinateSystem coords,
            PlinkoBoardConfig boardConfig, IReadOnlyList<PlinkoPeg> boardPegs)
        {
            ballIndex = index;
            targetSlot = target;
            bounceSequence = sequence;
            boardOrigin = origin;
            coordinateSystem = coords;
            config = boardConfig;
            pegs = boardPegs;
            HasLanded = false;
            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = true;
            }

            // The path's final anchor is expected to be the target slot centre;
            // no end-correction is applied.
            float finalLaneX = boardOrigin.x + LaneAfter(config.rows) * config.pegSpacing * 0.5f;
            float slotCenterX = boardOrigin.x + coordinateSystem.GetSlotCenterX(targetSlot);
            if (Mathf.Abs(finalLaneX - slotCenterX) > 0.001f)
            {
                // The ball will settle visibly off the intended slot.
                Log.E($"PlinkoBallPathFollower: anchor/slot mismatch for ball {ballIndex} " +
                    $"(finalLaneX={finalLaneX:F4}, slotCentreX={slotCenterX:F4}) — board geometry has drifted");
            }

            StartCoroutine(AnimatePath());
        }

        /// <summary>
        /// Signed count of half spacings from boardOrigin.x after the first row steps; row 0 gives
        /// 0.
        /// </summary>
        private int LaneAfter(int row)
        {
            int lane = 0;
            int steps = Mathf.Min(row, bounceSequence != null ? bounceSequence.Length : 0);
            for (int i = 0; i < steps; i++)
            {
                lane += bounceSequence[i];
            }
            return lane;
        }

        // Each step moves the ball half a peg spacing left or right.
        private Vector3 WorldAnchor(int row)
        {
            float x = boardOrigin.x + LaneAfter(row) * config.pegSpacing * 0.5f;
            // Row 1 sits at pegStartY and each later row one pegSpacing lower; z comes from the
            // ball so its depth does not change.
            float y = boardOrigin.y + config.pegStartY - (row - 1) * config.pegSpacing + PegYOffset;
            return new Vector3(x, y, transform.position.z);
        }

        /// <summary>
        /// Linear by row: with 8 rows, row 1 uses pathStartSegmentDuration, row 8 uses
        /// pathEndSegmentDuration, and row 4 lies 3/7 of the way between them. A single row uses
        /// the start value.
        /// </summary>
        private float SegmentDuration(int row, int rows)
        {
            float t = rows > 1 ? (float)(row - 1) / (rows - 1) : 0f;
            return Mathf.Lerp(config.pathStartSegmentDuration, config.pathEndSegmentDuration, t);
        }

        private IEnumerator AnimatePath()
        {
            int rows = config.rows;
            Vector3 from = transform.position;

            for (int row = 1; row <= rows; row++)
            {
                Vector3 anchor = WorldAnchor(row);
                // Waits for the arc to finish before snapping and bouncing; the snap removes any
                // offset left by the last frame's step.
                yield return StartCoroutine(ArcTo(from, anchor, SegmentDuration(row, rows)));

                from = anchor;
                transform.position = from;
                Bounce(row, from);
            }

            yield return StartCoroutine(Settle(from));

            // Set before the events so handlers that read HasLanded see true.
            HasLanded = true;
            OnSlotEntered?.Invoke(ballIndex, targetSlot);
            OnBallLanded?.Invoke(ballIndex, targetSlot);

            // Hide the ball once it has landed.
            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = false;
            }

            // One frame so anything subscribed this frame still sees HasLanded.
            yield return null;

            OnBallFinished?.Invoke(ballIndex);
            gameObject.SetActive(false);
        }

        /// <summary>Parabola from one anchor to the next, with a small pop added on top.</summary>
        private IEnumerator ArcTo(Vector3 from, Vector3 to, float duration)
        {
            // The clamp keeps the divisions below from reaching zero.
            duration = Mathf.Max(duration, 0.01f);
            float g = -Mathf.Abs(config.pathGravity);
            Vector3 delta = to - from;
            // Gravity is vertical, so each velocity component is implied by duration alone.
            float v0x = delta.x / duration;
            // Solves from.y + v0y*d + 0.5*g*d*d = to.y; for example, delta.y -1, d 0.5 and g -10
            // give v0y 0.5, a short rise before falling onto the anchor.
            float v0y = (delta.y - 0.5f * g * duration * duration) / duration;

            // One random spin rate per segment, in degrees per second, applied to the sprite only
            // so the ball's path is not rotated.
            float spin = UnityEngine.Random.Range(-config.pathSpinMax, config.pathSpinMax);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamping t puts the last frame exactly on the target, where the pop term 4u(1-u)
                // is zero; the pop peaks at pathBouncePopHeight when u is 0.5.
                float t = Mathf.Min(elapsed, duration);
                float u = t / duration;

                float popY = config.pathBouncePopHeight * 4f * u * (1f - u);
                float x = from.x + v0x * t;
                float y = from.y + v0y * t + 0.5f * g * t * t + popY;
                transform.position = new Vector3(x, y, from.z);

                if (spriteRenderer != null)
                {
                    spriteRenderer.transform.Rotate(0f, 0f, spin * Time.deltaTime);
                }

                yield return null;
            }
        }

        private void Bounce(int row, Vector3 worldPos)
        {
            // Visual feedback only; nothing here changes the path.
            OnPegHit?.Invoke(ballIndex, worldPos);
            LightNearestPeg(worldPos);

            // A new bounce restarts the pulse from full squash instead of stacking scale changes.
            if (config.pathSquashIntensity > 0f && spriteRenderer != null)
            {
                if (squashRoutine != null)
                {
                    StopCoroutine(squashRoutine);
                }
                squashRoutine = StartCoroutine(SquashPulse());
            }
        }

        private IEnumerator SquashPulse()
        {
            float intensity = config.pathSquashIntensity;
            // Intensity 0.2 gives 1.2 times the base width and 0.8 times the base height, easing
            // back over 0.08 seconds.
            Vector3 squashed = Vector3.Scale(spriteBaseScale, new Vector3(1f + intensity, 1f - intensity, 1f));

            float t = 0f;
            const float duration = 0.08f;
            while (t < duration)
            {
                t += Time.deltaTime;
                // Lerp clamps its fraction, so an overshooting last frame still lands on the base
                // scale; the reset after the loop repeats that.
                spriteRenderer.transform.localScale = Vector3.Lerp(squashed, spriteBaseScale, t / duration);
                yield return null;
            }
            spriteRenderer.transform.localScale = spriteBaseScale;
            squashRoutine = null;
        }

        private void LightNearestPeg(Vector3 worldPos)
        {
            if (pegs == null || pegs.Count == 0)
            {
                return;
            }

            PlinkoPeg nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (var peg in pegs)
            {
                if (peg == null)
                {
                    continue;
                }
                // The cast to Vector2 compares only x and y, ignoring any depth difference.
                float sqr = ((Vector2)(peg.transform.position - worldPos)).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = peg;
                }
            }

            // Only light the peg when the ball is actually near it.
            float maxDist = config.pegSpacing * 0.75f;
            // Squared values avoid a square root; with pegSpacing 1 a peg lights only within 0.75
            // units, which is 0.5625 squared.
            if (nearest != null && nearestSqr <= maxDist * maxDist)
            {
                nearest.OnBallHit();
            }
        }

        // Accelerating into the bucket, with a touch of deliberate rattle that decays.
        private IEnumerator Settle(Vector3 from)
        {
            // One pegSpacing below the last peg row, less 0.01, without PegYOffset.
            float bucketBottom = boardOrigin.y + config.pegStartY - (config.rows - 1) * config.pegSpacing
                - config.pegSpacing - 0.01f;
            float duration = Mathf.Max(config.pathSettleDuration, 0.01f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float u = Mathf.Min(elapsed / duration, 1f);
                // Squaring u starts slowly and speeds up, so the ball accelerates downward.
                float eased = u * u;

                float y = Mathf.Lerp(from.y, bucketBottom, eased);
                // sin(u*6π) gives three full side-to-side cycles, with amplitude shrinking
                // linearly from pathSettleRattle to zero.
                float rattle = config.pathSettleRattle * (1f - u) * Mathf.Sin(u * Mathf.PI * 6f);
                transform.position = new Vector3(from.x + rattle, y, from.z);

                yield return null;
            }

            // Final snap so the ball rests exactly at bucketBottom on its lane x.
            transform.position = new Vector3(from.x, bucketBottom, from.z);
        }
    }
}
