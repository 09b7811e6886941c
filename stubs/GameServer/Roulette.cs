// Stand-in for the game's server (not rebuilt): the roulette area, over HTTP by the paths of
// src/Roulette/Networking/RouletteAPIClient.cs and the shapes of src/Roulette/Data (RouletteModels.cs,
// RouletteSpinRequest.cs, RouletteBet.cs, RouletteBetResult.cs):
// - GET  /roulette/tables                 the tables (limits and chips, as src/Resources/RouletteTableConfigSO/
//                                         ships them; the low one is also RouletteTableConfigSO.json);
// - POST /roulette/spin                   {table_id, bets, request_id}: checks each bet's shape and the
//                                         table's limits and the balance, draws a pocket of the
//                                         double-zero wheel, pays each bet by its type (stake back
//                                         plus the odds of RouletteBetType), keeps the answer by
//                                         request id; the same request id again gets the same answer;
// - GET  /roulette/spin-status/{id}       {status: "found", spin} or {status: "not_found"}; an id
//                                         reported not found is void, so the spin cannot be taken later.
// Optional, for a slow network: --roulette-answer-delay S holds each spin's answer S seconds after the
// spin was taken; --roulette-arrival-delay S holds each spin request S seconds before it is taken.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GameServer;

public static class Roulette
{
    sealed record Table(string tableId, string tableName, string stakeLevel, int minBet, int maxBet, int maxTotalBet, int[] chipDenominations);

    static readonly Table[] Tables =
    {
        new("roulette_low", "Turbo Lounge", "low", 10, 1000, 10000, new[] { 10, 50, 100, 500, 1000 }),
        new("roulette_mid", "The Lucky Saddle", "mid", 500, 5000, 50000, new[] { 500, 1000, 2500, 5000 }),
        new("roulette_high", "House of Fortune", "high", 5000, 200000, 1000000, new[] { 5000, 10000, 50000, 100000, 200000 }),
    };

    /// <summary>The pockets of the double-zero wheel clockwise from the top (37 is 00); wheelPosition is an index here.</summary>
    static readonly int[] Wheel =
    {
        0, 28, 9, 26, 30, 11, 7, 20, 32, 17, 5, 22, 34, 15, 3, 24, 36, 13, 1,
        37, 27, 10, 25, 29, 12, 8, 19, 31, 18, 6, 21, 33, 16, 4, 23, 35, 14, 2,
    };

    static readonly HashSet<int> Red = new() { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };

    /// <summary>Odds to one of each bet type, by the name the client sends (RouletteBetType in snake_case).</summary>
    static readonly Dictionary<string, int> Odds = new()
    {
        ["straight"] = 35, ["split"] = 17, ["street"] = 11, ["corner"] = 8, ["five_number"] = 6, ["six_line"] = 5,
        ["column"] = 2, ["dozen"] = 2, ["red"] = 1, ["black"] = 1, ["odd"] = 1, ["even"] = 1, ["low"] = 1, ["high"] = 1,
    };

    public static TimeSpan AnswerDelay = TimeSpan.Zero, ArrivalDelay = TimeSpan.Zero;

    sealed record Bet(string Type, int[] Numbers, long Amount);

    // Held under state.Sync: each player's spins by request id, the request ids reported not found, the session ids.
    static readonly Dictionary<(int, string), object> Spins = new();
    static readonly HashSet<(int, string)> Void = new();
    static readonly Dictionary<int, string> Sessions = new();
    static int nextGameId = 1;

