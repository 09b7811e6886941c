/*
 * Holds the Plinko board's tuning values in a ScriptableObject asset, created from Unity's asset
 * menu and edited in the inspector. The fields group board and peg geometry, ball physics,
 * descent-ratio thresholds for guidance and landing, path-replay animation timing, the per-slot
 * multiplier table, a weighted bonus pool and bet limits. Three derived properties turn endPegs,
 * pegSpacing and slotCount into slot geometry. GetPegsInRow interpolates peg counts between the
 * top and bottom rows, and GetMultiplierColorType maps a multiplier to a color band. OnValidate
 * only logs a warning when the multiplier table and the slot count disagree.
 */
using UnityEngine;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Configuration for Plinko game board settings.
    /// Allows Unity editor tuning without code recompilation.
    /// Works for ALL player types with exactly the same gameplay experience.
    /// </summary>
    [CreateAssetMenu(fileName = "PlinkoBoardConfig", menuName = "LorlaVo/Plinko/Board Config")]
    public class PlinkoBoardConfig : ScriptableObject
    {
        [Header("Board Dimensions")]
        [Tooltip("Width of the playable board area in Unity units")]
        public float boardWidth = 3.6f;

        [Tooltip("Height of the playable board area in Unity units")]
        public float boardHeight = 3.4f;

        /// <summary>
        /// The board is 3.4 units tall, so its top edge is at 1.7 from center, which puts the first
        /// row 0.2 below that edge.
        /// </summary>
        [Tooltip("Y position where first peg row starts (relative to board center, positive = up)")]
        public float pegStartY = 1.5f;

        [Header("Peg Configuration")]
        [Tooltip("Number of peg rows")]
        public int rows = 16;

        /// <summary>
        /// GetPegsInRow uses this together with rows and endPegs, so changing any one of them
        /// reshapes every row in between.
        /// </summary>
        [Tooltip("Number of pegs in the first (top) row")]
        public int startPegs = 3;

        /// <summary>
        /// The defaults give a last row of 17 × 0.19 = 3.23 units. LastRowWidth splits that into 17
        /// slots of 0.19 each, and the first slot is centered at -1.615 + 0.095 = -1.52.
        /// </summary>
        [Tooltip("Number of pegs in the last (bottom) row")]
        public int endPegs = 18;

        [Tooltip("Bottom peg rows to hide. The path-replay ball bounces off all 16 rows; the legacy guided ball phases through its position-lock zone. Non-zero is now only a legacy-fallback cosmetic.")]
        [Range(0, 4)]
        public int hiddenBottomPegRows = 0;

        /// <summary>
        /// The last row's width is derived from this value, so changing it also resizes every slot.
        /// </summary>
        [Tooltip("Spacing between pegs in Unity units")]
        public float pegSpacing = 0.19f;

        /// <summary>
        /// SlotWidth divides by this count, so it must stay positive.
        /// </summary>
        [Header("Slot Configuration")]
        [Tooltip("Number of slots at the bottom - must match backend")]
        public int slotCount = 17;

        [Header("Ball Physics (Single Source of Truth)")]
        [Tooltip("Gravity scale for ball Rigidbody2D (1.5-2.0 recommended)")]
        public float gravityScale = 1.5f;

        [Tooltip("Linear drag - keep LOW (0.1-0.2) to avoid floaty feeling")]
        public float linearDrag = 0.1f;

        [Tooltip("Bounciness (0.45 recommended - 0.5 can be too chaotic)")]
        public float bounciness = 0.45f;

        [Tooltip("Friction - keep near 0 to prevent ball 'grabbing' pegs")]
        public float friction = 0.05f;

        [Header("Guidance System (Velocity Redirection)")]
        [Tooltip("How much to bias bounces toward target (0 = pure physics, 0.35 = moderate, 0.5 = strong)")]
        [Range(0f, 0.8f)]
        public float guidanceStrength = 0.5f;

        /// <summary>
        /// Range attributes here and below only bound the inspector slider. Values assigned from
        /// code are not clamped.
        /// </summary>
        [Tooltip("Start applying guidance after this % of board descent (0.05 = after top 5%)")]
        [Range(0f, 0.5f)]
        public float guidanceStartRatio = 0.05f;

        [Header("Settling Zone (Bottom Section)")]
        [Tooltip("Apply smart damping in bottom % of board (0.50 = bottom 50%)")]
        [Range(0.30f, 0.95f)]
        public float settlingZoneRatio = 0.50f;

        [Tooltip("Damping multiplier applied when moving away from target in settling zone")]
        [Range(0.80f, 0.99f)]
        public float settlingDamping = 0.88f;

        [Header("Final Approach (Strong Pull)")]
        [Tooltip("Apply strong magnetic pull after this % of board descent (0.70 = bottom 30%)")]
        [Range(0.50f, 0.95f)]
        public float finalApproachRatio = 0.70f;

        [Tooltip("Strength of magnetic pull in final approach zone (0.75 = very strong)")]
        [Range(0.20f, 1.00f)]
        public float finalApproachStrength = 0.75f;

        /// <summary>
        /// The default 0.65 is below finalApproachRatio's 0.70, so with default settings the lock
        /// zone begins before the final-approach zone.
        /// </summary>
        [Header("Position Lock (Guarantees Correct Slot)")]
        [Tooltip("Start locking X position after this % of board descent (0.65 = bottom 35%)")]
        [Range(0.50f, 0.95f)]
        public float positionLockRatio = 0.65f;

        [Tooltip("How quickly to interpolate X position toward target (higher = faster snap)")]
        [Range(1f, 20f)]
        public float positionLockSpeed = 8f;

        [Tooltip("Disable physics collisions in position lock zone for smooth approach")]
        public bool disableCollisionsInLockZone = true;

        [Header("Visual Effects")]
        [Tooltip("Speed of ball wobble animation")]
        public float wobbleSpeed = 15f;

        [Tooltip("Magnitude of ball wobble offset in Unity units")]
        public float wobbleMagnitude = 0.008f;

        [Header("Ball Landing")]
        [Tooltip("Y position where ball stops inside slot bucket")]
        public float landingTargetY = -2.0f;

        [Tooltip("Delay before ball starts fading (seconds)")]
        public float fadeStartDelay = 0.3f;

        [Tooltip("Duration of fade out animation (seconds)")]
        public float fadeDuration = 0.4f;

        [Header("Path Replay (PLINKO_OUTCOME_MODE=path)")]
        [Tooltip("Gravity acceleration for path-follower arcs (higher = snappier, faster fall)")]
        public float pathGravity = 40f;
        [Tooltip("Arc duration for the first (top) bounce, seconds")]
        public float pathStartSegmentDuration = 0.15f;
        [Tooltip("Arc duration for the last (bottom) bounce, seconds - shorter than the start so the ball visibly accelerates downward")]
        public float pathEndSegmentDuration = 0.09f;
        [Tooltip("Upward 'pop' added at the apex of each bounce arc, Unity units")]
        public float pathBouncePopHeight = 0.05f;
        [Tooltip("Max random spin applied to the ball sprite per bounce, degrees/second")]
        public float pathSpinMax = 220f;
        [Tooltip("Squash/stretch intensity applied on each bounce (0 = none)")]
        [Range(0f, 0.5f)]
        public float pathSquashIntensity = 0.18f;
        [Tooltip("Duration of the final settle into the slot bucket, seconds")]
        public float pathSettleDuration = 0.35f;
        [Tooltip("Horizontal rattle amplitude during the settle, Unity units")]
        public float pathSettleRattle = 0.03f;

        /// <summary>
        /// Index i holds the multiplier for slot i, counted from the left. The default table
        /// mirrors around slot 8, and OnValidate checks its length against slotCount.
        /// </summary>
        [Header("Multipliers - Must Match Backend")]
        [Tooltip("Normal game multipliers (17 values, left to right). Center slots 0.1x for more variance.")]
        public float[] normalMultipliers = new float[]
        {
            100f, 20f, 8f, 4f, 2f, 0.5f, 0.5f, 0.1f, 0.1f, 0.1f, 0.5f, 0.5f, 2f, 4f, 8f, 20f, 100f
        };

        [Header("Bonus Configuration")]
        [Tooltip("Bonus multiplier pool")]
        public float[] bonusMultiplierPool = new float[]
        {
            0.5f, 2f, 4f, 8f, 20f, 100f
        };

        /// <summary>
        /// Each weight pairs with the bonusMultiplierPool entry at the same index, so the two
        /// arrays must stay the same length. The defaults total 200, and 144 of that weight sits on
        /// the 0.5x entry.
        /// </summary>
        [Tooltip("Weights for bonus multiplier selection")]
        public int[] bonusMultiplierWeights = new int[]
        {
            144, 32, 14, 6, 3, 1
        };

        [Header("Game Rules")]
        public int minBet = 50;

        [Tooltip("Maximum bet per ball. Defensive cap against exploits and extreme-value deserialization edge cases.")]
        public int maxBet = 1000000;

        public int minBalls = 1;
        public int maxBalls = 10;
        public int maxBonusProgress = 90;
        public float bonusTriggerMultiplier = 0.1f;

        /// <summary>
        /// Gets the width of the last peg row (used for slot calculations)
        /// </summary>
        public float LastRowWidth => (endPegs - 1) * pegSpacing;

        /// <summary>
        /// Gets the width of each slot
        /// </summary>
        public float SlotWidth => LastRowWidth / slotCount;

        /// <summary>
        /// Gets the starting X position for the first slot
        /// </summary>
        public float SlotsStartX => -LastRowWidth / 2f + SlotWidth / 2f;

        /// <summary>
        /// Gets the color type for a given multiplier
        /// </summary>
        public SlotColorType GetMultiplierColorType(float multiplier)
        {
            // Mathf.Approximately is used because stored floats such as 0.1f are not exact. Any
            // other value below 20, such as 0.2 or 2, falls through to Yellow, and 20 or 100 gives
            // Green.
            if (Mathf.Approximately(multiplier, 0.1f) || Mathf.Approximately(multiplier, 0.5f))
                return SlotColorType.Red;
            else if (multiplier >= 20f)
                return SlotColorType.Green;
            else
                return SlotColorType.Yellow;
        }

        /// <summary>
        /// Calculates peg count for a given row
        /// </summary>
        public int GetPegsInRow(int row)
        {
            // This guards the rows - 1 divisor below. With a single row, every call returns
            // startPegs.
            if (rows <= 1)
                return startPegs;

            // Rows are counted from 1. With 16 rows, row 1 gives t = 0 and row 16 gives t = 1.
            float t = (float)(row - 1) / (rows - 1);
            // With the defaults, row 8 gives t = 7/15 ≈ 0.467, and 3 + 15 × 0.467 rounds to 10
            // pegs. Lerp clamps t, so a row outside 1..rows returns startPegs or endPegs.
            return Mathf.RoundToInt(Mathf.Lerp(startPegs, endPegs, t));
        }

        /// <summary>
        /// Unity calls this in the editor when the asset loads or an inspector value changes. It
        /// does not resize the array.
        /// </summary>
        private void OnValidate()
        {
            // Validate array lengths
            if (normalMultipliers.Length != slotCount)
            {
                // The warning is the only effect, so a mismatched table reaches play mode
                // unchanged.
                LorlaVo.Utilities.Log.W(
                    $"PlinkoBoardConfig: normalMultipliers array length ({normalMultipliers.Length}) " +
                    $"doesn't match slotCount ({slotCount})");
            }
        }
    }
}
