using System;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// SNG tournament status constants.
    /// </summary>
    public static class SNGStatus
    {
        /// <summary>
        /// Listed in lifecycle order: waiting, starting, active, finished.
        /// </summary>
        public const string WAITING = "waiting";
        public const string STARTING = "starting";
        public const string ACTIVE = "active";
        public const string FINISHED = "finished";
    }

    /// <summary>
    /// SNG error type constants.
    /// </summary>
    public static class SNGErrorTypes
    {
        /// <summary>
        /// Values are compared against server error codes, so their upper-case spelling must be
        /// kept exactly.
        /// </summary>
        public const string INVALID_ENTRY_FEE = "INVALID_ENTRY_FEE";
        public const string INSUFFICIENT_CHIPS = "INSUFFICIENT_CHIPS";
        public const string ALREADY_IN_TOURNAMENT = "ALREADY_IN_TOURNAMENT";
        /// <summary>
        /// Both ALREADY_IN_TOURNAMENT and ALREADY_IN_SNG exist as separate codes, so handlers
        /// should treat either one as already joined.
        /// </summary>
        public const string ALREADY_IN_SNG = "ALREADY_IN_SNG";
        public const string NOT_IN_TOURNAMENT = "NOT_IN_TOURNAMENT";
        public const string TOURNAMENT_STARTED = "TOURNAMENT_STARTED";
        public const string JOIN_ERROR = "JOIN_ERROR";
        public const string LEAVE_ERROR = "LEAVE_ERROR";
        public const string ACTION_ERROR = "ACTION_ERROR";
    }

    /// <summary>
    /// Request to record SNG tournament results for leaderboards.
    /// Matches PowerPump's PPRecordRequest pattern.
    /// </summary>
    [Serializable]
    public struct SNGRecordRequest
    {
        /// <summary>
        /// Field names are serialized as-is, so they must stay snake_case to line up with the
        /// server fields; renaming one silently drops that value.
        /// </summary>
        public string tournament_id;           // snake_case to match DB column
        public int placement;
        public int prize_won;
        public int buy_in;
        public int players_count;
        public int hands_played;
    }
}
