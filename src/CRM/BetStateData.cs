/*
 * Carries a bet's integer chip amount and target string, filled by Newtonsoft from the "amount"
 * and "target" JSON keys.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace LorlaVo.CRM
{
    [Serializable]
    public class BetStateData
    {
        [JsonProperty("amount")]
        public int Amount { get; set; }
        
        [JsonProperty("target")]
        public string Target { get; set; }
    }
}
