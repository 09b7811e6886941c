// Stand-in for the game's server (not rebuilt): the player-statistics area — GET stats/me,
// stats/player/{id} (?mode=sng) and stats/player/{id}/full, shaped as src/API/StatsAPIClient.cs
// reads them. Each answer is built from per-player counters that the game areas add to with
// AddStat / MaxStat (keys listed in Counter below); a stat nobody has fed yet is "collecting".
using System.Globalization;
using static GameServer.ServerState;

namespace GameServer;

public static class Stats
{
    /// <summary>Counter keys the game areas record (per player).</summary>
    public static class Counter
    {
        public const string PokerHands = "poker_hands_played", PokerHandsWon = "poker_hands_won",
            PokerVpipHands = "poker_vpip_hands", PokerWinnings = "poker_winnings", PokerBiggestPot = "poker_biggest_pot",
            SngPlayed = "sng_played", SngWinnings = "sng_winnings", SngHighestMultiplier = "sng_highest_multiplier",
            BlackjackHands = "blackjack_hands_played", BlackjackHandsWon = "blackjack_hands_won",
            BlackjackNaturals = "blackjack_blackjacks", BlackjackWinnings = "blackjack_winnings", BlackjackBiggestWin = "blackjack_biggest_win",
            RouletteSpins = "roulette_spins", RouletteWins = "roulette_wins", RouletteWagered = "roulette_wagered",
            RouletteWinnings = "roulette_winnings", RouletteBiggestWin = "roulette_biggest_win";
    }

    /// <summary>Adds to a player's counter. Call under state.Sync.</summary>
    public static void AddStat(this ServerState s, int userId, string key, double delta)
    {
        var c = s.StatCounters.TryGetValue(userId, out var d) ? d : s.StatCounters[userId] = new();
        c[key] = c.GetValueOrDefault(key) + delta;
    }

    /// <summary>Raises a player's counter to value if it is higher. Call under state.Sync.</summary>
    public static void MaxStat(this ServerState s, int userId, string key, double value)
    {
        var c = s.StatCounters.TryGetValue(userId, out var d) ? d : s.StatCounters[userId] = new();
        if (!c.TryGetValue(key, out var old) || value > old) c[key] = value;
    }

    static double? Get(ServerState s, int userId, string key) =>
        s.StatCounters.TryGetValue(userId, out var c) && c.TryGetValue(key, out var v) ? v : null;

    // One slot: key, label, how to compute it from a player's counters (null = not tracked yet), percent or count.
    record SlotDef(string Key, string Label, Func<ServerState, Account, double?> Value, bool Percent = false);

    static double? Ratio(ServerState s, Account a, string part, string whole)
    {
        var w = Get(s, a.Id, whole);
        return w is > 0 ? 100.0 * (Get(s, a.Id, part) ?? 0) / w : null;
    }

    static double? Sum(ServerState s, Account a, params string[] keys)
    {
        var values = keys.Select(k => Get(s, a.Id, k)).Where(v => v.HasValue).ToList();
        return values.Count == 0 ? null : values.Sum();
    }

    static double? MaxOf(ServerState s, Account a, params string[] keys)
    {
        var values = keys.Select(k => Get(s, a.Id, k)).Where(v => v.HasValue).ToList();
        return values.Count == 0 ? null : values.Max();
    }

    static double MemberSinceDays(Account a) => Math.Floor((DateTime.UtcNow - a.CreatedAt).TotalDays);

    static readonly SlotDef[] Poker =
    {
        new("poker_hands_played", "Hands Played", (s, a) => Get(s, a.Id, Counter.PokerHands)),
        new("poker_hands_won", "Hands Won", (s, a) => Get(s, a.Id, Counter.PokerHands) == null ? null : Get(s, a.Id, Counter.PokerHandsWon) ?? 0),
        new("poker_win_rate", "Win Rate", (s, a) => Ratio(s, a, Counter.PokerHandsWon, Counter.PokerHands), true),
        new("poker_vpip", "VPIP", (s, a) => Ratio(s, a, Counter.PokerVpipHands, Counter.PokerHands), true),
        new("poker_total_won", "Total Winnings", (s, a) => Get(s, a.Id, Counter.PokerWinnings)),
        new("poker_biggest_pot", "Biggest Pot", (s, a) => Get(s, a.Id, Counter.PokerBiggestPot)),
    };

    static readonly SlotDef[] Blackjack =
    {
        new("bj_hands_played", "Hands Played", (s, a) => Get(s, a.Id, Counter.BlackjackHands)),
        new("bj_hands_won", "Hands Won", (s, a) => Get(s, a.Id, Counter.BlackjackHands) == null ? null : Get(s, a.Id, Counter.BlackjackHandsWon) ?? 0),
        new("bj_win_rate", "Win Rate", (s, a) => Ratio(s, a, Counter.BlackjackHandsWon, Counter.BlackjackHands), true),
        new("bj_blackjacks", "Blackjacks", (s, a) => Get(s, a.Id, Counter.BlackjackHands) == null ? null : Get(s, a.Id, Counter.BlackjackNaturals) ?? 0),
        new("bj_total_won", "Total Winnings", (s, a) => Get(s, a.Id, Counter.BlackjackWinnings)),
        new("bj_biggest_win", "Biggest Win", (s, a) => Get(s, a.Id, Counter.BlackjackBiggestWin)),
    };

