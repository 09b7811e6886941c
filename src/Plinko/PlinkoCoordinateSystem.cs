using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Handles all coordinate system calculations for Plinko board.
    /// Ensures precise mapping between server positions, world space, and slot calculations.
    /// </summary>
    public class PlinkoCoordinateSystem
    {
        private readonly PlinkoBoardConfig config;
        /// <summary>
        /// These values are computed once at construction. Later edits to the config asset need a
        /// new instance to take effect.
        /// </summary>
        private readonly float lastRowWidth;
        private readonly float slotWidth;
        private readonly float slotsStartX;

        public PlinkoCoordinateSystem(PlinkoBoardConfig boardConfig)
        {
            config = boardConfig;

            // Calculate dimensions, handling edge case of endPegs == 1
            if (config.endPegs > 1)
            {
                // With the defaults this is 17 * 0.19 = 3.23 units.
                lastRowWidth = (config.endPegs - 1) * config.pegSpacing;
            }
            else if (config.endPegs == 1)
            {
                // Single peg row - use board width or peg spacing
                lastRowWidth = Mathf.Max(config.pegSpacing, 0.3f); // Minimum reasonable width
            }
            else
            {
                Log.E($"PlinkoCoordinateSystem: Invalid endPegs value: {config.endPegs}");
                lastRowWidth = config.boardWidth; // Fallback
            }

            // Prevent divide by zero
            if (config.slotCount <= 0)
            {
                Log.E("PlinkoCoordinateSystem: slotCount is zero or less!");
                slotWidth = lastRowWidth; // Fallback
            }
            else
            {
                slotWidth = lastRowWidth / config.slotCount;
            }

            // With the defaults, -1.615 + 0.095 = -1.52. The slots together span ±1.615 around the
            // board centre.
            slotsStartX = -lastRowWidth / 2f + slotWidth / 2f;
        }

        /// <summary>
        /// THIS IS THE CRITICAL METHOD THAT DETERMINES WHICH SLOT THE BALL LANDS IN!
        /// Calculate slot index from board-relative X position (in Unity units).
        /// 
        /// Mathematical breakdown:
        /// 1. (boardX - slotsStartX) - Get distance from the first slot center
        /// 2. + slotWidth/2 - Shift by half slot width to align with slot boundaries
        /// 3. / slotWidth - Normalize to get which slot index (0, 1, 2, ...)
        /// 4. FloorToInt - Convert to integer slot index
        /// </summary>
        public int CalculateSlotFromBoardX(float boardX)
        {
            // With the defaults, boardX = 0 gives (0 + 1.52 + 0.095) / 0.19 = 8.5, so the result
            // is slot 8, the centre one. An exact boundary belongs to the slot on its right.
            int slot = Mathf.FloorToInt((boardX - slotsStartX + slotWidth / 2f) / slotWidth);
            // Positions outside the slot span fall into the edge slots instead of producing an
            // out-of-range index.
            return Mathf.Clamp(slot, 0, config.slotCount - 1);
        }

        /// <summary>
        /// Calculate slot from normalized position (0-1 range).
        /// First converts normalized to Unity units, then calculates slot.
        /// </summary>
        public int CalculateSlotFromNormalizedX(float normalizedX)
        {
            // Convert normalized (0-1) to board-relative Unity units (-boardWidth/2 to +boardWidth/2)
            float boardX = (normalizedX - 0.5f) * config.boardWidth;
            // Slots span less than boardWidth (3.23 of 3.6), so normalized values below about 0.05
            // or above about 0.95 clamp to the edge slots. For example, 0 maps to -1.8.
            return CalculateSlotFromBoardX(boardX);
        }

        /// <summary>
        /// Get the world position (board-relative) for a slot center.
        /// </summary>
        public float GetSlotCenterX(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= config.slotCount)
            {
                Log.E($"PlinkoCoordinateSystem: Invalid slot index: {slotIndex}");
                // Returns the board centre for a bad index. Callers cannot tell that result apart
                // from a real centre at 0.
                return 0f;
            }

            return slotsStartX + slotIndex * slotWidth;
        }

        /// <summary>
        /// Get slot boundaries for debugging and validation.
        /// </summary>
        public float[] GetSlotBoundaries()
        {
            // There is one more edge than slots. Edge i is the left side of slot i, and edge i + 1
            // is its right side.
            float[] boundaries = new float[config.slotCount + 1];
            for (int i = 0; i <= config.slotCount; i++)
            {
                boundaries[i] = slotsStartX + i * slotWidth - slotWidth / 2f;
            }
            return boundaries;
        }

        /// <summary>
        /// Convert Unity world X position to normalized 0-1 range.
        /// </summary>
        public float WorldXToNormalized(float worldX)
        {
            return worldX / config.boardWidth + 0.5f;
        }

        /// <summary>
        /// Convert normalized 0-1 X position to Unity world coordinates.
        /// </summary>
        public float NormalizedToWorldX(float normalizedX)
        {
            return (normalizedX - 0.5f) * config.boardWidth;
        }

        /// <summary>
        /// Expose calculated values for external use (e.g., debugging).
        /// </summary>
        public float SlotWidth => slotWidth;
        public float SlotsStartX => slotsStartX;
        public float LastRowWidth => lastRowWidth;

        /// <summary>
        /// Validate slot calculation by checking boundaries.
        /// </summary>
        public SlotValidation ValidateSlotCalculation(float boardX, int calculatedSlot)
        {
            float[] boundaries = GetSlotBoundaries();
            // Boundary lookups below use calculatedSlot + 1 directly. An index outside
            // 0..slotCount-1 throws an IndexOutOfRangeException.
            float slotCenter = GetSlotCenterX(calculatedSlot);
            
            return new SlotValidation
            {
                BoardX = boardX,
                CalculatedSlot = calculatedSlot,
                SlotCenter = slotCenter,
                DistanceFromCenter = Mathf.Abs(boardX - slotCenter),
                LeftBoundary = boundaries[calculatedSlot],
                RightBoundary = boundaries[calculatedSlot + 1],
                WithinBoundaries = boardX >= boundaries[calculatedSlot] && boardX <= boundaries[calculatedSlot + 1]
            };
        }

        /// <summary>
        /// Debug method to print slot boundaries and validate calculations.
        /// </summary>
        public void DebugCoordinateSystem()
        {
            Log.D("=== PLINKO COORDINATE SYSTEM DEBUG ===");
            Log.D($"Board Width: {config.boardWidth}, Slots: {config.slotCount}");
            Log.D($"Last Row Width: {lastRowWidth}, SlotWidth: {slotWidth}");
            Log.D($"First Slot Center: {slotsStartX}");

            var boundaries = GetSlotBoundaries();
            for (int i = 0; i < config.slotCount; i++)
            {
                var center = GetSlotCenterX(i);
                Log.D($"Slot {i}: center={center:F4}, boundary_{i}={boundaries[i]:F4}, boundary_{i+1}={boundaries[i+1]:F4}");
            }
        }
    }
}
