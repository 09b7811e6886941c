// Stand-in for the game's server (not rebuilt): the cards and the plain hold'em hand ranking that
// the poker area (Poker.cs) deals and shows down with. Cards go out as the client's Card
// (src/Poker/Data/PokerModels.cs: rank "2".."10","J","Q","K","A", suit "hearts"/"diamonds"/
// "clubs"/"spades"); a hand's category follows src/Poker/Data/HandRank.cs (0 high card .. 9 royal flush).
namespace GameServer;

public readonly record struct PokerCard(int Rank, int Suit)
{
    static readonly string[] Suits = { "hearts", "diamonds", "clubs", "spades" };

    public string RankName => Rank switch { 14 => "A", 13 => "K", 12 => "Q", 11 => "J", _ => Rank.ToString() };

    /// <summary>The card as the client reads it.</summary>
    public object Json => new { rank = RankName, suit = Suits[Suit] };

    public static List<PokerCard> ShuffledDeck(Random rng)
    {
        var deck = new List<PokerCard>(52);
        for (int s = 0; s < 4; s++)
            for (int r = 2; r <= 14; r++) deck.Add(new PokerCard(r, s));
        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        return deck;
    }
}

/// <summary>The best hand in a set of cards: Category (HandRank), a Score that orders hands, and its words.</summary>
public readonly record struct HandValue(int Category, long Score, string Description, List<int> Values)
{
    public string Name => PokerHands.Names[Category];
}

public static class PokerHands
{
    public static readonly string[] Names =
    {
        "High Card", "Pair", "Two Pair", "Three of a Kind", "Straight", "Flush",
        "Full House", "Four of a Kind", "Straight Flush", "Royal Flush",
    };

    static string Plural(int r) => r switch { 14 => "Aces", 13 => "Kings", 12 => "Queens", 11 => "Jacks", 6 => "Sixes", _ => Word(r) + "s" };
    static string Word(int r) => r switch
    {
        14 => "Ace", 13 => "King", 12 => "Queen", 11 => "Jack", 10 => "Ten", 9 => "Nine", 8 => "Eight",
        7 => "Seven", 6 => "Six", 5 => "Five", 4 => "Four", 3 => "Three", _ => "Two",
    };

    /// <summary>Highest card of a five-card straight among the ranks (the wheel A-2-3-4-5 counts as 5), or 0.</summary>
    static int StraightTop(IEnumerable<int> ranks)
    {
        var set = new HashSet<int>(ranks);
        if (set.Contains(14)) set.Add(1);
        for (int top = 14; top >= 5; top--)
            if (Enumerable.Range(top - 4, 5).All(set.Contains)) return top;
        return 0;
    }

    /// <summary>Ranks the best five-card hand in 2 to 7 cards (fewer than five: the best it makes so far).</summary>
    public static HandValue Evaluate(IEnumerable<PokerCard> cards)
    {
        var cs = cards.ToList();
        var flush = cs.GroupBy(c => c.Suit).FirstOrDefault(g => g.Count() >= 5)?.Select(c => c.Rank).OrderByDescending(r => r).ToList();
        var groups = cs.GroupBy(c => c.Rank).Select(g => (Rank: g.Key, N: g.Count()))
            .OrderByDescending(g => g.N).ThenByDescending(g => g.Rank).ToList();
        List<int> Kickers(int n, params int[] except) =>
            cs.Select(c => c.Rank).Where(r => !except.Contains(r)).Distinct().OrderByDescending(r => r).Take(n).ToList();

        if (flush != null && StraightTop(flush) is > 0 and var sf)
            return Make(sf == 14 ? 9 : 8, new() { sf }, sf == 14 ? "Royal Flush" : $"{Word(sf)}-high Straight Flush");
        if (groups[0].N == 4)
            return Make(7, new List<int> { groups[0].Rank }.Concat(Kickers(1, groups[0].Rank)).ToList(), $"Four {Plural(groups[0].Rank)}");
        if (groups[0].N == 3 && groups.Count > 1 && groups[1].N >= 2)
            return Make(6, new() { groups[0].Rank, groups[1].Rank }, $"Full House, {Plural(groups[0].Rank)} over {Plural(groups[1].Rank)}");
        if (flush != null)
            return Make(5, flush.Take(5).ToList(), $"{Word(flush[0])}-high Flush");
        if (StraightTop(cs.Select(c => c.Rank)) is > 0 and var st)
            return Make(4, new() { st }, $"{Word(st)}-high Straight");
        if (groups[0].N == 3)
            return Make(3, new List<int> { groups[0].Rank }.Concat(Kickers(2, groups[0].Rank)).ToList(), $"Three {Plural(groups[0].Rank)}");
        if (groups[0].N == 2 && groups.Count > 1 && groups[1].N == 2)
            return Make(2, new List<int> { groups[0].Rank, groups[1].Rank }.Concat(Kickers(1, groups[0].Rank, groups[1].Rank)).ToList(),
                $"Two Pair, {Plural(groups[0].Rank)} and {Plural(groups[1].Rank)}");
        if (groups[0].N == 2)
            return Make(1, new List<int> { groups[0].Rank }.Concat(Kickers(3, groups[0].Rank)).ToList(), $"Pair of {Plural(groups[0].Rank)}");
        var high = Kickers(5);
        return Make(0, high, $"{Word(high[0])} High");
    }

    static HandValue Make(int category, List<int> values, string description)
    {
        long score = category;
        for (int i = 0; i < 5; i++) score = score * 15 + (i < values.Count ? values[i] : 0);
        return new HandValue(category, score, description, values);
    }
}
