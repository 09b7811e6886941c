using UnityEngine;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Client to server message type constants for Sit & Go WebSocket protocol.
    /// </summary>
    public static class SNGClientMessages
    {
        /// <summary>
        /// Every value carries an sng prefix so these requests never collide with cash table
        /// message names on the shared socket.
        /// </summary>
        public const string JOIN = "sng_join";
        public const string LEAVE = "sng_leave";
        public const string GET_STATE = "get_sng_state";
        public const string CHECK_ACTIVE = "sng_check_active";
    }
}
