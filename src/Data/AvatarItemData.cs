using System;

namespace LorlaVo.Data
{
    /// <summary>
    /// One reward card of an opened pack, as the pack reveal shows it: an avatar item, a plain
    /// currency reward or a currency bundle. Built from the server's pack rewards.
    /// </summary>
    [Serializable]
    public class AvatarItemData
    {
        public string id;
        public string displayName;
        /// <summary>
        /// Avatar slot of an item, or "currency_chips" / "currency_bundle" for currency cards.
        /// </summary>
        public string category;
        public string rarity;
        public long tradeValue;
        public string description;
        /// <summary>
        /// Catalogue season; the pack reveal copies it from the parts database.
        /// </summary>
        public int season;

        public bool isCurrency;
        public long currencyChips;
        public long currencyFlash;
        public string bundleTier;

        /// <summary>
        /// 0 when the item carries no serial number.
        /// </summary>
        public int serialNumber;
        public int totalInCirculation;

        public bool HasSerialNumber => serialNumber > 0;

        /// <summary>
        /// True for every currency card, plain currency as well as bundles.
        /// </summary>
        public bool IsCurrencyBundle => isCurrency || (category != null && category.StartsWith("currency_"));

        /// <summary>
        /// Amount of a single-currency card: its chips, or its flash when it carries no chips.
        /// </summary>
        public long currencyAmount => currencyChips > 0 ? currencyChips : currencyFlash;

        /// <summary>
        /// Starter items are the basic-rarity items every player is given; they cannot be traded.
        /// </summary>
        public bool IsStarterItem => string.Equals(rarity, "basic", StringComparison.OrdinalIgnoreCase);
    }
}
