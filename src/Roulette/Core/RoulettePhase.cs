namespace LorlaVo.Roulette.Core
{
    /// <summary>
    /// Roulette game phases — mirrors PowerPumpPhase pattern.
    /// </summary>
    public enum RoulettePhase
    {
        /// <summary>
        /// Phases run in declared order for one spin, with Finished handing off to cashout before a
        /// return to Idle.
        /// </summary>
        Idle,          // No active game
        Betting,       // Placing chips on betting felt
        Spinning,      // Initial server response + 5sec server-side game wait
        Reconciling,   // Scorboard countdown + wheel/ball spin + alignment
        BallLanding,   // Ball decelerating, drop-in, bouncing
        ShowingResult, // Winning numbers highlighted (time calculated from winning bets)
        /// <summary>
        /// Skipping with Enter should jump to the end of this phase without changing the amounts
        /// paid out.
        /// </summary>
        PayingOut,     // Distributing winnings to player chip stacks (press Enter to skip)
        Finished       // Game complete, execute cashout
    }
}
