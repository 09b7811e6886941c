/*
 * Maps a season number and a rarity name to Resources paths for card art, and shows or hides a
 * per-season badge marker. Rarity matching ignores case, and a null or unknown rarity falls back
 * to the basic art.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    public static class Season2CardArt
    {
        private const string Base = "Assets by Pages/Character Inventory/Season2";
        public const string RevealCardBackPath = Base + "/ps-cardback-green_230x320";

        public static bool UsesSeasonCardArt(int season)
        {
            return season >= 2;
        }

        /// <summary>
        /// The marker is shown only when a badge sprite actually loads. For seasons below 2, or
        /// when the load returns null, it is hidden and its sprite is left alone. Season 3, for
        /// example, loads the s3 badge path.
        /// </summary>
        public static void ApplySeasonMarker(GameObject marker, int season)
        {
            if (marker == null)
                return;

            Sprite badge = UsesSeasonCardArt(season)
                ? Resources.Load<Sprite>($"Assets by Pages/ItemCard/s{season}-badge_30x20")
                : null;
            var image = marker.GetComponent<Image>();
            if (badge != null && image != null)
                image.sprite = badge;
            marker.SetActive(badge != null);
        }

        public static string GetCardBackgroundPath(string rarity)
        {
            return $"{Base}/{BackgroundFile(rarity)}";
        }

        public static string GetDescriptionBoxPath(string rarity)
        {
            return $"{Base}/{DescriptionBoxFile(rarity)}";
        }

        private static string BackgroundFile(string rarity)
        {
            // Lowercasing lets "UltraRare" and "ultrarare" hit the same case. A null rarity skips
            // ToLower through the null-conditional operator and lands on the default.
            switch (rarity?.ToLower())
            {
                case "commonred": return "s2_tc-red_back-230x320";
                case "commonblue": return "s2_tc-lightblue-common_back-230x320";
                case "uncommonbrown": return "s2_tc-brown-uncommon_back-230x320";
                case "uncommongreen": return "s2_tc-darkgreen-uncommon_back-230x320";
                case "rare": return "s2_tc-black-rare_back-230x320";
                case "ultrarare": return "s2_tc-shiny-ultrarare_back-230x320";
                case "basic":
                default: return "s2_tc-lightgreen-basic_back-230x320";
            }
        }

        private static string DescriptionBoxFile(string rarity)
        {
            // Uses the same keys as BackgroundFile, so any rarity resolves to a background and a
            // description box from the same color set.
            switch (rarity?.ToLower())
            {
                case "commonred": return "tc-red_descriptionboxes-188x82";
                case "commonblue": return "tc-lightblue_descriptionboxes-188x82";
                case "uncommonbrown": return "tc-brown_descriptionboxes-188x82";
                case "uncommongreen": return "tc-darkgreen_descriptionboxes-188x82";
                case "rare": return "tc-black_descriptionboxes-188x82";
                case "ultrarare": return "tc-shiny_descriptionboxes-188x82";
                case "basic":
                default: return "tc-lightgreen_descriptionboxes-188x82";
            }
        }
    }
}
