/*
 * Plain poker event structs, grouped as opportunity events for hand flow, from hand start through
 * blinds, player actions, community cards, showdown reveals, pot awards and hand end, and state
 * events for hole cards, betting rounds, turns, timers, seating, connection, errors, table state,
 * chips and animation completion. They mirror many wire messages in PokerGameData but use
 * PascalCase fields and sometimes other names, such as PotSize for the message's potSize or
 * newPotSize and PlayerId for oddsPlayerId. Each struct only carries data and has no behavior.
 * Phases, actions, hand ranks and animation types are held as strings rather than enums.
 */
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Network;
using LorlaVo.Managers;
using UnityEngine;
using System;

namespace LorlaVo.Poker.Data
{
    #region Opportunity Events

    public struct PokerHandStartingEvent
    {
        public int HandNumber;
        public int DealerSeat;
        public int SmallBlindSeat;
        public int BigBlindSeat;
    }

    public struct PokerBlindsPostedEvent
    {
        public int SmallBlindSeat;
        public long SmallBlindAmount;
        public int BigBlindSeat;
        public long BigBlindAmount;
        /// <summary>
        /// Pot size is carried next to both blind amounts, so a listener need not add them up
        /// itself.
        /// </summary>
        public long PotSize;
    }

    public struct PokerPlayerActionEvent
    {
        public string PlayerId;
        public int SeatIndex;
        /// <summary>
        /// Action name as a string, in the shape of PlayerActionMessage.action rather than the
        /// PokerAction enum.
        /// </summary>
        public string Action;
        public long Amount;
        public long NewPotSize;
        public long PlayerChipsRemaining;
    }

    public struct PokerCommunityCardsDealtEvent
    {
        /// <summary>
        /// Only the cards this event carries; CommunityCardsDealtMessage also has
        /// allCommunityCards, which this event has no field for.
        /// </summary>
        public List<Card> Cards;
        /// <summary>
        /// Phase as a string, not the PokerGamePhase enum.
        /// </summary>
        public string Phase;
        public long PotSize;
    }

    public struct PokerShowdownStartedEvent
    {
        /// <summary>
        /// Seat indices still in the hand when the showdown begins.
        /// </summary>
        public List<int> RemainingSeats;
        public long PotSize;
    }

    public struct PokerShowdownPlayerRevealedEvent
    {
        public int SeatIndex;
        public List<Card> HoleCards;
        public string Description;
        public bool IsWinner;
    }

    public struct PokerShowdownPlayerMuckedEvent
    {
        /// <summary>
        /// Only the seat is carried, since a mucked hand shows no cards.
        /// </summary>
        public int SeatIndex;
    }

    public struct PokerPotAwardedEvent
    {
        public string WinnerId;
        public int SeatIndex;
        public long Amount;
        /// <summary>
        /// Hand rank as text; the HandRank enum is not used here.
        /// </summary>
        public string HandRank;
        public long RakeAmount;
        public long WinnerNewChips;
    }

    public struct PokerHandEndedEvent
    {
        public int HandNumber;
        public List<WinnerData> Winners;
        public long RakeTotal;
        /// <summary>
        /// Table snapshot attached to the end of the hand; HandEndedMessage has no such field.
        /// </summary>
        public PokerTableState FinalTableState;
    }

    #endregion

    #region State Events

    public struct PokerHoleCardsDealtEvent
    {
        public List<Card> Cards;
        public int SeatIndex;
    }

    public struct PokerBettingRoundStartedEvent
    {
        public string GamePhase;
        /// <summary>
        /// Seat index whose turn it is; the matching wire field is read from the JSON key actionOn.
        /// </summary>
        public int ActionOnSeat;
        public long CurrentBet;
        public long PotSize;
    }

    public struct PokerBettingRoundEndedEvent
    {
        public string GamePhase;
        public long PotSize;
        /// <summary>
        /// Same list shape as BettingRoundEndedMessage.betsCollected.
        /// </summary>
        public List<long> BetsCollected;
    }

