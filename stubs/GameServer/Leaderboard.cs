// Stand-in for the game's server (not rebuilt): the leaderboards — GET leaderboard?period&type,
// GET leaderboard/pending-rewards and POST leaderboard/pending-rewards/{id}/acknowledge, shaped as
// src/API/LeaderboardAPIClient.cs, LeaderboardEntry.cs and LeaderboardRewardNotification.cs read them.
//
// Plain: a player's score of a type is computed from what the server holds — poker_winnings from
// the poker and Sit-and-Go winnings counters (Stats.cs), casino_winnings from the blackjack and
// roulette winnings counters, action_points from the account — minus what it was when the period
// began (a snapshot taken at each period start: daily at each server day (ServerState.Today, midnight
// UTC unless --day-seconds shortens the day), weekly on the server day that is a Monday, seasonal on
// the 1st of the month). When a period ends its top ranks win the prize of their rank, paid to the
// account (a pack into the player's unopened packs, Packs.cs) and kept as pending until the player
// acknowledges the popup.
using static GameServer.ServerState;

namespace GameServer;

public static class Leaderboard
{
    public static readonly string[] Periods = { "daily", "weekly", "seasonal" };
    public static readonly string[] Types = { "poker_winnings", "casino_winnings", "action_points" };

    /// <summary>Prize of ranks 1, 2 and 3 per period: (reward_type, amount).</summary>
    public static readonly Dictionary<string, (string Type, int Amount)[]> Prizes = new()
    {
        ["daily"] = new[] { ("chips", 25000), ("chips", 10000), ("chips", 5000) },
        ["weekly"] = new[] { ("briefcase_pack", 1), ("holdall_pack", 1), ("envelope_pack", 1) },
        ["seasonal"] = new[] { ("gems", 500), ("gems", 250), ("gems", 100) },
    };

    /// <summary>Rows shown per leaderboard.</summary>
    public const int Size = 50;

    public sealed record PendingReward(int Id, int UserId, string Type, string Period, int Rank, string RewardType, int Amount);

    /// <summary>The key of the period that contains the given UTC time.</summary>
    public static string PeriodKey(string period, DateTime utc) => period switch
    {
        "daily" => DayOf(utc).ToString("yyyy-MM-dd"),
        "weekly" => DayOf(utc).AddDays(-(((int)DayOf(utc).DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd"),
        _ => utc.ToString("yyyy-MM"),
    };

    /// <summary>A player's running total of a type (not yet less the period's start).</summary>
    static double Total(ServerState s, Account a, string type)
    {
        double C(string key) => s.StatCounters.TryGetValue(a.Id, out var c) ? c.GetValueOrDefault(key) : 0;
        return type switch
        {
            "poker_winnings" => C(Stats.Counter.PokerWinnings) + C(Stats.Counter.SngWinnings),
            "casino_winnings" => C(Stats.Counter.BlackjackWinnings) + C(Stats.Counter.RouletteWinnings),
            _ => a.ActionPoints,
        };
    }

    /// <summary>The ranked standings of a period: players who scored, best first (ties by account age).</summary>
    public static List<(Account Account, long Score)> Standings(ServerState s, Dictionary<(int, string), double> start, string type) =>
        s.Accounts.Values
            .Select(a => (Account: a, Score: (long)Math.Round(Total(s, a, type) - start.GetValueOrDefault((a.Id, type)))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score).ThenBy(x => x.Account.Id)
            .ToList();

    public static string? PrizeText(string period, int rank) =>
        rank >= 1 && rank <= Prizes[period].Length ? $"{Prizes[period][rank - 1].Type}:{Prizes[period][rank - 1].Amount}" : null;

    public static void MapLeaderboard(WebApplication app, ServerState state)
    {
        // Per period: its key and every player's totals when it began ((user, type) -> total).
        var current = new Dictionary<string, (string Key, Dictionary<(int, string), double> Start)>();
        var pending = new List<PendingReward>();
        int nextRewardId = 1;

        Dictionary<(int, string), double> Snapshot() =>
            state.Accounts.Values.SelectMany(a => Types.Select(t => ((a.Id, t), Total(state, a, t)))).ToDictionary(x => x.Item1, x => x.Item2);

        // Closes every period whose key has changed: prizes to its top ranks, then a fresh start. Call under Sync.
        void Roll()
        {
            var now = DateTime.UtcNow;
            foreach (var period in Periods)
            {
                var key = PeriodKey(period, now);
                if (current.TryGetValue(period, out var p) && p.Key == key) continue;
                if (p.Start != null)
                    foreach (var type in Types)
                    {
                        var standings = Standings(state, p.Start, type);
                        for (int rank = 1; rank <= Math.Min(standings.Count, Prizes[period].Length); rank++)
                        {
                            var a = standings[rank - 1].Account;
                            var (rewardType, amount) = Prizes[period][rank - 1];
                            if (rewardType == "chips") a.Balance += amount;
                            else if (rewardType == "gems") a.Gems += amount;
                            else Packs.GrantPack(a.Id, rewardType, amount);
                            pending.Add(new PendingReward(nextRewardId++, a.Id, type, period, rank, rewardType, amount));
                        }
                    }
                // The server's first period starts from nothing held: every total counts.
                current[period] = (key, p.Start == null ? new() : Snapshot());
            }
        }

        lock (state.Sync)
        {
            Roll();
            state.AccountDeleted += id => pending.RemoveAll(r => r.UserId == id);
        }
        var every = DayLength < TimeSpan.FromSeconds(10) ? DayLength : TimeSpan.FromSeconds(10);
        var timer = new Timer(_ => { lock (state.Sync) Roll(); }, null, every, every);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());

        app.MapGet("/leaderboard", (HttpContext ctx, string? period, string? type) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                if (period == null || !Periods.Contains(period)) return Error(400, "period must be daily, weekly or seasonal");
                if (type == null || !Types.Contains(type)) return Error(400, "type must be poker_winnings, casino_winnings or action_points");
                Roll();
                var standings = Standings(state, current[period].Start, type);
                var rows = standings.Take(Size).Select((x, i) => Entry(x.Account, i + 1, x.Score, period, me)).ToList();
                if (!standings.Take(Size).Any(x => x.Account.Id == me.Id))
                {
                    int at = standings.FindIndex(x => x.Account.Id == me.Id);
                    rows.Add(at < 0 ? Entry(me, null, 0, period, me) : Entry(me, at + 1, standings[at].Score, period, me));
                }
                return Ok(new { success = true, leaderboard = rows });
            }
        });

        app.MapGet("/leaderboard/pending-rewards", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                Roll();
                return Ok(new
                {
                    success = true,
                    rewards = pending.Where(r => r.UserId == me.Id).Select(r => new
                    {
                        id = r.Id, leaderboard_type = r.Type, period = r.Period, final_rank = r.Rank, reward_type = r.RewardType, reward_amount = r.Amount,
                    }).ToList(),
                });
            }
        });

        app.MapPost("/leaderboard/pending-rewards/{id:int}/acknowledge", (HttpContext ctx, int id) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                if (pending.RemoveAll(r => r.Id == id && r.UserId == me.Id) == 0) return Error(404, "Reward not found");
                return Ok(new { success = true });
            }
        });
    }

    static object Entry(Account a, int? rank, long score, string period, Account me) => new
    {
        rank,
        username = Friends.Name(a),
        score,
        prize = rank.HasValue ? PrizeText(period, rank.Value) : null,
        is_current_user = a.Id == me.Id,
        avatar_data = a.AvatarData,
    };
}