    static readonly SlotDef[] Roulette =
    {
        new("roulette_spins", "Spins", (s, a) => Get(s, a.Id, Counter.RouletteSpins)),
        new("roulette_wins", "Winning Spins", (s, a) => Get(s, a.Id, Counter.RouletteSpins) == null ? null : Get(s, a.Id, Counter.RouletteWins) ?? 0),
        new("roulette_win_rate", "Win Rate", (s, a) => Ratio(s, a, Counter.RouletteWins, Counter.RouletteSpins), true),
        new("roulette_total_wagered", "Total Wagered", (s, a) => Get(s, a.Id, Counter.RouletteWagered)),
        new("roulette_total_won", "Total Winnings", (s, a) => Get(s, a.Id, Counter.RouletteWinnings)),
        new("roulette_biggest_win", "Biggest Win", (s, a) => Get(s, a.Id, Counter.RouletteBiggestWin)),
    };

    static readonly SlotDef[] Overall =
    {
        new("overall_games_played", "Games Played", (s, a) => Sum(s, a, Counter.PokerHands, Counter.BlackjackHands, Counter.RouletteSpins)),
        new("overall_games_won", "Games Won", (s, a) => Sum(s, a, Counter.PokerHands, Counter.BlackjackHands, Counter.RouletteSpins) == null ? null
            : Sum(s, a, Counter.PokerHandsWon, Counter.BlackjackHandsWon, Counter.RouletteWins) ?? 0),
        new("overall_win_rate", "Win Rate", (s, a) =>
        {
            var played = Sum(s, a, Counter.PokerHands, Counter.BlackjackHands, Counter.RouletteSpins);
            return played is > 0 ? 100.0 * (Sum(s, a, Counter.PokerHandsWon, Counter.BlackjackHandsWon, Counter.RouletteWins) ?? 0) / played : null;
        }, true),
        new("overall_total_winnings", "Total Winnings", (s, a) => Sum(s, a, Counter.PokerWinnings, Counter.BlackjackWinnings, Counter.RouletteWinnings, Counter.SngWinnings)),
        new("overall_biggest_win", "Biggest Win", (s, a) => MaxOf(s, a, Counter.PokerBiggestPot, Counter.BlackjackBiggestWin, Counter.RouletteBiggestWin)),
        new("overall_member_days", "Days in Paradise City", (s, a) => MemberSinceDays(a)),
        new("items_collected", "Items Collected", (s, a) => a.OwnedAvatarParts.Count),
    };

    static string Format(double v, bool percent) =>
        percent ? v.ToString("0.#", CultureInfo.InvariantCulture) + "%" : Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture);

    static List<object> Slots(ServerState s, Account a, SlotDef[] defs) => defs.Select(d =>
    {
        var value = d.Value(s, a);
        var others = s.Accounts.Values.Select(x => d.Value(s, x)).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        double? avg = others.Count > 0 ? others.Average() : null;
        return (object)new
        {
            key = d.Key,
            label = d.Label,
            value,
            displayValue = value.HasValue ? Format(value.Value, d.Percent) : null,
            populationAverage = value.HasValue ? avg : null,
            displayAverage = value.HasValue && avg.HasValue ? Format(avg.Value, d.Percent) : null,
            status = value.HasValue ? "tracked" : "collecting",
        };
    }).ToList();

    static object Full(ServerState s, Account a) => new
    {
        overall = Slots(s, a, Overall),
        poker = Slots(s, a, Poker),
        blackjack = Slots(s, a, Blackjack),
        roulette = Slots(s, a, Roulette),
    };

    public static void MapStats(WebApplication app, ServerState state)
    {
        app.MapGet("/stats/me", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                return a == null ? Unauthorized() : Ok(new { success = true, stats = Full(state, a) });
            }
        });

        app.MapGet("/stats/player/{id}/full", (HttpContext ctx, string id) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                var p = FindPlayer(state, id);
                return p == null ? Error(404, "Player not found") : Ok(new { success = true, stats = Full(state, p) });
            }
        });

        app.MapGet("/stats/player/{id}", (HttpContext ctx, string id, string? mode) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                var p = FindPlayer(state, id);
                if (p == null) return Error(404, "Player not found");
                var days = (long)MemberSinceDays(p);
                if (string.Equals(mode, "sng", StringComparison.OrdinalIgnoreCase))
                    return Ok(new
                    {
                        success = true,
                        stats = new
                        {
                            memberSinceDays = days,
                            sngPlayed = (long)(Get(state, p.Id, Counter.SngPlayed) ?? 0),
                            sngWinnings = (long)(Get(state, p.Id, Counter.SngWinnings) ?? 0),
                            highestMultiplier = Get(state, p.Id, Counter.SngHighestMultiplier),
                        },
                    });
                return Ok(new
                {
                    success = true,
                    stats = new
                    {
                        memberSinceDays = days,
                        lifetimeHands = (long)(Get(state, p.Id, Counter.PokerHands) ?? 0),
                        lifetimeWinnings = (long)(Get(state, p.Id, Counter.PokerWinnings) ?? 0),
                        biggestPot = (long)(Get(state, p.Id, Counter.PokerBiggestPot) ?? 0),
                    },
                });
            }
        });
    }

    static Account? FindPlayer(ServerState s, string id) =>
        int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? s.Accounts.GetValueOrDefault(n) : null;
}
