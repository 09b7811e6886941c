using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Needs a Rigidbody2D and CircleCollider2D on the same object. The ball falls under physics
    /// and is steered in stages toward a preset slot, then reports one landing and disables itself.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(CircleCollider2D))]
    public class PlinkoBallPhysics : MonoBehaviour, IPlinkoBall
    {
        [Header("Identity")]
        [SerializeField] private int ballIndex;
        [SerializeField] private int targetSlot;

        [Header("Visuals")]
        [SerializeField] private SpriteRenderer spriteRenderer;

        private Rigidbody2D rb;
        private CircleCollider2D circleCollider;
        private PlinkoBoardConfig currentConfig;
        private PhysicsMaterial2D sharedMaterial;
        private PlinkoCoordinateSystem coordinateSystem;

        private bool isInitialized;
        private bool hasEnteredSlot;

        // Board dimensions for late-game guidance calculations
        private float boardTop;
        private float boardHeight;

        // Organic jitter state
        private float wobbleTime;
        private Vector3 spriteBasePos;
        private bool canWobble;

        // Anti-stuck system
        private float stuckTimer = 0f;
        private const float STUCK_TIME_THRESHOLD = 0.4f;   // If stuck for 0.4s, apply recovery force
        private const float STUCK_SPEED_THRESHOLD = 0.3f;  // Below this speed = stuck

        // Position-lock state for guaranteed ball-slot alignment
        private bool isInPositionLock;
        private float targetSlotX;
        private float entryFallSpeed;

        // Events
        public event Action<int, Vector2> OnPegHit;
        public event Action<int, int> OnSlotEntered;
        public event Action<int, int> OnBallLanded;
        public event Action<int> OnBallFinished;

        // IPlinkoBall implementation
        public int BallIndex => ballIndex;
        public int TargetSlot => targetSlot;
        public bool HasLanded { get; private set; }

        private void Awake()
        {
            rb = GetComponent<Rigidbody2D>();
            circleCollider = GetComponent<CircleCollider2D>();

            if (!spriteRenderer)
                spriteRenderer = GetComponent<SpriteRenderer>();
            if (!spriteRenderer)
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();

            if (spriteRenderer)
            {
                spriteBasePos = spriteRenderer.transform.localPosition;
                // Don't wobble if sprite is on same object (would conflict with Rigidbody)
                canWobble = spriteRenderer.gameObject != gameObject;
                wobbleTime = UnityEngine.Random.Range(0f, 10f);
            }
        }

        public void Initialize(int index, int target, float topY, float bottomY,
            PlinkoCoordinateSystem coordSystem, PlinkoBoardConfig config)
        {
            ballIndex = index;
            targetSlot = target;
            boardTop = topY;
            // boardHeight is negative when bottomY lies below topY, so (y - boardTop) /
            // boardHeight runs from 0 at the top to 1 at the bottom. Example: top 5, bottom -5
            // gives height -10, and y = 0 gives 0.5.
            boardHeight = bottomY - topY; // Negative since bottom is lower
            coordinateSystem = coordSystem;
            currentConfig = config;

            // Physics is applied before isInitialized is set, so FixedUpdate never runs guidance
            // on a body that still has its prefab gravity and drag.
            ApplyUnifiedPhysics();

            isInitialized = true;
            // Resetting these flags lets a pooled ball be reused. The position-lock flag, stuck
            // timer, body type and sprite visibility are reset here as well.
            hasEnteredSlot = false;
            HasLanded = false;
            isInPositionLock = false;
            stuckTimer = 0f;
            rb.isKinematic = false;
            if (circleCollider != null)
                circleCollider.isTrigger = false;
            if (spriteRenderer != null)
                spriteRenderer.enabled = true;
        }

        private void ApplyUnifiedPhysics()
        {
            // Without a config the body keeps whatever gravity and drag it already had.
            if (currentConfig == null) return;

            rb.gravityScale = currentConfig.gravityScale;
            rb.drag = currentConfig.linearDrag;
            rb.mass = 1f; // Standardized mass for all bets

            // The collider material is only replaced when one was supplied; otherwise the collider
            // keeps its current material.
            if (circleCollider && sharedMaterial != null)
                circleCollider.sharedMaterial = sharedMaterial;
        }

        public void ApplyPhysicsSettings(PlinkoBoardConfig config, PhysicsMaterial2D material)
        {
            currentConfig = config;
            sharedMaterial = material;
            ApplyUnifiedPhysics();
        }

        // Overload for backward compatibility - creates material from config
        public void ApplyPhysicsSettings(PlinkoBoardConfig config)
        {
            currentConfig = config;

            // A fallback material is built only once. Later calls keep the first bounciness and
            // friction even if the config differs.
            if (sharedMaterial == null)
            {
                sharedMaterial = new PhysicsMaterial2D("FallbackBallMat");
                sharedMaterial.bounciness = config.bounciness;
                sharedMaterial.friction = config.friction;
            }

            ApplyUnifiedPhysics();
        }

        public void IgnoreCollisionWithBall(PlinkoBallPhysics otherBall)
        {
            // Skips null and self, because ignoring a collider against itself would be pointless.
            if (otherBall == null || otherBall == this)
                return;

            Collider2D otherCollider = otherBall.GetComponent<Collider2D>();
            if (circleCollider != null && otherCollider != null)
            {
                Physics2D.IgnoreCollision(circleCollider, otherCollider, true);
            }
        }

        private void Update()
        {
            if (!isInitialized || currentConfig == null)
                return;

            // The offset is applied to a child sprite only, so the visual jitters while the
            // physics position and collisions stay unchanged.
            if (canWobble && spriteRenderer)
            {
                wobbleTime += Time.deltaTime * currentConfig.wobbleSpeed;
                Vector3 offset = new Vector3(
                    Mathf.Sin(wobbleTime) * currentConfig.wobbleMagnitude,
                    Mathf.Cos(wobbleTime) * currentConfig.wobbleMagnitude,
                    0f
                );
                spriteRenderer.transform.localPosition = spriteBasePos + offset;
            }
        }

        private void FixedUpdate()
        {
            // Once in a slot, LandRoutine owns the body, so speed caps, guidance and anti-stick
            // all stop.
            if (!isInitialized || hasEnteredSlot) return;

            // Caps come first so guidance starts from a bounded velocity. Each step writes
            // rb.velocity, so later steps see earlier changes.
            EnforceSpeedLimits();
            ApplyGuidanceLogic();
            CheckAntiStick();
        }

        private void EnforceSpeedLimits()
        {
            Vector2 vel = rb.velocity;

            // Cap horizontal speed (always constrain to stay within board)
            float maxHSpeed = 4f;
            // Example: vx = -6 becomes -4 and vy = -30 becomes -25. Upward speed is never capped.
            if (Mathf.Abs(vel.x) > maxHSpeed)
            {
                vel.x = Mathf.Sign(vel.x) * maxHSpeed;
            }

            // Cap fall speed - ball should NEVER freefall
            float maxVSpeed = 25f;  // Increased to allow build up approaching slots
            if (vel.y < -maxVSpeed)
            {
                vel.y = -maxVSpeed;
            }

            rb.velocity = vel;
        }

        private void CheckAntiStick()
        {
            // Below 0.3 units/s for more than 0.4 s, which is about 20 steps at a 0.02 s fixed
            // step, the ball gets a downward impulse with a small random sideways part. The timer
            // then restarts.
            if (rb.velocity.magnitude < STUCK_SPEED_THRESHOLD)
            {
                stuckTimer += Time.fixedDeltaTime;
                if (stuckTimer > STUCK_TIME_THRESHOLD)
                {
                    float jitterX = UnityEngine.Random.Range(-0.3f, 0.3f);
                    rb.AddForce(new Vector2(jitterX, -1.5f), ForceMode2D.Impulse);
                    stuckTimer = 0f;
                }
            }
            else
            {
                stuckTimer = 0f;
            }
        }

        private void ApplyGuidanceLogic()
        {
            if (currentConfig.guidanceStrength <= 0f)
                return;

            // Progress is 0 at the top and 1 at the bottom. The zones are checked from the deepest
            // first, so the ratios must satisfy settling < finalApproach < positionLock for every
            // zone to be reachable.
            float progress = (transform.position.y - boardTop) / boardHeight;

            // Three-level guidance system:
            // 1. Position Lock Zone: Ball IS slot position, guaranteed landing
            // 2. Final Approach Zone: Enhanced correction toward target
            // 3. Settling Zone: Strong damping to kill overshoot momentum

            if (progress > currentConfig.positionLockRatio)
            {
                ApplyPositionLock(progress);
            }
            else if (progress > currentConfig.finalApproachRatio)
            {
                ApplyFinalApproach(progress);
            }
            else if (progress > currentConfig.settlingZoneRatio)
            {
                ApplySettlingDamping(progress);
            }
        }

        private void ApplyPositionLock(float progress)
        {
            // A negative target slot means no steering, so the ball falls freely.
            if (coordinateSystem == null || targetSlot < 0)
                return;

            // Store initial state on first entry
            if (!isInPositionLock)
            {
                isInPositionLock = true;
                targetSlotX = coordinateSystem.GetSlotCenterX(targetSlot);
                // Entry fall speed is at least 2.5, so the eased descent never stalls even if the
                // ball entered the lock zone almost still.
                entryFallSpeed = Mathf.Max(Mathf.Abs(rb.velocity.y), 2.5f);

                // Optional: Disable collision for precise control
                if (currentConfig.disableCollisionsInLockZone && circleCollider != null)
                {
                    circleCollider.isTrigger = true;
                }

                // Switch to kinematic for direct position control
                rb.isKinematic = true;
            }

            // Calculate interpolation progress within lock zone (0 at entry, 1 at slot)
            float lockProgress = Mathf.InverseLerp(
                currentConfig.positionLockRatio,
                1f,
                progress
            );

            // Smooth horizontal lerp toward target slot
            float lerpSpeed = currentConfig.positionLockSpeed * (1f + lockProgress * 2f);
            Vector3 newPos = transform.position;
            float targetX = Mathf.Lerp(
                newPos.x,
                targetSlotX,
                lerpSpeed * Time.fixedDeltaTime
            );

            // Ease from entry fall speed toward a natural, slow fall
            float endFallSpeed = 2.5f;
            float fallSpeed = Mathf.Lerp(entryFallSpeed, endFallSpeed, lockProgress);

            newPos.x = targetX;
            newPos.y -= fallSpeed * Time.fixedDeltaTime;

            rb.MovePosition(newPos);
        }

        private void ApplyFinalApproach(float progress)
        {
            if (coordinateSystem == null || targetSlot < 0)
                return;

            float targetX = coordinateSystem.GetSlotCenterX(targetSlot);
            float dx = targetX - transform.position.x;
            float absDx = Mathf.Abs(dx);

            // Progress within final approach zone (0 to 1)
            float zoneProgress = Mathf.InverseLerp(
                currentConfig.finalApproachRatio,
                1f,
                progress
            );

            // Aggressive ease-in-out curve for late-game
            float easeCurve = Mathf.Pow(zoneProgress, 0.5f);

            Vector2 vel = rb.velocity;

            // Calculate velocity needed to reach target within remaining time
            float remainingHeight = Mathf.Abs(boardHeight) * (1f - progress);
            float estimatedFallSpeed = Mathf.Max(Mathf.Abs(vel.y), 1f);
            float timeToReach = remainingHeight / estimatedFallSpeed;

            // Target velocity to reach slot center
            float requiredVelX = dx / Mathf.Max(timeToReach, 0.1f);
            requiredVelX = Mathf.Clamp(requiredVelX, -5f, 5f);

            // Strong homing with easing
            float homingStrength = currentConfig.finalApproachStrength * easeCurve;
            vel.x = Mathf.MoveTowards(vel.x, requiredVelX, homingStrength * 3f);

            // Critical: If ball is far from target, force horizontal movement
            if (absDx > currentConfig.SlotWidth && zoneProgress > 0.5f)
            {
                vel.x = Mathf.Sign(dx) * Mathf.Max(Mathf.Abs(vel.x), 1.5f);
            }

            // If very close, dampen horizontal to prevent overshoot
            if (absDx < currentConfig.SlotWidth * STUCK_SPEED_THRESHOLD)
            {
                vel.x = dx * 2f;
            }

            // Ensure minimum downward velocity to prevent stalling
            if (vel.y > -0.5f)
            {
                vel.y = -0.5f;
            }

            rb.velocity = vel;
        }

        private void ApplySettlingDamping(float progress)
        {
            if (coordinateSystem == null || targetSlot < 0)
                return;

            float targetX = coordinateSystem.GetSlotCenterX(targetSlot);
            float dx = targetX - transform.position.x;
            float currentVelX = rb.velocity.x;
            float absDx = Mathf.Abs(dx);

            // Progress within settling zone (0 to 1)
            float zoneProgress = Mathf.InverseLerp(
                currentConfig.settlingZoneRatio,
                currentConfig.finalApproachRatio,
                progress
            );

            Vector2 vel = rb.velocity;

            // Strongly dampen any velocity moving away from target
            bool movingAway = (dx > 0 && currentVelX < 0) || (dx < 0 && currentVelX > 0);

            if (movingAway)
            {
                // Apply increasingly strong damping as we approach
                float damping = Mathf.Lerp(
                    currentConfig.settlingDamping,
                    0.7f,
                    zoneProgress
                );
                vel.x *= damping;
            }

            // Also apply subtle corrective nudge toward target
            float nudgeStrength = absDx * 0.3f * (1f + zoneProgress);
            // The nudge is kept between 0.05 and 0.5 per frame at 60 Hz. Scaling by fixedDeltaTime
            // * 60 keeps the total push the same if the physics rate changes.
            nudgeStrength = Mathf.Clamp(nudgeStrength, 0.05f, 0.5f);
            vel.x += Mathf.Sign(dx) * nudgeStrength * Time.fixedDeltaTime * 60f;

            rb.velocity = vel;
        }

        private void OnCollisionEnter2D(Collision2D col)
        {
            if (!isInitialized)
                return;

            // Skip peg collision if locked - prevents accidental bounces
            if (isInPositionLock)
                return;

            // Force ignore other ball collisions immediately
            if (col.gameObject.TryGetComponent<PlinkoBallPhysics>(out _))
            {
                // After this first contact, the two balls pass through each other for the rest of
                // their lives.
                Physics2D.IgnoreCollision(circleCollider, col.collider);
                return;
            }

            // Handle peg collisions
            if (col.gameObject.TryGetComponent<PlinkoPeg>(out var peg))
            {
                // Trigger visual feedback ONLY (no triangle movement)
                peg.OnBallHit();

                // Trigger peg hit event
                OnPegHit?.Invoke(ballIndex, transform.position);

                // Add gentle rotational variance
                rb.angularVelocity += UnityEngine.Random.Range(-100f, 100f);

                // Apply directional redirect toward target slot
                if (currentConfig != null && currentConfig.guidanceStrength > 0f)
                {
                    RedirectVelocity();
                }
            }
        }

        private void RedirectVelocity()
        {
            if (coordinateSystem == null || targetSlot < 0)
                return;

            // Only apply guidance if we're in late enough stages
            float ballProgress = (transform.position.y - boardTop) / boardHeight;
            // Peg redirects are skipped above guidanceStartRatio. Full strength is reached 0.25
            // progress below it, because of the ×4 ramp.
            if (ballProgress < currentConfig.guidanceStartRatio)
                return;

            float targetX = coordinateSystem.GetSlotCenterX(targetSlot);
            float dx = targetX - transform.position.x;
            float absDx = Mathf.Abs(dx);

            Vector2 currentVel = rb.velocity;
            float speed = currentVel.magnitude;

            // Only redirect if moving
            if (speed < STUCK_SPEED_THRESHOLD)
                return;

            // Scale guidance by ball progress (more at end)
            float adaptiveGuidance = currentConfig.guidanceStrength;

            // Apply late-stage multiplier
            float lateStageProgress = Mathf.Clamp01((ballProgress - currentConfig.guidanceStartRatio) * 4f);
            adaptiveGuidance *= lateStageProgress;

            // Boost when ball is on wrong side
            bool isOnWrongSide = (dx > 0 && rb.velocity.x < 0) || (dx < 0 && rb.velocity.x > 0);
            if (isOnWrongSide)
            {
                adaptiveGuidance *= 3f;
            }

            // Extra guidance for balls that are far from target
            float distanceFactor = 1f + (absDx / currentConfig.SlotWidth) * 0.25f;
            // The distance boost is capped at ×2, which happens at 4 slot widths away. A
            // wrong-side ×3 stacks on top, so the worst case is ×6.
            adaptiveGuidance *= Mathf.Min(distanceFactor, 2f);

            // Calculate direction toward target
            Vector2 currentDir = currentVel.normalized;
            float targetDir = dx > 0 ? 1f : -1f;
            // Only the direction changes and speed is kept. A large guidance value turns the ball
            // almost fully sideways.
            currentDir.x += targetDir * adaptiveGuidance * 1.5f;

            // Normalize and preserve speed
            currentDir = currentDir.normalized;
            rb.velocity = currentDir * speed;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // The first slot trigger wins, so later overlaps cannot report a second landing.
            if (hasEnteredSlot) return;

            if (!other.TryGetComponent<PlinkoSlot>(out var slot))
                return;

            hasEnteredSlot = true;

            // Use targetSlot for settlement when in position lock (more reliable)
            int landingSlot = isInPositionLock ? targetSlot : slot.SlotIndex;

            if (isInPositionLock && slot.SlotIndex != targetSlot)
            {
                Utilities.Log.W($"PlinkoBallPhysics: Ball {ballIndex} entered slot {slot.SlotIndex} but target was {targetSlot} - reporting target slot");
            }

            // Notify board that ball has entered a slot
            OnSlotEntered?.Invoke(ballIndex, landingSlot);

            // Start landing sequence
            StartCoroutine(LandRoutine(landingSlot));
        }

        private IEnumerator LandRoutine(int slotIndex)
        {
            // HasLanded is set before events fire, so listeners already see the ball as landed.
            HasLanded = true;

            // Stop physics
            rb.isKinematic = true;
            rb.velocity = Vector2.zero;

            // Hide sprite
            if (spriteRenderer != null)
                spriteRenderer.enabled = false;

            // Fire landed event
            OnBallLanded?.Invoke(ballIndex, slotIndex);

            // Waiting one frame lets listeners of OnBallLanded run their frame before
            // OnBallFinished fires and the object is deactivated.
            yield return null;

            // Signal completion
            OnBallFinished?.Invoke(ballIndex);

            gameObject.SetActive(false);
        }

        public BallPhysicsData GetPhysicsData()
        {
            return new BallPhysicsData
            {
                BallIndex = ballIndex,
                TargetSlot = targetSlot,
                LandedSlot = hasEnteredSlot ? targetSlot : -1,
                FinalPosition = transform.position,
                TotalTime = Time.time
            };
        }

        private void OnDestroy()
        {
            // No unsubscribe needed - no static events to leak
        }

        private void OnValidate()
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();
        }
    }
}
