namespace LorlaVo.Plinko
{
    /// <summary>
    /// Defines the types of slot colors available in the Plinko game
    /// </summary>
    public enum SlotColorType
    {
        /// <summary>
        /// Visual slot colors only; payouts come from the multiplier in BallResult.
        /// </summary>
        Red,
        Yellow,
        Green
    }
}
