namespace LorlaVo.Slots.Data
{
    /// <summary>
    /// Resolved spin data published to EventBus when animation completes.
    /// This is the canonical "spin complete" event for BalanceManager, tutorials, and analytics.
    /// </summary>
    public struct SlotSpinResolvedEvent
    {
        public int[] Stops;
        public string[] Line;
        /// <summary>
        /// Holds one of the listed strings; an unknown string should be handled like "none".
        /// </summary>
        public string WinType;       // "none", "two_pair", "trips", "straight", "flush", "full_house", "big_win"
        public long Bet;
        public long WinAmount;
        public long NewBalance;
        /// <summary>
        /// A flag separate from WinType, so consumers should check IsBigWin instead of comparing
        /// against "big_win".
        /// </summary>
        public bool IsBigWin;
    }
}
