using System;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Data
{
    /// <summary>
    /// Looks up a pack's price data in the shipped PackDataSO asset.
    /// </summary>
    public static class PackDataHelper
    {
        private static PackDataSO packData;

        /// <summary>
        /// The data of a pack type ("envelope", "holdall", "briefcase"), or null when the asset
        /// or the type is missing.
        /// </summary>
        public static PackDataSO.PackTypeData GetPackData(string packType)
        {
            if (packData == null)
            {
                packData = Resources.Load<PackDataSO>("PackDataSO");
                if (packData == null)
                {
                    Log.E("[PackDataHelper] PackDataSO not found in Resources");
                    return null;
                }
            }

            if (string.IsNullOrEmpty(packType) || packData.packs == null) return null;

            return Array.Find(packData.packs, pack => pack != null &&
                string.Equals(pack.packType, packType, StringComparison.OrdinalIgnoreCase));
        }
    }
}
