namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Server to client message type constants for Sit & Go WebSocket protocol.
    /// </summary>
    public static class SNGServerMessages
    {
        // Tournament lifecycle messages
        public const string JOINED = "sng_joined";
        /// <summary>
        /// Tournament messages use an sng prefix so they can share one socket with cash table
        /// messages without name clashes.
        /// </summary>
        public const string LEFT = "sng_left";
        public const string PLAYER_JOINED = "sng_player_joined";
        public const string PLAYER_LEFT = "sng_player_left";
        public const string STARTING = "sng_starting";

        // Blind/timer messages
        public const string BLIND_LEVEL_CHANGED = "sng_blind_level_changed";
        public const string BLIND_TIMER = "sng_blind_timer";

        // Elimination/finish messages
        public const string PLAYER_ELIMINATED = "sng_player_eliminated";
        public const string FINISHED = "sng_finished";

        // Reconnection and state
        public const string RECONNECTED = "sng_reconnected";
        public const string ACTIVE_STATUS = "sng_active_status";

        // Error
        public const string ERROR = "error";
    }
}
