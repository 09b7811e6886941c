namespace LorlaVo.Haptics
{
    /// <summary>
    /// Haptic feedback intensity levels
    /// </summary>
    public enum HapticIntensity
    {
        /// <summary>
        /// Selection is listed with the intensities but is a separate feedback kind.
        /// </summary>
        Light,
        Medium,
        Heavy,
        Selection
    }
}
