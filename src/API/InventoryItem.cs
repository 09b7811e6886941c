using System;
using Newtonsoft.Json;

namespace LorlaVo.API
{
    /// <summary>
    /// One entry of the player's inventory as the server sends it. Packs carry a pack_type_id
    /// ("envelope_pack", "holdall_pack", "briefcase_pack"); stacked packs share one instance_id
    /// with a quantity.
    /// </summary>
    [Serializable]
    public class InventoryItem
    {
        [JsonProperty("instance_id")] public int instance_id;
        [JsonProperty("pack_type_id")] public string pack_type_id;
        [JsonProperty("quantity")] public int quantity;

        public bool IsPack => !string.IsNullOrEmpty(pack_type_id);

        /// <summary>
        /// The pack type without its "_pack" suffix, e.g. "envelope".
        /// </summary>
        public string GetPackType()
        {
            return pack_type_id?.Replace("_pack", "");
        }
    }
}
