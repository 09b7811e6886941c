// Stand-in for the game's server (not rebuilt): the avatar item catalog — each item's id, the avatar
// slot it is worn in and its rarity — and the gems paid for trading one copy in, by rarity
// (TradeItemResponse.gems_received). The server cannot read the game's Resources, so this list is
// kept in step BY HAND with src/Resources/AvatarPartsDatabase.json (the game's AvatarPartsDatabase):
// same ids, slots and rarities, and TradeValueByRarity matching each part's tradeValue there.
// Every id in ServerState.StarterItems must be in this list.
namespace GameServer;

public static class Catalog
{
    public sealed record Item(string Id, string Slot, string Rarity);

    /// <summary>Gems for one traded copy; basic items (the starter items among them) are worth nothing.</summary>
    public static readonly Dictionary<string, long> TradeValueByRarity = new()
    {
        ["basic"] = 0, ["commonblue"] = 10, ["commonred"] = 20, ["uncommonbrown"] = 40,
        ["uncommongreen"] = 60, ["rare"] = 150, ["ultrarare"] = 500,
    };

    public static readonly Item[] Items =
    {
        new("S1char1", "character", "basic"),
        new("S1char2", "character", "commonred"),
        new("S1char3", "character", "basic"),
        new("S1char4", "character", "rare"),
        new("S2character1", "character", "basic"),
        new("S2character2", "character", "basic"),
        new("S2character3", "character", "basic"),
        new("S2character4", "character", "basic"),
        new("S1face1", "face", "basic"),
        new("S1body1", "body", "basic"),
        new("S1hair1", "hair", "basic"),
        new("S1hair2", "hair", "commonblue"),
        new("S1hair3", "hair", "uncommonbrown"),
        new("S1facialhair1", "facial_hair", "commonred"),
        new("S1facialhair2", "facial_hair", "uncommongreen"),
        new("S1mouthaccessories1", "mouth_accessories", "commonblue"),
        new("S1mouthaccessories2", "mouth_accessories", "rare"),
        new("S1earaccessories1", "ear_accessories", "commonred"),
        new("S1earaccessories2", "ear_accessories", "uncommonbrown"),
        new("S1sunglasses5", "sunglasses", "basic"),
        new("S1sunglasses1", "sunglasses", "commonblue"),
        new("S1sunglasses2", "sunglasses", "rare"),
        new("S1hat1", "hat", "commonblue"),
        new("S1hat2", "hat", "uncommongreen"),
        new("S1hat3", "hat", "ultrarare"),
        new("S1clothinglayer1_1", "clothinglayer1", "basic"),
        new("S1clothinglayer1_12", "clothinglayer1", "basic"),
        new("S1clothinglayer1_13", "clothinglayer1", "basic"),
        new("S1clothinglayer1_2", "clothinglayer1", "commonred"),
        new("S1clothinglayer1_3", "clothinglayer1", "uncommonbrown"),
        new("S1clothinglayer2_4", "clothinglayer2", "basic"),
        new("S1clothinglayer2_1", "clothinglayer2", "commonblue"),
        new("S1clothinglayer2_2", "clothinglayer2", "rare"),
        new("S1clothinglayer3_1", "clothinglayer3", "commonred"),
        new("S1clothinglayer3_2", "clothinglayer3", "ultrarare"),
        new("S1neckbelowcollar1", "neck_below_collar", "commonblue"),
        new("S1neckbelowcollar2", "neck_below_collar", "uncommongreen"),
        new("S1neckabovecollar1", "neck_above_collar", "uncommonbrown"),
        new("S1neckabovecollar2", "neck_above_collar", "rare"),
        new("S2neckbrace1", "neck_brace", "rare"),
        new("S2waist1", "waist", "uncommonbrown"),
        new("S2waist2", "waist", "commonred"),
        new("S2fullbody1", "fullbody", "ultrarare"),
        new("S2fullbody2", "fullbody", "uncommongreen"),
        new("S2faceinjuries1", "face_injuries", "commonblue"),
        new("S2faceinjuries2", "face_injuries", "uncommonbrown"),
        new("S3facepaint1", "face_paint", "uncommongreen"),
        new("S3facepaint2", "face_paint", "rare"),
        new("S3mask1", "mask", "rare"),
        new("S3mask2", "mask", "ultrarare"),
    };

    /// <summary>Item id -> gems for one traded copy, for every item that can be traded (value above 0).</summary>
    public static Dictionary<string, long> TradeValues() =>
        Items.Where(i => TradeValueByRarity[i.Rarity] > 0).ToDictionary(i => i.Id, i => TradeValueByRarity[i.Rarity]);
}
