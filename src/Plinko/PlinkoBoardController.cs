using System;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Main controller for the Plinko game board.
    /// Manages board setup, pegs, slots, and ball spawning.
    /// </summary>
    public class PlinkoBoardController : MonoBehaviour
    {
        [Header("Configuration")]
        [SerializeField] private PlinkoBoardConfig config;

        [Header("Prefabs")]
        [SerializeField] private GameObject pegPrefab;
        [SerializeField] private GameObject slotPrefab;
        [SerializeField] private GameObject slotBucketPrefab;
        [SerializeField] private GameObject ballPrefab;

        [Tooltip("Path-replay ball prefab (PlinkoBallPathFollower). Used when the server sends a bounceSequence, i.e. PLINKO_OUTCOME_MODE=path.")]
        [SerializeField] private GameObject pathBallPrefab;

        [Header("Board Sprites")]
        [SerializeField] private Sprite normalBoardSprite;
        [SerializeField] private Sprite bonusBoardSprite;

        [Header("Containers")]
        [SerializeField] private Transform pegsContainer;
        [SerializeField] private Transform slotsContainer;
        [SerializeField] private Transform slotBucketsContainer;
        [SerializeField] private Transform ballsContainer;
        [SerializeField] private Transform dropPositionsContainer;
        [SerializeField] private Transform wallsContainer;

        [Header("Board Visuals")]
        [SerializeField] private SpriteRenderer boardBackground;

        [Header("Audio")]
        [Tooltip("Peg hits use AudioManager SFX: short-tick. Ball drop: short-block. Landing: short-ping2 / special-achievement4.")]
        [SerializeField] private bool audioEnabled = true;

        // Runtime state
        private List<PlinkoPeg> pegs = new List<PlinkoPeg>();
        private List<PlinkoSlot> slots = new List<PlinkoSlot>();
        private List<PlinkoSlotBucket> slotBuckets = new List<PlinkoSlotBucket>();
        private List<Transform> dropPositions = new List<Transform>();
        private PlinkoCoordinateSystem coordinateSystem;
        private Dictionary<int, IPlinkoBall> activeBalls = new Dictionary<int, IPlinkoBall>();

        private float boardTopY;
        private float boardBottomY;
        private bool isBonusMode;
        private int ballsRemaining;

        // Physics materials
        private PhysicsMaterial2D runtimePegMaterial;
        private PhysicsMaterial2D runtimeWallMaterial;

        // Events
        public event Action<int, int> OnBallLanded;  // ballIndex, slotIndex
        public event Action<int> OnBallFinished;     // ballIndex
        public event Action OnAllBallsFinished;

        public PlinkoBoardConfig Config => config;
        public PlinkoCoordinateSystem CoordinateSystem => coordinateSystem;

        private void Awake()
        {
            ValidateReferences();
        }

        /// <summary>
        /// Builds the whole board from config: coordinate system and board Y range first, then
        /// pegs, slots, walls and drop positions. GenerateSlots reads coordinateSystem, so it must
        /// run after the coordinate system is created. With no config, nothing is built and all
        /// lists stay as they were.
        /// </summary>
        public void Initialize()
        {
            if (config == null)
            {
                Log.E("PlinkoBoardController: No config assigned!");
                return;
            }

            coordinateSystem = new PlinkoCoordinateSystem(config);

            boardTopY = transform.position.y + config.pegStartY;
            // The board's Y range runs from the first peg row down by config.boardHeight, in world
            // space. For example, board at y=0, pegStartY=4 and boardHeight=6 gives top 4 and
            // bottom -2.
            boardBottomY = transform.position.y + config.pegStartY - config.boardHeight;

            GeneratePegs();
            GenerateSlots();
            GeneratePyramidWalls();
            CollectDropPositions();
        }

        /// <summary>
        /// Switch to bonus mode (swaps board and peg sprites).
        /// </summary>
        public void SetBonusMode(bool isBonus)
        {
            isBonusMode = isBonus;

            if (boardBackground != null)
            {
                boardBackground.sprite = isBonus ? bonusBoardSprite : normalBoardSprite;
            }

            // Update peg sprites
            foreach (var peg in pegs)
            {
                peg.SetBonusMode(isBonus);
            }
        }

        /// <summary>
        /// Update slot multipliers (e.g., during bonus round).
        /// </summary>
        public void UpdateSlotMultipliers(float[] multipliers)
        {
            // A mismatched length changes nothing, so slots and buckets never show mixed
            // multiplier sets.
            if (multipliers.Length != config.slotCount)
            {
                Log.E($"PlinkoBoardController: Multiplier array length mismatch! Expected {config.slotCount}, got {multipliers.Length}");
                return;
            }

            // Both slots and slotBuckets are indexed by i. This assumes both lists were filled for
            // every slot, which holds only when each prefab carried its component.
            for (int i = 0; i < slots.Count && i < multipliers.Length; i++)
            {
                slots[i].Initialize(i, multipliers[i]);
                slotBuckets[i].SetMultiplier(multipliers[i]);
            }
        }

        public void ResetToNormalMultipliers()
        {
            UpdateSlotMultipliers(config.normalMultipliers);
        }

        /// <summary>
        /// Spawn a ball in either the legacy physics or the path-replay implementation:
        ///   - <paramref name="bounceSequence"/> provided → use the path-replay prefab
        ///   - <paramref name="bounceSequence"/> == null  → use the legacy physics prefab
        /// </summary>
        public IPlinkoBall SpawnBall(int ballIndex, int targetSlot, int dropPositionIndex = -1, int[] bounceSequence = null)
        {
            // A bounce sequence that fails validation drops back to the physics ball, so the ball
            // still lands, but without the server's path.
            bool usePath = bounceSequence != null;

            if (usePath && !IsValidBounceSequence(bounceSequence, targetSlot))
            {
                Log.E($"PlinkoBoardController: invalid bounceSequence for ball {ballIndex} "
                    + $"(length {bounceSequence.Length}, target {targetSlot}) — falling back to legacy ball");
                usePath = false;
            }

            GameObject ballPrefab = usePath ? pathBallPrefab : this.ballPrefab;
            if (ballPrefab == null)
            {
                Log.E($"PlinkoBoardController: {(usePath ? "Path" : "Legacy")} ball prefab not assigned!");
                return null;
            }

            // Drop height: the first drop position if there is one, otherwise a
            // fixed offset above the topmost start peg row.
            float dropY;
            if (dropPositions.Count > 0)
            {
                dropY = dropPositions[0].position.y;
            }
            else
            {
                const float dropOffsetFromFirstPeg = 0.03f;
                // Used only when no drop position children exist. It sits 0.18 above the peg-start
                // height in world space.
                dropY = transform.position.y + config.pegStartY + dropOffsetFromFirstPeg + 0.15f;
            }

            // Path balls start at the board's center X, since their route is fully set by the
            // bounce sequence. Physics balls start at a random point inside a top-row gap.
            float dropX = usePath ? 0f : CalculateSafeDropX();

            Vector3 dropPos = new Vector3(transform.position.x + dropX, dropY, 0f);
            GameObject ballObj = Instantiate(ballPrefab, ballsContainer);
            ballObj.transform.position = dropPos;
            ballObj.name = $"Ball_{ballIndex}";

            IPlinkoBall ball = usePath
                ? InitPathBall(ballObj, ballIndex, targetSlot, bounceSequence)
                : InitLegacyBall(ballObj, ballIndex, targetSlot);

            // A prefab without the needed component is destroyed here, and the ball is not counted
            // in ballsRemaining.
            if (ball == null)
            {
                Destroy(ballObj);
                return null;
            }

            ball.OnPegHit += HandleBallPegHit;
            ball.OnBallLanded += HandleBallLanded;
            ball.OnBallFinished += HandleBallFinished;

            // A reused ballIndex overwrites the earlier entry, but ballsRemaining still goes up.
            // The count and the dictionary can then differ, and HandleBallFinished checks both.
            activeBalls[ballIndex] = ball;
            ballsRemaining++;

            // Play ball drop sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("short-block", 1.0f);
            }

            return ball;
        }

        private IPlinkoBall InitLegacyBall(GameObject ballObj, int ballIndex, int targetSlot)
        {
            PlinkoBallPhysics physics = ballObj.GetComponent<PlinkoBallPhysics>();
            if (physics == null)
            {
                Log.E("PlinkoBoardController: Ball prefab missing PlinkoBallPhysics component!");
                return null;
            }

            physics.Initialize(ballIndex, targetSlot, boardTopY, boardBottomY, coordinateSystem, config);
            physics.ApplyPhysicsSettings(config, runtimePegMaterial);
            // Each new physics ball ignores every physics ball already active, so balls in flight
            // never knock each other off course.
            foreach (var ball in activeBalls.Values)
            {
                var otherPhysics = ball as PlinkoBallPhysics;
                if (otherPhysics != null)
                {
                    physics.IgnoreCollisionWithBall(otherPhysics);
                }
            }

            return physics;
        }

        private IPlinkoBall InitPathBall(GameObject ballObj, int ballIndex, int targetSlot, int[] bounceSequence)
        {
            PlinkoBallPathFollower path = ballObj.GetComponent<PlinkoBallPathFollower>();
            if (path == null)
            {
                Log.E("PlinkoBoardController: Path ball prefab missing PlinkoBallPathFollower component!");
                return null;
            }

            // The generated peg list is passed on to the path ball.
            path.Initialize(ballIndex, targetSlot, bounceSequence,
                            transform.position, coordinateSystem, config, pegs);
            return path;
        }

        /// <summary>
        /// A bounceSequence has one entry per row (config.rows entries), each step
        /// being 1 (right) or -1 (left), with the number of rights equal to the
        /// target slot.
        /// </summary>
        private bool IsValidBounceSequence(int[] sequence, int targetSlot)
        {
            // Rules: exactly config.rows steps, each +1 or -1, and the count of +1 steps equals
            // targetSlot. For example, rows=8 and targetSlot=3 needs three 1s and five -1s. A null
            // or empty sequence fails.
            if (sequence == null || sequence.Length != config.rows)
            {
                return false;
            }

            int rights = 0;
            foreach (int step in sequence)
            {
                if (step == 1)
                {
                    rights++;
                }
                else if (step != -1)
                {
                    return false; // every step must be strictly ±1
                }
            }
            return rights == targetSlot;
        }

        public void ClearBalls()
        {
            foreach (var ball in activeBalls.Values)
            {
                // The Unity null check skips balls whose objects were already destroyed.
                if (ball is MonoBehaviour mb && mb != null)
                {
                    Destroy(mb.gameObject);
                }
            }
            activeBalls.Clear();
            ballsRemaining = 0;

            // Also clear any orphaned balls in container
            if (ballsContainer != null)
            {
                // Catches children never entered in activeBalls, such as balls destroyed after
                // their init failed.
                foreach (Transform child in ballsContainer)
                {
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Clears balls before resetting pegs and buckets. SetBonusMode(false) runs last, so pegs
        /// end on normal sprites.
        /// </summary>
        public void ResetBoard()
        {
            ClearBalls();
            foreach (var peg in pegs)
            {
                peg.Reset();
            }
            foreach (var bucket in slotBuckets)
            {
                bucket.Reset();
            }
            ResetToNormalMultipliers();
            SetBonusMode(false);
        }

        public void HighlightSlot(int slotIndex)
        {
            if (slotIndex >= 0 && slotIndex < slotBuckets.Count)
            {
                slotBuckets[slotIndex].Highlight();
            }
        }

        /// <summary>
        /// Get a random drop position index.
        /// </summary>
        public int GetRandomDropPositionIndex()
        {
            // Returns 0 when there are no drop positions, since the upper bound is exclusive.
            return UnityEngine.Random.Range(0, dropPositions.Count);
        }

        /// <summary>
        /// Get normalized position (0-1) of a drop position.
        /// </summary>
        public float GetNormalizedDropPosition(int dropPositionIndex)
        {
            if (dropPositionIndex < 0 || dropPositionIndex >= dropPositions.Count)
            {
                return 0.5f;
            }

            float localX = dropPositions[dropPositionIndex].localPosition.x;
            // Uses localPosition.x, so this relies on the drop positions container sharing the
            // board's local frame.
            return coordinateSystem.WorldXToNormalized(localX);
        }

        private void GeneratePegs()
        {
            // Clear existing
            foreach (Transform child in pegsContainer)
            {
                Destroy(child.gameObject);
            }
            pegs.Clear();

            if (pegPrefab == null)
            {
                Log.E("PlinkoBoardController: Peg prefab not assigned!");
                return;
            }

            // Create physics material
            if (runtimePegMaterial != null)
            {
                Destroy(runtimePegMaterial);
            }
            runtimePegMaterial = new PhysicsMaterial2D("UnifiedPegMat");
            runtimePegMaterial.bounciness = config.bounciness;
            runtimePegMaterial.friction = config.friction;

            float topOffset = 0.03f;

            // The bottom hiddenBottomPegRows rows get no pegs. Slot and wall placement still use
            // config.rows.
            int lastRow = config.rows - config.hiddenBottomPegRows;

            // Generate only visible peg rows.
            for (int row = 1; row <= lastRow; row++)
            {
                int pegsInRow = config.GetPegsInRow(row);
                // Centers each row on x=0. For example, 3 pegs with spacing 1 start at -1.
                float rowStartX = -((pegsInRow - 1) * config.pegSpacing) / 2f;

                // Rows are 1-based here, so row 1 sits at pegStartY plus the 0.03 offset. The
                // walls repeat the same 0.03 offset.
                float pegY = config.pegStartY - ((row - 1) * config.pegSpacing) + topOffset;

                for (int col = 0; col < pegsInRow; col++)
                {
                    float pegX = rowStartX + (col * config.pegSpacing);
                    Vector3 pegPosition = new Vector3(pegX, pegY, 0);
                    GameObject pegObj = Instantiate(pegPrefab, pegsContainer);
                    pegObj.transform.localPosition = pegPosition;
                    // Peg names use 0-based row numbers, while the loop counts rows from 1.
                    pegObj.name = $"Peg_r{row - 1}_c{col}";

                    // Apply custom physics material
                    var collider = pegObj.GetComponent<CircleCollider2D>();
                    if (collider != null)
                    {
                        collider.sharedMaterial = runtimePegMaterial;
                    }

                    PlinkoPeg pegController = pegObj.GetComponent<PlinkoPeg>();
                    if (pegController != null)
                    {
                        pegs.Add(pegController);
                    }
                }
            }
        }

        private void GenerateSlots()
        {
            foreach (Transform child in slotsContainer)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in slotBucketsContainer)
            {
                Destroy(child.gameObject);
            }
            slots.Clear();
            slotBuckets.Clear();

            if (slotPrefab == null || slotBucketPrefab == null)
            {
                Log.E("PlinkoBoardController: Slot prefabs not assigned!");
                return;
            }

            float spacing = coordinateSystem.SlotWidth;
            // Slots sit one peg spacing below the last peg row (rows - 1), not centered on all `rows`.
            float slotRowY = config.pegStartY - ((config.rows - 1) * config.pegSpacing) - config.pegSpacing - 0.01f;

            const float xPositionOffset = -0.02f;
            const float controlledWidthScale = 1.02f;
            const float colliderHeight = 0.15f;

            for (int i = 0; i < config.slotCount; i++)
            {
                float x = coordinateSystem.GetSlotCenterX(i) + xPositionOffset;
                // Assumes normalMultipliers has at least slotCount entries; a shorter array throws
                // here.
                float multiplier = config.normalMultipliers[i];

                // Trigger collider, slightly narrower than a slot
                Vector3 colliderPosition = new Vector3(x, slotRowY, 0f);

                GameObject slotObj = Instantiate(slotPrefab, slotsContainer);
                slotObj.transform.localPosition = colliderPosition;
                slotObj.name = $"Slot_{i}";

                PlinkoSlot slotController = slotObj.GetComponent<PlinkoSlot>();
                if (slotController != null)
                {
                    slotController.Initialize(i, multiplier);
                    // The trigger is 90% of the slot width, so a ball sits over only one trigger
                    // at a time.
                    slotController.SetSize(spacing * 0.9f, colliderHeight);
                    slots.Add(slotController);
                }

                // Visual bucket - slightly widened so neighbouring buckets touch
                Vector3 bucketPosition = new Vector3(x, slotRowY, 0f);
                Vector3 bucketScale = new Vector3(controlledWidthScale, 1f, 1f);

                GameObject bucketObj = Instantiate(slotBucketPrefab, slotBucketsContainer);
                bucketObj.transform.localPosition = bucketPosition;
                bucketObj.transform.localScale = bucketScale;
                bucketObj.name = $"SlotBucket_{i}";

                PlinkoSlotBucket bucketController = bucketObj.GetComponent<PlinkoSlotBucket>();
                if (bucketController != null)
                {
                    bucketController.Initialize(i, multiplier);
                    slotBuckets.Add(bucketController);
                }
            }
        }

        // ==================== PYRAMID WALL GENERATION ====================
        // Generate angled collider walls on each side of the pyramid
        // Left wall from top-left peg to bottom-left slot
        // Right wall from top-right peg to bottom-right slot
        
        private void GeneratePyramidWalls()
        {
            if (wallsContainer == null)
            {
                Log.W("PlinkoBoardController: Walls container not assigned - skipping pyramid wall generation");
                return;
            }

            // Clear existing pyramid walls
            foreach (Transform child in wallsContainer)
            {
                // Only objects named PyramidWall are removed, so any other colliders placed under
                // wallsContainer stay.
                if (child.name.StartsWith("PyramidWall"))
                {
                    Destroy(child.gameObject);
                }
            }

            // Calculate pyramid boundaries in local space
            float startPegsHalfWidth = (config.startPegs - 1) * config.pegSpacing / 2f;
            float endPegsHalfWidth = (config.endPegs - 1) * config.pegSpacing / 2f;

            // Find top-most and bottom-most peg Y positions
            float topPegY = config.pegStartY + 0.03f;  // First row, plus offset used in peg generation
            float bottomPegY = config.pegStartY - ((config.rows - 1) * config.pegSpacing) + 0.03f;  // Last row, plus offset

            // Push both ends of each wall slightly outward
            const float wallAngleOffset = 0.02f;
            startPegsHalfWidth += wallAngleOffset;
            endPegsHalfWidth += wallAngleOffset;
            float leftWallTopX = -startPegsHalfWidth;  // Top-left start peg edge
            float leftWallBottomX = -endPegsHalfWidth;  // Bottom-left slot edge
            float rightWallTopX = startPegsHalfWidth;  // Top-right start peg edge
            float rightWallBottomX = endPegsHalfWidth;   // Bottom-right slot edge

            // Walls extend above the first peg and below the last peg
            const float pegEdgeOffsetTop = 0.3f;  // Extension above first peg
            const float pegEdgeOffsetBottom = 0.1f;  // Extension below last peg
            const float wallThickness = 0.1f;  // Thinner walls for closer pegs
            float wallTopY = topPegY + pegEdgeOffsetTop;
            float wallBottomY = bottomPegY - pegEdgeOffsetBottom;
            
            // Calculate wall length based on the peg span plus both extensions
            float deltaX = rightWallBottomX - rightWallTopX;
            float deltaY = bottomPegY - topPegY;
            // The length covers the slanted span from the top to the bottom peg row, plus both end
            // extensions.
            float wallLength = Mathf.Sqrt(deltaX * deltaX + deltaY * deltaY) + pegEdgeOffsetBottom + pegEdgeOffsetTop;
            
            // Calculate angle - walls lean outward (peaking at top)
            float leftAngleDeg = Mathf.Atan2(deltaX, -deltaY) * Mathf.Rad2Deg;  // Negated for the left wall
            // Both walls share one angle magnitude. The left wall gets the negated value at the
            // call below, which mirrors it.
            float rightAngleDeg = Mathf.Atan2(deltaX, -deltaY) * Mathf.Rad2Deg;

            // ===== LEFT PYRAMID WALL =====
            // Left wall leans outward from center (peaking at top)
            CreatePyramidWall(
                "PyramidWall_Left",
                leftWallTopX, leftWallBottomX,
                wallTopY, wallBottomY,
                wallLength, -leftAngleDeg,
                wallThickness
            );

            // ===== RIGHT PYRAMID WALL =====
            // Right wall leans outward from center (peaking at top)
            CreatePyramidWall(
                "PyramidWall_Right",
                rightWallTopX, rightWallBottomX,
                wallTopY, wallBottomY,
                wallLength, rightAngleDeg,
                wallThickness
            );
        }

        private void CreatePyramidWall(
            string name,
            float topX, float bottomX,
            float topY, float bottomY,
            float length, float angleDeg,
            float thickness)
        {
            // Create wall GameObject as child of walls container
            GameObject wallObj = new GameObject(name);
            wallObj.transform.SetParent(wallsContainer);
            wallObj.layer = gameObject.layer;

            // Position at midpoint between top and bottom
            float midX = (topX + bottomX) / 2f;
            float midY = (topY + bottomY) / 2f;
            wallObj.transform.localPosition = new Vector3(midX, midY, 0f);
            wallObj.transform.localRotation = Quaternion.Euler(0, 0, angleDeg);

            // Add BoxCollider2D
            var collider = wallObj.AddComponent<BoxCollider2D>();
            collider.size = new Vector2(thickness, length);

            // Apply physics material
            if (runtimeWallMaterial == null)
            {
                // One wall material is created once and shared by every wall; its settings are
                // refreshed from config on each call.
                runtimeWallMaterial = new PhysicsMaterial2D("UnifiedWallMat");
            }
            runtimeWallMaterial.bounciness = config.bounciness;
            runtimeWallMaterial.friction = config.friction;
            collider.sharedMaterial = runtimeWallMaterial;
        }

        private void CollectDropPositions()
        {
            dropPositions.Clear();
            if (dropPositionsContainer == null)
            {
                Log.W("PlinkoBoardController: Drop positions container not assigned!");
                return;
            }

            foreach (Transform child in dropPositionsContainer)
            {
                dropPositions.Add(child);
            }
        }

        private float CalculateSafeDropX()
        {
            int topPegCount = config.startPegs;
            float pegSpacing = config.pegSpacing;

            // X position of the leftmost peg in the top row
            float topRowStartX = -((topPegCount - 1) * pegSpacing) / 2f;
            
            // Pick a random gap between two adjacent pegs in the top row
            int gapIndex = UnityEngine.Random.Range(0, topPegCount - 1);

            // X position of the left peg of the gap
            float leftPegX = topRowStartX + (gapIndex * pegSpacing);
            
            // X position of the right peg of the gap
            float rightPegX = leftPegX + pegSpacing;

            // Geometric center of the gap
            float gapCenterX = (leftPegX + rightPegX) / 2f;

            // Add safe random offset (±30% of spacing to stay away from pegs)
            float safeOffsetRange = pegSpacing * 0.6f;
            // Keeps the ball within 30% of spacing either side of the gap center. With spacing
            // 0.5, that is ±0.15.
            float randomOffset = UnityEngine.Random.Range(-safeOffsetRange / 2, safeOffsetRange / 2);

            // Ball drops from directly above the gap
            float ballX = gapCenterX + randomOffset;

            // Final X is in LOCAL space (relative to board container)
            return ballX;
        }

        private void HandleBallPegHit(int ballIndex, Vector2 position)
        {
        }

        private void HandleBallLanded(int ballIndex, int slotIndex)
        {
            HighlightSlot(slotIndex);

            // Play ball landing sound based on multiplier
            float multiplier = slotIndex >= 0 && slotIndex < slots.Count ? slots[slotIndex].Multiplier : 1.0f;
            if (AudioManager.Instance != null)
            {
                // Play different sounds based on the multiplier
                if (multiplier > 2.0f)
                {
                    AudioManager.Instance.PlaySFX("special-achievement4", 1.0f); // High multiplier sound
                }
                else
                {
                    AudioManager.Instance.PlaySFX("short-ping2", 1.0f); // Standard landing sound
                }
            }

            OnBallLanded?.Invoke(ballIndex, slotIndex);
        }

        private void HandleBallFinished(int ballIndex)
        {
            if (activeBalls.ContainsKey(ballIndex))
            {
                activeBalls.Remove(ballIndex);
            }
            // The counter goes down even for an unknown index. The all-finished event needs both
            // this counter and the dictionary to be empty.
            ballsRemaining--;

            OnBallFinished?.Invoke(ballIndex);

            if (ballsRemaining <= 0 && activeBalls.Count == 0)
            {
                OnAllBallsFinished?.Invoke();
            }
        }

        private void ValidateReferences()
        {
            if (config == null) Log.W("PlinkoBoardController: Config not assigned");
            if (pegPrefab == null) Log.W("PlinkoBoardController: Peg prefab not assigned");
            if (slotPrefab == null) Log.W("PlinkoBoardController: Slot prefab not assigned");
            if (slotBucketPrefab == null) Log.W("PlinkoBoardController: Slot bucket prefab not assigned");
            if (ballPrefab == null) Log.W("PlinkoBoardController: Ball prefab not assigned");
        }

        /// <summary>
        /// The runtime physics materials are created in code, so they are destroyed here along with
        /// the controller.
        /// </summary>
        private void OnDestroy()
        {
            if (runtimePegMaterial != null)
            {
                Destroy(runtimePegMaterial);
            }
            if (runtimeWallMaterial != null)
            {
                Destroy(runtimeWallMaterial);
            }
        }

        private void OnValidate()
        {
            ValidateReferences();
        }
    }
}
