namespace LorlaVo.Haptics
{
    /// <summary>
    /// Haptic pattern types for complex feedback
    /// </summary>
    public enum HapticPattern
    {
        /// <summary>Rapid ticks for roulette spin</summary>
        RouletteWheel,

        /// <summary>Quick double tap for button press</summary>
        DoubleTap,

        /// <summary>Triple pulse for celebration</summary>
        TriplePulse
    }
}
