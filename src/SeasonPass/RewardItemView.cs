/*
 * Renders one reward entry by choosing, per reward type, between a sprite loaded from Resources
 * and a text label. Initialize is the only public entry point: it branches on RewardData.type to
 * the gem, chip or pack display methods, or otherwise writes formatted text. Gem and chip sprites
 * are picked by amount through switch tables whose fallback rounds up to the next listed amount,
 * while pack sprites are picked by type. Every serialized reference is null-checked before use, so
 * a prefab may leave any of them unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Defines no Unity lifecycle methods, so all of its display state comes from Initialize.
    /// </summary>
    public class RewardItemView : MonoBehaviour
    {
        /// <summary>
        /// Receives the loaded sprite for gems, chips and packs, and is disabled for every other
        /// reward type or when a sprite fails to load.
        /// </summary>
        [SerializeField] private Image rewardIcon;
        /// <summary>
        /// Disabled for gems and chips; for packs and for the fallback branch it carries the label
        /// from FormatAmount.
        /// </summary>
        [SerializeField] private TextMeshProUGUI amountText;
        /// <summary>
        /// Only ever disabled in this class, and only when no sprite is assigned to it.
        /// </summary>
        [SerializeField] private Image backgroundImage;

        /// <summary>
        /// Keeps the last value passed to Initialize, and is set before the null check, so it can
        /// hold null.
        /// </summary>
        private RewardData rewardData;

        /// <summary>
        /// Tests data.type in a fixed order (gems, then chips, then the three pack types), and each
        /// branch returns early, so only rewards that match none of them reach the text-only code
        /// at the end.
        /// </summary>
        public void Initialize(RewardData data)
        {
            rewardData = data;

            // Null data deactivates the whole GameObject instead of showing an empty entry.
            if (data == null)
            {
                gameObject.SetActive(false);
                return;
            }

            // Hide background image if no sprite is assigned
            if (backgroundImage != null && backgroundImage.sprite == null)
            {
                backgroundImage.enabled = false;
            }

            // Special handling for gems - use specific sprites based on amount
            if (data.type == RewardType.Gems)
            {
                // Gems get a sprite only and no label, so the rest of this method is skipped.
                SetGemRewardDisplay(data.amount);
                return;
            }

            // Handle chips rewards
            if (data.type == RewardType.Chips)
            {
                SetChipRewardDisplay(data.amount);
                return;
            }

            // Handle pack rewards
            if (data.type == RewardType.EnvelopePack || 
                data.type == RewardType.HoldallPack || 
                data.type == RewardType.BriefcasePack)
            {
                // The whole RewardData is passed because the pack display needs the type for both
                // sprite choice and sizing, and the amount for the label.
                SetPackRewardDisplay(data);
                return;
            }

            // For non-gem, non-chip, non-pack rewards - hide icon and show text
            if (rewardIcon != null)
            {
                // Types such as ActionPoints, Item, Avatar and AvatarPart reach this point and are
                // shown as text alone.
                rewardIcon.enabled = false;  // Hide the icon completely
            }
            
            if (amountText != null)
            {
                // The text colour is set to black only on this path; the sprite branches leave the
                // colour as it is.
                amountText.color = Color.black;
                amountText.text = FormatAmount(data);
            }
        }

        /// <summary>
        /// Loads the sprite that matches the amount and sizes the icon to a fixed width of 120,
        /// with the height scaled by the sprite's own rect so its proportions hold; for example, an
        /// 80x100 rect gives 120x150.
        /// </summary>
        private void SetGemRewardDisplay(long amount)
        {
            // The long amount is narrowed to int before the lookup, because the sprite table
            // switches on int.
            string spritePath = GetGemRewardSpritePath((int)amount);
            Sprite gemSprite = Resources.Load<Sprite>(spritePath);
            
            // Set icon
            if (rewardIcon != null)
            {
                if (gemSprite != null)
                {
                    rewardIcon.sprite = gemSprite;
                    rewardIcon.enabled = true;
                    
                    // Calculate aspect ratio and set size
                    float aspectRatio = gemSprite.rect.height / gemSprite.rect.width;
                    rewardIcon.rectTransform.sizeDelta = new Vector2(120f, 120f * aspectRatio);
                }
                else
                {
                    // A missing resource logs a warning with the path it tried, and the icon is
                    // disabled so no earlier sprite stays visible.
                    Log.W("[RewardItemView] Could not load gem sprite: " + spritePath);
                    rewardIcon.enabled = false;
                }
            }
            
            // Hide text only for gems
            if (amountText != null)
            {
                // The label is disabled, not cleared, so its text stays in the component but is
                // not drawn.
                amountText.enabled = false;
            }
        }

        /// <summary>
        /// Follows the same steps as the gem display but uses the chip table: a width of 120 with
        /// the height scaled by the sprite's rect.
        /// </summary>
        private void SetChipRewardDisplay(long amount)
        {
            string spritePath = GetChipRewardSpritePath((int)amount);
            Sprite chipSprite = Resources.Load<Sprite>(spritePath);
            
            // Set icon
            if (rewardIcon != null)
            {
                if (chipSprite != null)
                {
                    rewardIcon.sprite = chipSprite;
                    rewardIcon.enabled = true;
                    
                    // Calculate aspect ratio and set size
                    float aspectRatio = chipSprite.rect.height / chipSprite.rect.width;
                    rewardIcon.rectTransform.sizeDelta = new Vector2(120f, 120f * aspectRatio);
                }
                else
                {
                    Log.W("[RewardItemView] Could not load chip sprite: " + spritePath);
                    rewardIcon.enabled = false;
                }
            }
            
            // Hide text for chips
            if (amountText != null)
            {
                amountText.enabled = false;
            }
        }

        /// <summary>
        /// Chooses the sprite by pack type rather than by amount, sizes it per type, shifts it
        /// down, and keeps the amount label visible under it.
        /// </summary>
        private void SetPackRewardDisplay(RewardData data)
        {
            string spritePath = GetPackRewardSpritePath(data.type);
            Sprite packSprite = Resources.Load<Sprite>(spritePath);
            
            // Set icon
            if (rewardIcon != null)
            {
                if (packSprite != null)
                {
                    rewardIcon.sprite = packSprite;
                    rewardIcon.enabled = true;
                    
                    // Set appropriate size based on pack type
                    if (data.type == RewardType.HoldallPack || 
                        data.type == RewardType.BriefcasePack)
                    {
                        // Holdall/Briefcase: fixed 90x74
                        rewardIcon.rectTransform.sizeDelta = new Vector2(90f, 74f);
                    }
                    else
                    {
                        // Envelope: maintain aspect ratio, base height 74
                        float aspectRatio = packSprite.rect.width / packSprite.rect.height;
                        // Envelope height is fixed at 74 and the width follows the rect; a 160x210
                        // rect, for example, gives a ratio of about 0.762 and a width of about
                        // 56.4.
                        rewardIcon.rectTransform.sizeDelta = new Vector2(74f * aspectRatio, 74f);
                    }
                    
                    // Offset icon 20px down
                    Vector2 position = rewardIcon.rectTransform.anchoredPosition;
                    // The shift is taken from the icon's current anchoredPosition, not from a
                    // stored base value.
                    rewardIcon.rectTransform.anchoredPosition = new Vector2(position.x, position.y - 20f);
                }
                else
                {
                    Log.W("[RewardItemView] Could not load pack sprite: " + spritePath);
                    rewardIcon.enabled = false;
                }
            }
            
            // Show amount text at original position (no offset)
            if (amountText != null)
            {
                // For example, three holdall packs give "x3 Holdall Pack", and an amount of one
                // gives just "Holdall Pack".
                amountText.text = FormatAmount(data);
            }
        }

        /// <summary>
        /// Any type other than the three packs falls to the envelope path, although Initialize
        /// calls this only for pack types.
        /// </summary>
        private string GetPackRewardSpritePath(RewardType rewardType)
        {
            switch (rewardType)
            {
                case RewardType.EnvelopePack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_envelope_160x210";
                case RewardType.HoldallPack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_holdall_160x210";
                case RewardType.BriefcasePack:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_briefcase_160x210";
                default:
                    return "Assets by Pages/Leaderboards/JiraFinal/packs_envelope_160x210";
            }
        }

        /// <summary>
        /// An exact amount hits its case; any other amount takes the smallest listed amount not
        /// below it, so 7000 maps to the 10000 sprite, anything at or below 1000 (zero and
        /// negatives included) maps to 1000, and anything above 50000 maps to 100000.
        /// </summary>
        private string GetChipRewardSpritePath(int amount)
        {
            // Map amount to exact sprite path
            switch (amount)
            {
                case 1000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-1000_120x120";
                case 1500:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-1500_120x120";
                case 2000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-2000_120x120";
                case 2500:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-2500_120x120";
                case 3000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-3000_120x120";
                case 4000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-4000_120x120";
                case 5000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-5000_120x120";
                case 6000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-6000_120x120";
                case 10000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-10000_120x120";
                case 15000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-15000_120x120";
                case 25000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-25000_120x120";
                case 30000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-30000_120x120";
                case 50000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-50000_120x120";
                case 100000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-100000_120x120";
                default:
                    // Fallback to closest match
                    if (amount <= 1000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-1000_120x120";
                    if (amount <= 1500) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-1500_120x120";
                    if (amount <= 2000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-2000_120x120";
                    if (amount <= 2500) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-2500_120x120";
                    if (amount <= 3000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-3000_120x120";
                    if (amount <= 4000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-4000_120x120";
                    if (amount <= 5000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-5000_120x120";
                    if (amount <= 6000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-6000_120x120";
                    if (amount <= 10000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-10000_120x120";
                    if (amount <= 15000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-15000_120x120";
                    if (amount <= 25000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-25000_120x120";
                    if (amount <= 30000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-30000_120x120";
                    if (amount <= 50000) return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-50000_120x120";
                    return "Assets by Pages/The Book/JiraFinal/the-book_chipreward-100000_120x120"; // fallback to max
            }
        }

        /// <summary>
        /// Uses the same round-up rule as the chip table: 600 falls to the 750 entry, 4000 to 5000,
        /// anything at or below 200 to 200, and anything above 5000 to 10000.
        /// </summary>
        private string GetGemRewardSpritePath(int amount)
        {
            // Map amounts to exact sprite paths based on available sprites
            switch (amount)
            {
                case 200:
                    // The file-name suffixes differ from entry to entry, so each path must match
                    // its resource name exactly, or Resources.Load returns nothing and the warning
                    // path runs.
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-200_80x80";
                case 500:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-500_80x80_v3";
                case 750:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-750_80x80_v3";
                case 1000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-1000_80x80_v3";
                case 1500:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-1500_80x80";
                case 2000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-2000_80x80_v3";
                case 2500:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-2500_80x80";
                case 3000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-3000_80x80";
                case 5000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-5000_80x80_v3";
                case 10000:
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-10000_80x80";
                default:
                    // Fallback to closest match
                    if (amount <= 200) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-200_80x80";
                    if (amount <= 500) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-500_80x80_v3";
                    if (amount <= 750) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-750_80x80_v3";
                    if (amount <= 1000) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-1000_80x80_v3";
                    if (amount <= 1500) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-1500_80x80";
                    if (amount <= 2000) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-2000_80x80_v3";
                    if (amount <= 2500) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-2500_80x80";
                    if (amount <= 3000) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-3000_80x80";
                    if (amount <= 5000) return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-5000_80x80_v3";
                    return "Assets by Pages/The Book/JiraFinal/the-book_flashreward-10000_80x80"; // fallback to max
            }
        }

        /// <summary>
        /// Maps each reward type to a path under SeasonPass/Icons: Avatar and AvatarPart share one
        /// path, and unlisted types fall back to the chips path.
        /// </summary>
        private string GetIconPath(RewardType rewardType)
        {
            switch (rewardType)
            {
                case RewardType.Chips:
                    return "SeasonPass/Icons/BasicTrack/chips_icon";
                case RewardType.Gems:
                    return "SeasonPass/Icons/BasicTrack/gems_icon";
                case RewardType.EnvelopePack:
                    return "SeasonPass/Icons/Packs/envelope_icon";
                case RewardType.HoldallPack:
                    return "SeasonPass/Icons/Packs/holdall_icon";
                case RewardType.BriefcasePack:
                    return "SeasonPass/Icons/Packs/briefcase_icon";
                case RewardType.Avatar:
                case RewardType.AvatarPart:
                    return "SeasonPass/Icons/icon-character";
                case RewardType.ActionPoints:
                    return "SeasonPass/Icons/ap_icon";
                case RewardType.Item:
                    return "SeasonPass/Icons/item_icon";
                default:
                    return "SeasonPass/Icons/BasicTrack/chips_icon";
            }
        }

        /// <summary>
        /// Builds the label text for a reward; only packs and the fallback branch of Initialize
        /// display it.
        /// </summary>
        private string FormatAmount(RewardData data)
        {
            switch (data.type)
            {
                case RewardType.Chips:
                    // The number passes through UtilitiesManager.FormatNumber with 4 as its second
                    // argument before the unit word is added.
                    return UtilitiesManager.FormatNumber(data.amount, 4) + " Chips";
                case RewardType.Gems:
                    return UtilitiesManager.FormatNumber(data.amount, 4) + " Flash";
                case RewardType.ActionPoints:
                    // The amount is used raw here, with no call to FormatNumber, so 5 becomes "+5
                    // AP".
                    return $"+{data.amount} AP";
                case RewardType.EnvelopePack:
                    // The "x" count prefix appears only for amounts above one, so both 0 and 1
                    // give the bare pack name.
                    return data.amount > 1 ? $"x{data.amount} Envelope Pack" : "Envelope Pack";
                case RewardType.HoldallPack:
                    return data.amount > 1 ? $"x{data.amount} Holdall Pack" : "Holdall Pack";
                case RewardType.BriefcasePack:
                    return data.amount > 1 ? $"x{data.amount} Briefcase Pack" : "Briefcase Pack";
                case RewardType.Avatar:
                case RewardType.AvatarPart:
                    // The amount is ignored for avatar rewards; the label is always the same.
                    return "Avatar Item";
                case RewardType.Item:
                    return data.amount > 1 ? $"x{data.amount} Item" : "Item";
                default:
                    // Unlisted types show the formatted number alone, and a zero or negative
                    // amount gives an empty string, which leaves the label blank.
                    return data.amount > 0 ? UtilitiesManager.FormatNumber(data.amount, 4) : "";
            }
        }
    }
}
