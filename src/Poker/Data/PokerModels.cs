using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlaVo.Poker.Data
{
    #region Animation Data Structs

    /// <summary>
    /// Data structure for winner effects (sparkles, hand reading, etc.)
    /// </summary>
    public struct WinnerEffectsData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.WinnerEffects;
        public float EstimatedDuration => 1.5f;
        /// <summary>
        /// A list with more than one entry means the pot was split between players.
        /// </summary>
        public List<WinnerInfo> Winners; // All winning players
        public long TotalPotAmount;
    }

    /// <summary>
    /// Data structure for pot award animations
    /// </summary>
    public struct AnimationPotAwardData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.PotAward;
        public float EstimatedDuration => 2f;
        public List<PotWinnerShare> Winners;
        public int PotIndex;
        public int TotalPots;

        // Helper properties
        public bool IsSplitPot => Winners != null && Winners.Count > 1;
    }

    /// <summary>
    /// Data structure for hand cleanup animations
    /// </summary>
    public struct HandCleanupData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.HandCleanup;
        public float EstimatedDuration => 0.5f;
        public int HandNumber;
        public bool ClearCards;
        public bool ResetPot;
        public bool ResetBets;
    }

    /// <summary>
    /// Data structure for hand start animations
    /// </summary>
    public struct HandStartData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.HandStart;
        public float EstimatedDuration => 0.3f;
        public int HandNumber;
        public int DealerSeatIndex;
        public int SmallBlindSeatIndex;
        public int BigBlindSeatIndex;
    }

    /// <summary>
    /// Data structure for card dealing animations
    /// </summary>
    public struct CardDealData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.CardDeal;
        public float EstimatedDuration => 0.8f;
        public List<int> SeatIndices;
        public bool FaceUp;
    }

    /// <summary>
    /// Data structure for community cards animations
    /// </summary>
    public struct CommunityCardsData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.CommunityCards;
        public float EstimatedDuration => 0.5f;
        public List<string> Cards; // Cards being dealt (e.g., ["flop1", "flop2", "flop3"])
        public string Phase; // "preflop", "flop", "turn", or "river"
        public long PotSize; // Pot size for highlight effects
    }

    /// <summary>
    /// Data structure for hand boundary events (end of hand to start of hand)
    /// </summary>
    public struct HandBoundaryData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.HandBoundary;
        /// <summary>
        /// A zero duration means any wait the caller computes from this value adds nothing.
        /// </summary>
        public float EstimatedDuration => 0f; // Handled internally by the service
        public int HandNumber;
    }

    /// <summary>
    /// Data structure for bet collection animation (bets flying to center pot)
    /// </summary>
    public struct BetsCollectedData : IPokerAnimationData
    {
        public PokerAnimationType AnimationType => PokerAnimationType.BetsCollected;
        public float EstimatedDuration => 1.2f;

        /// <summary>
        /// The actual bet chip stack GameObjects to animate (flying to pot).
        /// These GameObjects were reparented to animation container when detected.
        /// </summary>
        public List<GameObject> BetChipStacks;

        /// <summary>
        /// Original parent transforms before reparenting (for re-parenting back to chip container).
        /// </summary>
        public List<Transform> OriginalParents;

        /// <summary>
        /// Original local positions before reparenting.
 /// </summary>
        public List<Vector3> OriginalLocalPositions;

        /// <summary>
        /// Total pot amount after collection
        /// </summary>
        public long NewPotTotal;

        /// <summary>
        /// Hand phase for the collection
        /// </summary>
        public string Phase; // "preflop", "flop", "turn", "river"

        /// <summary>
        /// Target position (pot position in Table 3D)
        /// Passed from service to animation.
        /// </summary>
        public Vector3 PotPosition;
    }

    #endregion
    // ============================================================================
    // SECTION 1: BASIC CARD MODEL (used by seats and game state)
    // ============================================================================

    [Serializable]
    public struct Card
    {
        public string rank;      // "A", "K", "Q", "J", "10", "9", ..., "2"
        public string suit;      // "hearts", "diamonds", "clubs", "spades"
        public bool isBack;      // True if card is face-down
        public bool hidden;      // True if card should be hidden (server sends this for other players' undisplayed cards)

        /// <summary>
        /// Check if this card should be displayed as hidden/back.
        /// Returns true if: isBack flag is set, hidden flag is set, or rank is "back" or empty/null.
        /// </summary>
        public bool IsHidden => hidden || isBack || rank == "back" || string.IsNullOrEmpty(rank);

        /// <summary>
        /// Get the numeric value of the card rank (2-14, where A=14)
        /// </summary>
        public int GetValue()
        {
            // Hidden cards score 0, the same as an unparseable rank, so callers cannot tell the
            // two cases apart.
            if (IsHidden) return 0;
            
            switch (rank)
            {
                case "A": return 14;
                case "K": return 13;
                case "Q": return 12;
                case "J": return 11;
                default: 
                    // Numeric ranks "2" to "10" parse to their own value; anything else, such as
                    // "T", falls back to 0.
                    return int.TryParse(rank, out int val) ? val : 0;
            }
        }

        /// <summary>
        /// Get the Unity sprite key for this card.
        /// Returns "card_back1" for hidden card backs.
        /// </summary>
        public string GetSpriteKey()
        {
            if (IsHidden)
                return "card_back1";
            // With rank "10" and suit "hearts" this gives "10_of_hearts", so sprite assets must be
            // named in that pattern.
            return $"{rank}_of_{suit}";
        }

        /// <summary>
        /// Display string for debugging (e.g., "A♠")
        /// </summary>
        public override string ToString()
        {
            if (IsHidden)
                return "??";
            
            string suitSymbol = suit switch
            {
                "hearts" => "♥",
                "diamonds" => "♦",
                "clubs" => "♣",
                "spades" => "♠",
                _ => suit
            };
            
            return $"{rank}{suitSymbol}";
        }
    }

    [Serializable]
    public class HandStrengthInfo
    {
        public int rank;
        public string description;
        public List<int> values;
    }

    [Serializable]
    public struct SidePotInfo
    {
        public long amount;
        public long betLevel;
        public List<string> eligiblePlayerIds;

        /// <summary>
        /// An entry with zero amount or no eligible players is treated as not a real pot.
        /// </summary>
        public bool IsValid => amount > 0 && eligiblePlayerIds != null && eligiblePlayerIds.Count > 0;
    }

    // ============================================================================
    // SECTION 2: POKER TABLE STATE MODELS (used by PokerManager)
    // ============================================================================

    /// <summary>
    /// Represents the current state of a poker table.
    /// Maps to server's Table Data Structure in protocol docs.
    /// </summary>
    [Serializable]
    public struct PokerTableState
    {
        public string tableId;
        public string gamePhase;          // waiting, active, showdown
        public bool activeHand;
        public int handNumber;
        public int dealerPosition;
        
        // JSON serialization names match Go server (actionOn, not actionOnSeat)
        [JsonProperty("actionOn")]
        public int actionOnSeat;
        public long currentBet;
        public long currentPot;
        public long lastRaiseAmount;
        
        public List<Card> communityCards;
        public List<PlayerSeatState> seats;
        public PokerTableConfig config;
        public bool isAllInShowdown;
        public List<SidePotInfo> sidePots;
        public HandStrengthInfo playerHandStrength;

        /// <summary>
        /// The threshold is more than one entry, so a single main pot listed here does not count as
        /// side pots.
        /// </summary>
        public bool HasSidePots => sidePots != null && sidePots.Count > 1;
    }

    /// <summary>
    /// Represents the state of a single player seat at the table
    /// </summary>
    [Serializable]
    public class PlayerSeatState
    {
        public int seatIndex;             // 0 to maxPlayers-1
        
        // Go server sends "id" and "name" (not playerId and playerName)
        [JsonProperty("id")]
        public string playerId;           // Empty if seat is vacant
        
        [JsonProperty("name")]
        public string playerName;
        
        public long chips;                // Chips at the table (before bets deducted)
        
        // JSON serialization names match Go server
        [JsonProperty("bet")]
        public long currentBet;           // Bet amount in current round
        
        public bool folded;               // Folded this hand
        public bool allIn;                // Player is all-in
        public bool isBot;
        public bool sittingOut;           // Sitting out this hand
        public bool isEliminated;         // Busted out
        
        [JsonProperty("last_action")]
        public string lastAction;         // fold, check, call, raise, "", etc.
        /// <summary>
        /// This is never read from or written to JSON, so it keeps its default of 0 unless client
        /// code sets it.
        /// </summary>
        [JsonIgnore]
        public long lastActionAmount;     // amount for the last action if applicable (0 if not)
        
        // JSON serialization names match Go server
        [JsonProperty("cards")]
        public List<Card> holeCards;      // Player's 2 hole cards
        
        public Dictionary<string, string> avatarData;
        public string playStyle;          // Bot process only
        public string skillLevel;         // Bot process only
        public int characterId;

        // ===== Computed Properties =====

        [JsonIgnore]
        public bool IsOccupied => !string.IsNullOrEmpty(playerId);

        /// <summary>Player is actively in the current hand (not folded, not sitting out)</summary>
        [JsonIgnore]
        public bool IsInHand => IsOccupied && !folded && !sittingOut;
    }

    /// <summary>
    /// WebSocket message wrapper for parsing incoming server messages
    /// </summary>
    [Serializable]
    public class WebSocketMessage
    {
        public string type;               // Message type (blinds_posted, table_state, etc.)
        
        /// <summary>
        /// The payload is left unparsed so each message type can be converted to its own data class
        /// once type has been checked.
        /// </summary>
        public JToken data;               // Message-specific data (use JToken for flexible parsing)
        
        public string tableId;            // Table this message is for
    }

    // ============================================================================
    // SECTION 3: MESSAGE DATA STRUCTS (for specific message types)
    // ============================================================================

    /// <summary>
    /// Data structure for blinds_posted message
    /// </summary>
    [Serializable]
    public class BlindsPostedMessage
    {
        public BlindInfoData smallBlind;
        public BlindInfoData bigBlind;
        public long potTotal;
        
        // Convenience accessors for cleaner code
        public int smallBlindSeat => smallBlind?.seatIndex ?? -1;
        public long smallBlindAmount => smallBlind?.amount ?? 0;
        public int bigBlindSeat => bigBlind?.seatIndex ?? -1;
        public long bigBlindAmount => bigBlind?.amount ?? 0;
        public long potSize => potTotal;
    }

    [Serializable]
    public class BlindInfoData
    {
        public int seatIndex;
        public long amount;
        public string playerId;
        public bool isAllIn;
        public long newChipTotal;
    }

    /// <summary>
    /// Data structure for table_state message
    /// </summary>
    [Serializable]
    public class TableStateMessage
    {
        public string tableId;
        public PokerTableConfig config;
        public string gamePhase;
        public bool activeHand;
        public int handNumber;
        public int dealerPosition;
        
        /// <summary>
        /// This must match the attribute on PokerTableState so both models read the same server
        /// field.
        /// </summary>
        [JsonProperty("actionOn")]
        public int actionOnSeat;
        
        public long currentBet;
        public long currentPot;
        public long lastRaiseAmount;
        public List<Card> communityCards;
        public List<PlayerSeatState> seats;
        public bool isAllInShowdown;
        public List<SidePotInfo> sidePots;
        public HandStrengthInfo playerHandStrength;
        public string reason; // Reason for table state update (e.g., "react_hand_started", "react_all_folded")
        
        /// <summary>
        /// Convert message data to PokerTableState for internal use
        /// </summary>
        public PokerTableState ToPokerTableState()
        {
            // Null lists are replaced with empty ones so consumers can iterate without null
            // checks. The config, hand strength and reason fields are not given defaults, and
            // reason is not copied at all.
            return new PokerTableState
            {
                tableId = tableId,
                config = config,
                gamePhase = gamePhase,
                activeHand = activeHand,
                handNumber = handNumber,
                dealerPosition = dealerPosition,
                actionOnSeat = actionOnSeat,
                currentBet = currentBet,
                currentPot = currentPot,
                lastRaiseAmount = lastRaiseAmount,
                communityCards = communityCards ?? new List<Card>(),
                seats = seats ?? new List<PlayerSeatState>(),
                isAllInShowdown = isAllInShowdown,
                sidePots = sidePots ?? new List<SidePotInfo>(),
                playerHandStrength = playerHandStrength
            };
        }
    }
}
