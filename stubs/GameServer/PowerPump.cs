// Stand-in for the game's server (not rebuilt): the Power Pump area over HTTP. Paths and fields
// follow src/PowerPump/PowerPumpGameManager.cs (POST /powerpump/start, /round-begin, /stop,
// /cashout, GET /powerpump/active-game) and PowerPumpTypes.cs, RoundParams.cs, MultiplierRange.cs
// and InterruptedRefund.cs (what it reads); the round table is src/Resources/PowerPumpConfig.json's.
// One game a player, held in memory:
// - the stake (50..100,000) is taken at the start; a game runs up to five rounds, round r paying a
//   multiplier within ±10% of the r-th of 1.2, 1.5, 2, 3, 5 (the last round exactly 5);
// - round-begin starts the server's timing and draws the pump rate (3..5 a second); stop judges the
//   pump value the client reports against the target (90) and the round's margin (12%, 10%, 8%, 6%,
//   5% of it): within target ± margin the round is won, the nearer the target the higher in its
//   range it pays (bet x (multiplier - 1), rounded down, added to the unbanked winnings); outside it
//   the pump bursts, the game ends and the stake and unbanked winnings are lost;
// - between rounds the player may cash out: the stake and the winnings are paid; winning the last
//   round cashes out by itself;
// - a game still open when the player asks for the active game (the scene opened again after being
//   left) is ended and its stake refunded.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class PowerPump
{
    const long MinBet = 50, MaxBet = 100_000;
    const float Target = 90f;
    static readonly float[] RoundMultipliers = { 1.2f, 1.5f, 2f, 3f, 5f };
    static readonly float[] MarginPercents = { 12f, 10f, 8f, 6f, 5f };
    const double GoldenChance = 0.1, MinPumpRate = 3.0, MaxPumpRate = 5.0;

    sealed class Game
    {
        public string SessionId = "";
        public long Bet, Winnings;
        public int Round = 1, RoundsCompleted;
        public bool IsGolden, Pumping;
        public float PumpRate;
        public DateTime RoundBegan;
    }

    static readonly Dictionary<int, Game> Games = new();

    public static void MapPowerPump(WebApplication app, ServerState state)
    {
        state.AccountDeleted += id => Games.Remove(id);

        app.MapPost("/powerpump/start", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b["betAmount"] is not JsonValue v || !v.TryGetValue<long>(out var bet) || bet < MinBet || bet > MaxBet)
                    return Error(400, $"Bets are between {MinBet} and {MaxBet}.", "INVALID_BET");
                if (Games.ContainsKey(a.Id)) return Error(409, "A game is already in progress.", "GAME_IN_PROGRESS");
                if (bet > a.Balance) return Error(400, "Insufficient balance for this bet.", "INSUFFICIENT_BALANCE");
                a.Balance -= bet;
                var g = new Game { SessionId = "pp-" + RandomToken(9), Bet = bet, IsGolden = Golden() };
                Games[a.Id] = g;
                var p = Params(g.Round, g.IsGolden);
                return Ok(new { sessionId = g.SessionId, round = p.Round, target = p.Target, marginPercent = p.MarginPercent, marginValue = p.MarginValue, multiplierRange = p.MultiplierRange, newBalance = a.Balance, isGolden = p.IsGolden });
            }
        });

        app.MapPost("/powerpump/round-begin", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (GameOf(a, b) is not Game g) return NoGame;
                if (g.Pumping) return Error(409, "This round has already begun.", "ROUND_IN_PROGRESS");
                g.Pumping = true;
                g.RoundBegan = DateTime.UtcNow;
                g.PumpRate = (float)Math.Round(MinPumpRate + RandomNumberGenerator.GetInt32(1001) / 1000.0 * (MaxPumpRate - MinPumpRate), 3);
                return Ok(new { serverTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), pumpRate = g.PumpRate });
            }
        });

        app.MapPost("/powerpump/stop", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (GameOf(a, b) is not Game g) return NoGame;
                if (!g.Pumping) return Error(409, "Begin the round first.", "ROUND_NOT_STARTED");
                if (b["clientPumpValue"] is not JsonValue v || !v.TryGetValue<double>(out var reported) || reported < 0 || double.IsNaN(reported))
                    return Error(400, "clientPumpValue must be a number.");
                g.Pumping = false;
                var pumpValue = (float)Math.Round(reported, 2);
                var p = Params(g.Round, g.IsGolden);
                var distance = Math.Abs(pumpValue - Target);

                if (distance > p.MarginValue)
                {
                    Games.Remove(a.Id);
                    return Ok(new { win = false, pumpValue, target = Target, marginValue = p.MarginValue, lostBet = g.Bet, lostWinnings = g.Winnings, roundsCompleted = g.RoundsCompleted, newBalance = a.Balance });
                }

                var accuracy = 1f - distance / p.MarginValue;
                var multiplier = RoundMultiplier(g.Round, accuracy);
                var roundWinnings = (long)Math.Floor(g.Bet * ((decimal)multiplier - 1m));
                g.Winnings += roundWinnings;
                g.RoundsCompleted++;
                var last = g.Round >= RoundMultipliers.Length;
                long totalPayout = 0, newBalance = 0;
                RoundParams? next = null;
                if (last)
                {
                    totalPayout = g.Bet + g.Winnings;
                    a.Balance += totalPayout;
                    newBalance = a.Balance;
                    Games.Remove(a.Id);
                }
                else
                {
                    g.Round++;
                    g.IsGolden = Golden();
                    next = Params(g.Round, g.IsGolden);
                }
                var won = JsonSerializer.SerializeToNode(new
                {
                    win = true, pumpValue, target = Target, marginValue = p.MarginValue,
                    accuracyRatio = (float)Math.Round(accuracy, 4),
                    roundWinnings, cumulativeWinnings = g.Winnings, roundMultiplier = multiplier,
                    multiplierRange = p.MultiplierRange, nextRound = next, autoCashedOut = last,
                    totalPayout, newBalance, roundsCompleted = last ? g.RoundsCompleted : 0,
                }, Json)!.AsObject();
                // The client reads the next round as a struct: after the last round it is left out, not null.
                if (last) won.Remove("nextRound");
                return Ok(won);
            }
        });

        app.MapPost("/powerpump/cashout", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (GameOf(a, b) is not Game g) return NoGame;
                if (g.Pumping) return Error(409, "Stop pumping before cashing out.", "ROUND_IN_PROGRESS");
                if (g.RoundsCompleted == 0) return Error(409, "Win a round before cashing out.", "NOTHING_TO_CASH_OUT");
                var totalPayout = g.Bet + g.Winnings;
                a.Balance += totalPayout;
                Games.Remove(a.Id);
                return Ok(new { totalPayout, betAmount = g.Bet, winnings = g.Winnings, roundsCompleted = g.RoundsCompleted, newBalance = a.Balance });
            }
        });

        app.MapGet("/powerpump/active-game", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (!Games.Remove(a.Id, out var g)) return Ok(new { interruptedRefund = (object?)null });
                // The game was left open (the app closed or the scene was left mid-game): it ends and its stake comes back.
                a.Balance += g.Bet;
                return Ok(new { interruptedRefund = new { amount = g.Bet, newBalance = a.Balance } });
            }
        });
    }

    static readonly IResult NoGame = Error(404, "No Power Pump game in progress.", "NO_ACTIVE_GAME");

    static Game? GameOf(Account a, JsonObject body) =>
        Games.TryGetValue(a.Id, out var g) && g.SessionId == Str(body, "sessionId") ? g : null;

    static bool Golden() => RandomNumberGenerator.GetInt32(1000) < GoldenChance * 1000;

    public sealed record MultiplierRange(float Min, float Max);
    public sealed record RoundParams(int Round, float Target, float MarginPercent, float MarginValue, MultiplierRange MultiplierRange, bool IsGolden);

    /// <summary>The round's target, margin and multiplier range; the final round has no range (it pays its exact multiplier).</summary>
    public static RoundParams Params(int round, bool golden)
    {
        var i = Math.Clamp(round - 1, 0, RoundMultipliers.Length - 1);
        var m = RoundMultipliers[i];
        var range = round >= RoundMultipliers.Length ? new MultiplierRange(0, 0)
            : new MultiplierRange((float)Math.Round(m * 0.9, 2), (float)Math.Round(m * 1.1, 2));
        return new RoundParams(round, Target, MarginPercents[i], Target * MarginPercents[i] / 100f, range, golden);
    }

    /// <summary>A won round's multiplier: within its range by accuracy (1 = dead on target), the final round's exact.</summary>
    public static float RoundMultiplier(int round, float accuracy)
    {
        var p = Params(round, false);
        if (p.MultiplierRange.Max <= 0) return RoundMultipliers[^1];
        return (float)Math.Round(p.MultiplierRange.Min + (p.MultiplierRange.Max - p.MultiplierRange.Min) * Math.Clamp(accuracy, 0f, 1f), 2);
    }
}
