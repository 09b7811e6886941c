using System;
using LorlaVo.Utilities;

namespace LorlaVo.Roulette.Core
{
    /// <summary>
    /// Roulette game state machine.
    /// Manages valid phase transitions for one round: Betting, Spinning (waiting for the server),
    /// BallLanding, ShowingResult, PayingOut (only when something was won), Finished, then Betting
    /// again. Reconciling is entered by force when no spin answer came; a found result then lands
    /// the ball as a normal answer would.
    /// </summary>
    public class RouletteStateMachine
    {
        /// <summary>
        /// Current game phase
        /// </summary>
        public RoulettePhase CurrentPhase { get; private set; }

        /// <summary>
        /// Event fired when the phase changes
        /// </summary>
        public event Action<RoulettePhase, RoulettePhase> OnPhaseChanged; // (oldPhase, newPhase)

        /// <summary>
        /// Chips can be placed, removed, undone, cleared and repeated only while betting.
        /// </summary>
        public bool CanPlaceBets => CurrentPhase == RoulettePhase.Betting;

        /// <summary>
        /// True in the phase a spin may start from; whether any bet is down is the caller's check.
        /// </summary>
        public bool CanSpin => CurrentPhase == RoulettePhase.Betting;

        /// <summary>
        /// True from the spin request until the round is finished.
        /// </summary>
        public bool IsAnimating =>
            CurrentPhase == RoulettePhase.Spinning ||
            CurrentPhase == RoulettePhase.Reconciling ||
            CurrentPhase == RoulettePhase.BallLanding ||
            CurrentPhase == RoulettePhase.ShowingResult ||
            CurrentPhase == RoulettePhase.PayingOut;

        public RouletteStateMachine()
        {
            CurrentPhase = RoulettePhase.Idle;
        }

        /// <summary>
        /// Transition to a new phase.
        /// Validates the transition is legal before changing.
        /// </summary>
        public void TransitionTo(RoulettePhase newPhase)
        {
            // A request for the current phase is logged and ignored, so OnPhaseChanged never fires
            // with old and new equal.
            if (CurrentPhase == newPhase)
            {
                Log.W($"[RouletteStateMachine] Already in {newPhase} phase");
                return;
            }

            // A rejected transition leaves the phase unchanged and raises no event.
            if (!IsValidTransition(CurrentPhase, newPhase))
            {
                Log.E($"[RouletteStateMachine] Invalid transition: {CurrentPhase} → {newPhase}");
                return;
            }

            RoulettePhase oldPhase = CurrentPhase;
            CurrentPhase = newPhase;

            OnPhaseChanged?.Invoke(oldPhase, newPhase);
        }

        /// <summary>
        /// Force transition without validation.
        /// Used for the spin watchdog and error recovery only.
        /// </summary>
        public void ForceTransitionTo(RoulettePhase newPhase)
        {
            if (CurrentPhase == newPhase)
            {
                return;
            }

            RoulettePhase oldPhase = CurrentPhase;
            CurrentPhase = newPhase;

            OnPhaseChanged?.Invoke(oldPhase, newPhase);
        }

        /// <summary>
        /// Checks if a transition between phases is valid.
        /// Defines the allowed round flow.
        /// </summary>
        private bool IsValidTransition(RoulettePhase from, RoulettePhase to)
        {
            switch (from)
            {
                case RoulettePhase.Idle:
                    // A game starts in betting
                    return to == RoulettePhase.Betting;

                case RoulettePhase.Betting:
                    return to == RoulettePhase.Spinning;

                case RoulettePhase.Spinning:
                case RoulettePhase.Reconciling:
                    // The spin answer (direct, or found by the reconcile) lands the ball. Leaving
                    // for Reconciling or back to Betting is forced.
                    return to == RoulettePhase.BallLanding;

                case RoulettePhase.BallLanding:
                    // Results dismissed while the ball lands skip straight to the payout or the end
                    return to == RoulettePhase.ShowingResult || to == RoulettePhase.PayingOut || to == RoulettePhase.Finished;

                case RoulettePhase.ShowingResult:
                    // Pay out only when something was won
                    return to == RoulettePhase.PayingOut || to == RoulettePhase.Finished;

                case RoulettePhase.PayingOut:
                    return to == RoulettePhase.Finished;

                case RoulettePhase.Finished:
                    // Next round
                    return to == RoulettePhase.Betting;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Resets to Idle without raising OnPhaseChanged.
        /// </summary>
        public void Reset()
        {
            CurrentPhase = RoulettePhase.Idle;
        }
    }
}
