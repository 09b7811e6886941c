namespace LorlaVo.Poker.Network
{
    /// <summary>
    /// Server to client message type constants for LorlaVo poker game JSON WebSocket protocol.
    /// Mirrors server-side PokerJSONProtocol message types.
    /// </summary>
    public static class PokerServerMessages
    {
        // Connection/Authentication Messages
        public const string CONNECTION_ESTABLISHED = "connection_established";
        /// <summary>
        /// String values are the wire protocol and must match the server byte for byte; renaming a
        /// constant is safe but changing its value breaks message routing.
        /// </summary>
        public const string TABLE_JOINED = "table_joined";
        public const string TABLE_LEFT = "table_left";
        public const string ERROR = "error";

        // Player State Messages
        public const string PLAYER_JOINED = "player_joined";
        public const string PLAYER_LEFT = "player_left";
        public const string PLAYER_UNSEATED = "player_unseated";
        public const string SIT_OUT_SUCCESS = "sit_out_success";
        public const string PLAYER_SIT_OUT_CHANGED = "player_sit_out_changed";
        /// <summary>
        /// Only the requesting player receives this reply; other clients learn of the chip change
        /// through separate table messages.
        /// </summary>
        public const string ADD_CHIPS_SUCCESS = "add_chips_success"; // Sent to requester immediately
        /// <summary>
        /// Reports that the add-chips request was accepted but deferred rather than applied at
        /// once.
        /// </summary>
        public const string ADD_CHIPS_QUEUED = "add_chips_queued";

        // Hand Start Messages
        public const string HAND_STARTING = "hand_starting";
        public const string DEALER_BUTTON_MOVED = "dealer_button_moved";
        public const string BLINDS_POSTED = "blinds_posted";

        // Card Dealing Messages
        public const string HOLE_CARDS_DEALT = "hole_cards_dealt";
        public const string COMMUNITY_CARDS_DEALT = "community_cards_dealt";

        // Betting Round Messages
        public const string BETTING_ROUND_STARTED = "betting_round_started";
        public const string ACTION_TIMER_STARTED = "action_timer_started";
        public const string PLAYER_ACTION = "player_action";
        public const string ACTION_MOVED = "action_moved";
        public const string BETTING_ROUND_ENDED = "betting_round_ended";

        // Showdown Messages
        public const string SHOWDOWN_STARTED = "showdown_started";
        public const string SHOWDOWN_CARDS_REVEALED = "showdown_cards_revealed";
        /// <summary>
        /// Kept alongside the showdown reveal messages, so handlers may need to accept both forms
        /// for the same event.
        /// </summary>
        public const string ALL_IN_CARDS_REVEALED = "all_in_cards_revealed"; // Original message (backwards compatibility)
        public const string WIN_PROBABILITIES_UPDATED = "win_probabilities_updated";
        /// <summary>
        /// Prompts the local player to choose whether to show or muck; the outcome arrives as
        /// SHOWDOWN_PLAYER_REVEALED or SHOWDOWN_PLAYER_MUCKED.
        /// </summary>
        public const string SHOW_OR_MUCK_PROMPT = "show_or_muck_prompt";
        public const string SHOWDOWN_PLAYER_REVEALED = "showdown_player_revealed";
        public const string SHOWDOWN_PLAYER_MUCKED = "showdown_player_mucked";

        // Result and Hand End Messages
        public const string POT_AWARDED = "pot_awarded";
        public const string HAND_ENDED = "hand_ended";

        // State Query Messages  
        public const string TABLE_STATE = "table_state";
        /// <summary>
        /// GAME_STATE, YOUR_TURN and HAND_STRENGTH_UPDATE are the 6-max message set and coexist
        /// with TABLE_STATE, so both state formats may reach the client.
        /// </summary>
        public const string GAME_STATE = "game_state"; // 6-Max: Legacy game state format
        public const string YOUR_TURN = "your_turn"; // 6-Max: Turn action request
        public const string HAND_STRENGTH_UPDATE = "hand_strength_update"; // 6-Max: Live hand strength

        // Bust Timer Messages
        public const string BUST_TIMER_STARTED = "bust_timer_started";
        public const string BUST_TIMER_CLEARED = "bust_timer_cleared";
    }
}
