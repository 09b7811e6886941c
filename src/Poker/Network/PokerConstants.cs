/*
 * String constants for poker networking: message type names the client sends for table requests,
 * and error type codes. Both are plain strings, so a typo changes the value used without any
 * compile error.
 */
namespace LorlaVo.Poker.Network
{
    /// <summary>
    /// Each request name is a snake_case string, so renaming a constant changes nothing, but
    /// editing its value changes the name that is sent.
    /// </summary>
    public static class PokerClientMessages
    {
        public const string JOIN_TABLE = "join_table";
        public const string LEAVE_TABLE = "leave_table";
        public const string GET_TABLE_STATE = "get_table_state";
        public const string PLAYER_ACTION = "player_action";
        public const string SIT_OUT_TOGGLE = "sit_out_toggle";
        public const string ADD_CHIPS = "add_chips";
        public const string FRONTEND_EVENT = "frontend_event";
    }

    /// <summary>
    /// Error types are plain strings, so comparing with == is exact and case-sensitive.
    /// </summary>
    public static class PokerErrorTypes
    {
        public const string INVALID_ACTION = "invalid_action";
        public const string INSUFFICIENT_CHIPS = "insufficient_chips";
        public const string NOT_YOUR_TURN = "not_your_turn";
        public const string TABLE_FULL = "table_full";
        public const string ALREADY_SEATED = "already_seated";
        public const string INVALID_BET_AMOUNT = "invalid_bet_amount";
        public const string CONNECTION_ERROR = "connection_error";
        public const string AUTHENTICATION_ERROR = "authentication_error";
        public const string NOT_SEATED = "not_seated";
        public const string TABLE_UNAVAILABLE = "table_unavailable";
    }
}
