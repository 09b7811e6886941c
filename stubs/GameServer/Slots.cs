// Stand-in for the game's server (not rebuilt): the slot machine area over HTTP. Paths and fields
// follow src/Slots/Networking/SlotsAPIClient.cs (GET /slots/config?machine=, POST /slots/spin,
// GET /slots/spin-status/{request_id}) and src/Slots/Data/SlotsModels.cs; the symbol codes are
// src/Slots/UI/SlotSymbolVisuals.cs's. One machine, lucky7s_v1: three reels, one payline (the
// middle row), a free bet from 100 to 50,000 in steps of 100.
// - A spin takes the bet, draws each reel's stop from a fresh server seed (its SHA-256 is the seed
//   hash; stop r is the seed's HMAC of "request_id:r" modulo the strip length), and pays the line
//   by the machine's pays: three of a symbol pays pays[symbol] x bet, three bars of any kind
//   pays[any_bar], else two or one cherry pays[two_cherry] or pays[one_cherry];
// - each spin is kept under its request id, so the same request id answers with the same spin
//   (never a second bet) and spin-status can tell whether a spin whose answer was lost happened.
// - expectedRTP is the machine's exact return over every combination of stops.
using System.Security.Cryptography;
using System.Text;
using static GameServer.ServerState;

namespace GameServer;

public static class Slots
{
    public sealed class Machine
    {
        public string machineId { get; set; } = "";
        public string displayName { get; set; } = "";
        public int mathVersion { get; set; }
        public string[][] reels { get; set; } = Array.Empty<string[]>();
        public long[] stakes { get; set; } = Array.Empty<long>();
        public long minBet { get; set; }
        public long maxBet { get; set; }
        public long betStep { get; set; }
        public Dictionary<string, int> pays { get; set; } = new();
        public int bigWinMultiple { get; set; }
        public double expectedRTP { get; set; }
    }

    static readonly string[] Bars = { "B1", "B2", "B3" };

    public static readonly Machine Lucky7s = Build(new Machine
    {
        machineId = "lucky7s_v1",
        displayName = "Lucky Saddles",
        mathVersion = 1,
        reels = new[]
        {
            "SV BK B1 BK CH BK B2 BK DC BK B1 BK B3 BK CH BK B1 BK DM BK B2 BK".Split(' '),
            "B1 BK SV BK B2 BK CH BK B1 BK DC BK B3 BK B1 BK CH BK B2 BK DM BK".Split(' '),
            "B2 BK B1 BK SV BK B3 BK CH BK B1 BK DC BK B2 BK DM BK B1 BK CH BK".Split(' '),
        },
        minBet = 100, maxBet = 50_000, betStep = 100,
        pays = new()
        {
            ["DM"] = 500, ["SV"] = 200, ["DC"] = 100, ["B3"] = 60, ["B2"] = 40, ["B1"] = 20, ["CH"] = 30,
            ["any_bar"] = 5, ["two_cherry"] = 10, ["one_cherry"] = 2,
        },
        bigWinMultiple = 15,
    });

    sealed record Spin(string RequestId, object Body);

    // Spins by player and request id, kept for the life of the process (the last 500 a player).
    static readonly Dictionary<int, Dictionary<string, Spin>> Spins = new();
    static readonly Dictionary<int, Queue<string>> SpinOrder = new();
    static readonly Dictionary<int, string> Sessions = new();
    static long nextGameId = 1;

