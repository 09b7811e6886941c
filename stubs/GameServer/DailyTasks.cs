// Stand-in for the game's server (not rebuilt): the daily tasks area — GET daily-tasks (the day's
// set with the player's progress), PUT daily-tasks/progress and POST daily-tasks/collect, shaped as
// src/API/DailyTasksModels.cs and src/Managers/DailyActionManager.cs read them. Every change of
// progress is also pushed over the player's WebSockets (daily_task_progress, daily_task_level_completed,
// daily_task_completed). Game areas that count their own hands call DailyTasks.Track with the
// tracking event the client would send (e.g. "blackjack_hand") and queue the pushes it returns.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class DailyTasks
{
    public record Level(int Required, string RewardType, long RewardAmount, bool RequiresInsideTrack = false);

    /// <summary>One task of the day: either levelled (Levels) or flat (Required and a reward paid when done).</summary>
    public record TaskDef(string Id, string Name, string Description, string TrackingEvent, Level[]? Levels,
                          int Required = 0, string RewardType = "", long RewardAmount = 0);

    public const string SetName = "Daily Grind";

    public static readonly TaskDef[] Tasks =
    {
        new("play_blackjack", "Card Shark", "Play hands of Blackjack", "blackjack_hand", new[]
        {
            new Level(5, "chips", 1000), new Level(15, "action_points", 100), new Level(30, "gems", 50, RequiresInsideTrack: true),
        }),
        new("spin_roulette", "Wheel Watcher", "Spin the Roulette wheel", "roulette_spin", new[]
        {
            new Level(5, "chips", 1000), new Level(15, "action_points", 100), new Level(30, "gems", 50, RequiresInsideTrack: true),
        }),
        new("play_poker_hand", "Poker Pro", "Play hands of NL Hold'em cash games", "poker_hand", new[]
        {
            new Level(10, "chips", 2000), new Level(25, "action_points", 150), new Level(50, "gems", 80, RequiresInsideTrack: true),
        }),
        new("drop_plinko", "Ball Dropper", "Drop Plinko balls", "plinko_ball_drop", null, Required: 20, RewardType: "gems", RewardAmount: 10),
    };

    /// <summary>A player's progress on one task for one day.</summary>
    public sealed class Progress
    {
        public int Repetitions;
        public int Level = 1;          // levelled tasks: the level being played for (1-based)
        public bool RewardPending;     // levelled tasks: the current level is reached and its reward not collected
        public bool Completed;         // flat: done (reward paid); levelled: every level collected
    }

    // user id -> (UTC day, task id -> progress); a new day starts every task afresh.
    static readonly Dictionary<int, (DateOnly Day, Dictionary<string, Progress> Tasks)> ProgressByUser = new();

    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    static long ResetTime => new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeSeconds();

    /// <summary>The player's progress for today. Call under state.Sync.</summary>
    public static Dictionary<string, Progress> ProgressOf(int userId)
    {
        if (!ProgressByUser.TryGetValue(userId, out var p) || p.Day != Today)
            ProgressByUser[userId] = p = (Today, Tasks.ToDictionary(t => t.Id, _ => new Progress()));
        return p.Tasks;
    }

    /// <summary>Requirement of the task's current step (its level, or the flat count).</summary>
    public static int RequiredNow(TaskDef t, Progress p) => t.Levels == null ? t.Required : t.Levels[Math.Min(p.Level, t.Levels.Length) - 1].Required;

    /// <summary>Whether the current level needs Inside Track that the player has not got.</summary>
    public static bool LevelLocked(TaskDef t, Progress p, bool insideTrack) =>
        t.Levels != null && t.Levels[Math.Min(p.Level, t.Levels.Length) - 1].RequiresInsideTrack && !insideTrack;

    /// <summary>What one step of progress did, for the HTTP answer and the socket pushes.</summary>
    public sealed record Step(TaskDef Task, Progress P, int Required, bool Changed, bool LevelCompleted, bool NewlyCompleted);

    /// <summary>Adds progress to one task: capped at the current requirement, nothing while a reward is pending,
    /// after completion or on a level locked behind Inside Track. A flat task pays its reward when done. Call under state.Sync.</summary>
    public static Step Advance(ServerState state, Account a, TaskDef t, int increment)
    {
        var p = ProgressOf(a.Id)[t.Id];
        int required = RequiredNow(t, p);
        if (p.Completed || p.RewardPending || increment <= 0 || LevelLocked(t, p, SeasonPass.HasInsideTrack(a.Id)))
            return new Step(t, p, required, false, false, false);
        int before = p.Repetitions;
        p.Repetitions = Math.Min(p.Repetitions + increment, required);
        bool reached = p.Repetitions >= required && before < required;
        bool levelCompleted = false, newlyCompleted = false;
        if (reached && t.Levels != null) { p.RewardPending = true; levelCompleted = true; }
        else if (reached)
        {
            p.Completed = newlyCompleted = true;
            Grant(a, t.RewardType, t.RewardAmount);
        }
        return new Step(t, p, required, p.Repetitions != before, levelCompleted, newlyCompleted);
    }

    public static void Grant(Account a, string type, long amount)
    {
        switch (type)
        {
            case "chips": a.Balance += amount; break;
            case "gems": a.Gems += amount; break;
            case "action_points": a.ActionPoints += (int)amount; break;
        }
    }

    /// <summary>Progress from a game the server runs: every task tracking this event moves on. Returns what the
    /// player's sockets are to be told (a finished flat task comes as daily_task_completed, its reward already paid),
    /// for the game to queue after its own result messages: the client counts the hand itself on the result and
    /// then takes the server's count. Call under state.Sync.</summary>
    public static List<(string Type, object Data)> Track(ServerState state, int userId, string trackingEvent, int increment = 1)
    {
        var pushes = new List<(string Type, object Data)>();
        var a = state.Accounts.GetValueOrDefault(userId);
        if (a == null) return pushes;
        foreach (var t in Tasks.Where(t => t.TrackingEvent == trackingEvent))
            pushes.AddRange(Pushes(Advance(state, a, t, increment), httpAnswered: false));
        return pushes;
    }

    static IEnumerable<(string, object)> Pushes(Step s, bool httpAnswered)
    {
        if (!s.Changed) yield break;
        yield return ("daily_task_progress", new { taskId = s.Task.Id, currentRepetitions = s.P.Repetitions, requiredRepetitions = s.Required });
        if (s.LevelCompleted)
        {
            var lv = s.Task.Levels![s.P.Level - 1];
            yield return ("daily_task_level_completed", new
            {
                taskId = s.Task.Id, taskName = s.Task.Name, currentLevel = s.P.Level, rewardType = lv.RewardType, rewardAmount = lv.RewardAmount,
                currentRepetitions = s.P.Repetitions, requiredRepetitions = s.Required, rewardPending = true,
            });
        }
        // The HTTP answer of a progress call already reports (and the client credits) a finished flat task.
        if (s.NewlyCompleted && !httpAnswered)
            yield return ("daily_task_completed", new
            {
                taskId = s.Task.Id, rewardType = s.Task.RewardType, rewardAmount = s.Task.RewardAmount,
                currentRepetitions = s.P.Repetitions, requiredRepetitions = s.Required,
            });
    }

    static object TaskJson(TaskDef t) => new
    {
        name = t.Name,
        description = t.Description,
        required_repetitions = t.Levels?[0].Required ?? t.Required,
        reward_type = t.Levels?[0].RewardType ?? t.RewardType,
        reward_amount = t.Levels?[0].RewardAmount ?? t.RewardAmount,
        action = new { id = t.Id, name = t.Name, tracking_event = t.TrackingEvent },
        levels = t.Levels?.Select((l, i) => new
        {
            level = i + 1, required_repetitions = l.Required, reward_type = l.RewardType, reward_amount = l.RewardAmount,
            requires_inside_track = l.RequiresInsideTrack,
        }),
    };

    static object ProgressJson(Progress p) => new
    {
        current_repetitions = p.Repetitions, completed = p.Completed, reward_claimed = p.Completed,
        current_level = p.Level, reward_pending = p.RewardPending,
    };

    public static void MapDailyTasks(WebApplication app, ServerState state)
    {
        app.MapGet("/daily-tasks", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var progress = ProgressOf(a.Id);
                return Ok(new
                {
                    set_name = SetName,
                    reset_time = ResetTime,
                    tasks = Tasks.ToDictionary(t => t.Id, TaskJson),
                    progress = progress.ToDictionary(kv => kv.Key, kv => ProgressJson(kv.Value)),
                    user_has_inside_track = SeasonPass.HasInsideTrack(a.Id),
                });
            }
        });

        app.MapPut("/daily-tasks/progress", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            Step s;
            int userId;
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var t = Tasks.FirstOrDefault(x => x.Id == Str(b, "task_id"));
                if (t == null) return Error(404, "Task not found", "TASK_NOT_FOUND");
                int increment = b["increment"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 1;
                if (increment < 1 || increment > 1000) return Error(400, "increment must be between 1 and 1000");
                s = Advance(state, a, t, increment);
                userId = a.Id;
            }
            foreach (var (type, data) in Pushes(s, httpAnswered: true)) await state.SendToPlayer(userId, type, data);
            return Ok(new
            {
                success = true,
                task_id = s.Task.Id,
                current_repetitions = s.P.Repetitions,
                required_repetitions = s.Required,
                completed = s.P.Completed,
                reward_claimed = s.P.Completed,
                isNewlyCompleted = s.NewlyCompleted,
                reward_type = s.NewlyCompleted ? s.Task.RewardType : null,
                reward_amount = s.NewlyCompleted ? s.Task.RewardAmount : (long?)null,
                current_level = s.P.Level,
                reward_pending = s.P.RewardPending,
                level_completed = s.LevelCompleted,
                message = s.Changed ? "Progress updated" : "No progress counted",
            });
        });

        app.MapPost("/daily-tasks/collect", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var t = Tasks.FirstOrDefault(x => x.Id == Str(b, "task_id"));
                if (t == null) return Error(404, "Task not found", "TASK_NOT_FOUND");
                var p = ProgressOf(a.Id)[t.Id];
                // Answered as a collect result (not an HTTP error): DailyActionManager reads NO_PENDING_REWARD
                // from the body of a successful request and clears its pending flag.
                if (!p.RewardPending || t.Levels == null)
                    return Ok(new { success = false, task_id = t.Id, error = "NO_PENDING_REWARD", message = "There is no reward to collect for this task." });
                var lv = t.Levels[p.Level - 1];
                Grant(a, lv.RewardType, lv.RewardAmount);
                int previous = p.Level;
                p.RewardPending = false;
                if (p.Level < t.Levels.Length) p.Level++;
                else p.Completed = true;
                var next = p.Completed ? null : t.Levels[p.Level - 1];
                return Ok(new
                {
                    success = true,
                    task_id = t.Id,
                    collected_reward = new { type = lv.RewardType, amount = lv.RewardAmount },
                    new_balance = a.Balance,
                    new_gems = a.Gems,
                    new_action_points = a.ActionPoints,
                    previous_level = previous,
                    new_level = p.Level,
                    task_completed = p.Completed,
                    next_level_info = next == null ? null : new
                    {
                        level = p.Level, required_repetitions = next.Required, reward_type = next.RewardType, reward_amount = next.RewardAmount,
                        requires_inside_track = next.RequiresInsideTrack, is_locked = next.RequiresInsideTrack && !SeasonPass.HasInsideTrack(a.Id),
                    },
                    message = "Reward collected",
                });
            }
        });

        state.AccountDeleted += id => ProgressByUser.Remove(id);
    }
}
