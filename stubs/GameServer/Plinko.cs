// Stand-in for the game's server (not rebuilt): the Plinko area, over the shared WebSocket
// (Sockets.cs). Message types and fields follow src/Plinko/API/PlinkoWebSocketClient.cs (what it
// sends: plinko_start_game, plinko_drop_ball, plinko_ball_result, plinko_bonus_check,
// plinko_bonus_start, plinko_session_restore) and src/Plinko/API/PlinkoAPI.cs (what it reads);
// the board is src/Plinko/PlinkoBoardConfig.cs's (16 peg rows, 17 slots and its multipliers).
// One game a player, held in memory:
// - a paid game stakes betAmount on each of ballCount balls (the board's 50..1,000,000 a ball,
//   1..10 balls), all taken from the balance at the start;
// - each dropped ball's outcome is drawn here: one left (-1) or right (+1) step a peg row, the
//   target slot being the number of right steps, so the bounce path ends in the target slot;
// - a landed ball's report is validated against that target: the server's slot counts, its
//   multiplier pays bet x multiplier (rounded down) into the balance;
// - every paid ball that lands on the bonus-trigger multiplier (0.1, the three centre slots)
//   fills the bonus by one, up to its maximum (90; `--plinko-bonus-max N` sets another); a full
//   bonus buys a free round of five balls at the last paid stake on a board of multipliers drawn
//   from the bonus pool, and empties it;
// - a paid game left with balls not yet dropped is closed when the next one starts: balls already
//   dropped are settled at their target slot, the others' stakes are refunded.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameServer;

public static class Plinko
{
    const int Rows = 16, SlotCount = Rows + 1;
    const long MinBet = 50, MaxBet = 1_000_000;
    const int MinBalls = 1, MaxBalls = 10, BonusBalls = 5;
    const float BonusTriggerMultiplier = 0.1f;

    static readonly float[] NormalMultipliers = { 100f, 20f, 8f, 4f, 2f, 0.5f, 0.5f, 0.1f, 0.1f, 0.1f, 0.5f, 0.5f, 2f, 4f, 8f, 20f, 100f };
    static readonly float[] BonusPool = { 0.5f, 2f, 4f, 8f, 20f, 100f };
    static readonly int[] BonusWeights = { 144, 32, 14, 6, 3, 1 };

    /// <summary>Balls of the bonus trigger multiplier needed to fill the bonus (--plinko-bonus-max).</summary>
    public static int BonusMax = 90;

    sealed class Ball
    {
        public int Index, TargetSlot;
        public int[] Steps = Array.Empty<int>();
        public DateTime DroppedAt;
        public bool Validated;
        public int ReportedSlot = -1;
        public long Win;
    }

    sealed class Game
    {
        public int Id;
        public string SessionId = "";
        public long Bet;
        public int BallCount;
        public bool IsBonus;
        public float[] Multipliers = NormalMultipliers;
        public readonly Dictionary<int, Ball> Balls = new();
        public long TotalWin => Balls.Values.Where(b => b.Validated).Sum(b => b.Win);
    }

    sealed class Bonus
    {
        public int Progress, TotalClaimed;
        public DateTime? LastClaimedAt;
        public long LastBet = MinBet;
    }

    static readonly Dictionary<int, Game> Games = new();
    static readonly Dictionary<int, Bonus> Bonuses = new();
    static int nextGameId = 1;

    sealed class Outbox : List<(string Type, JsonNode? Data)>
    {
        public void Add(string type, object data) => Add((type, JsonSerializer.SerializeToNode(data, ServerState.Json)));
    }

    public static void MapPlinko(WebApplication app, ServerState state)
    {
        state.AccountDeleted += id => { Games.Remove(id); Bonuses.Remove(id); };

        Handle(state, "plinko_start_game", (a, d, o) => StartGame(a, d, o));
        Handle(state, "plinko_drop_ball", (a, d, o) => DropBall(a, d, o));
        Handle(state, "plinko_ball_result", (a, d, o) => BallResult(a, d, o));
        Handle(state, "plinko_bonus_check", (a, d, o) => { o.Add("plinko_bonus_status", BonusStatus(a)); return null; });
        Handle(state, "plinko_bonus_start", (a, d, o) => StartBonus(a, o));
        Handle(state, "plinko_session_restore", (a, d, o) => Restore(a, d, o));
    }

    /// <summary>Runs a handler under the lock with the player's account and sends what it queued;
    /// a handler returns an error text to refuse the message (sent as plinko_error).</summary>
    static void Handle(ServerState state, string type, Func<Account, JsonObject, Outbox, string?> handler)
    {
        state.WsHandlers[type] = async (session, data) =>
        {
            var outbox = new Outbox();
            string? error;
            lock (state.Sync)
                error = state.Accounts.TryGetValue(session.UserId, out var account)
                    ? handler(account, data, outbox)
                    : "Your account could not be found.";
            if (error != null) outbox.Add("plinko_error", new { message = error, action = type == "plinko_session_restore" ? "refresh_session" : null });
            foreach (var (t, d) in outbox) await session.Send(t, d);
        };
    }

