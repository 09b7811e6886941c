namespace LorlaVo.Managers
{
    /// <summary>
    /// Data structure for daily reward summary received from WebSocket.
    /// Shows available and earned rewards from daily actions.
    /// </summary>
    public struct DailyRewardSummary
    {
        /// <summary>
        /// Available amounts can still be claimed; earned amounts have already been collected.
        /// </summary>
        public long chipsAvailable;
        public long gemsAvailable;
        public int actionPointsAvailable;
        public long chipsEarned;
        public long gemsEarned;
        public int actionPointsEarned;
    }
}
