using System.Collections.Generic;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.Utilities
{
    /// <summary>
    /// Checks a location's entry rules against the player: chip balance and the dress code
    /// (equipped avatar items of at least a given rarity, looked up in the parts database).
    /// </summary>
    public static class EntryRulesValidator
    {
        /// <summary>
        /// Returns whether the player may enter and the text to show: the unmet requirements, one
        /// per line, or a confirmation when all are met.
        /// </summary>
        public static (bool meetsRequirements, string message) Validate(LocationEntryRules rules, AvatarPartsDatabase database)
        {
            var unmet = new List<string>();

            if (rules.minBalance > 0)
            {
                long balance = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.GetBalance() : 0;
                if (balance < rules.minBalance)
                {
                    unmet.Add($"Requires {UtilitiesManager.FormatNumber(rules.minBalance)} chips");
                }
            }

            if (rules.minItemRarity != RarityLevel.None && rules.requiredItemCount > 0)
            {
                int count = CountEquippedItemsAtLeast(rules.minItemRarity, database);
                if (count < rules.requiredItemCount)
                {
                    string items = rules.requiredItemCount == 1 ? "item" : "items";
                    unmet.Add($"Dress code: wear {rules.requiredItemCount} {GetRarityName(rules.minItemRarity)} {items} or better");
                }
            }

            if (unmet.Count > 0)
            {
                return (false, string.Join("\n", unmet));
            }

            return (true, "You meet the entry requirements");
        }

        private static int CountEquippedItemsAtLeast(RarityLevel minRarity, AvatarPartsDatabase database)
        {
            if (database == null)
            {
                Log.W("[EntryRulesValidator] No AvatarPartsDatabase - equipped item rarity cannot be checked");
                return 0;
            }

            Dictionary<string, string> equipped = PlayerDataManager.Instance?.GetAvatarData();
            if (equipped == null)
            {
                return 0;
            }

            int count = 0;
            foreach (string itemId in equipped.Values)
            {
                if (string.IsNullOrEmpty(itemId))
                {
                    continue;
                }

                var part = database.GetPartData(itemId);
                if (part != null && ToRarityLevel(part.rarity) >= minRarity)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Maps the parts database's rarity keys (basic, commonblue, commonred, uncommonbrown,
        /// uncommongreen, rare, ultrarare) onto RarityLevel; basic and unknown keys are None.
        /// </summary>
        private static RarityLevel ToRarityLevel(string rarity)
        {
            string key = rarity?.ToLowerInvariant() ?? "";
            if (key == "ultrarare") return RarityLevel.UltraRare;
            if (key == "rare") return RarityLevel.Rare;
            if (key.StartsWith("uncommon")) return RarityLevel.Uncommon;
            if (key.StartsWith("common")) return RarityLevel.Common;
            return RarityLevel.None;
        }

        private static string GetRarityName(RarityLevel rarity)
        {
            return rarity == RarityLevel.UltraRare ? "Ultra Rare" : rarity.ToString();
        }
    }
}