    public static void MapSlots(WebApplication app, ServerState state)
    {
        state.AccountDeleted += id => { Spins.Remove(id); SpinOrder.Remove(id); Sessions.Remove(id); };

        app.MapGet("/slots/config", (HttpContext ctx) =>
        {
            lock (state.Sync)
                if (state.UserFrom(ctx) == null) return Unauthorized();
            var id = ctx.Request.Query["machine"].ToString();
            if (id != Lucky7s.machineId) return Ok(new { success = false, error = $"Unknown machine: {id}", message = $"Unknown machine: {id}" }, 404);
            return Ok(new { success = true, machine = Lucky7s });
        });

        app.MapPost("/slots/spin", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var requestId = Str(b, "request_id");
                if (string.IsNullOrEmpty(requestId) || requestId.Length > 100) return Refused("request_id is required.");
                if (Spins.TryGetValue(a.Id, out var done) && done.TryGetValue(requestId, out var again)) return Ok(again.Body);
                if (Str(b, "machine_id") != Lucky7s.machineId) return Refused("Unknown machine.");
                if (b["bet"] is not System.Text.Json.Nodes.JsonValue v || !v.TryGetValue<long>(out var bet) || !OnBetGrid(Lucky7s, bet))
                    return Refused($"Bets are {Lucky7s.minBet} to {Lucky7s.maxBet} in steps of {Lucky7s.betStep}.");
                if (bet > a.Balance) return Refused("Insufficient balance for this bet.");

                var seed = RandomNumberGenerator.GetBytes(32);
                var stops = Stops(Lucky7s, seed, requestId);
                var line = Lucky7s.reels.Select((strip, r) => strip[stops[r]]).ToArray();
                var (winType, multiple) = Evaluate(Lucky7s, line);
                var win = bet * multiple;
                a.Balance += win - bet;
                if (!Sessions.TryGetValue(a.Id, out var sessionId)) Sessions[a.Id] = sessionId = "slots-" + RandomToken(9);
                var body = new
                {
                    success = true,
                    gameId = nextGameId++,
                    sessionId,
                    result = new
                    {
                        stops,
                        line,
                        window = Lucky7s.reels.Select((strip, r) => new[] { -1, 0, 1 }.Select(o => strip[(stops[r] + o + strip.Length) % strip.Length]).ToArray()).ToArray(),
                        winType,
                        bet,
                        winAmount = win,
                        netResult = win - bet,
                        seedHash = Convert.ToHexString(SHA256.HashData(seed)).ToLowerInvariant(),
                        serverSeed = Convert.ToHexString(seed).ToLowerInvariant(),
                    },
                    newBalance = a.Balance,
                };
                Remember(a.Id, new Spin(requestId, body));
                return Ok(body);
            }
        });

        app.MapGet("/slots/spin-status/{requestId}", (HttpContext ctx, string requestId) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                return Spins.TryGetValue(a.Id, out var done) && done.TryGetValue(requestId, out var spin)
                    ? Ok(new { status = "found", spin = spin.Body })
                    : Ok(new { status = "not_found" });
            }
        });
    }

    static IResult Refused(string error) => Ok(new { success = false, error, message = error }, 400);

    static void Remember(int userId, Spin spin)
    {
        if (!Spins.TryGetValue(userId, out var done)) Spins[userId] = done = new();
        if (!SpinOrder.TryGetValue(userId, out var order)) SpinOrder[userId] = order = new();
        done[spin.RequestId] = spin;
        order.Enqueue(spin.RequestId);
        while (order.Count > 500) done.Remove(order.Dequeue());
    }

    /// <summary>A bet on the machine's grid: minBet, minBet + betStep, … up to maxBet (maxBet itself always allowed).</summary>
    public static bool OnBetGrid(Machine m, long bet) =>
        bet >= m.minBet && bet <= m.maxBet && ((bet - m.minBet) % m.betStep == 0 || bet == m.maxBet);

    /// <summary>Each reel's stop, from the seed's HMAC of "requestId:reel".</summary>
    static int[] Stops(Machine m, byte[] seed, string requestId) =>
        m.reels.Select((strip, r) =>
            (int)(BitConverter.ToUInt64(HMACSHA256.HashData(seed, Encoding.UTF8.GetBytes($"{requestId}:{r}"))) % (ulong)strip.Length)).ToArray();

    /// <summary>The line's win type and its pay as a multiple of the bet (0: no win).</summary>
    public static (string WinType, long Multiple) Evaluate(Machine m, string[] line)
    {
        if (line.All(s => s == line[0]) && m.pays.TryGetValue(line[0], out var three))
            return (line[0] == "CH" ? "three_cherry" : "three_" + line[0], three);
        if (line.All(Bars.Contains)) return ("any_bar", m.pays["any_bar"]);
        var cherries = line.Count(s => s == "CH");
        if (cherries == 2) return ("two_cherry", m.pays["two_cherry"]);
        if (cherries == 1) return ("one_cherry", m.pays["one_cherry"]);
        return ("none", 0);
    }

    /// <summary>Fills in the machine's exact return: the mean pay over every combination of stops.</summary>
    static Machine Build(Machine m)
    {
        long total = 0, combos = 0;
        foreach (var a in m.reels[0])
            foreach (var b in m.reels[1])
                foreach (var c in m.reels[2])
                {
                    total += Evaluate(m, new[] { a, b, c }).Multiple;
                    combos++;
                }
        m.expectedRTP = Math.Round((double)total / combos, 4);
        return m;
    }
}