    public static void MapRoulette(WebApplication app, ServerState state)
    {
        state.AccountDeleted += id =>
        {
            foreach (var k in Spins.Keys.Where(k => k.Item1 == id).ToList()) Spins.Remove(k);
            Void.RemoveWhere(k => k.Item1 == id);
            Sessions.Remove(id);
        };

        app.MapGet("/roulette/tables", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return ServerState.Unauthorized();
                return ServerState.Ok(new { success = true, tables = Tables });
            }
        });

        app.MapPost("/roulette/spin", async (HttpContext ctx) =>
        {
            if (ArrivalDelay > TimeSpan.Zero) await Task.Delay(ArrivalDelay);
            var b = await ServerState.ReadBody(ctx);
            object answer;
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return ServerState.Unauthorized();
                if (b == null) return ServerState.Error(400, "Invalid JSON body");
                var requestId = ServerState.Str(b, "request_id");
                if (string.IsNullOrEmpty(requestId)) return ServerState.Error(400, "Missing request_id");
                if (Void.Contains((a.Id, requestId)))
                    return ServerState.Error(409, "This spin was reported as not found and was not taken. Please spin again.", "SPIN_VOID");
                if (Spins.TryGetValue((a.Id, requestId), out var earlier)) return ServerState.Ok(earlier);

                var table = Tables.FirstOrDefault(t => t.tableId == ServerState.Str(b, "table_id"));
                if (table == null) return ServerState.Error(400, "Unknown table");
                if (b["bets"] is not JsonArray list || list.Count == 0) return ServerState.Error(400, "Place a bet before spinning");
                var bets = new List<Bet>();
                foreach (var node in list)
                {
                    var bet = node is JsonObject o ? ReadBet(o) : null;
                    if (bet == null) return ServerState.Error(400, "Invalid bet");
                    if (bet.Amount < table.minBet || bet.Amount > table.maxBet)
                        return ServerState.Error(400, $"Each bet must be between {table.minBet} and {table.maxBet}");
                    bets.Add(bet);
                }
                long totalBet = bets.Sum(x => x.Amount);
                if (totalBet > table.maxTotalBet) return ServerState.Error(400, $"Total bet is above the table limit of {table.maxTotalBet}");
                if (totalBet > a.Balance) return ServerState.Error(400, "Insufficient balance", "INSUFFICIENT_BALANCE");

                int position = RandomNumberGenerator.GetInt32(Wheel.Length);
                int number = Wheel[position];
                var payouts = bets.Select(x =>
                {
                    bool won = x.Numbers.Contains(number);
                    return new { betType = x.Type, won, payout = won ? x.Amount * (Odds[x.Type] + 1) : 0L };
                }).ToList();
                long totalPayout = payouts.Sum(p => p.payout);
                a.Balance += totalPayout - totalBet;

                state.AddStat(a.Id, Stats.Counter.RouletteSpins, 1);
                state.AddStat(a.Id, Stats.Counter.RouletteWagered, totalBet);
                if (totalPayout > totalBet)
                {
                    state.AddStat(a.Id, Stats.Counter.RouletteWins, 1);
                    state.AddStat(a.Id, Stats.Counter.RouletteWinnings, totalPayout - totalBet);
                    state.MaxStat(a.Id, Stats.Counter.RouletteBiggestWin, totalPayout - totalBet);
                }

                if (!Sessions.TryGetValue(a.Id, out var session)) Sessions[a.Id] = session = ServerState.RandomToken(12);
                answer = new
                {
                    success = true,
                    gameId = nextGameId++,
                    sessionId = session,
                    result = new
                    {
                        winningNumber = number,
                        winningNumberDisplay = number == 37 ? "00" : number.ToString(),
                        winningColor = number == 0 || number == 37 ? "green" : Red.Contains(number) ? "red" : "black",
                        wheelPosition = position,
                        payouts,
                        totalBet,
                        totalPayout,
                        netResult = totalPayout - totalBet,
                    },
                    newBalance = a.Balance,
                };
                Spins[(a.Id, requestId)] = answer;
            }
            if (AnswerDelay > TimeSpan.Zero) await Task.Delay(AnswerDelay);
            return ServerState.Ok(answer);
        });

        app.MapGet("/roulette/spin-status/{requestId}", (HttpContext ctx, string requestId) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return ServerState.Unauthorized();
                if (Spins.TryGetValue((a.Id, requestId), out var spin)) return ServerState.Ok(new { status = "found", spin });
                Void.Add((a.Id, requestId));
                return ServerState.Ok(new { status = "not_found" });
            }
        });
    }

    /// <summary>A bet as the client sends it (betType, numbers, column, dozen, amount), with the numbers it covers; null when malformed.</summary>
    static Bet? ReadBet(JsonObject o)
    {
        var type = ServerState.Str(o, "betType");
        if (type == null || !Odds.ContainsKey(type)) return null;
        long amount = o["amount"] is JsonValue av && av.TryGetValue<long>(out var am) ? am : 0;
        int column = o["column"] is JsonValue cv && cv.TryGetValue<int>(out var c) ? c : 0;
        int dozen = o["dozen"] is JsonValue dv && dv.TryGetValue<int>(out var d) ? d : 0;
        var sent = (o["numbers"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue<int>(out var x) ? x : -1).ToArray() ?? Array.Empty<int>();
        var range = Enumerable.Range(1, 36);
        int[]? numbers = type switch
        {
            "straight" => sent.Length == 1 && sent[0] >= 0 && sent[0] <= 37 ? sent : null,
            "split" => sent.Length == 2 && Adjacent(sent[0], sent[1]) ? sent : null,
            "street" => sent.Length == 3 && sent[0] % 3 == 1 && sent[0] <= 34 && sent.SequenceEqual(new[] { sent[0], sent[0] + 1, sent[0] + 2 }) ? sent : null,
            "corner" => sent.Length == 4 && sent[0] >= 1 && sent[0] <= 32 && sent[0] % 3 != 0
                        && sent.OrderBy(x => x).SequenceEqual(new[] { sent[0], sent[0] + 1, sent[0] + 3, sent[0] + 4 }) ? sent : null,
            "five_number" => new[] { 0, 37, 1, 2, 3 },
            "six_line" => sent.Length == 6 && sent[0] % 3 == 1 && sent[0] <= 31 && sent.SequenceEqual(Enumerable.Range(sent[0], 6)) ? sent : null,
            "column" => column is >= 1 and <= 3 ? range.Where(n => (n - 1) % 3 == column - 1).ToArray() : null,
            "dozen" => dozen is >= 1 and <= 3 ? range.Where(n => (n - 1) / 12 == dozen - 1).ToArray() : null,
            "red" => range.Where(Red.Contains).ToArray(),
            "black" => range.Where(n => !Red.Contains(n)).ToArray(),
            "odd" => range.Where(n => n % 2 == 1).ToArray(),
            "even" => range.Where(n => n % 2 == 0).ToArray(),
            "low" => range.Where(n => n <= 18).ToArray(),
            _ => range.Where(n => n >= 19).ToArray(), // high
        };
        return numbers == null ? null : new Bet(type, numbers, amount);
    }

    /// <summary>Two numbers side by side on the layout (1-36 in rows of three), or 0/00 with a neighbour in the first row.</summary>
    static bool Adjacent(int x, int y)
    {
        int lo = Math.Min(x, y), hi = Math.Max(x, y);
        if (lo == 0 && hi == 37) return true;
        if (lo == 0) return hi is 1 or 2;
        if (hi == 37) return lo is 2 or 3;
        if (lo < 1 || hi > 36) return false;
        return hi - lo == 3 || (hi - lo == 1 && lo % 3 != 0);
    }
}
