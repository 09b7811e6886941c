/*
 * Wire shapes for poker table traffic, plus the PokerGamePhase enum and three structs without
 * [Serializable] for winners, pot shares and hand reveals. Newtonsoft.Json JsonProperty attributes
 * rename fields where the wire key differs, for example JSON actionOn fills actionOnSeat and
 * currentPot fills potSize. Phases, actions, hand ranks and valid actions travel as strings, not
 * as the enums defined nearby, so they are matched by text. Nullable fields such as balanceAfter,
 * minBuyin and maxBuyin tell an absent value apart from zero.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// Waiting is the first member, so a default value reads Waiting; messages send phase as a
    /// string, which has to be matched against these names.
    /// </summary>
    public enum PokerGamePhase
    {
        Waiting,
        Starting,
        Preflop,
        Flop,
        Turn,
        River,
        Showdown,
        HandComplete
    }

    [Serializable]
    public struct TableJoinedMessage
    {
        public string tableId;
        public int seatIndex;
        /// <summary>
        /// Nullable: it stays null when the JSON omits the key or sends null, so a value of 0 means
        /// a real zero balance.
        /// </summary>
        public long? balanceAfter;
        public PokerTableState tableState;
    }

    [Serializable]
    public struct TableLeftMessage
    {
        public string tableId;
        /// <summary>
        /// Named chipsCashedOut here but ChipsReturned in PokerTableLeftEvent, so the two are not
        /// matched by name.
        /// </summary>
        public long chipsCashedOut;
        public long newBalance;
        public string reason;
    }

    [Serializable]
    public struct SitOutSuccessMessage
    {
        public int seatIndex;
        public bool sittingOut;
    }

    [Serializable]
    public struct HandStartingMessage
    {
        public int handNumber;
        public int dealerSeat;
        public int smallBlindSeat;
        public int bigBlindSeat;
    }

    [Serializable]
    public struct HoleCardsDealtMessage
    {
        public List<Card> cards;
        public int seatIndex;
    }

    [Serializable]
    public struct BettingRoundStartedMessage
    {
        public string gamePhase;
        /// <summary>
        /// Newtonsoft maps the JSON key actionOn onto this field; renaming the C# field keeps
        /// parsing working, while changing the attribute string does not.
        /// </summary>
        [JsonProperty("actionOn")]
        public int actionOnSeat;
        public long currentBet;
        /// <summary>
        /// The JSON key currentPot fills potSize.
        /// </summary>
        [JsonProperty("currentPot")]
        public long potSize;
    }

    [Serializable]
    public struct YourTurnMessage
    {
        public int timeLimit;
        public long minBet;
        public long maxBet;
        public long callAmount;
        public List<string> validActions;
    }

    [Serializable]
    public struct PlayerActionMessage
    {
        /// <summary>
        /// Filled from the JSON key playerId; the C# name differs from the key.
        /// </summary>
        [JsonProperty("playerId")]
        public string oddsPlayerId;
        public int seatIndex;
        public string action;
        public long amount;
        /// <summary>
        /// The JSON key newPotTotal fills this field, and newChipTotal fills the next one.
        /// </summary>
        [JsonProperty("newPotTotal")]
        public long newPotSize;
        [JsonProperty("newChipTotal")]
        public long playerChipsRemaining;
        /// <summary>
        /// currentBet and lastRaiseAmount come with the action, so a receiver can update the
        /// betting state without a separate round message.
        /// </summary>
        public long currentBet;
        public long lastRaiseAmount;
        public int handNumber;
        public string gamePhase;
        public bool isAutoAction;
    }

    [Serializable]
    public struct ActionTimerStartedMessage
    {
        /// <summary>
        /// Filled from JSON playerId, as in PlayerActionMessage.
        /// </summary>
        [JsonProperty("playerId")]
        public string oddsPlayerId;
        public int seatIndex;
        public int timeLimit;
        public int handNumber;
        public string gamePhase;
        public long currentBet;
        public long playerChips;
        public long callAmount;
        /// <summary>
        /// The timer message also carries raise bounds and valid actions for the acting seat, which
        /// YourTurnMessage spells as minBet and maxBet.
        /// </summary>
        public long minRaise;
        public long maxRaise;
        public List<string> validActions;
        public long lastRaiseAmount;
    }

    [Serializable]
    public struct ActionMovedMessage
    {
        public int previousSeat;
        /// <summary>
        /// JSON actionOn fills newSeat here, while BettingRoundStartedMessage maps the same key to
        /// actionOnSeat.
        /// </summary>
        [JsonProperty("actionOn")]
        public int newSeat;
        public long currentBet;
        /// <summary>
        /// currentPot maps to potSize, as in BettingRoundStartedMessage.
        /// </summary>
        [JsonProperty("currentPot")]
        public long potSize;
    }

    [Serializable]
    public struct DealerButtonMovedMessage
    {
        /// <summary>
        /// Named oldPosition and newPosition, while PokerDealerButtonMovedEvent uses OldSeat and
        /// NewSeat.
        /// </summary>
        public int oldPosition;
        public int newPosition;
        public int handNumber;
    }

    [Serializable]
    public struct BettingRoundEndedMessage
    {
        public string gamePhase;
        public long totalPot;
        public List<long> betsCollected;
    }

    [Serializable]
    public struct CommunityCardsDealtMessage
    {
        public List<Card> cards;
        /// <summary>
        /// Held apart from cards, which may carry only the cards of this deal.
        /// </summary>
        public List<Card> allCommunityCards;
        public string phase;
        /// <summary>
        /// The JSON key potTotal fills potSize.
        /// </summary>
        [JsonProperty("potTotal")]
        public long potSize;
    }

    [Serializable]
    public struct ShowdownStartedMessage
    {
        public List<int> remainingSeats;
        public long potSize;
    }

    [Serializable]
    public struct ShowdownPlayerRevealedMessage
    {
        public string tableId;
        public int handNumber;
        public string playerId;
        public int seatIndex;
        public string name;
        public List<Card> holeCards;
        public string description;
        public bool isWinner;
        public long timestamp;
    }

    [Serializable]
    public struct ShowdownPlayerMuckedMessage
    {
        public string tableId;
        public int handNumber;
        public string playerId;
        public int seatIndex;
        public string name;
        public long timestamp;
    }

    [Serializable]
    public struct PotAwardedMessage
    {
        public string winnerId;
        public int seatIndex;
        public long amount;
        public string handRank;
        public string description;
        public long rakeAmount;
        public long winnerNewChips;
        /// <summary>
        /// Together with totalSidePots, tells which of several pots this award covers.
        /// </summary>
        public int sidePotIndex;
        public int totalSidePots;
    }

    [Serializable]
    public struct HandEndedMessage
    {
        public int handNumber;
        public string tableId;
        public List<WinnerData> winners;
        public long rakeTotal;
    }

    [Serializable]
    public struct WinnerData
    {
        /// <summary>
        /// Filled from JSON playerId.
        /// </summary>
        [JsonProperty("playerId")]
        public string oddsPlayerId;
        public int seatIndex;
        public long amount;
        public string handRank;
        public List<Card> cards;
        public long rakeAmount;
    }

    /// <summary>
    /// Has the same fields, names and types as YourTurnMessage.
    /// </summary>
    [Serializable]
    public struct TurnOptions
    {
        public int timeLimit;
        public long minBet;
        public long maxBet;
        public long callAmount;
        public List<string> validActions;
    }

    [Serializable]
    public struct PokerTableConfig
    {
        public int maxPlayers;
        public int minPlayers;
        public int stakeLevel;
        public int smallBlind;
        public int bigBlind;
        /// <summary>
        /// Nullable ints: null means the config gave no value, which is not the same as a limit of
        /// 0.
        /// </summary>
        public int? minBuyin;
        public int? maxBuyin;
        public int actionTimeLimit;
    }

    /// <summary>
    /// Not marked [Serializable] and has no JSON attributes, unlike the message structs; fields are
    /// PascalCase.
    /// </summary>
    public struct WinnerInfo
    {
        public int SeatIndex;
        public long AmountWon;
        public string HandDescription;
        public int PotIndex; // For side pots
        public int TotalPots;
    }

    public struct PotWinnerShare
    {
        public int SeatIndex;
        public long Amount;
        public long NewChipCount;
        public string HandDescription;
    }

    public struct PlayerHandReveal
    {
        public int SeatIndex;
        /// <summary>
        /// Hole cards held as two strings rather than Card values, unlike the message structs.
        /// </summary>
        public string Card1;
        public string Card2;
        public string HandRank;
        public string HandDescription;
        public bool IsWinner;
    }

    [Serializable]
    public struct PlayerJoinedMessage
    {
        /// <summary>
        /// JSON playerId and playerName fill oddsPlayerId and oddsPlayerName.
        /// </summary>
        [JsonProperty("playerId")]
        public string oddsPlayerId;
        [JsonProperty("playerName")]
        public string oddsPlayerName;
        public int seatIndex;
        public long chips;
        public bool isBot;
        public Dictionary<string, string> avatarData;
    }

    [Serializable]
    public struct PlayerLeftMessage
    {
        [JsonProperty("playerId")]
        public string oddsPlayerId;
        public int seatIndex;
        public string reason;
    }

    [Serializable]
    public struct PlayerSitOutChangedMessage
    {
        /// <summary>
        /// The attribute names the same key as the field, so it matches what the field name alone
        /// would map to.
        /// </summary>
        [JsonProperty("playerId")]
        public string playerId;
        public int seatIndex;
        public bool sittingOut;
        public string playerName;
        public int activePlayerCount;
    }

    [Serializable]
    public struct PlayerUnseatedMessage
    {
        public string playerId;
        public int seatIndex;
        public string reason;
        public string playerName;
    }

    [Serializable]
    public struct BustTimerStartedMessage
    {
        public string playerId;
        public int seatIndex;
        public int durationMs;
        public string reason;
    }

    [Serializable]
    public struct BustTimerClearedMessage
    {
        public string playerId;
        public int seatIndex;
        public string reason;
    }

    [Serializable]
    public struct ErrorMessage
    {
        /// <summary>
        /// The wire key is error; message is only the C# field name.
        /// </summary>
        [JsonProperty("error")]
        public string message;
        public string errorType;
        public string details;
        public long timestamp;
    }

    [Serializable]
    public struct AddChipsSuccessMessage
    {
        /// <summary>
        /// The attribute repeats the field's own name, so the wire key is userId either way.
        /// </summary>
        [JsonProperty("userId")]
        public string userId;
        public long amount;
        public long oldChips;
        public long newChips;

        public long balanceBefore;
        public long balanceAfter;
        public string transactionId;
    }

    [Serializable]
    public struct AddChipsQueuedMessage
    {
        [JsonProperty("userId")]
        public string userId;
        public long amount;
        public long currentChips;
        public long totalPending;

        public long balanceBefore;
        public long balanceAfter;
        public string transactionId;
        public string message;
    }

    [Serializable]
    public struct ShowdownCardsRevealedMessage
    {
        public string tableId;
        public int handNumber;
        /// <summary>
        /// One entry per revealed player, each with seat, hole cards, description and a winner
        /// flag, alongside the shared community cards.
        /// </summary>
        public List<ShowdownPlayerHand> playerHands;
        public List<Card> communityCards;
        public long timestamp;
    }

    [Serializable]
    public struct ShowdownPlayerHand
    {
        public string playerId;
        public int seatIndex;
        public string name;
        public List<Card> holeCards;
        public string description;
        public bool isWinner;
    }

    [Serializable]
    public struct ShowOrMuckPromptMessage
    {
        public int seatIndex;
        public bool isWinner;
        public bool isWonByFolding;
        public int timeLimit;
        public int handNumber;
    }

    [Serializable]
    public struct AllInCardsRevealedMessage
    {
        public string tableId;
        public string gamePhase;
        public int handNumber;
        /// <summary>
        /// Only players listed here have their hole cards shown; allIn is carried per entry.
        /// </summary>
        public List<AllInPlayerCards> playerCards;
        public List<Card> communityCards;
        public long currentPot;
        public long timestamp;
    }

    [Serializable]
    public struct AllInPlayerCards
    {
        public string playerId;
        public int seatIndex;
        public string name;
        public List<Card> holeCards;
        public bool allIn;
    }

    [Serializable]
    public struct WinProbabilitiesUpdatedMessage
    {
        public string tableId;
        public int handNumber;
        public string gamePhase;
        public List<Card> communityCards;
        /// <summary>
        /// One entry per seat, with win and tie chances as floats.
        /// </summary>
        public List<WinProbabilityData> probabilities;
        public long timestamp;
    }

    [Serializable]
    public struct WinProbabilityData
    {
        public int seatIndex;
        public float winPct;
        public float tiePct;
    }
}
