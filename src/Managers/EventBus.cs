/*
 * Central publish/subscribe hub: callers use Instance to reach a Trigger method, which raises the
 * matching C# event for every handler attached at that moment. Events are grouped by area: app
 * lifecycle, player and economy, inventory, poker, blackjack and roulette. Some payload structs
 * are declared inside this class, and others come from the imported game namespaces. The component
 * is kept across scene loads, so handlers attached by scene objects stay in the invocation lists
 * until those objects detach them. Pause tracking has its own state: a flag plus two timestamps
 * taken on going to the background and read back on return to measure the time away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.API;
using LorlaVo.Blackjack.Data;
using LorlaVo.Poker.Data;
using LorlaVo.Roulette.Core;
using LorlaVo.Roulette.Data;
using LorlaVo.SeasonPass;
using Log = LorlaVo.Utilities.Log;
using BlackjackCard = LorlaVo.Blackjack.Data.Card;

namespace LorlaVo.Managers
{
    /// <summary>
    /// The game's publish/subscribe hub. Lives on a scene object and survives scene loads; the
    /// first copy registers itself as Instance in Awake and any later copy removes itself.
    /// Instance stays null until that Awake has run, so subscribers check it before attaching.
    /// Every Trigger method raises its event with the given arguments and does nothing when no
    /// one listens. The bus also raises OnAppPaused / OnAppResumed from the engine's pause
    /// messages.
    /// </summary>
    public class EventBus : MonoBehaviour
    {
        /// <summary>
        /// Set only in Awake and cleared only in the registered bus's OnDestroy, so it is null
        /// before the first bus wakes and after it is destroyed. Unity gives no fixed order between
        /// different objects' Awake calls unless a script execution order is set, so code running
        /// in another object's Awake may still find it null.
        /// </summary>
        public static EventBus Instance { get; private set; }

        #region Payload Types

        /// <summary>
        /// Payloads are structs, so each handler receives its own copy of the fields. A field of
        /// reference type still points at the same object for every handler. Fields a caller leaves
        /// out of an initializer arrive as 0, null, false or the enum's first member.
        /// </summary>
        public struct SeatTappedEvent
        {
            public int seatIndex;
            public PlayerSeatState seatState;
        }

        /// <summary>
        /// Carries the avatar as JSON text rather than as a parsed object. UserId is an int, while
        /// the poker events on this bus identify players by string ids.
        /// </summary>
        public struct PlayerProfileRequest
        {
            public int UserId;
            public string DisplayName;
            public string AvatarDataJson;
            public bool IsFriend;
            public string Status;
            public string GameType;
            public string TableId;
            public int StakeLevel;
        }

        public struct BlackjackServerErrorEvent
        {
            /// <summary>
            /// Only a message string. A caller that leaves it unset sends null, and handlers
            /// receive that null as is.
            /// </summary>
            public string Message;
        }

        public struct RouletteGameStartedEvent
        {
            public string tableId;
            public string tableName;
            public long balance;
        }

        public struct RouletteGameEndedEvent
        {
            public int totalSpins;
            public long netResult;
            public long finalBalance;
        }

        /// <summary>
        /// The chip value is an int, while the bet and balance amounts in the other roulette
        /// payloads are long.
        /// </summary>
        public struct RouletteChipSelectedEvent
        {
            public int chipValue;
            public int chipIndex;
        }

        /// <summary>
        /// Has the same three fields as RouletteBetRemovedEvent, so one handler body can read
        /// either.
        /// </summary>
        public struct RouletteBetPlacedEvent
        {
            public RouletteBet bet;
            public long totalBetAmount;
            public int betCount;
        }

        public struct RouletteBetRemovedEvent
        {
            public RouletteBet bet;
            public long totalBetAmount;
            public int betCount;
        }

        /// <summary>
        /// A bet refused on the client before it reached the server (stake over balance).
        /// </summary>
        public struct RouletteBetRejectedEvent
        {
            public long attemptedAmount;
            public long totalBetAmount;
            public long balance;
        }

        /// <summary>
        /// Carries only the total that was on the table before the clear.
        /// </summary>
        public struct RouletteBetsClearedEvent
        {
            public long previousTotalBet;
        }

        public struct RouletteSpinStartedEvent
        {
            public long totalBet;
            public int betCount;
        }

        /// <summary>
        /// Both reconcile payloads carry a requestId, so a handler can match an end with the start
        /// that has the same id.
        /// </summary>
        public struct RouletteReconcileStartedEvent
        {
            public string requestId;
        }

        /// <summary>
        /// Found is the first member and so the value of an unset field. A
        /// RouletteReconcileEndedEvent built without setting result reports Found.
        /// </summary>
        public enum RouletteReconcileResult
        {
            Found,
            NotFound,
            Failed
        }

        public struct RouletteReconcileEndedEvent
        {
            public RouletteReconcileResult result;
            public string requestId;
        }

        public struct RouletteResultEvent
        {
            public int winningNumber;
            public string winningNumberDisplay;
            public string winningColor;
            public int wheelPosition;
        }

        /// <summary>
        /// results is an array, so the sender and every handler share one instance even though the
        /// struct around it is copied. A handler that writes into it or reorders it changes what
        /// later handlers see.
        /// </summary>
        public struct RoulettePayoutEvent
        {
            public RouletteBetResult[] results;
            public long totalPayout;
            public long netResult;
            public long newBalance;
        }

        /// <summary>
        /// Carries both the phase left and the phase entered, so a handler can act on a transition
        /// rather than only on the new state.
        /// </summary>
        public struct RoulettePhaseChangedEvent
        {
            public RoulettePhase oldPhase;
            public RoulettePhase newPhase;
        }

        #endregion

        #region App Lifecycle Events

        /// <summary>
        /// Because these are events, only this class can raise them; outside code can only attach
        /// and detach. The Trigger methods, and OnApplicationPause for the two lifecycle events,
        /// are therefore the only places they fire.
        /// </summary>
        public event Action OnAppPaused;
        /// <summary>Raised on return from the background with the time spent there.</summary>
        public event Action<TimeSpan> OnAppResumed;

        #endregion

        #region Player & Economy Events

        /// <summary>
        /// Handlers run synchronously on the calling thread, in the order they were attached. An
        /// exception thrown by one handler stops the remaining handlers and propagates to whoever
        /// called the Trigger method.
        /// </summary>
        public event Action<long> OnBalanceUpdated;
        public event Action<long> OnGemBalanceUpdated;
        public event Action<int> OnActionPointsUpdated;
        public event Action<string> OnPlayerNameUpdated;
        public event Action OnInsideTrackPurchased;
        public event Action<string> OnSceneLoadCompleted;
        public event Action<string, Dictionary<string, object>> OnGameStarted;
        public event Action<SeasonPassData> OnSeasonPassDataUpdated;
        public event Action<int> OnSeasonPassMilestoneClaimed;
        public event Action<int> OnSeasonPassMilestoneUnlocked;
        public event Action<string> OnInfoOverlayOpened;
        public event Action OnInfoOverlayClosed;
        public event Action OnFriendsListChanged;
        public event Action<PlayerProfileRequest> OnPlayerProfileRequested;

        #endregion

        #region Inventory Events

        /// <summary>
        /// The inventory list is passed on as is, not copied, so every handler and the caller share
        /// the same list.
        /// </summary>
        public event Action<List<InventoryItem>> OnInventoryUpdated;
        public event Action<bool> OnPacksAvailable;
        public event Action<int, string, PackOpenResult> OnPackOpened;
        public event Action<int, string> OnPackOpenFailed;

        #endregion

        #region Poker Events

        /// <summary>
        /// Poker events mostly carry raw Dictionary&lt;string, object&gt; data, so handlers read
        /// values by key and cast them to the types they expect.
        /// </summary>
        public event Action<Dictionary<string, object>> OnTableStateUpdated;
        public event Action<string, int, Dictionary<string, object>> OnPlayerJoinedTable;
        public event Action<string, int, string> OnPlayerLeftTable;
        public event Action<int, bool> OnPlayerSitOutChanged;
        public event Action<int, int> OnHandStarted;
        public event Action<int, List<Dictionary<string, object>>> OnHandEnded;
        public event Action<List<Dictionary<string, object>>> OnHoleCardsDealt;
        public event Action<List<Dictionary<string, object>>> OnCommunityCardsUpdated;
        public event Action<string, int> OnBettingRoundStarted;
        /// <summary>
        /// The phase, the pot size and the per-bet amounts collected arrive together in one call.
        /// </summary>
        public event Action<string, long, List<long>> OnBettingRoundEnded;
        /// <summary>playerId, time limit in seconds, server seat index.</summary>
        public event Action<string, float, int> OnActionTimerStarted;
        public event Action<string, int> OnActionTimerExpired;
        public event Action<string, int> OnPlayerTurnStarted;
        public event Action<string, int> OnPlayerTurnEnded;
        /// <summary>playerId, action, amount, server seat index.</summary>
        public event Action<string, string, long, int> OnPlayerActionTaken;
        public event Action<string> OnLocalPlayerAutoActioned;
        public event Action<int, int> OnDealerButtonMoved;
        public event Action<string, string> OnGamePhaseChanged;
        /// <summary>message, errorType.</summary>
        public event Action<string, string> OnPokerError;
        public event Action<List<WinProbabilityData>> OnWinProbabilitiesUpdated;
        public event Action<string, long, Dictionary<string, object>, int> OnPotAwarded;
        /// <summary>winnerId, amount, hand info, server seat index, side pot index, total side pots.</summary>
        public event Action<string, long, Dictionary<string, object>, int, int, int> OnPotAwardedExtended;
        public event Action OnAllPotsAwarded;
        public event Action OnPotAnimationFinished;
        public event Action<List<Dictionary<string, object>>> OnShowdownComplete;
        public event Action<PokerShowOrMuckPromptEvent> OnShowOrMuckPrompt;
        public event Action<PokerShowdownPlayerRevealedEvent> OnShowdownPlayerRevealed;
        public event Action<PokerShowdownPlayerMuckedEvent> OnShowdownPlayerMucked;
        /// <summary>playerId, amount, new chip total, server seat index, reason.</summary>
        public event Action<string, long, long, int, string> OnChipsReturned;
        /// <summary>animation type, target seat (-1 for none).</summary>
        public event Action<string, int> OnUIAnimationCompleted;
        public event Action<SeatTappedEvent> OnSeatTapped;

        #endregion

        #region Blackjack Events

        public event Action<BlackjackGameStartedEvent> OnBlackjackGameStarted;
        public event Action<BlackjackBalanceUpdatedEvent> OnBlackjackBalanceUpdated;
        public event Action<BlackjackCardDealtEvent> OnBlackjackCardDealt;
        public event Action<BlackjackMultiHandDealtEvent> OnBlackjackMultiHandDealt;
        public event Action<BlackjackHandActivatedEvent> OnBlackjackHandActivated;
        public event Action<BlackjackValidActionsUpdatedEvent> OnBlackjackValidActionsUpdated;
        public event Action<BlackjackDoubledMessage> OnBlackjackDoubled;
        public event Action<BlackjackSplitCompleteMessage> OnBlackjackSplitComplete;
        public event Action<List<BlackjackCard>> OnBlackjackDealerTurnStarted;
        public event Action<BlackjackCard> OnBlackjackDealerHit;
        public event Action<BlackjackHandResultEvent> OnBlackjackHandResult;
        public event Action<BlackjackRoundCompleteEvent> OnBlackjackRoundComplete;
        public event Action<BlackjackStreakUpdatedEvent> OnBlackjackStreakUpdated;
        public event Action<BlackjackPhaseChangedEvent> OnBlackjackPhaseChanged;
        public event Action<BlackjackSessionResumedMessage> OnBlackjackSessionResumed;
        public event Action<BlackjackSessionExpiredMessage> OnBlackjackSessionExpired;
        public event Action<BlackjackServerErrorEvent> OnBlackjackServerError;

        #endregion

        #region Roulette Events

        public event Action<RouletteGameStartedEvent> OnRouletteGameStarted;
        public event Action<RouletteGameEndedEvent> OnRouletteGameEnded;
        public event Action<RouletteChipSelectedEvent> OnRouletteChipSelected;
        public event Action<RouletteBetPlacedEvent> OnRouletteBetPlaced;
        public event Action<RouletteBetRemovedEvent> OnRouletteBetRemoved;
        public event Action<RouletteBetRejectedEvent> OnRouletteBetRejected;
        public event Action<RouletteBetsClearedEvent> OnRouletteBetsCleared;
        public event Action<RouletteSpinStartedEvent> OnRouletteSpinStarted;
        /// <summary>Raised by the scene when the wheel animation has finished.</summary>
        public event Action OnRouletteSpinComplete;
        public event Action<RouletteReconcileStartedEvent> OnRouletteReconcileStarted;
        public event Action<RouletteReconcileEndedEvent> OnRouletteReconcileEnded;
        public event Action<RouletteResultEvent> OnRouletteResult;
        public event Action<RoulettePayoutEvent> OnRoulettePayout;
        public event Action<RoulettePhaseChangedEvent> OnRoulettePhaseChanged;

        #endregion

        // Pause bookkeeping: both clocks are read at pause time; see MeasurePausedSpan.
        private bool isPaused;
        /// <summary>
        /// Meaningful only while isPaused is true; it is overwritten at each new pause.
        /// </summary>
        private DateTime pausedAtUtc;
        /// <summary>
        /// Engine-clock reading taken together with pausedAtUtc, so both spans start from the same
        /// moment.
        /// </summary>
        private float pausedAtRealtime;

        #region Unity Lifecycle

        private void Awake()
        {
            // A second bus (e.g. from a scene loaded later) removes only itself, so the first
            // one keeps its subscribers.
            if (Instance != null && Instance != this)
            {
                Log.W("[EventBus] Duplicate EventBus found; removing it.");
                // Destroy(this) removes only this component. Its GameObject and any other
                // components on it stay in the scene.
                Destroy(this);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad acts on the whole GameObject, and Unity applies it only to root
            // objects. The bus therefore has to sit at the root of its hierarchy to survive scene
            // loads.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // A duplicate removed in Awake also gets OnDestroy. This check keeps that duplicate
            // from clearing the registered bus.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Going to the background is the pause signal. Focus changes are not used, so switching
        /// windows on desktop does not count as a pause. Repeated calls with the same state are
        /// ignored, as is the resume Unity sends at startup.
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus)
            {
                // A second pause with no resume in between keeps the first timestamps, so the
                // measured span covers the whole time away.
                if (isPaused) return;

                // The flag and timestamps are set before handlers run. If a pause handler throws,
                // the state is still ready for the matching resume.
                isPaused = true;
                pausedAtUtc = DateTime.UtcNow;
                pausedAtRealtime = Time.realtimeSinceStartup;
                Log.D("[EventBus] App paused");
                OnAppPaused?.Invoke();
            }
            else
            {
                // A resume with no recorded pause is dropped. OnAppResumed therefore never fires
                // with a span measured from timestamps that were never set.
                if (!isPaused) return;

                isPaused = false;
                TimeSpan pausedFor = MeasurePausedSpan();
                Log.D($"[EventBus] App resumed after {pausedFor.TotalSeconds:F1}s");
                OnAppResumed?.Invoke(pausedFor);
            }
        }

        /// <summary>
        /// The longer of the wall-clock and engine-clock spans since the pause. The engine clock
        /// may stand still while a device is suspended and the wall clock can be moved by the
        /// user, so neither alone is reliable; a negative span is reported as zero.
        /// </summary>
        private TimeSpan MeasurePausedSpan()
        {
            // Example: a device that slept for a 600 s background stretch might give a wall span
            // of 600 s and an engine span of 2 s, and 600 s is reported. If the user set the clock
            // back one hour during a 30 s pause, the wall span is about -3570 s and the engine
            // span 30 s, and 30 s is reported.
            TimeSpan wall = DateTime.UtcNow - pausedAtUtc;
            // The float difference is clamped at zero before conversion, so the engine span is
            // never negative.
            TimeSpan engine = TimeSpan.FromSeconds(Math.Max(0f, Time.realtimeSinceStartup - pausedAtRealtime));
            TimeSpan span = wall > engine ? wall : engine;
            return span < TimeSpan.Zero ? TimeSpan.Zero : span;
        }

        #endregion

        #region Player & Economy Triggers

        /// <summary>
        /// No Trigger method queues or stores its value. With no handler attached the call is lost,
        /// and a listener that attaches later does not receive the last value.
        /// </summary>
        public void TriggerBalanceUpdated(long newBalance)
        {
            OnBalanceUpdated?.Invoke(newBalance);
        }

        public void TriggerGemBalanceUpdated(long newGems)
        {
            OnGemBalanceUpdated?.Invoke(newGems);
        }

        public void TriggerActionPointsUpdated(int newActionPoints)
        {
            OnActionPointsUpdated?.Invoke(newActionPoints);
        }

        public void TriggerPlayerNameUpdated(string newName)
        {
            OnPlayerNameUpdated?.Invoke(newName);
        }

        public void TriggerInsideTrackPurchased()
        {
            OnInsideTrackPurchased?.Invoke();
        }

        /// <summary>
        /// Raises only OnSeasonPassMilestoneUnlocked. OnSeasonPassMilestoneClaimed is a separate
        /// event that this method does not touch.
        /// </summary>
        public void TriggerSeasonPassMilestoneUnlocked(int milestoneNumber)
        {
            OnSeasonPassMilestoneUnlocked?.Invoke(milestoneNumber);
        }

        /// <summary>
        /// The tab name is passed through without any check, so null or empty text reaches handlers
        /// unchanged.
        /// </summary>
        public void TriggerInfoOverlayOpened(string tabName)
        {
            OnInfoOverlayOpened?.Invoke(tabName);
        }

        public void TriggerInfoOverlayClosed()
        {
            OnInfoOverlayClosed?.Invoke();
        }

        public void TriggerFriendsListChanged()
        {
            OnFriendsListChanged?.Invoke();
        }

        /// <summary>
        /// The request struct is copied into each handler call, so one handler cannot change the
        /// fields another receives.
        /// </summary>
        public void TriggerPlayerProfileRequested(PlayerProfileRequest request)
        {
            OnPlayerProfileRequested?.Invoke(request);
        }

        #endregion

        #region Inventory Triggers

        public void TriggerInventoryUpdated(List<InventoryItem> inventory)
        {
            OnInventoryUpdated?.Invoke(inventory);
        }

        public void TriggerPacksAvailable(bool hasPacks)
        {
            OnPacksAvailable?.Invoke(hasPacks);
        }

        public void TriggerPackOpened(int instanceId, string packType, PackOpenResult result)
        {
            OnPackOpened?.Invoke(instanceId, packType, result);
        }

        /// <summary>
        /// The error text goes to handlers exactly as the caller gave it, together with the pack
        /// instance id.
        /// </summary>
        public void TriggerPackOpenFailed(int instanceId, string error)
        {
            OnPackOpenFailed?.Invoke(instanceId, error);
        }

        #endregion

        #region Poker Triggers

        /// <summary>
        /// The table dictionary is handed on without copying. Every handler sees the same instance,
        /// including any changes an earlier handler made to it.
        /// </summary>
        public void TriggerTableStateUpdated(Dictionary<string, object> tableData)
        {
            OnTableStateUpdated?.Invoke(tableData);
        }

        public void TriggerPlayerJoinedTable(string playerId, int seatIndex, Dictionary<string, object> playerData)
        {
            OnPlayerJoinedTable?.Invoke(playerId, seatIndex, playerData);
        }

        public void TriggerPlayerLeftTable(string playerId, int seatIndex, string reason)
        {
            OnPlayerLeftTable?.Invoke(playerId, seatIndex, reason);
        }

        public void TriggerPlayerSitOutChanged(int seatIndex, bool isSittingOut)
        {
            OnPlayerSitOutChanged?.Invoke(seatIndex, isSittingOut);
        }

        public void TriggerHandStarted(int handNumber, int dealerSeat)
        {
            OnHandStarted?.Invoke(handNumber, dealerSeat);
        }

        /// <summary>
        /// The winners list is shared the same way as the table data: one instance for the caller
        /// and all handlers.
        /// </summary>
        public void TriggerHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            OnHandEnded?.Invoke(handNumber, winners);
        }

        public void TriggerHoleCardsDealt(List<Dictionary<string, object>> cardsData)
        {
            OnHoleCardsDealt?.Invoke(cardsData);
        }

        public void TriggerCommunityCardsUpdated(List<Dictionary<string, object>> cards)
        {
            OnCommunityCardsUpdated?.Invoke(cards);
        }

        public void TriggerBettingRoundStarted(string phase, int actionOnSeat)
        {
            OnBettingRoundStarted?.Invoke(phase, actionOnSeat);
        }

        public void TriggerBettingRoundEnded(string phase, long potSize, List<long> betsCollected)
        {
            OnBettingRoundEnded?.Invoke(phase, potSize, betsCollected);
        }

        /// <summary>
        /// The limit is a float in seconds. The seat index is passed separately from the player id,
        /// so a handler can place the timer without looking the player up.
        /// </summary>
        public void TriggerActionTimerStarted(string playerId, float timeLimitSeconds, int seatIndex)
        {
            OnActionTimerStarted?.Invoke(playerId, timeLimitSeconds, seatIndex);
        }

        public void TriggerActionTimerExpired(string playerId, int seatIndex)
        {
            OnActionTimerExpired?.Invoke(playerId, seatIndex);
        }

        public void TriggerPlayerTurnStarted(string playerId, int seatIndex)
        {
            OnPlayerTurnStarted?.Invoke(playerId, seatIndex);
        }

        public void TriggerPlayerTurnEnded(string playerId, int seatIndex)
        {
            OnPlayerTurnEnded?.Invoke(playerId, seatIndex);
        }

        public void TriggerPlayerActionTaken(string playerId, string action, long amount, int seatIndex)
        {
            OnPlayerActionTaken?.Invoke(playerId, action, amount, seatIndex);
        }

        public void TriggerLocalPlayerAutoActioned(string actionType)
        {
            OnLocalPlayerAutoActioned?.Invoke(actionType);
        }

        public void TriggerDealerButtonMoved(int oldSeat, int newSeat)
        {
            OnDealerButtonMoved?.Invoke(oldSeat, newSeat);
        }

        public void TriggerGamePhaseChanged(string oldPhase, string newPhase)
        {
            OnGamePhaseChanged?.Invoke(oldPhase, newPhase);
        }

        public void TriggerPokerError(string message, string errorType)
        {
            OnPokerError?.Invoke(message, errorType);
        }

        public void TriggerWinProbabilitiesUpdated(List<WinProbabilityData> probabilities)
        {
            OnWinProbabilitiesUpdated?.Invoke(probabilities);
        }

        /// <summary>
        /// Raises only OnPotAwardedExtended. Handlers attached to OnPotAwarded or OnAllPotsAwarded
        /// are not called by this method.
        /// </summary>
        public void TriggerPotAwardedExtended(string winnerId, long amount, Dictionary<string, object> handInfo,
            int seatIndex, int sidePotIndex, int totalSidePots)
        {
            OnPotAwardedExtended?.Invoke(winnerId, amount, handInfo, seatIndex, sidePotIndex, totalSidePots);
        }

        public void TriggerPotAnimationFinished()
        {
            OnPotAnimationFinished?.Invoke();
        }

        public void TriggerShowOrMuckPrompt(PokerShowOrMuckPromptEvent evt)
        {
            OnShowOrMuckPrompt?.Invoke(evt);
        }

        public void TriggerShowdownPlayerRevealed(PokerShowdownPlayerRevealedEvent evt)
        {
            OnShowdownPlayerRevealed?.Invoke(evt);
        }

        public void TriggerShowdownPlayerMucked(PokerShowdownPlayerMuckedEvent evt)
        {
            OnShowdownPlayerMucked?.Invoke(evt);
        }

        /// <summary>
        /// The amount returned and the resulting chip total are both sent, so a handler can animate
        /// the change and then show the final total.
        /// </summary>
        public void TriggerChipsReturned(string playerId, long amount, long newChipTotal, int seatIndex, string reason)
        {
            OnChipsReturned?.Invoke(playerId, amount, newChipTotal, seatIndex, reason);
        }

        public void TriggerUIAnimationCompleted(string animationType, int targetSeat)
        {
            OnUIAnimationCompleted?.Invoke(animationType, targetSeat);
        }

        public void TriggerSeatTapped(SeatTappedEvent evt)
        {
            OnSeatTapped?.Invoke(evt);
        }

        #endregion

        #region Blackjack Triggers

        public void TriggerBlackjackGameStarted(BlackjackGameStartedEvent evt)
        {
            OnBlackjackGameStarted?.Invoke(evt);
        }

        public void TriggerBlackjackBalanceUpdated(BlackjackBalanceUpdatedEvent evt)
        {
            OnBlackjackBalanceUpdated?.Invoke(evt);
        }

        public void TriggerBlackjackCardDealt(BlackjackCardDealtEvent evt)
        {
            OnBlackjackCardDealt?.Invoke(evt);
        }

        public void TriggerBlackjackMultiHandDealt(BlackjackMultiHandDealtEvent evt)
        {
            OnBlackjackMultiHandDealt?.Invoke(evt);
        }

        public void TriggerBlackjackHandActivated(BlackjackHandActivatedEvent evt)
        {
            OnBlackjackHandActivated?.Invoke(evt);
        }

        public void TriggerBlackjackValidActionsUpdated(BlackjackValidActionsUpdatedEvent evt)
        {
            OnBlackjackValidActionsUpdated?.Invoke(evt);
        }

        public void TriggerBlackjackDoubled(BlackjackDoubledMessage msg)
        {
            OnBlackjackDoubled?.Invoke(msg);
        }

        public void TriggerBlackjackSplitComplete(BlackjackSplitCompleteMessage msg)
        {
            OnBlackjackSplitComplete?.Invoke(msg);
        }

        /// <summary>
        /// The dealer hand list is given to handlers by reference rather than copied.
        /// </summary>
        public void TriggerBlackjackDealerTurnStarted(List<BlackjackCard> dealerHand)
        {
            OnBlackjackDealerTurnStarted?.Invoke(dealerHand);
        }

        public void TriggerBlackjackDealerHit(BlackjackCard newCard)
        {
            OnBlackjackDealerHit?.Invoke(newCard);
        }

        public void TriggerBlackjackHandResult(BlackjackHandResultEvent evt)
        {
            OnBlackjackHandResult?.Invoke(evt);
        }

        public void TriggerBlackjackRoundComplete(BlackjackRoundCompleteEvent evt)
        {
            OnBlackjackRoundComplete?.Invoke(evt);
        }

        public void TriggerBlackjackStreakUpdated(BlackjackStreakUpdatedEvent evt)
        {
            OnBlackjackStreakUpdated?.Invoke(evt);
        }

        public void TriggerBlackjackPhaseChanged(BlackjackPhaseChangedEvent evt)
        {
            OnBlackjackPhaseChanged?.Invoke(evt);
        }

        public void TriggerBlackjackSessionResumed(BlackjackSessionResumedMessage msg)
        {
            OnBlackjackSessionResumed?.Invoke(msg);
        }

        public void TriggerBlackjackSessionExpired(BlackjackSessionExpiredMessage msg)
        {
            OnBlackjackSessionExpired?.Invoke(msg);
        }

        public void TriggerBlackjackServerError(BlackjackServerErrorEvent evt)
        {
            OnBlackjackServerError?.Invoke(evt);
        }

        #endregion

        #region Roulette Triggers

        /// <summary>
        /// Roulette payloads are structs declared in this class, so each handler gets its own copy
        /// of the event fields.
        /// </summary>
        public void TriggerRouletteGameStarted(RouletteGameStartedEvent evt)
        {
            OnRouletteGameStarted?.Invoke(evt);
        }

        public void TriggerRouletteGameEnded(RouletteGameEndedEvent evt)
        {
            OnRouletteGameEnded?.Invoke(evt);
        }

        public void TriggerRouletteChipSelected(RouletteChipSelectedEvent evt)
        {
            OnRouletteChipSelected?.Invoke(evt);
        }

        public void TriggerRouletteBetPlaced(RouletteBetPlacedEvent evt)
        {
            OnRouletteBetPlaced?.Invoke(evt);
        }

        public void TriggerRouletteBetRemoved(RouletteBetRemovedEvent evt)
        {
            OnRouletteBetRemoved?.Invoke(evt);
        }

        public void TriggerRouletteBetRejected(RouletteBetRejectedEvent evt)
        {
            OnRouletteBetRejected?.Invoke(evt);
        }

        public void TriggerRouletteBetsCleared(RouletteBetsClearedEvent evt)
        {
            OnRouletteBetsCleared?.Invoke(evt);
        }

        public void TriggerRouletteSpinStarted(RouletteSpinStartedEvent evt)
        {
            OnRouletteSpinStarted?.Invoke(evt);
        }

        /// <summary>
        /// The one roulette event with no payload. The scene raises it once its wheel animation
        /// ends.
        /// </summary>
        public void TriggerRouletteSpinComplete()
        {
            OnRouletteSpinComplete?.Invoke();
        }

        public void TriggerRouletteReconcileStarted(RouletteReconcileStartedEvent evt)
        {
            OnRouletteReconcileStarted?.Invoke(evt);
        }

        public void TriggerRouletteReconcileEnded(RouletteReconcileEndedEvent evt)
        {
            OnRouletteReconcileEnded?.Invoke(evt);
        }

        public void TriggerRouletteResult(RouletteResultEvent evt)
        {
            OnRouletteResult?.Invoke(evt);
        }

        /// <summary>
        /// Even though the struct is copied for each handler, the results array inside it is still
        /// one shared instance.
        /// </summary>
        public void TriggerRoulettePayout(RoulettePayoutEvent evt)
        {
            OnRoulettePayout?.Invoke(evt);
        }

        public void TriggerRoulettePhaseChanged(RoulettePhaseChangedEvent evt)
        {
            OnRoulettePhaseChanged?.Invoke(evt);
        }

        #endregion
    }
}
