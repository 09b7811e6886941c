// Stand-in for the game's server (not rebuilt): the avatar item catalog — each item's id, the avatar
// slot it is worn in, its rarity and its name — and the gems paid for trading one copy in, by rarity
// (TradeItemResponse.gems_received). The server cannot read the game's Resources, so this list is
// kept in step BY HAND with src/Resources/AvatarPartsDatabase.json (the game's AvatarPartsDatabase):
// same ids, slots, rarities and names (displayName), and TradeValueByRarity matching each part's
// tradeValue there.
// Every id in ServerState.StarterItems must be in this list.
namespace GameServer;

public static class Catalog
{
    public sealed record Item(string Id, string Slot, string Rarity, string Name);

    /// <summary>Gems for one traded copy; basic items (the starter items among them) are worth nothing.</summary>
    public static readonly Dictionary<string, long> TradeValueByRarity = new()
    {
        ["basic"] = 0, ["commonblue"] = 10, ["commonred"] = 20, ["uncommonbrown"] = 40,
        ["uncommongreen"] = 60, ["rare"] = 150, ["ultrarare"] = 500,
    };

    public static readonly Item[] Items =
    {
        new("S1char1", "character", "basic", "Sal"),
        new("S1char2", "character", "commonred", "Rosa"),
        new("S1char3", "character", "basic", "Lou"),
        new("S1char4", "character", "rare", "Greta"),
        new("S2character1", "character", "basic", "Benny"),
        new("S2character2", "character", "basic", "Pearl"),
        new("S2character3", "character", "basic", "Marty"),
        new("S2character4", "character", "basic", "Vera"),
        new("S1face1", "face", "basic", "Plain Face"),
        new("S1body1", "body", "basic", "Plain Body"),
        new("S1hair1", "hair", "basic", "Slick Back"),
        new("S1hair2", "hair", "commonblue", "Side Parting"),
        new("S1hair3", "hair", "uncommonbrown", "Pompadour"),
        new("S1facialhair1", "facial_hair", "commonred", "Pencil Moustache"),
        new("S1facialhair2", "facial_hair", "uncommongreen", "Full Beard"),
        new("S1mouthaccessories1", "mouth_accessories", "commonblue", "Toothpick"),
        new("S1mouthaccessories2", "mouth_accessories", "rare", "Gold Cigar"),
        new("S1earaccessories1", "ear_accessories", "commonred", "Silver Stud"),
        new("S1earaccessories2", "ear_accessories", "uncommonbrown", "Hoop Earring"),
        new("S1sunglasses5", "sunglasses", "basic", "Round Shades"),
        new("S1sunglasses1", "sunglasses", "commonblue", "Aviators"),
        new("S1sunglasses2", "sunglasses", "rare", "Flip-Up Lenses"),
        new("S1hat1", "hat", "commonblue", "Flat Cap"),
        new("S1hat2", "hat", "uncommongreen", "Trilby"),
        new("S1hat3", "hat", "ultrarare", "Top Hat"),
        new("S1clothinglayer1_1", "clothinglayer1", "basic", "White Vest"),
        new("S1clothinglayer1_12", "clothinglayer1", "basic", "Striped Shirt"),
        new("S1clothinglayer1_13", "clothinglayer1", "basic", "Grey Tee"),
        new("S1clothinglayer1_2", "clothinglayer1", "commonred", "Red Shirt"),
        new("S1clothinglayer1_3", "clothinglayer1", "uncommonbrown", "Silk Shirt"),
        new("S1clothinglayer2_4", "clothinglayer2", "basic", "Waistcoat"),
        new("S1clothinglayer2_1", "clothinglayer2", "commonblue", "Denim Jacket"),
        new("S1clothinglayer2_2", "clothinglayer2", "rare", "Velvet Blazer"),
        new("S1clothinglayer3_1", "clothinglayer3", "commonred", "Trench Coat"),
        new("S1clothinglayer3_2", "clothinglayer3", "ultrarare", "Fur Overcoat"),
        new("S1neckbelowcollar1", "neck_below_collar", "commonblue", "Bow Tie"),
        new("S1neckbelowcollar2", "neck_below_collar", "uncommongreen", "Gold Chain"),
        new("S1neckabovecollar1", "neck_above_collar", "uncommonbrown", "Bandana"),
        new("S1neckabovecollar2", "neck_above_collar", "rare", "Silk Scarf"),
        new("S2neckbrace1", "neck_brace", "rare", "The Compensator"),
        new("S2waist1", "waist", "uncommonbrown", "Satchel"),
        new("S2waist2", "waist", "commonred", "Leather Belt"),
        new("S2fullbody1", "fullbody", "ultrarare", "Tuxedo"),
        new("S2fullbody2", "fullbody", "uncommongreen", "Boiler Suit"),
        new("S2faceinjuries1", "face_injuries", "commonblue", "Sticking Plaster"),
        new("S2faceinjuries2", "face_injuries", "uncommonbrown", "Black Eye"),
        new("S3facepaint1", "face_paint", "uncommongreen", "Clown Paint"),
        new("S3facepaint2", "face_paint", "rare", "Rogue Paint"),
        new("S3mask1", "mask", "rare", "Domino Mask"),
        new("S3mask2", "mask", "ultrarare", "Golden Mask"),
    };

    /// <summary>Item id -> gems for one traded copy, for every item that can be traded (value above 0).</summary>
    public static Dictionary<string, long> TradeValues() =>
        Items.Where(i => TradeValueByRarity[i.Rarity] > 0).ToDictionary(i => i.Id, i => TradeValueByRarity[i.Rarity]);
}
