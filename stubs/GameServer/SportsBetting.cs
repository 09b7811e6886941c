// Stand-in for the game's server (not rebuilt): the sports betting area over HTTP. Paths and fields
// follow src/API/SportsBettingAPIClient.cs (GET /sports-betting/events, POST /sports-betting/bets,
// GET /sports-betting/bets?status=&page=). Held in memory:
// - a round of football fixtures between the stand-in's clubs, kicking off every six hours from the
//   server's start (--sports-hour-seconds N makes those hours last N seconds); each club has a rating,
//   and a fixture's three money-line odds (home, draw, away) are 1 / (probability x 1.05) from the two
//   ratings with a home advantage, to two decimals;
// - stake limits (100..5,000 chips, and a payout of at most 20,000); a straight bet on a fixture
//   not yet started takes its stake from the balance and pays stake x odds, rounded down, if it
//   wins; a match is over two hours after kick-off: its score is drawn with the chances its odds
//   were made from and its bets are settled, a won bet's payout added to the balance;
// - each player's bets, newest first, 20 a page.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class SportsBetting
{
    public const long MinStake = 100, MaxStake = 5_000, MaxPayout = 20_000;
    const decimal Overround = 1.05m;
    const int PageSize = 20;

    /// <summary>An hour of the fixtures' calendar; a real hour unless --sports-hour-seconds shortens it.</summary>
    public static TimeSpan Hour = TimeSpan.FromHours(1);

    static readonly (string Name, double Rating)[] Clubs =
    {
        ("Harbour Rovers", 1.9), ("Dockside United", 1.4), ("Velvet Athletic", 1.1), ("Corner City", 1.6),
        ("Dice Town Wanderers", 0.9), ("Lantern Park", 1.2), ("Old Quay", 0.8), ("Casino Albion", 1.5),
    };

    public sealed record Selection(string code, string label, decimal odds_decimal);
    public sealed record Event(long event_id, string sport_key, string sport_title, string home_team, string away_team, DateTime commence_time, Selection[] selections);

    sealed class Bet
    {
        public long BetId;
        public int UserId;
        public required Event Event;
        public required Selection Selection;
        public long Stake, PotentialPayout;
        public string Status = "pending";
        public DateTime PlacedAt;
        public long? Payout;
        public DateTime? SettledAt;
    }

    static List<Event> Events = new();
    static readonly List<Bet> Bets = new();
    static readonly Dictionary<long, (int Home, int Away)> Scores = new();   // event id -> final score
    static long nextBetId = 1;

    public static void MapSportsBetting(WebApplication app, ServerState state)
    {
        state.AccountDeleted += id => Bets.RemoveAll(b => b.UserId == id);
        Events = Fixtures(DateTime.UtcNow);

        // Plays every match that is over and settles its bets. Call under Sync.
        void Settle()
        {
            foreach (var e in Events.Where(e => e.commence_time + 2 * Hour <= DateTime.UtcNow && !Scores.ContainsKey(e.event_id)))
                Scores[e.event_id] = Play(e);
            foreach (var bet in Bets.Where(x => x.Status == "pending" && Scores.ContainsKey(x.Event.event_id)))
            {
                var (home, away) = Scores[bet.Event.event_id];
                bet.Status = bet.Selection.code == (home > away ? "home" : home < away ? "away" : "draw") ? "won" : "lost";
                bet.Payout = bet.Status == "won" ? bet.PotentialPayout : 0;
                bet.SettledAt = DateTime.UtcNow;
                if (state.Accounts.TryGetValue(bet.UserId, out var a)) a.Balance += bet.Payout.Value;
            }
        }
        var every = Hour < TimeSpan.FromSeconds(10) ? Hour : TimeSpan.FromSeconds(10);
        var timer = new Timer(_ => { lock (state.Sync) Settle(); }, null, every, every);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());

        app.MapGet("/sports-betting/events", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                var open = Events.Where(e => e.commence_time > DateTime.UtcNow).OrderBy(e => e.commence_time).ToArray();
                return Ok(new { success = true, limits = new { min_stake = MinStake, max_stake = MaxStake, max_payout = MaxPayout }, events = open });
            }
        });

        app.MapPost("/sports-betting/bets", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var id = b["event_id"] is JsonValue ev && ev.TryGetValue<long>(out var e) ? e : -1;
                var evt = Events.FirstOrDefault(x => x.event_id == id);
                if (evt == null) return Error(404, "That event does not exist.", "EVENT_NOT_FOUND");
                if (evt.commence_time <= DateTime.UtcNow) return Error(409, "This event has already started.", "EVENT_STARTED");
                var selection = evt.selections.FirstOrDefault(s => s.code == Str(b, "selection_code"));
                if (selection == null) return Error(400, "Unknown selection.", "INVALID_SELECTION");
                if (b["stake"] is not JsonValue sv || !sv.TryGetValue<long>(out var stake) || stake < MinStake || stake > MaxStake)
                    return Error(400, $"Stake must be between {MinStake} and {MaxStake}.", "INVALID_STAKE");
                var payout = Payout(stake, selection.odds_decimal);
                if (payout > MaxPayout) return Error(400, $"Payout can't exceed {MaxPayout}.", "PAYOUT_LIMIT");
                if (stake > a.Balance) return Error(400, "Insufficient chips for this stake.", "INSUFFICIENT_BALANCE");

                a.Balance -= stake;
                var bet = new Bet { BetId = nextBetId++, UserId = a.Id, Event = evt, Selection = selection, Stake = stake, PotentialPayout = payout, PlacedAt = DateTime.UtcNow };
                Bets.Add(bet);
                return Ok(new { success = true, bet = Json(bet), new_balance = a.Balance }, 201);
            }
        });

        app.MapGet("/sports-betting/bets", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                Settle();
                var status = ctx.Request.Query["status"].ToString();
                var page = int.TryParse(ctx.Request.Query["page"], out var p) && p > 0 ? p : 1;
                var mine = Bets.Where(x => x.UserId == a.Id && (status is "" or "all" || x.Status == status
                        || status == "settled" && x.Status != "pending"))
                    .OrderByDescending(x => x.BetId).ToList();
                return Ok(new { success = true, total = mine.Count, page, bets = mine.Skip((page - 1) * PageSize).Take(PageSize).Select(Json).ToArray() });
            }
        });
    }

    /// <summary>Stake times decimal odds, rounded down to whole chips.</summary>
    public static long Payout(long stake, decimal odds) => (long)Math.Floor(stake * odds);

    static object Json(Bet b) => new
    {
        bet_id = b.BetId,
        home_team = b.Event.home_team,
        away_team = b.Event.away_team,
        commence_time = b.Event.commence_time,
        home_score = b.Status == "pending" ? (int?)null : Scores[b.Event.event_id].Home,
        away_score = b.Status == "pending" ? (int?)null : Scores[b.Event.event_id].Away,
        selection_code = b.Selection.code,
        odds_decimal = b.Selection.odds_decimal,
        stake = b.Stake,
        potential_payout = b.PotentialPayout,
        payout = b.Payout,
        status = b.Status,
        placed_at = b.PlacedAt,
        settled_at = b.SettledAt,
    };

    /// <summary>Every club plays once: club 2i at home to club 2i+1 on a rotation, kicking off six hours apart.</summary>
    static List<Event> Fixtures(DateTime now)
    {
        var start = new DateTime(now.Ticks - now.Ticks % Hour.Ticks, DateTimeKind.Utc) + 6 * Hour;
        var list = new List<Event>();
        for (var i = 0; i < Clubs.Length; i++)
        {
            var home = Clubs[i];
            var away = Clubs[(i + 3) % Clubs.Length];
            var (ph, pd, pa) = Probabilities(home.Rating, away.Rating);
            list.Add(new Event(1000 + i, "soccer_harbour_league", "Harbour League", home.Name, away.Name, start + 6 * i * Hour, new[]
            {
                new Selection("home", home.Name, Odds(ph)),
                new Selection("draw", "Draw", Odds(pd)),
                new Selection("away", away.Name, Odds(pa)),
            }));
        }
        return list;
    }

    /// <summary>Home, draw and away chances from two ratings: a home advantage of 0.3, a draw share that shrinks with the gap.</summary>
    static (double Home, double Draw, double Away) Probabilities(double home, double away)
    {
        var diff = home + 0.3 - away;
        var draw = 0.28 * Math.Exp(-Math.Abs(diff) / 2);
        var homeWin = (1 - draw) / (1 + Math.Exp(-1.5 * diff));
        return (homeWin, draw, 1 - draw - homeWin);
    }

    /// <summary>A match's score: home win, draw or away win drawn with the two ratings' chances, then the goals.</summary>
    static (int Home, int Away) Play(Event e)
    {
        double Rating(string club) => Clubs.First(c => c.Name == club).Rating;
        var (home, draw, _) = Probabilities(Rating(e.home_team), Rating(e.away_team));
        var r = Random.Shared.NextDouble();
        int goals = Random.Shared.Next(3), margin = Random.Shared.Next(1, 4);
        return r < home ? (goals + margin, goals) : r < home + draw ? (goals, goals) : (goals, goals + margin);
    }

    static decimal Odds(double probability) => Math.Round(1m / ((decimal)probability * Overround), 2);
}
