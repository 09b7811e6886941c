/*
 * Describes one higher-or-lower round as read from snake_case JSON by Newtonsoft. It holds the
 * starting card and the second card, the guess and comparison as strings, and whether the round
 * was won. It also holds the chip amounts that were bet, paid out and netted, the resulting
 * balance, and a free-form status string.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace LorlaVo.CRM
{
    [Serializable]
    public class HigherLowerState
    {
        [JsonProperty("initial_card")]
        public CardData InitialCard { get; set; }
        
        [JsonProperty("second_card")]
        public CardData SecondCard { get; set; }
        
        [JsonProperty("guess")]
        public string Guess { get; set; }
        
        [JsonProperty("comparison")]
        public string Comparison { get; set; }
        
        [JsonProperty("won")]
        public bool Won { get; set; }
        
        [JsonProperty("bet_amount")]
        public int BetAmount { get; set; }
        
        [JsonProperty("payout")]
        public int Payout { get; set; }
        
        [JsonProperty("net_result")]
        public int NetResult { get; set; }
        
        [JsonProperty("new_balance")]
        public int NewBalance { get; set; }
        
        [JsonProperty("status")]
        public string Status { get; set; }
    }
    
    /// <summary>
    /// One card: rank and suit as strings, a display string, and a separate integer Value. Each
    /// JsonProperty key must match the incoming JSON exactly, or that property stays at its
    /// default.
    /// </summary>
    [Serializable]
    public class CardData
    {
        [JsonProperty("rank")]
        public string Rank { get; set; }
        
        [JsonProperty("suit")]
        public string Suit { get; set; }
        
        [JsonProperty("display")]
        public string Display { get; set; }
        
        [JsonProperty("value")]
        public int Value { get; set; }
    }
}
