namespace LorlaVo.Data
{
    /// <summary>
    /// Represents the rarity levels used in pack odds calculations.
    /// </summary>
    public enum RarityLevel
    {
        /// <summary>
        /// None comes first so that a default-valued field reads as no rarity.
        /// </summary>
        None,
        Common,
        Uncommon,
        Rare,
        UltraRare
    }
}
