using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.API
{
    /// <summary>
    /// Server answer to opening or buying a pack: the rewards and the player's balances after it.
    /// </summary>
    [Serializable]
    public class PackOpenResult
    {
        [JsonProperty("rewards")] public PackRewards rewards;
        [JsonProperty("new_balance")] public PackBalance new_balance;
    }

    [Serializable]
    public class PackRewards
    {
        [JsonProperty("items")] public List<PackRewardItem> items;
        [JsonProperty("currency")] public PackCurrency currency;
    }

    [Serializable]
    public class PackRewardItem
    {
        [JsonProperty("id")] public string id;
        [JsonProperty("display_name")] public string display_name;
        [JsonProperty("type")] public string type;
        [JsonProperty("rarity")] public string rarity;
        [JsonProperty("trade_value")] public long trade_value;
        [JsonProperty("flavour_text")] public string flavour_text;

        // Currency rewards.
        [JsonProperty("is_currency")] public bool is_currency;
        [JsonProperty("currency_chips")] public long currency_chips;
        [JsonProperty("currency_flash")] public long currency_flash;
        [JsonProperty("bundle_tier")] public string bundle_tier;

        // Null for items without a serial number.
        [JsonProperty("serial_number")] public int? serial_number;
        [JsonProperty("total_in_circulation")] public int total_in_circulation;

        /// <summary>
        /// True for every currency reward, plain currency as well as bundles.
        /// </summary>
        public bool IsCurrencyBundle => is_currency || (type != null && type.StartsWith("currency_"));
    }

    [Serializable]
    public class PackCurrency
    {
        [JsonProperty("chips")] public long chips;
        [JsonProperty("gems")] public long gems;
    }

    [Serializable]
    public class PackBalance
    {
        [JsonProperty("chips")] public long chips;
        [JsonProperty("gems")] public long gems;
    }
}
