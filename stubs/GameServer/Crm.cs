// Stand-in for the game's server (not rebuilt): the CRM (pager) messages — GET crm/messages,
// POST crm/messages/{id}/read, /archive, /complete, /claim, /choice and POST crm/trigger-event,
// shaped as src/API/CRMAPIClient.cs and src/CRM/CRMMessage.cs, CRMChoiceData.cs, HigherLowerState.cs
// read them.
//
// Plain: the messages are the server's own content, a small list of templates below. Each player
// gets the starting ones the first time the server sees them, and event ones when the event
// happens (trigger-event) or a choice leads to them, and a friend's invite to their poker table
// (POST poker/invite, Poker.cs). Tasks count the player's stats counters from the moment they were
// accepted; choices that bet (higher/lower, monty, dice) take the stake from the balance, draw or
// roll on the server and pay the win at once, with an outcome message.
using System.Text.Json;
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Crm
{
    public sealed record Choice(int Id, string Text, string? ActionType = null, object? ActionData = null, int? NextMessageId = null,
        int? WinMessageId = null, int? LoseMessageId = null, string? Bet = null, int Amount = 0, int Position = -1, string? Guess = null);

    public sealed record Template(int Id, string Type, string Sender, string SenderTitle, string Title, string Content,
        string? RewardType = null, int RewardAmount = 0, string? TaskCounter = null, int TaskTarget = 0,
        Choice[]? Choices = null, string? Visual = null, bool HigherLower = false, string? Trigger = null, bool Start = false, string? InviterAvatar = null);

    static readonly Choice[] MontyChoices =
    {
        new(1, "Left cup (500)", "bet", Bet: "monty", Amount: 500, Position: 0, WinMessageId: 31, LoseMessageId: 32),
        new(2, "Middle cup (500)", "bet", Bet: "monty", Amount: 500, Position: 1, WinMessageId: 31, LoseMessageId: 32),
        new(3, "Right cup (500)", "bet", Bet: "monty", Amount: 500, Position: 2, WinMessageId: 31, LoseMessageId: 32),
    };

    static readonly Choice[] DiceChoices =
    {
        new(1, "Under 7 (1,000)", "bet", Bet: "under_7", Amount: 1000, WinMessageId: 41, LoseMessageId: 42),
        new(2, "Lucky 7 (1,000)", "bet", Bet: "seven", Amount: 1000, WinMessageId: 41, LoseMessageId: 42),
        new(3, "Over 7 (1,000)", "bet", Bet: "over_7", Amount: 1000, WinMessageId: 41, LoseMessageId: 42),
    };

    /// <summary>Win multiplier of a bet (stake included).</summary>
    public static int Multiplier(string bet) => bet switch { "monty" => 3, "seven" => 5, _ => 2 };

    /// <summary>The server's message templates; Start ones are given to every player.</summary>
    public static readonly Template[] Templates =
    {
        new(1, "INFO", "Vinnie", "Concierge", "Welcome to Paradise City", "Welcome! Your pager gets messages from the people of the city. Read them, take their offers, or delete them.", Start: true),
        new(2, "REWARD", "Vinnie", "Concierge", "A welcome gift", "Here are some chips to get you started.", "chips", 1000, Start: true),
        new(3, "TASK", "Rosa", "Pit Boss", "Warm up at the tables", "Play 3 hands of blackjack and I'll make it worth your while.", "chips", 2000, Stats.Counter.BlackjackHands, 3, Start: true),
        new(4, "CHOICE", "Marco", "Bartender", "What are you drinking?", "First one's on the house. What will it be?", Start: true, Choices: new Choice[]
        {
            new(1, "Whisky, neat", NextMessageId: 5),
            new(2, "Just water", NextMessageId: 6),
        }),
        new(5, "INFO", "Marco", "Bartender", "Good choice", "A whisky it is. Come back any time."),
        new(6, "INFO", "Marco", "Bartender", "Staying sharp", "Water it is. A clear head wins at the tables."),
        new(20, "CHOICE", "Lucky Lou", "Card Sharp", "Higher or lower?", "Here's my card. Will the next one be higher or lower? Ties go to the house.", Start: true, HigherLower: true, Choices: new Choice[]
        {
            new(1, "Higher (500)", "higher_lower", Amount: 500, Guess: "higher"),
            new(2, "Lower (500)", "higher_lower", Amount: 500, Guess: "lower"),
        }),
        new(30, "CHOICE", "Lucky Lou", "Card Sharp", "Find the Queen", "Three cups, one Queen. Pick right and I pay three times your stake.", Start: true, Visual: "monty", Choices: MontyChoices),
        new(31, "INFO", "Lucky Lou", "Card Sharp", "You found her!", "The Queen was yours. Your winnings are in your balance."),
        new(32, "INFO", "Lucky Lou", "Card Sharp", "Not this time", "The Queen slipped away. Try me again some time."),
        new(40, "CHOICE", "Dice Dan", "Craps Dealer", "Roll the bones", "Two dice. Under 7 or over 7 pays double, a 7 pays five times.", Start: true, Visual: "dice", Choices: DiceChoices),
        new(41, "INFO", "Dice Dan", "Craps Dealer", "Winner!", "The dice liked you. Your winnings are in your balance."),
        new(42, "INFO", "Dice Dan", "Craps Dealer", "House wins", "Not your roll. The dice will turn."),
        new(50, "CHOICE", "Vinnie", "Concierge", "Tell us what you think", "Got a minute? Answer two questions about your stay.", Start: true, Choices: new Choice[]
        {
            new(1, "Take the survey", "survey", new { survey_slug = Surveys.FeedbackSlug }),
        }),
        new(60, "REWARD", "Rosa", "Pit Boss", "Nice game", "Thanks for playing. Have a little something on the house.", "chips", 500, Trigger: "game_completed"),
    };

    /// <summary>A friend's invite to the poker cash table they sit at; its choice joins it (PagerController's join_table).</summary>
    public static Template PokerInvite(Account from, string tableId, int stakeLevel)
    {
        var name = from.DisplayName ?? "A friend";
        return new(70, "CHOICE", name, "Friend", "Join my poker table", $"{name} invites you to their poker table.",
            InviterAvatar: from.AvatarData == null ? null : JsonSerializer.Serialize(from.AvatarData), Choices: new Choice[]
            {
                new(1, "Join the table", "join_table", new { table_id = tableId, stake_level = stakeLevel, host_user_id = from.Id }),
            });
    }

    public sealed class Message
    {
        public int Id;
        public required Template T;
        public bool Read, Archived, Completed, RewardClaimed, Accepted;
        public int? ChoiceMade;
        public double TaskStart;
        public JsonObject State = new();
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    static readonly string[] Ranks = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A" };
    static readonly string[] Suits = { "hearts", "diamonds", "clubs", "spades" };

    static JsonObject Card(Random rng)
    {
        int r = rng.Next(Ranks.Length);
        string suit = Suits[rng.Next(Suits.Length)];
        return new JsonObject { ["rank"] = Ranks[r], ["suit"] = suit, ["display"] = Ranks[r] + char.ToUpperInvariant(suit[0]), ["value"] = r + 2 };
    }

    public static void MapCrm(WebApplication app, ServerState state)
    {
        var inbox = new Dictionary<int, List<Message>>();
        int nextId = 1;
        var rng = new Random();
        lock (state.Sync) state.AccountDeleted += id => inbox.Remove(id);

        Message Give(Account a, int templateId) => Send(a, Templates.First(t => t.Id == templateId));

        Message Send(Account a, Template t)
        {
            var m = new Message { Id = nextId++, T = t };
            if (t.HigherLower) m.State["higher_lower"] = new JsonObject { ["initial_card"] = Card(rng), ["status"] = "pending" };
            Inbox(a).Add(m);
            return m;
        }

        // The player's messages, with the starting ones given the first time the server sees them. Call under Sync.
        List<Message> Inbox(Account a)
        {
            if (inbox.TryGetValue(a.Id, out var list)) return list;
            inbox[a.Id] = list = new List<Message>();
            foreach (var t in Templates.Where(t => t.Start)) Give(a, t.Id);
            return list;
        }
        state.GivePagerMessage = (a, t) => Send(a, t);

        double Counter(Account a, string key) => state.StatCounters.TryGetValue(a.Id, out var c) ? c.GetValueOrDefault(key) : 0;

        int Progress(Account a, Message m) => m.T.TaskCounter == null || !m.Accepted ? 0 : (int)Math.Min(m.T.TaskTarget, Counter(a, m.T.TaskCounter) - m.TaskStart);

        void Pay(Account a, string? type, long amount)
        {
            if (type == "chips") a.Balance += amount;
            else if (type == "gems") a.Gems += amount;
            else if (type == "action_points") a.ActionPoints += (int)amount;
        }

        object Json(Account a, Message m)
        {
            var t = m.T;
            return new
            {
                id = m.Id,
                message_id = t.Id,
                title = t.Title,
                content = t.Content,
                sender_name = t.Sender,
                sender_title = t.SenderTitle,
                sender_avatar_data = JsonSerializer.Serialize(new { name = t.Sender, title = t.SenderTitle }),
                inviter_avatar_data = t.InviterAvatar,
                message_type = t.Type,
                read = m.Read,
                archived = m.Archived,
                completed = m.Completed,
                completion_count = Progress(a, m),
                completion_target = t.TaskCounter == null ? (int?)null : t.TaskTarget,
                reward_claimed = m.RewardClaimed,
                choice_data = t.Choices == null ? null : new
                {
                    visual = t.Visual,
                    choices = t.Choices.Select(c => new
                    {
                        id = c.Id, text = c.Text, action_type = c.ActionType,
                        action_data = c.ActionData ?? (c.Amount > 0 ? new { amount = c.Amount, bet_type = c.Bet, guess = c.Guess, position = c.Position >= 0 ? c.Position : (int?)null } : null),
                        next_message_id = c.NextMessageId,
                        outcome_messages = c.WinMessageId == null ? null : new[]
                        {
                            new { message_id = c.WinMessageId.Value, condition = "win", weight = 1 },
                            new { message_id = c.LoseMessageId!.Value, condition = "lose", weight = 1 },
                        },
                    }),
                },
                choice_made = m.ChoiceMade,
                reward_type = t.RewardType,
                reward_amount = t.RewardType == null ? (int?)null : t.RewardAmount,
                task_id = t.TaskCounter == null ? null : $"Play {t.TaskTarget} hands of blackjack",
                message_state = m.State.Count == 0 && !m.Accepted ? null : WithAccepted(m),
                created_at = m.CreatedAt.ToString("o"),
            };
        }

        static JsonObject WithAccepted(Message m)
        {
            var s = (JsonObject)m.State.DeepClone();
            s["accepted"] = m.Accepted;
            return s;
        }

        // Runs an action on one of the caller's messages (under Sync); null message -> 404.
        void Map(string action, Func<Account, Message, JsonObject, IResult> run) =>
            app.MapPost($"/crm/messages/{{id:int}}/{action}", async (HttpContext ctx, int id) =>
            {
                var b = await ReadBody(ctx) ?? new JsonObject();
                lock (state.Sync)
                {
                    var a = state.UserFrom(ctx);
                    if (a == null) return Unauthorized();
                    var m = Inbox(a).FirstOrDefault(x => x.Id == id && !x.Archived);
                    return m == null ? Error(404, "Message not found") : run(a, m, b);
                }
            });

        app.MapGet("/crm/messages", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                return Ok(Inbox(a).Where(m => !m.Archived).OrderByDescending(m => m.Id).Select(m => Json(a, m)).ToList());
            }
        });

        Map("read", (a, m, _) => { m.Read = true; return Ok(new { success = true }); });
        Map("archive", (a, m, _) => { m.Archived = true; return Ok(new { success = true }); });

        Map("complete", (a, m, _) =>
        {
            if (m.T.Type != "TASK") return Error(400, "This message is not a task");
            if (m.Completed) return Error(409, "Task already completed");
            if (!m.Accepted)
            {
                m.Accepted = true;
                m.TaskStart = Counter(a, m.T.TaskCounter!);
            }
            int count = Progress(a, m);
            if (count < m.T.TaskTarget)
                return Ok(new { completed = false, completion_count = count, completion_target = m.T.TaskTarget });
            m.Completed = m.RewardClaimed = true;
            Pay(a, m.T.RewardType, m.T.RewardAmount);
            return Ok(new { completed = true, completion_count = count, completion_target = m.T.TaskTarget, reward_type = m.T.RewardType, reward_amount = m.T.RewardAmount });
        });

        Map("claim", (a, m, _) =>
        {
            if (m.T.Type != "REWARD" || m.T.RewardType == null) return Error(400, "This message has no reward");
            if (m.RewardClaimed) return Error(409, "Reward already claimed");
            m.RewardClaimed = true;
            Pay(a, m.T.RewardType, m.T.RewardAmount);
            return Ok(new { reward_type = m.T.RewardType, reward_amount = m.T.RewardAmount });
        });

        Map("choice", (a, m, b) =>
        {
            var c = b["choice_id"] is JsonValue v && v.TryGetValue<int>(out var cid) ? m.T.Choices?.FirstOrDefault(x => x.Id == cid) : null;
            if (c == null) return Error(400, "Unknown choice");
            if (m.ChoiceMade.HasValue) return Error(409, "You have already made your choice");
            if (c.Amount > a.Balance) return Error(400, "Not enough chips for this bet", "INSUFFICIENT_BALANCE");
            m.ChoiceMade = c.Id;
            m.Read = true;
            m.State["choice_text"] = c.Text;
            if (c.NextMessageId is int next) Give(a, next);
            if (c.Amount == 0) return Ok(new { success = true });

            long old = a.Balance;
            a.Balance -= c.Amount;
            bool won;
            if (c.ActionType == "higher_lower")
            {
                var hl = (JsonObject)m.State["higher_lower"]!;
                var second = Card(rng);
                int first = (int)hl["initial_card"]!["value"]!, then = (int)second["value"]!;
                string comparison = then > first ? "higher" : then < first ? "lower" : "equal";
                won = comparison == c.Guess;
                int payout = won ? c.Amount * Multiplier("higher_lower") : 0;
                a.Balance += payout;
                hl["second_card"] = second; hl["guess"] = c.Guess; hl["comparison"] = comparison; hl["won"] = won;
                hl["bet_amount"] = c.Amount; hl["payout"] = payout; hl["net_result"] = payout - c.Amount; hl["new_balance"] = a.Balance; hl["status"] = "resolved";
            }
            else
            {
                JsonObject visual;
                if (c.Bet == "monty")
                {
                    int queen = rng.Next(3);
                    won = queen == c.Position;
                    visual = new JsonObject { ["type"] = "cup", ["picked"] = c.Position + 1, ["queen"] = queen + 1 };
                }
                else
                {
                    int d1 = rng.Next(1, 7), d2 = rng.Next(1, 7), sum = d1 + d2;
                    won = c.Bet switch { "under_7" => sum < 7, "over_7" => sum > 7, _ => sum == 7 };
                    visual = new JsonObject { ["type"] = "dice_roll", ["d1"] = d1, ["d2"] = d2, ["sum"] = sum };
                }
                int win = won ? c.Amount * Multiplier(c.Bet!) : 0;
                a.Balance += win;
                var outcome = Give(a, won ? c.WinMessageId!.Value : c.LoseMessageId!.Value);
                m.State["bet"] = new JsonObject { ["amount"] = c.Amount, ["target"] = c.Bet };
                m.State["visual"] = visual;
                m.State["outcome"] = new JsonObject { ["condition"] = won ? "win" : "lose", ["outcome_message_id"] = outcome.T.Id, ["win_amount"] = win };
                if (won) outcome.State["payout"] = new JsonObject { ["bet_type"] = c.Bet, ["bet_amount"] = c.Amount, ["multiplier"] = Multiplier(c.Bet!), ["win_amount"] = win, ["old_balance"] = old, ["new_balance"] = a.Balance };
            }
            return Ok(new { success = true, new_balance = a.Balance });
        });

        app.MapPost("/crm/trigger-event", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var type = b == null ? null : Str(b, "event_type");
                if (string.IsNullOrEmpty(type)) return Error(400, "event_type is required");
                var list = Inbox(a);
                // Each event message is given once per player.
                var given = Templates.Where(t => t.Trigger == type && list.All(m => m.T.Id != t.Id)).Select(t => Give(a, t.Id)).ToList();
                return Ok(new { has_new_messages = given.Count > 0, count = given.Count });
            }
        });
    }
}
