using System;
using LorlaVo.Utilities;
using LorlaVo.Blackjack.Data;

namespace LorlaVo.Blackjack.Core
{
    /// <summary>
    /// Blackjack game state machine.
    /// Manages valid state transitions for the blackjack game flow.
    /// </summary>
    public class BlackjackStateMachine
    {
        /// <summary>
        /// Current game phase
        /// </summary>
        public GamePhase CurrentPhase { get; private set; }

        /// <summary>
        /// Event fired when state changes
        /// </summary>
        public event Action<GamePhase, GamePhase> OnStateChanged; // (oldPhase, newPhase)

        public BlackjackStateMachine()
        {
            // A new machine starts in Waiting, the only phase allowed to move to Betting on a
            // fresh game.
            CurrentPhase = GamePhase.Waiting;
        }

        /// <summary>
        /// Transition to a new game phase.
        /// Validates the transition is legal before changing.
        /// </summary>
        public void TransitionTo(GamePhase newPhase)
        {
            // A request for the current phase is logged and ignored, so OnStateChanged never fires
            // with old and new equal.
            if (CurrentPhase == newPhase)
            {
                Log.W($"[BlackjackStateMachine] Already in {newPhase} phase");
                return;
            }

            // A rejected transition leaves the phase unchanged and raises no event; callers only
            // see the log.
            if (!IsValidTransition(CurrentPhase, newPhase))
            {
                Log.E($"[BlackjackStateMachine] Invalid transition: {CurrentPhase} → {newPhase}");
                return;
            }

            GamePhase oldPhase = CurrentPhase;
            CurrentPhase = newPhase;

            // Handlers run after CurrentPhase is updated, so reading it inside a handler gives the
            // new phase.
            OnStateChanged?.Invoke(oldPhase, newPhase);
        }

        /// <summary>
        /// Force transition without validation.
        /// Used for error recovery only.
        /// </summary>
        public void ForceTransitionTo(GamePhase newPhase)
        {
            // Skips validation but still fires OnStateChanged, so listeners react the same way as
            // on a normal transition.
            if (CurrentPhase == newPhase)
            {
                return;
            }

            GamePhase oldPhase = CurrentPhase;
            CurrentPhase = newPhase;

            OnStateChanged?.Invoke(oldPhase, newPhase);
        }

        /// <summary>
        /// Checks if a transition between phases is valid.
        /// Defines the allowed state flow.
        /// </summary>
        private bool IsValidTransition(GamePhase from, GamePhase to)
        {
            switch (from)
            {
                case GamePhase.Waiting:
                    // From waiting, can only go to betting
                    return to == GamePhase.Betting;

                case GamePhase.Betting:
                    // From betting, can go to dealing (after bet placed) or back to waiting (if cancelled)
                    return to == GamePhase.Dealing || to == GamePhase.Waiting;

                case GamePhase.Dealing:
                    // From dealing, can go to playing (player hand), dealer (if no player action needed) or resolving
                    return to == GamePhase.Playing || to == GamePhase.Dealer || to == GamePhase.Resolving;

                // Playing to Playing is allowed here, but TransitionTo exits early on a same-phase
                // request, so this case is never reached.
                case GamePhase.Playing:
                    // From playing, can go to dealer (after player done) or stay in playing (split hands)
                    return to == GamePhase.Dealer || to == GamePhase.Playing;

                case GamePhase.Dealer:
                    // From dealer, can only go to resolving (after dealer plays)
                    return to == GamePhase.Resolving;

                case GamePhase.Resolving:
                    // From resolving, can only go to finished (after resolution complete)
                    return to == GamePhase.Finished;

                case GamePhase.Finished:
                    // From finished, can reset to betting or back to waiting
                    return to == GamePhase.Betting || to == GamePhase.Waiting;

                // Any phase not listed cannot leave through TransitionTo and needs
                // ForceTransitionTo.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses a phase string into the GamePhase enum.
        /// Used when receiving game state from server.
        /// </summary>
        public static GamePhase ParsePhase(string phaseString)
        {
            switch (phaseString?.ToLower())
            {
                case "waiting":
                    return GamePhase.Waiting;
                case "betting":
                    return GamePhase.Betting;
                case "dealing":
                    return GamePhase.Dealing;
                case "playing":
                    return GamePhase.Playing;
                case "dealer":
                    return GamePhase.Dealer;
                case "resolving":
                    return GamePhase.Resolving;
                case "finished":
                    return GamePhase.Finished;
                default:
                    Log.W($"[BlackjackStateMachine] Unknown phase string: {phaseString}");
                    // Unknown or null strings map to Waiting, which makes a bad server value look
                    // like a fresh table.
                    return GamePhase.Waiting;
            }
        }

        /// <summary>
        /// Converts GamePhase to string for logging/serialization
        /// </summary>
        public static string PhaseToString(GamePhase phase)
        {
            // Lower-casing gives the same spellings ParsePhase accepts, so the two round-trip.
            return phase.ToString().ToLower();
        }

        /// <summary>
        /// Resets state machine to waiting phase
        /// </summary>
        public void Reset()
        {
            // Sets the phase directly without raising OnStateChanged, so listeners are not told of
            // the reset.
            CurrentPhase = GamePhase.Waiting;
        }
    }
}
