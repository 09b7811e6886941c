// Stand-in for the game's server (not rebuilt): the avatar item catalog — each item's id, the avatar
// slot it is worn in, its rarity, its name and its flavour text — and the gems paid for trading one
// copy in, by rarity (TradeItemResponse.gems_received). The server cannot read the game's Resources,
// so this list is kept in step BY HAND with src/Resources/AvatarPartsDatabase.json (the game's
// AvatarPartsDatabase): same ids, slots, rarities, names (displayName) and flavour texts
// (flavourText), and TradeValueByRarity matching each part's tradeValue there.
// Every id in ServerState.StarterItems must be in this list.
namespace GameServer;

public static class Catalog
{
    public sealed record Item(string Id, string Slot, string Rarity, string Name, string FlavourText);

    /// <summary>Gems for one traded copy; basic items (the starter items among them) are worth nothing.</summary>
    public static readonly Dictionary<string, long> TradeValueByRarity = new()
    {
        ["basic"] = 0, ["commonblue"] = 10, ["commonred"] = 20, ["uncommonbrown"] = 40,
        ["uncommongreen"] = 60, ["rare"] = 150, ["ultrarare"] = 500,
    };

    public static readonly Item[] Items =
    {
        new("S1char1", "character", "basic", "Sal", "Knows every dealer by name."),
        new("S1char2", "character", "commonred", "Rosa", "Never bets what she can't win back."),
        new("S1char3", "character", "basic", "Lou", "Has a system. It rarely works."),
        new("S1char4", "character", "rare", "Greta", "Counts cards in her sleep."),
        new("S2character1", "character", "basic", "Benny", "New in town, old habits."),
        new("S2character2", "character", "basic", "Pearl", "Smiles at the river card."),
        new("S2character3", "character", "basic", "Marty", "Tips the cloakroom twice."),
        new("S2character4", "character", "basic", "Vera", "Reads a bluff from across the room."),
        new("S1face1", "face", "basic", "Plain Face", "The face before the game."),
        new("S1body1", "body", "basic", "Plain Body", "Dressed for nothing in particular."),
        new("S1hair1", "hair", "basic", "Slick Back", "A comb and a little confidence."),
        new("S1hair2", "hair", "commonblue", "Side Parting", "Neat enough for the high tables."),
        new("S1hair3", "hair", "uncommonbrown", "Pompadour", "Tall hair, taller stories."),
        new("S1facialhair1", "facial_hair", "commonred", "Pencil Moustache", "Thin, sharp and suspicious."),
        new("S1facialhair2", "facial_hair", "uncommongreen", "Full Beard", "Hides every tell."),
        new("S1mouthaccessories1", "mouth_accessories", "commonblue", "Toothpick", "Something to chew on between hands."),
        new("S1mouthaccessories2", "mouth_accessories", "rare", "Gold Cigar", "Lit only after a big win."),
        new("S1earaccessories1", "ear_accessories", "commonred", "Silver Stud", "Small, but it catches the light."),
        new("S1earaccessories2", "ear_accessories", "uncommonbrown", "Hoop Earring", "A lucky charm from the docks."),
        new("S1sunglasses5", "sunglasses", "basic", "Round Shades", "Keep your eyes to yourself."),
        new("S1sunglasses1", "sunglasses", "commonblue", "Aviators", "For staring down the dealer."),
        new("S1sunglasses2", "sunglasses", "rare", "Flip-Up Lenses", "Up to read, down to bluff."),
        new("S1hat1", "hat", "commonblue", "Flat Cap", "Tipped to the house, never doffed."),
        new("S1hat2", "hat", "uncommongreen", "Trilby", "Brim low, stakes high."),
        new("S1hat3", "hat", "ultrarare", "Top Hat", "Worn by whoever owns the room."),
        new("S1clothinglayer1_1", "clothinglayer1", "basic", "White Vest", "Clean, for now."),
        new("S1clothinglayer1_12", "clothinglayer1", "basic", "Striped Shirt", "Stripes go with everything."),
        new("S1clothinglayer1_13", "clothinglayer1", "basic", "Grey Tee", "Comfortable for long sessions."),
        new("S1clothinglayer1_2", "clothinglayer1", "commonred", "Red Shirt", "Hard to miss at the table."),
        new("S1clothinglayer1_3", "clothinglayer1", "uncommonbrown", "Silk Shirt", "Smooth as a dealt river."),
        new("S1clothinglayer2_4", "clothinglayer2", "basic", "Waistcoat", "Pockets for chips, not change."),
        new("S1clothinglayer2_1", "clothinglayer2", "commonblue", "Denim Jacket", "Worn in the right places."),
        new("S1clothinglayer2_2", "clothinglayer2", "rare", "Velvet Blazer", "Soft to touch, hard to beat."),
        new("S1clothinglayer3_1", "clothinglayer3", "commonred", "Trench Coat", "Good for rainy nights and quiet exits."),
        new("S1clothinglayer3_2", "clothinglayer3", "ultrarare", "Fur Overcoat", "The coat that bought the casino."),
        new("S1neckbelowcollar1", "neck_below_collar", "commonblue", "Bow Tie", "Straightened before every hand."),
        new("S1neckbelowcollar2", "neck_below_collar", "uncommongreen", "Gold Chain", "Heavy with winnings."),
        new("S1neckabovecollar1", "neck_above_collar", "uncommonbrown", "Bandana", "Covers the mouth, and the grin."),
        new("S1neckabovecollar2", "neck_above_collar", "rare", "Silk Scarf", "Thrown over the shoulder after a win."),
        new("S2neckbrace1", "neck_brace", "rare", "The Compensator", "Holds your head up after a bad beat."),
        new("S2waist1", "waist", "uncommonbrown", "Satchel", "Carries the night's takings."),
        new("S2waist2", "waist", "commonred", "Leather Belt", "Notched for every lucky streak."),
        new("S2fullbody1", "fullbody", "ultrarare", "Tuxedo", "Black tie, white chips."),
        new("S2fullbody2", "fullbody", "uncommongreen", "Boiler Suit", "For the back-room games."),
        new("S2faceinjuries1", "face_injuries", "commonblue", "Sticking Plaster", "A reminder to fold sooner."),
        new("S2faceinjuries2", "face_injuries", "uncommonbrown", "Black Eye", "Someone didn't like the river."),
        new("S3facepaint1", "face_paint", "uncommongreen", "Clown Paint", "Laughing all the way to the cage."),
        new("S3facepaint2", "face_paint", "rare", "Rogue Paint", "War paint for the final table."),
        new("S3mask1", "mask", "rare", "Domino Mask", "Nobody knows who won."),
        new("S3mask2", "mask", "ultrarare", "Golden Mask", "The face of a legend."),
    };

    /// <summary>Item id -> gems for one traded copy, for every item that can be traded (value above 0).</summary>
    public static Dictionary<string, long> TradeValues() =>
        Items.Where(i => TradeValueByRarity[i.Rarity] > 0).ToDictionary(i => i.Id, i => TradeValueByRarity[i.Rarity]);
}
