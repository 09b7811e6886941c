/*
 * Carries one bet payout: the bet type, the bet amount, a float multiplier, the win amount, and
 * the balance before and after. Newtonsoft fills them from snake_case JSON keys. Every amount is
 * an int; only the multiplier is fractional.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace LorlaVo.CRM
{
    [Serializable]
    public class PayoutStateData
    {
        [JsonProperty("bet_type")]
        public string BetType { get; set; }
        
        [JsonProperty("bet_amount")]
        public int BetAmount { get; set; }
        
        [JsonProperty("multiplier")]
        public float Multiplier { get; set; }
        
        [JsonProperty("win_amount")]
        public int WinAmount { get; set; }
        
        [JsonProperty("old_balance")]
        public int OldBalance { get; set; }
        
        [JsonProperty("new_balance")]
        public int NewBalance { get; set; }
    }
}