    public struct PokerYourTurnEvent
    {
        public int TimeLimit;
        public long MinBet;
        public long MaxBet;
        public long CallAmount;
        /// <summary>
        /// Held as strings rather than PokerAction enum values, so checks against it compare
        /// strings.
        /// </summary>
        public List<string> ValidActions;
    }

    public struct PokerActionTimerStartedEvent
    {
        public string PlayerId;
        public int SeatIndex;
        public int TimeLimit;
    }

    public struct PokerActionMovedEvent
    {
        public int PreviousSeat;
        public int NewSeat;
        public long CurrentBet;
        public long PotSize;
    }

    public struct PokerDealerButtonMovedEvent
    {
        public int OldSeat;
        public int NewSeat;
    }

    public struct PokerAllInCardsRevealedEvent
    {
        public int SeatIndex;
        public List<Card> HoleCards;
    }

    public struct PokerPlayerJoinedEvent
    {
        public string PlayerId;
        public string PlayerName;
        public int SeatIndex;
        public long Chips;
        public bool IsBot;
        /// <summary>
        /// A reference-type dictionary, so it stays null unless the raiser fills it.
        /// </summary>
        public Dictionary<string, string> AvatarData;
    }

    public struct PokerPlayerLeftEvent
    {
        public string PlayerId;
        public int SeatIndex;
        public string Reason;
    }

    public struct PokerConnectionStateEvent
    {
        public bool IsConnected;
        public string Reason;
    }

    public struct PokerErrorEvent
    {
        public string ErrorMessage;
        public string ErrorType;
        public string Details;
    }

    public struct PokerGamePhaseChangedEvent
    {
        public string OldPhase;
        public string NewPhase;
    }

    public struct PokerTableStateUpdatedEvent
    {
        public PokerTableState TableState;
        public string Reason;
    }

    public struct PokerCardAnimationCompleteEvent
    {
        /// <summary>
        /// A string here, not the PokerAnimationType enum.
        /// </summary>
        public string AnimationType;
        public int SeatIndex;
    }

    public struct PokerChipAnimationCompleteEvent
    {
        public string AnimationType;
        public int SeatIndex;
        public long Amount;
    }

    public struct PokerPotAnimationCompleteEvent
    {
        public long TotalAmount;
        public int WinnersCount;
        /// <summary>
        /// Both winner count and rake are carried next to the total, so a listener can tell a split
        /// or raked pot without the award events.
        /// </summary>
        public long RakeAmount;
    }

    public struct PokerChipsUpdatedEvent
    {
        public int SeatIndex;
        public long OldChips;
        public long NewChips;
        /// <summary>
        /// Old, new and change are all carried, so a listener can animate the delta without keeping
        /// the old value.
        /// </summary>
        public long Change;
    }

    public struct PokerPlayerSitOutEvent
    {
        public int SeatIndex;
        public bool IsSittingOut;
    }

    public struct PokerShowOrMuckPromptEvent
    {
        public bool IsWinner;
        public bool IsWonByFolding;
        /// <summary>
        /// The unit is in this field's name, while ShowOrMuckPromptMessage carries a plain
        /// timeLimit.
        /// </summary>
        public int TimeLimitMs;
    }

    public struct PokerShowdownCardsRevealedEvent
    {
        public int SeatIndex;
        public List<Card> HoleCards;
        public string HandRank;
        /// <summary>
        /// The cards forming the ranked hand, kept apart from HoleCards.
        /// </summary>
        public List<Card> BestHand;
    }

    public struct PokerTableJoinedEvent
    {
        public string TableId;
        public int SeatIndex;
        /// <summary>
        /// Carries the full table snapshot along with the seat taken, so the table view can be
        /// built from this one event.
        /// </summary>
        public PokerTableState TableState;
    }

    public struct PokerTableLeftEvent
    {
        public string TableId;
        public long ChipsReturned;
        public string Reason;
    }

    public struct PokerUIReadyForNewHandEvent
    {
        public int NextHandNumber;
    }

    #endregion
}