    static long? Long(JsonObject d, string key) => d[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
    static Bonus BonusOf(Account a) => Bonuses.TryGetValue(a.Id, out var b) ? b : Bonuses[a.Id] = new Bonus();
    static bool IsTrigger(float multiplier) => Math.Abs(multiplier - BonusTriggerMultiplier) < 1e-4f;

    // ================= Paid game =================

    static string? StartGame(Account a, JsonObject d, Outbox o)
    {
        var bet = Long(d, "betAmount");
        var balls = Long(d, "ballCount");
        if (bet is not long betAmount || betAmount < MinBet || betAmount > MaxBet)
            return $"Bets are between {MinBet} and {MaxBet} a ball.";
        if (balls is not long ballCount || ballCount < MinBalls || ballCount > MaxBalls)
            return $"Drop between {MinBalls} and {MaxBalls} balls.";
        if (Games.TryGetValue(a.Id, out var old))
        {
            if (old.IsBonus && old.Balls.Count < old.BallCount) return "Finish your bonus round first.";
            Close(a, old);
        }
        if (betAmount * ballCount > a.Balance) return "Insufficient balance for this bet.";

        a.Balance -= betAmount * ballCount;
        BonusOf(a).LastBet = betAmount;
        var g = NewGame(betAmount, (int)ballCount, false, NormalMultipliers);
        Games[a.Id] = g;
        o.Add("plinko_game_started", new { success = true, gameId = g.Id, sessionId = g.SessionId, multipliers = g.Multipliers, balance = a.Balance, betAmount = g.Bet, ballCount = g.BallCount });
        return null;
    }

    static Game NewGame(long bet, int ballCount, bool bonus, float[] multipliers) => new()
    {
        Id = nextGameId++,
        SessionId = ServerState.RandomToken(12),
        Bet = bet,
        BallCount = ballCount,
        IsBonus = bonus,
        Multipliers = multipliers,
    };

    /// <summary>Closes a game left unfinished: dropped balls settle at their target slot, undropped paid balls are refunded.</summary>
    static void Close(Account a, Game g)
    {
        foreach (var ball in g.Balls.Values.Where(b => !b.Validated)) Settle(a, g, ball);
        if (!g.IsBonus) a.Balance += (g.BallCount - g.Balls.Count) * g.Bet;
        Games.Remove(a.Id);
    }

    // ================= Balls =================

    static string? DropBall(Account a, JsonObject d, Outbox o)
    {
        if (!Games.TryGetValue(a.Id, out var g)) return "No Plinko game in progress.";
        var index = Long(d, "ballIndex");
        if (index is not long i || i < 0 || i >= g.BallCount) return "Invalid ball.";
        if (g.Balls.ContainsKey((int)i)) return "That ball was already dropped.";
        var drop = d["dropPosition"] is JsonValue v && v.TryGetValue<double>(out var x) ? Math.Clamp(x, 0, 1) : 0.5;

        var steps = BouncePath();
        var ball = new Ball { Index = (int)i, Steps = steps, TargetSlot = TargetSlot(steps), DroppedAt = DateTime.UtcNow };
        g.Balls[ball.Index] = ball;
        o.Add("plinko_ball_outcome", new { ballIndex = ball.Index, targetSlot = ball.TargetSlot, dropPosition = drop, pathSeed = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(), bounceSequence = ball.Steps });
        return null;
    }

    /// <summary>One step a peg row: +1 (right) or -1 (left), each with even odds.</summary>
    public static int[] BouncePath()
    {
        var steps = new int[Rows];
        for (var r = 0; r < Rows; r++) steps[r] = RandomNumberGenerator.GetInt32(2) == 0 ? -1 : 1;
        return steps;
    }

    /// <summary>The slot a bounce path ends in: its number of right steps (lane 0 is slot 0 at the far left).</summary>
    public static int TargetSlot(int[] steps) => steps.Count(s => s == 1);

    static string? BallResult(Account a, JsonObject d, Outbox o)
    {
        if (!Games.TryGetValue(a.Id, out var g)) return "No Plinko game in progress.";
        var index = Long(d, "ballIndex");
        if (index is not long i || !g.Balls.TryGetValue((int)i, out var ball)) return "That ball was never dropped.";
        if (ball.Validated) return "That ball was already settled.";
        var reported = Long(d, "reportedSlot") is long r ? (int)r : -1;
        ball.ReportedSlot = reported;

        var bonus = BonusOf(a);
        var progressBefore = bonus.Progress;
        Settle(a, g, ball);
        if (bonus.Progress != progressBefore) o.Add("plinko_bonus_triggered", new { progress = bonus.Progress, maxProgress = BonusMax });

        var complete = g.Balls.Count == g.BallCount && g.Balls.Values.All(b => b.Validated);
        if (complete) Games.Remove(a.Id);
        o.Add("plinko_ball_validated", new
        {
            ballIndex = ball.Index,
            validatedSlot = ball.TargetSlot,
            reportedSlot = reported,
            multiplier = g.Multipliers[ball.TargetSlot],
            winAmount = ball.Win,
            balance = a.Balance,
            validation = new
            {
                valid = reported == ball.TargetSlot,
                slotDifference = reported < 0 ? SlotCount : Math.Abs(reported - ball.TargetSlot),
                reason = reported == ball.TargetSlot ? "match" : "slot_mismatch",
                serverSlot = ball.TargetSlot,
                clientSlot = reported,
                elapsedTime = (float)(DateTime.UtcNow - ball.DroppedAt).TotalSeconds,
            },
            gameComplete = complete,
            bonusProgress = bonus.Progress,
            bonusReady = bonus.Progress >= BonusMax,
            gameResults = complete ? Results(g) : null,
        });
        return null;
    }

    /// <summary>Pays a ball at the server's target slot and fills the bonus for a paid trigger ball.</summary>
    static void Settle(Account a, Game g, Ball ball)
    {
        var multiplier = g.Multipliers[ball.TargetSlot];
        ball.Win = (long)Math.Floor(g.Bet * (double)(decimal)multiplier);
        ball.Validated = true;
        a.Balance += ball.Win;
        var bonus = BonusOf(a);
        if (!g.IsBonus && IsTrigger(multiplier)) bonus.Progress = Math.Min(bonus.Progress + 1, BonusMax);
    }

    static object Results(Game g) => new
    {
        totalBalls = g.BallCount,
        totalWin = g.TotalWin,
        betAmount = g.Bet,
        slotResults = g.Balls.Values.GroupBy(b => b.TargetSlot).OrderBy(s => s.Key).Select(s => new
        {
            slotIndex = s.Key,
            multiplier = g.Multipliers[s.Key],
            hits = s.Count(),
            totalWin = s.Sum(b => b.Win),
        }).ToArray(),
    };

    // ================= Bonus =================

    static object BonusStatus(Account a)
    {
        var b = BonusOf(a);
        return new { progress = b.Progress, maxProgress = BonusMax, ready = b.Progress >= BonusMax, lastClaimedAt = b.LastClaimedAt?.ToString("o"), totalClaimed = b.TotalClaimed };
    }

    static string? StartBonus(Account a, Outbox o)
    {
        var b = BonusOf(a);
        if (b.Progress < BonusMax) return "The bonus is not ready yet.";
        if (Games.TryGetValue(a.Id, out var old))
        {
            if (old.Balls.Count < old.BallCount) return "Finish your game first.";
            Close(a, old);
        }
        b.Progress = 0;
        b.TotalClaimed++;
        b.LastClaimedAt = DateTime.UtcNow;
        var g = NewGame(b.LastBet, BonusBalls, true, BonusMultipliers());
        Games[a.Id] = g;
        o.Add("plinko_bonus_started", new { success = true, gameId = g.Id, sessionId = g.SessionId, multipliers = g.Multipliers, betAmount = g.Bet, ballCount = g.BallCount, isBonusRound = true });
        return null;
    }

    /// <summary>One multiplier a slot, each drawn from the bonus pool by its weight.</summary>
    static float[] BonusMultipliers()
    {
        var total = BonusWeights.Sum();
        var result = new float[SlotCount];
        for (var s = 0; s < SlotCount; s++)
        {
            var pick = RandomNumberGenerator.GetInt32(total);
            for (int j = 0, sum = 0; j < BonusPool.Length; j++)
                if (pick < (sum += BonusWeights[j])) { result[s] = BonusPool[j]; break; }
        }
        return result;
    }

    // ================= Reconnect =================

    static string? Restore(Account a, JsonObject d, Outbox o)
    {
        var sessionId = ServerState.Str(d, "sessionId");
        if (!Games.TryGetValue(a.Id, out var g) || g.SessionId != sessionId) return "That Plinko session has ended.";
        o.Add("plinko_session_restored", new
        {
            gameId = g.Id,
            sessionId = g.SessionId,
            status = "active",   // a finished game is no longer held
            betAmount = g.Bet,
            ballCount = g.BallCount,
            ballsDropped = g.Balls.Count,
            totalWin = g.TotalWin,
            isBonusRound = g.IsBonus,
            multipliers = g.Multipliers,
            drops = g.Balls.Values.Where(b => b.Validated).OrderBy(b => b.Index).Select(b => new
            {
                ballIndex = b.Index,
                reportedSlot = b.ReportedSlot,
                validatedSlot = b.TargetSlot,
                multiplier = g.Multipliers[b.TargetSlot],
                winAmount = b.Win,
            }).ToArray(),
        });
        return null;
    }
}
