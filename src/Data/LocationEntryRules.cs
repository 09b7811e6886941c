using System;
using UnityEngine;

namespace LorlaVo.Data
{
    /// <summary>
    /// Entry requirements of a map location (MapLocationData.entryRules), checked by
    /// Utilities.EntryRulesValidator. All fields at their defaults mean no rules.
    /// </summary>
    [Serializable]
    public struct LocationEntryRules
    {
        [Tooltip("Minimum chip balance needed to enter (0 = no minimum)")]
        public long minBalance;

        [Tooltip("Dress code: lowest rarity that counts (None = no dress code)")]
        public RarityLevel minItemRarity;

        [Tooltip("Dress code: how many equipped items must be of at least minItemRarity")]
        public int requiredItemCount;

        public bool HasRules => minBalance > 0 || (minItemRarity != RarityLevel.None && requiredItemCount > 0);
    }
}
