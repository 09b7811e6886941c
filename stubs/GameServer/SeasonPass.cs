// Stand-in for the game's server (not rebuilt): the season pass area — GET season-pass/current (the
// season and the player's progress), GET season-pass/milestones (with the player's claims) and POST
// season-pass/claim-milestone, shaped as src/API/SeasonPassAPIClient.cs reads them. A season runs for
// one calendar month (UTC); its progress is the player's action points. Inside Track is bought through
// billing, which is not rebuilt, so no player holds it here.
using System.Globalization;
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class SeasonPass
{
    public record Reward(string Type, long Amount);
    public record Milestone(int Number, int RequiredPoints, string Track, Reward[] Rewards);

    public static readonly Milestone[] Milestones =
    {
        new(1, 100, "basic", new[] { new Reward("chips", 2500) }),
        new(2, 250, "basic", new[] { new Reward("gems", 25) }),
        new(3, 500, "inside_track", new[] { new Reward("chips", 10000), new Reward("gems", 50) }),
        new(4, 800, "basic", new[] { new Reward("chips", 5000) }),
        new(5, 1200, "basic", new[] { new Reward("gems", 60) }),
        new(6, 1700, "inside_track", new[] { new Reward("chips", 25000), new Reward("gems", 100) }),
        new(7, 2300, "basic", new[] { new Reward("chips", 10000) }),
        new(8, 3000, "basic", new[] { new Reward("gems", 120) }),
        new(9, 4000, "inside_track", new[] { new Reward("chips", 50000), new Reward("gems", 200) }),
        new(10, 5000, "basic", new[] { new Reward("chips", 25000), new Reward("gems", 250) }),
    };

    // user id -> (season id, milestone numbers claimed in it)
    static readonly Dictionary<int, (string Season, HashSet<int> Claimed)> ClaimsByUser = new();
    static readonly HashSet<int> InsideTrackHolders = new();   // filled only by a paid purchase (none here)

    public static bool HasInsideTrack(int userId) => InsideTrackHolders.Contains(userId);

    public static DateTime SeasonStart => new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    public static DateTime SeasonEnd => SeasonStart.AddMonths(1);
    public static string SeasonId => $"season_{SeasonStart:yyyy_MM}";
    public static string SeasonName => $"{SeasonStart.ToString("MMMM yyyy", CultureInfo.InvariantCulture)} Season";

    /// <summary>Claim state of one milestone for a player: "claimed", "locked" (too few points, or Inside Track
    /// needed) or "available".</summary>
    public static string ClaimState(Milestone m, int points, bool claimed, bool insideTrack) =>
        claimed ? "claimed" : points < m.RequiredPoints || m.Track == "inside_track" && !insideTrack ? "locked" : "available";

    static HashSet<int> Claimed(int userId)
    {
        if (!ClaimsByUser.TryGetValue(userId, out var c) || c.Season != SeasonId) ClaimsByUser[userId] = c = (SeasonId, new HashSet<int>());
        return c.Claimed;
    }

    public static void MapSeasonPass(WebApplication app, ServerState state)
    {
        app.MapGet("/season-pass/current", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                return Ok(new
                {
                    season = new
                    {
                        season_id = SeasonId,
                        name = SeasonName,
                        start_date = SeasonStart.ToString("o"),
                        end_date = SeasonEnd.ToString("o"),
                        total_chapters = (int)(SeasonEnd - SeasonStart).TotalDays,
                        days_remaining = (int)Math.Ceiling((SeasonEnd - DateTime.UtcNow).TotalDays),
                    },
                    user_progress = new { action_points = a.ActionPoints, has_inside_track = HasInsideTrack(a.Id) ? 1 : 0 },
                });
            }
        });

        app.MapGet("/season-pass/milestones", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var claimed = Claimed(a.Id);
                bool it = HasInsideTrack(a.Id);
                return Ok(new
                {
                    season_id = SeasonId,
                    milestones = Milestones.Select(m => new
                    {
                        milestone_number = m.Number,
                        required_points = m.RequiredPoints,
                        track_type = m.Track,
                        is_claimed = claimed.Contains(m.Number),
                        is_locked_for_user = m.Track == "inside_track" && !it,
                        rewards = m.Rewards.Select((r, i) => new { reward_type = r.Type, reward_amount = r.Amount, display_order = i }),
                    }),
                });
            }
        });

        app.MapPost("/season-pass/claim-milestone", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                int number = b["milestone_number"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
                var m = Milestones.FirstOrDefault(x => x.Number == number);
                if (m == null) return Error(404, "Milestone not found", "MILESTONE_NOT_FOUND");
                var claimed = Claimed(a.Id);
                switch (ClaimState(m, a.ActionPoints, claimed.Contains(m.Number), HasInsideTrack(a.Id)))
                {
                    case "claimed": return Error(409, "This milestone has already been claimed.", "ALREADY_CLAIMED");
                    case "locked":
                        return m.Track == "inside_track" && !HasInsideTrack(a.Id)
                            ? Error(403, "This milestone needs Inside Track.", "INSIDE_TRACK_REQUIRED")
                            : Error(400, "Not enough action points for this milestone yet.", "MILESTONE_LOCKED");
                }
                claimed.Add(m.Number);
                foreach (var r in m.Rewards) DailyTasks.Grant(a, r.Type, r.Amount);
                return Ok(new
                {
                    success = true,
                    message = "Milestone claimed",
                    rewards_claimed = m.Rewards.Select(r => new { reward_type = r.Type, amount = r.Amount }),
                    new_balance = a.Balance,
                    new_gems = a.Gems,
                    new_action_points = a.ActionPoints,
                });
            }
        });

        state.AccountDeleted += id => { ClaimsByUser.Remove(id); InsideTrackHolders.Remove(id); };
    }
}
