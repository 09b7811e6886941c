namespace LorlaVo.Plinko
{
    /// <summary>
    /// Data structure for troubleshooting and debugging slot boundary validation
    /// </summary>
    public struct SlotValidation
    {
        /// <summary>
        /// All X values are in board space, so LeftBoundary is at most SlotCenter and RightBoundary
        /// at least it.
        /// </summary>
        public float BoardX; // Board position of ball X
        public int CalculatedSlot; // What slot algorithm calculated
        public float SlotCenter; // Center X of calculated slot
        public float DistanceFromCenter; // Distance from ball to slot center
        public float LeftBoundary; // Left boundary of slot
        public float RightBoundary; // Right boundary of slot
        /// <summary>
        /// Expected true when BoardX lies between LeftBoundary and RightBoundary.
        /// </summary>
        public bool WithinBoundaries; // Whether ball is within slot boundaries
    }
}
