namespace LorlaVo.Poker.Network
{
    /// <summary>
    /// Centralized constants and helpers for poker game phases.
    /// Replaces scattered string literals ("waiting", "preflop", "river", etc.)
    /// Allows safe evolution of phase names without breaking code.
    ///
    /// Phase Lifecycle (8 phases):
    ///   WAITING → STARTING → PREFLOP → FLOP → TURN → RIVER → SHOWDOWN → HAND_COMPLETE → WAITING (loop)
    /// </summary>
    public static class PokerPhases
    {
        /// <summary>Table is empty or not enough players</summary>
        public const string WAITING = "waiting";

        /// <summary>Brief countdown before new hand is dealt</summary>
        public const string STARTING = "starting";

        /// <summary>Hole cards dealt, initial betting round</summary>
        public const string PREFLOP = "preflop";

        /// <summary>First three community cards dealt</summary>
        public const string FLOP = "flop";

        /// <summary>Fourth community card dealt</summary>
        public const string TURN = "turn";

        /// <summary>Fifth community card dealt, final betting round</summary>
        public const string RIVER = "river";

        /// <summary>Cards revealed, winners determined</summary>
        public const string SHOWDOWN = "showdown";

        /// <summary>Hand over, pause before next hand</summary>
        public const string HAND_COMPLETE = "hand_complete";

        /// <summary>Check if phase involves community cards being dealt</summary>
        public static bool IsPostflop(string phase) =>
            phase == FLOP || phase == TURN || phase == RIVER;

        /// <summary>Check if phase is preflop (hole cards only)</summary>
        public static bool IsPreflop(string phase) =>
            phase == PREFLOP;

        /// <summary>Check if phase is an active hand (not waiting/complete)</summary>
        public static bool IsHandActive(string phase) =>
            !string.IsNullOrEmpty(phase) && phase != WAITING && phase != HAND_COMPLETE;

        /// <summary>Check if phase is showdown or hand complete</summary>
        public static bool IsShowdownOrComplete(string phase) =>
            phase == SHOWDOWN || phase == HAND_COMPLETE;

        /// <summary>Check if phase has betting (any betting round phase)</summary>
        public static bool IsBettingPhase(string phase) =>
            phase == PREFLOP || phase == FLOP || phase == TURN || phase == RIVER;
    }
}
