namespace LorlaVo.Analytics
{
    /// <summary>
    /// Game type constants for consistent tracking across analytics
    /// </summary>
    public static class GameTypes
    {
        /// <summary>
        /// Sent as analytics values, so each string must stay stable once events carry it.
        /// </summary>
        public const string POKER_CASH = "poker_cash";
        public const string JACKPOT_SNG = "jackpot_sng";
        public const string ROULETTE = "roulette";
        public const string BLACKJACK = "blackjack";
        public const string PLINKO = "plinko";
        public const string POWER_PUMP = "power_pump";
        public const string SPORTS_BETTING = "sports_betting";
        public const string SLOTS = "slots";
    }

    /// <summary>
    /// Stake level constants for tracking player choices
    /// </summary>
    public static class StakeLevels
    {
        /// <summary>
        /// Stake tiers in the order listed, from lowest to highest.
        /// </summary>
        public const string LOW = "low";
        public const string BRIDGE = "bridge";
        public const string MID = "mid";
        public const string HIGH = "high";
    }
}
