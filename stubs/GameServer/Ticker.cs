// Stand-in for the game's server (not rebuilt): the stock ticker — GET ticker/feed?scene=&userId= (the
// ribbon's messages for the signed-in player, built from what the server holds about them, with the
// personalization tokens and scroll settings) and POST ticker/impression (one count per message shown),
// shaped as src/API/TickerAPIClient.cs reads them.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Ticker
{
    // user id -> message id -> times shown
    static readonly Dictionary<int, Dictionary<string, int>> Impressions = new();

    /// <summary>The messages for one player, most important first. Call under state.Sync.</summary>
    static List<object> Messages(ServerState state, Account a, string scene)
    {
        var list = new List<(string Id, string Content, string Type, int Priority)>
        {
            ("welcome", "Welcome back to Paradise City, {playerName}!", "PersonalCTA", 1),
            ("balance", "{playerName}: {chipBalance} chips and {gemBalance} Flash in the bank", "PersonalBalance", 1),
        };
        if (a.LoginStreakDays() > 1)
            list.Add(("login_streak", "{streakCount} days in a row - keep the streak alive!", "PersonalAchievement", 2));

        var progress = DailyTasks.ProgressOf(a.Id);
        int pending = progress.Count(kv => kv.Value.RewardPending);
        if (pending > 0)
            list.Add(("daily_rewards_pending", $"{pending} Daily Action reward{(pending == 1 ? "" : "s")} waiting to be collected", "PersonalReward", 3));
        else if (progress.Values.All(p => p.Repetitions == 0 && p.Level == 1 && !p.Completed))
            list.Add(("daily_tasks_new", "Today's Daily Action tasks are live - play to earn rewards", "GlobalAnnouncement", 0));

        var next = SeasonPass.Milestones.FirstOrDefault(m => m.RequiredPoints > a.ActionPoints);
        if (next != null)
            list.Add(("season_next_milestone", $"{next.RequiredPoints - a.ActionPoints} Action Points to Season Pass milestone {next.Number}", "PersonalCTA", 1));

        var days = (int)Math.Ceiling((SeasonPass.SeasonEnd - DateTime.UtcNow).TotalDays);
        list.Add(("season_days_left", $"{SeasonPass.SeasonName}: {days} day{(days == 1 ? "" : "s")} left", "GlobalEvent", 0));
        list.Add(("players_online", $"{state.Sockets.Count(kv => kv.Value.Count > 0)} players in town right now", "GlobalNews", 0));

        return list.OrderByDescending(m => m.Priority)
            .Select(m => (object)new { id = $"{m.Id}:{scene}", content = m.Content, type = m.Type, priority = m.Priority })
            .ToList();
    }

    public static void MapTicker(WebApplication app, ServerState state)
    {
        app.MapGet("/ticker/feed", (HttpContext ctx, string? scene, int? userId) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (userId.HasValue && userId != a.Id) return Error(403, "That feed belongs to another player.", "FORBIDDEN");
                return Ok(new
                {
                    messages = Messages(state, a, string.IsNullOrEmpty(scene) ? "MainHub" : scene),
                    settings = new { scrollSpeed = 50f, pauseDuration = 2f, loopQueue = true },
                    personalization = new
                    {
                        playerName = a.Nickname ?? a.FirstName ?? a.DisplayName ?? "Player",
                        chipBalance = a.Balance,
                        gemBalance = a.Gems,
                        streakCount = a.LoginStreakDays(),
                    },
                });
            }
        });

        app.MapPost("/ticker/impression", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var id = Str(b, "messageId");
                if (string.IsNullOrEmpty(id)) return Error(400, "Missing messageId");
                if (b["userId"] is JsonValue v && v.TryGetValue<int>(out var uid) && uid != a.Id)
                    return Error(403, "Impressions are recorded for the signed-in player only.", "FORBIDDEN");
                var counts = Impressions.TryGetValue(a.Id, out var c) ? c : Impressions[a.Id] = new();
                counts[id] = counts.GetValueOrDefault(id) + 1;
                return Ok(new { success = true, messageId = id, impressions = counts[id] });
            }
        });

        state.AccountDeleted += id => Impressions.Remove(id);
    }
}
