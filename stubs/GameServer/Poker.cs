// Stand-in for the game's server (not rebuilt): the poker area — hold'em cash tables and the
// three-seat Sit-and-Go — over the shared WebSocket (message types and fields as the clients send
// and read them: src/Poker/Network/*.cs, src/Poker/Data/PokerGameData.cs, PokerModels.cs,
// src/Poker/SNG/SNG*Messages.cs, SNGDataClasses.cs), plus POST api/poker/record-sng, POST
// poker/invite and GET poker/table-available.
//
// Plain: each table runs one hand loop (an async task) — seat the player with bots that act on
// their own, post blinds, deal, betting rounds with the action timer (a timed-out player checks
// or folds), run out the board, show down (PokerHands.cs), award pots and side pots, wait for
// frontend_ready_for_next_hand, next hand. Chips move from and to the account balance. Every
// change happens under state.Sync; messages are queued there and sent after the lock is left.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Poker
{
    public static void MapPoker(WebApplication app, ServerState state)
    {
        var lobby = new PokerLobby(state);
        foreach (var (type, handler) in lobby.Handlers()) state.WsHandlers[type] = handler;
        lock (state.Sync) state.AccountDeleted += lobby.Forget;
        state.PlayerTable = id => lobby.TableOf.TryGetValue(id, out var t) && !t.Sng ? (t.Id, t.StakeLevel) : null;

        // SNGRecordingAPIClient: the client's report of a finished Sit-and-Go, checked against the result the server holds.
        app.MapPost("/api/poker/record-sng", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var id = Str(b, "tournament_id");
                if (string.IsNullOrEmpty(id) || !lobby.SngResults.TryGetValue(id, out var results)) return Error(404, "Tournament not found");
                if (!results.TryGetValue(a.Id, out var r)) return Error(403, "You did not play in this tournament");
                if (PokerLobby.Num(b, "placement") != r.Placement || PokerLobby.Num(b, "prize_won") != r.Prize)
                    return Error(400, "The result does not match the tournament's result");
                if (r.RecordId != 0) return Ok(new { success = true, message = "Already recorded", data = new { id = r.RecordId } });
                r.RecordId = ++lobby.LastRecordId;
                return Ok(new { success = true, message = "Recorded", data = new { id = r.RecordId } }, 201);
            }
        });

        // FriendsAPIClient.InviteToPokerTable: the friend gets a pager message from the player, whose choice joins the table.
        app.MapPost("/poker/invite", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var friendId = (int)PokerLobby.Num(b, "friendId");
                var tableId = Str(b, "tableId");
                if (!state.Accounts.TryGetValue(friendId, out var friend) || friendId == a.Id) return Error(404, "Player not found");
                if (tableId == null || !lobby.Tables.TryGetValue(tableId, out var table) || table.Sng) return Error(404, "Table not found", "TABLE_UNAVAILABLE");
                if (!table.Seats.Any(s => s?.UserId == a.Id)) return Error(403, "You are not seated at this table");
                state.GivePagerMessage?.Invoke(friend, Crm.PokerInvite(a, table.Id, table.StakeLevel));
                return Ok(new { success = true });
            }
        });

        // FriendsAPIClient.CheckTableAvailable: the table still runs (and, when asked, the host still sits at it).
        app.MapGet("/poker/table-available", (HttpContext ctx, string? tableId, string? hostUserId) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                var ok = tableId != null && lobby.Tables.TryGetValue(tableId, out var t) && !t.Sng && t.Seats.Any(s => s == null)
                         && (string.IsNullOrEmpty(hostUserId) || t.Seats.Any(s => s != null && !s.IsBot && s.PlayerId == hostUserId));
                return Ok(new { success = true, available = ok });
            }
        });
    }
}

public sealed class SngPlacement
{
    public int Placement, Prize, RecordId;
}

/// <summary>The tables and the WebSocket handlers. Each handler changes state under Sync and then sends.</summary>
public sealed class PokerLobby
{
    readonly ServerState state;
    public readonly Dictionary<string, PokerTable> Tables = new();
    public readonly Dictionary<int, PokerTable> TableOf = new();                                  // user -> the table they sit at
    public readonly Dictionary<string, Dictionary<int, SngPlacement>> SngResults = new();          // finished SNG -> user -> place
    public int LastRecordId;
    int nextTableId = 1;

    public PokerLobby(ServerState state) => this.state = state;

    public static long Num(JsonObject b, string key) =>
        b[key] is JsonValue v ? (v.TryGetValue<long>(out var l) ? l : v.TryGetValue<double>(out var d) ? (long)d : v.TryGetValue<string>(out var s) && long.TryParse(s, out l) ? l : 0) : 0;

    public IEnumerable<(string, Func<WsSession, JsonObject, Task>)> Handlers() => new (string, Func<WsSession, JsonObject, Task>)[]
    {
        ("join_table", JoinTable), ("leave_table", LeaveTable), ("get_table_state", GetTableState),
        ("player_action", (s, d) => AtTable(s, t => t.Act(s.UserId, Str(d, "action") ?? "", Num(d, "amount"), Str(d, "messageId")))),
        ("sit_out_toggle", (s, d) => AtTable(s, t => t.SitOut(s.UserId, d["sitOut"] is JsonValue v && v.TryGetValue<bool>(out var b) && b))),
        ("add_chips", (s, d) => AtTable(s, t => t.AddChips(s.UserId, Num(d, "amount")))),
        ("frontend_event", (s, d) => AtTable(s, t => t.FrontendEvent(s.UserId, Str(d, "eventName"), d["eventData"] as JsonObject))),
        ("sng_join", SngJoin), ("sng_leave", SngLeave), ("get_sng_state", SngState), ("sng_check_active", SngCheckActive),
    };

    /// <summary>Account deleted (called under Sync): the seat is given up without paying out.</summary>
    public void Forget(int userId)
    {
        if (TableOf.TryGetValue(userId, out var t)) t.Unseat(userId, "account_deleted", cashOut: false);
    }

    async Task AtTable(WsSession s, Action<PokerTable> change)
    {
        PokerTable? t;
        lock (state.Sync)
        {
            t = TableOf.GetValueOrDefault(s.UserId);
            if (t != null) change(t);
        }
        if (t == null) await s.Send("error", new { error = "You are not seated at a table.", errorType = "not_seated" });
        else await t.Flush();
    }

    public void Remove(PokerTable t) // under Sync
    {
        Tables.Remove(t.Id);
        foreach (var u in TableOf.Where(kv => kv.Value == t).Select(kv => kv.Key).ToList()) TableOf.Remove(u);
    }

    static string? Refusal(long buyin, long balance, (long Min, long Max) range, out string type)
    {
        type = "invalid_bet_amount";
        if (buyin < range.Min || buyin > range.Max) return $"Buy-in must be between {range.Min} and {range.Max} chips.";
        type = "insufficient_chips";
        return balance < buyin ? "Not enough chips to join this table." : null;
    }

    async Task JoinTable(WsSession s, JsonObject d)
    {
        int stake = (int)Num(d, "stakeLevel");
        long buyin = Num(d, "buyinAmount");
        var requested = Str(d, "requestedTableId");
        PokerTable? table = null;
        string? error = null, errorType = null;
        lock (state.Sync)
        {
            var a = state.Accounts.GetValueOrDefault(s.UserId);
            if (a == null) (error, errorType) = ("Authentication required", "authentication_error");
            else if (TableOf.ContainsKey(a.Id)) (error, errorType) = ("You are already seated at a table.", "already_seated");
            else if (!string.IsNullOrEmpty(requested))
            {
                if (!Tables.TryGetValue(requested, out table) || table.Sng) (error, errorType, table) = ("This table is no longer available.", "table_unavailable", null);
                else if (table.Seats.All(x => x != null)) (error, errorType, table) = ("This table is full.", "table_full", null);
                else stake = table.StakeLevel;
            }
            else if (!PokerTable.CashStakes.ContainsKey(stake)) (error, errorType) = ("Unknown stake level.", "invalid_action");
            if (error == null)
            {
                error = Refusal(buyin, a!.Balance, PokerTable.BuyinRange(stake), out var type);
                errorType = type;
            }
            if (error == null)
            {
                if (table == null)
                {
                    table = new PokerTable(state, this, $"poker_{nextTableId++}", sng: false, stake);
                    Tables[table.Id] = table;
                    table.AddBots(3, PokerTable.CashStakes[stake].Buyin);
                }
                a!.Balance -= buyin;
                table.SeatHuman(a, Str(d, "playerName"), Avatar(d), buyin);
                TableOf[a.Id] = table;
            }
        }
        if (error != null) await s.Send("error", new { error, errorType });
        else await table!.Flush();
    }

    static Dictionary<string, string>? Avatar(JsonObject d) =>
        d["avatarData"] is JsonObject o ? o.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => kv.Value!.ToString()) : null;

    async Task LeaveTable(WsSession s, JsonObject d)
    {
        PokerTable? t;
        lock (state.Sync)
        {
            t = TableOf.GetValueOrDefault(s.UserId);
            if (t != null && !t.Sng) t.Unseat(s.UserId, Str(d, "reason") ?? "left", cashOut: true);
        }
        if (t == null) await s.Send("table_left", new { tableId = (string?)null, chipsCashedOut = 0, newBalance = 0, reason = "not_seated" });
        else if (t.Sng) await s.Send("error", new { error = "Use sng_leave to leave a tournament.", errorType = "invalid_action" });
        else await t.Flush();
    }

    async Task GetTableState(WsSession s, JsonObject d)
    {
        object? data;
        lock (state.Sync) data = TableOf.GetValueOrDefault(s.UserId)?.StateJson(s.UserId, "state_sync");
        if (data == null) await s.Send("error", new { error = "You are not seated at a table.", errorType = "not_seated" });
        else await s.Send("table_state", data);
    }

    static readonly int[] SngFees = { 1000, 10000, 100000 };

    async Task SngJoin(WsSession s, JsonObject d)
    {
        var fee = (int)Num(d, "entryFee");
        PokerTable? table = null;
        object? reconnected = null, tableState = null;
        string? error = null, errorType = null;
        lock (state.Sync)
        {
            var a = state.Accounts.GetValueOrDefault(s.UserId);
            var current = TableOf.GetValueOrDefault(s.UserId);
            if (a == null) (error, errorType) = ("Authentication required", "authentication_error");
            else if (current != null && current.Sng) { reconnected = current.SngReconnected(a.Id); tableState = current.StateJson(a.Id, "reconnected"); }
            else if (current != null) (error, errorType) = ("You are seated at a cash table.", "ALREADY_IN_SNG");
            else if (!SngFees.Contains(fee)) (error, errorType) = ("Unknown entry fee.", "INVALID_ENTRY_FEE");
            else if (a.Balance < fee) (error, errorType) = ("Not enough chips for this tournament.", "INSUFFICIENT_CHIPS");
            else
            {
                a.Balance -= fee;
                table = new PokerTable(state, this, $"sng_{nextTableId++}", sng: true, 0) { EntryFee = fee };
                Tables[table.Id] = table;
                SngResults[table.Id] = new();
                table.SeatHuman(a, Str(d, "playerName"), Avatar(d), PokerTable.SngStartingStack);
                table.BalanceUpdated(a, a.Balance + fee, "sng_entry_fee");
                TableOf[a.Id] = table;
            }
        }
        if (error != null) await s.Send("error", new { error, errorType });
        else if (reconnected != null) { await s.Send("sng_reconnected", reconnected); await s.Send("table_state", tableState); }
        else await table!.Flush();
    }

    async Task SngLeave(WsSession s, JsonObject d)
    {
        PokerTable? t;
        string? error = null;
        lock (state.Sync)
        {
            t = TableOf.GetValueOrDefault(s.UserId);
            if (t == null || !t.Sng) error = "You are not in a tournament.";
            else if (!t.SngLeave(s.UserId)) error = "The tournament has started; it can't be left now.";
        }
        if (error != null) await s.Send("error", new { error, errorType = "SNG_LEAVE_REFUSED" });
        else await t!.Flush();
    }

    async Task SngState(WsSession s, JsonObject d)
    {
        object? data, tableState;
        lock (state.Sync)
        {
            var t = TableOf.GetValueOrDefault(s.UserId);
            data = t is { Sng: true } ? t.SngReconnected(s.UserId) : null;
            tableState = t?.StateJson(s.UserId, "state_sync");
        }
        if (data == null) await s.Send("error", new { error = "You are not in a tournament.", errorType = "not_seated" });
        else { await s.Send("sng_reconnected", data); await s.Send("table_state", tableState); }
    }

    async Task SngCheckActive(WsSession s, JsonObject d)
    {
        object data;
        lock (state.Sync)
        {
            var t = TableOf.GetValueOrDefault(s.UserId);
            data = t is { Sng: true } ? new { hasActiveSNG = true, entryFee = t.EntryFee, tableId = (string?)t.Id, status = (string?)t.SngStatus } : new { hasActiveSNG = false, entryFee = 0, tableId = (string?)null, status = (string?)null };
        }
        await s.Send("sng_active_status", data);
    }
}

public sealed class PokerSeat
{
    public int Index, UserId;                  // UserId 0 for bots
    public string PlayerId = "", Name = "";
    public bool IsBot;
    public long Chips;
    public Dictionary<string, string>? Avatar;
    public string? PlayStyle, SkillLevel;
    public int CharacterId;

    public List<PokerCard> Cards = new();
    public long Bet, Contributed, PendingChips;
    public bool InHand, Folded, AllIn, Acted, Shown, SittingOut, Eliminated, Voluntary;
    public string? LastAction;
    public DateTime? OfflineSince, BustDeadline;
    public long ChipsAtHandStart;

    public bool Live => InHand && !Folded;
    public bool CanAct => Live && !AllIn;
}

public sealed class PokerTable
{
    /// <summary>Cash stakes by the client's stake level (PokerSceneController.GetBuyinForStakeLevel): blinds and the usual buy-in (100 big blinds).</summary>
    public static readonly Dictionary<int, (long Sb, long Bb, long Buyin)> CashStakes = new()
    {
        [1] = (5, 10, 1000), [2] = (25, 50, 5000), [3] = (50, 100, 10000), [4] = (250, 500, 50000), [5] = (500, 1000, 100000),
    };
    public static (long Min, long Max) BuyinRange(int stake) => (CashStakes[stake].Bb * 20, CashStakes[stake].Bb * 200);

    /// <summary>Sit-and-Go: three seats, this stack each, blinds rising every level.</summary>
    public const int SngStartingStack = 500;
    public static readonly TimeSpan SngLevelLength = TimeSpan.FromMinutes(2);
    public static readonly (long Sb, long Bb)[] SngBlinds = { (10, 20), (15, 30), (25, 50), (40, 80), (60, 120), (100, 200), (150, 300), (250, 500) };
    static readonly (int Multiplier, int Weight)[] Jackpots = { (2, 75), (3, 15), (5, 6), (10, 3), (100, 9), (1000, 1) }; // weights out of 109

    // Bots: keys as in src/Resources/BotProfileSO.json.
    static readonly (int Id, string Name)[] BotCharacters = { (1, "Dusty"), (2, "Marge"), (3, "Slick"), (4, "Doc") };
    static readonly string[] PlayStyles = { "tight_aggressive", "loose_aggressive", "tight_passive", "loose_passive" };
    static readonly string[] SkillLevels = { "beginner", "intermediate", "advanced", "expert" };

    public static readonly TimeSpan ActionTime = TimeSpan.FromSeconds(15), ReadyWait = TimeSpan.FromSeconds(10),
        ShowOrMuckTime = TimeSpan.FromSeconds(5), BustTime = TimeSpan.FromSeconds(30), OfflineGrace = TimeSpan.FromSeconds(30);

    readonly ServerState state;
    readonly PokerLobby lobby;
    /// <summary>Set by --poker-seed: every table deals and plays its bots from this seed, so a hand can be replayed.</summary>
    public static int? Seed;

    readonly Random rng = Seed is int seed ? new Random(seed) : new();
    readonly List<(int User, string Type, object Data)> outbox = new();
    readonly SemaphoreSlim sending = new(1, 1);

    public readonly string Id;
    public readonly bool Sng;
    public readonly int StakeLevel;
    public readonly PokerSeat?[] Seats;
    public int EntryFee, Multiplier, BlindLevel;
    public string SngStatus = "waiting";
    long sb, bb;
    DateTime levelEnds;
    readonly List<(PokerSeat Seat, int Place)> sngPlaces = new();
    readonly List<PokerSeat> departed = new();                          // left during the hand; their chips stay in the pot

    int handNumber, dealer = -1, actionOn = -1;
    string phase = "waiting";
    List<PokerCard> deck = new(), board = new();
    long currentBet, lastRaise, pot;
    bool running, closed;

    // What the hand loop waits for: the acting seat's answer, the show-or-muck answer, the ready signals.
    int waitingFor = -1;
    (string Action, long Amount, string? MessageId)? answer;
    readonly HashSet<int> notReady = new();
    readonly HashSet<int> readyEarly = new();                           // signalled ready for this hand before the wait began
    TaskCompletionSource wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PokerTable(ServerState state, PokerLobby lobby, string id, bool sng, int stake)
    {
        this.state = state; this.lobby = lobby; Id = id; Sng = sng; StakeLevel = stake;
        Seats = new PokerSeat?[sng ? 3 : 5];
        (sb, bb) = sng ? SngBlinds[0] : (CashStakes[stake].Sb, CashStakes[stake].Bb);
    }

    IEnumerable<PokerSeat> Occupied => Seats.OfType<PokerSeat>();
    IEnumerable<PokerSeat> InPot => Occupied.Concat(departed);          // who put chips in this hand, leavers included
    IEnumerable<PokerSeat> Humans => Occupied.Where(s => !s.IsBot);
    PokerSeat? SeatOf(int userId) => Occupied.FirstOrDefault(s => !s.IsBot && s.UserId == userId);

    // ---------------- Messages ----------------

    void To(int userId, string type, object data) => outbox.Add((userId, type, data));
    void All(string type, object data) { foreach (var h in Humans) To(h.UserId, type, data); }
    void AllBut(int userId, string type, object data) { foreach (var h in Humans) if (h.UserId != userId) To(h.UserId, type, data); }

    /// <summary>Sends what was queued, in order (call outside Sync).</summary>
    public async Task Flush()
    {
        await sending.WaitAsync();
        try
        {
            List<(int User, string Type, object Data)> batch;
            lock (state.Sync) { batch = outbox.ToList(); outbox.Clear(); }
            foreach (var (user, type, data) in batch) await state.SendToPlayer(user, type, data);
        }
        finally { sending.Release(); }
    }

    object Config => new
    {
        maxPlayers = Seats.Length, minPlayers = 2, stakeLevel = StakeLevel, smallBlind = sb, bigBlind = bb,
        minBuyin = Sng ? (long?)null : BuyinRange(StakeLevel).Min, maxBuyin = Sng ? (long?)null : BuyinRange(StakeLevel).Max,
        actionTimeLimit = (int)ActionTime.TotalMilliseconds,
    };

    IEnumerable<object> CardsFor(PokerSeat s, int viewer) =>
        s.Cards.Count == 0 ? Array.Empty<object>()
        : (!s.IsBot && s.UserId == viewer) || s.Shown ? s.Cards.Select(c => c.Json)
        : s.Cards.Select(_ => (object)new { rank = "back", suit = "", hidden = true });

    object SeatJson(int i, int viewer)
    {
        var s = Seats[i];
        if (s == null) return new { seatIndex = i, id = (string?)null, name = (string?)null, chips = 0 };
        return new
        {
            seatIndex = i, id = s.PlayerId, name = s.Name, playerId = s.PlayerId, playerName = s.Name, chips = s.Chips, bet = s.Bet,
            folded = s.Folded, allIn = s.AllIn, isBot = s.IsBot, sittingOut = s.SittingOut, isEliminated = s.Eliminated,
            last_action = s.LastAction, cards = CardsFor(s, viewer), avatarData = s.Avatar,
            playStyle = s.PlayStyle, skillLevel = s.SkillLevel, characterId = s.CharacterId,
        };
    }

    object[] SeatsJson(int viewer) => Enumerable.Range(0, Seats.Length).Select(i => SeatJson(i, viewer)).ToArray();

    public object StateJson(int viewer, string reason) => new
    {
        tableId = Id, config = Config, gamePhase = phase, activeHand = phase != "waiting" && phase != "hand_complete",
        handNumber, dealerPosition = Math.Max(dealer, 0), actionOn = actionOn, currentBet, currentPot = pot + Occupied.Sum(s => s.Bet),
        lastRaiseAmount = lastRaise, communityCards = board.Select(c => c.Json), seats = SeatsJson(viewer), isAllInShowdown = false,
        sidePots = Pots().Select(p => new { amount = p.Amount, betLevel = p.Level, eligiblePlayerIds = p.Eligible.Select(s => s.PlayerId) }),
        playerHandStrength = SeatOf(viewer) is { Cards.Count: 2 } me ? Strength(me) : null,
        reason,
    };

    void AllState(string reason) { foreach (var h in Humans) To(h.UserId, "table_state", StateJson(h.UserId, reason)); }

    object Strength(PokerSeat s)
    {
        var v = PokerHands.Evaluate(s.Cards.Concat(board));
        return new { rank = v.Category, description = v.Description, values = v.Values };
    }

    // ---------------- Seating ----------------

    int FreeSeat() => Array.FindIndex(Seats, s => s == null);

    public void AddBots(int count, long stack)
    {
        for (int n = 0; n < count && FreeSeat() is >= 0 and var i; n++)
        {
            var used = Occupied.Where(s => s.IsBot).Select(s => s.CharacterId).ToHashSet();
            var ch = BotCharacters.Where(c => !used.Contains(c.Id)).DefaultIfEmpty(BotCharacters[rng.Next(BotCharacters.Length)]).First();
            var bot = new PokerSeat
            {
                Index = i, IsBot = true, PlayerId = $"bot_{Id}_{i}_{rng.Next(1000, 9999)}", Name = ch.Name, CharacterId = ch.Id,
                Chips = stack, PlayStyle = PlayStyles[rng.Next(PlayStyles.Length)], SkillLevel = SkillLevels[rng.Next(SkillLevels.Length)],
            };
            Seats[i] = bot;
            if (!Sng) AllBut(0, "player_joined", Joined(bot));
        }
    }

    static object Joined(PokerSeat s) => new { playerId = s.PlayerId, playerName = s.Name, seatIndex = s.Index, chips = s.Chips, isBot = s.IsBot, avatarData = s.Avatar };

    public void SeatHuman(Account a, string? name, Dictionary<string, string>? avatar, long chips)
    {
        int i = FreeSeat();
        var seat = new PokerSeat
        {
            Index = i, UserId = a.Id, PlayerId = a.Id.ToString(), Chips = chips, Avatar = avatar ?? a.AvatarData,
            Name = string.IsNullOrWhiteSpace(name) ? a.DisplayName ?? "Player" : name!.Trim(),
        };
        Seats[i] = seat;
        if (Sng)
        {
            To(a.Id, "sng_joined", new
            {
                tableId = Id, seatIndex = i, entryFee = EntryFee, playersSeated = Occupied.Count(), playersRequired = Seats.Length,
                status = SngStatus, seats = SeatsJson(a.Id), waitTimeRemainingMs = 2000,
            });
        }
        else
        {
            To(a.Id, "table_joined", new { tableId = Id, seatIndex = i, balanceAfter = a.Balance, tableState = StateJson(a.Id, "joined") });
            AllBut(a.Id, "player_joined", Joined(seat));
        }
        if (!running) { running = true; _ = Task.Run(Loop); }
    }

    /// <summary>Takes a human off the table (leave, bust or disconnect timeout, account deleted); the table chips go back to the balance.</summary>
    public void Unseat(int userId, string reason, bool cashOut)
    {
        var s = SeatOf(userId);
        if (s == null) return;
        if (s.Live && phase != "hand_complete")
        {
            s.Folded = true; s.LastAction = "fold";
            All("player_action", ActionJson(s, "fold", 0, null, auto: true));
        }
        if (s.Contributed > 0 && phase != "hand_complete") { pot += s.Bet; s.Bet = 0; departed.Add(s); }
        long chips = s.Chips + s.PendingChips;
        var a = state.Accounts.GetValueOrDefault(userId);
        if (a != null && cashOut) a.Balance += chips;
        To(userId, "table_left", new { tableId = Id, chipsCashedOut = cashOut ? chips : 0, newBalance = a?.Balance ?? 0, reason });
        if (reason is "bust_timeout" or "disconnected") To(userId, "player_unseated", new { playerId = s.PlayerId, seatIndex = s.Index, reason, playerName = s.Name });
        Seats[s.Index] = null;
        lobby.TableOf.Remove(userId);
        All("player_left", new { playerId = s.PlayerId, seatIndex = s.Index, reason });
        if (s.Index == waitingFor) Wake();
        notReady.Remove(userId);
        if (!Humans.Any()) Close();
    }

    void Close()
    {
        closed = true;
        lobby.Remove(this);
        Wake();
    }

    void Wake() => wake.TrySetResult();

    /// <summary>Waits (outside Sync) until woken or the time is up.</summary>
    async Task Sleep(TimeSpan t)
    {
        Task w;
        lock (state.Sync) w = wake.Task;
        await Task.WhenAny(w, Task.Delay(t > TimeSpan.Zero ? t : TimeSpan.Zero));
        lock (state.Sync) if (wake.Task.IsCompleted) wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // ---------------- Player requests (under Sync) ----------------

    public void Act(int userId, string action, long amount, string? messageId)
    {
        var s = SeatOf(userId);
        if (s == null) return;
        if (s.Index != waitingFor)
        {
            To(userId, "error", new { error = "It is not your turn.", errorType = "not_your_turn" });
            return;
        }
        answer = (action.ToLowerInvariant(), amount, messageId);
        Wake();
    }

    public void SitOut(int userId, bool sitOut)
    {
        var s = SeatOf(userId);
        if (s == null || s.SittingOut == sitOut) { if (s != null) To(userId, "sit_out_success", new { seatIndex = s.Index, sittingOut = sitOut }); return; }
        if (!sitOut && s.Chips <= 0)
        {
            To(userId, "error", new { error = "Add chips before sitting back in.", errorType = "insufficient_chips" });
            return;
        }
        s.SittingOut = sitOut;
        To(userId, "sit_out_success", new { seatIndex = s.Index, sittingOut = sitOut });
        All("player_sit_out_changed", new { playerId = s.PlayerId, seatIndex = s.Index, sittingOut = sitOut, playerName = s.Name, activePlayerCount = Occupied.Count(x => !x.SittingOut) });
        if (sitOut && s.Index == waitingFor) Wake();
    }

    public void AddChips(int userId, long amount)
    {
        var s = SeatOf(userId);
        var a = state.Accounts.GetValueOrDefault(userId);
        if (s == null || a == null) return;
        if (Sng) { To(userId, "error", new { error = "Chips can't be added in a tournament.", errorType = "invalid_action" }); return; }
        var max = BuyinRange(StakeLevel).Max;
        if (amount <= 0 || s.Chips + s.PendingChips + amount > max)
        {
            To(userId, "error", new { error = $"You can have at most {max} chips at this table.", errorType = "invalid_bet_amount" });
            return;
        }
        if (a.Balance < amount) { To(userId, "error", new { error = "Not enough chips in your balance.", errorType = "insufficient_chips" }); return; }
        long before = a.Balance;
        a.Balance -= amount;
        var tx = RandomToken(9);
        if (s.Live && phase != "hand_complete")
        {
            s.PendingChips += amount;
            To(userId, "add_chips_queued", new
            {
                userId = s.PlayerId, amount, currentChips = s.Chips, totalPending = s.PendingChips, balanceBefore = before, balanceAfter = a.Balance,
                transactionId = tx, message = "Chips will be added when this hand ends.",
            });
        }
        else
        {
            long old = s.Chips;
            s.Chips += amount;
            To(userId, "add_chips_success", new { userId = s.PlayerId, amount, oldChips = old, newChips = s.Chips, balanceBefore = before, balanceAfter = a.Balance, transactionId = tx });
        }
        if (s.BustDeadline != null)
        {
            s.BustDeadline = null;
            To(userId, "bust_timer_cleared", new { playerId = s.PlayerId, seatIndex = s.Index, reason = s.PendingChips > 0 ? "chips_queued" : "chips_added" });
        }
    }

    public void FrontendEvent(int userId, string? name, JsonObject? data)
    {
        if (name != "frontend_ready_for_next_hand") return;
        if (data != null && PokerLobby.Num(data, "handNumber") != handNumber) return;
        readyEarly.Add(userId);
        if (notReady.Remove(userId) && notReady.Count == 0) Wake();
    }

    // ---------------- Sit-and-Go lobby (under Sync) ----------------

    public object SngReconnected(int userId) => new
    {
        tableId = Id, message = "Rejoined your tournament", seatIndex = SeatOf(userId)?.Index ?? -1, entryFee = EntryFee,
        jackpotMultiplier = Multiplier, prizePool = EntryFee * Multiplier, startingStack = SngStartingStack,
        blindSchedule = SngBlinds.Select((b, i) => new { level = i + 1, smallBlind = b.Sb, bigBlind = b.Bb, isCurrent = i + 1 == BlindLevel, isPast = i + 1 < BlindLevel }),
        status = SngStatus, activePlayerCount = Occupied.Count(s => !s.Eliminated), handCount = handNumber,
    };

    public bool SngLeave(int userId)
    {
        if (SngStatus != "waiting") return false;
        var s = SeatOf(userId)!;
        var a = state.Accounts.GetValueOrDefault(userId);
        if (a != null) { a.Balance += EntryFee; BalanceUpdated(a, a.Balance - EntryFee, "sng_refund"); }
        To(userId, "sng_left", new { tableId = Id, refunded = EntryFee });
        lobby.SngResults.Remove(Id);
        Seats[s.Index] = null;
        lobby.TableOf.Remove(userId);
        Close();
        return true;
    }

    /// <summary>Fills the seats with bots (one by one, as players arriving), draws the jackpot and starts the tournament.</summary>
    async Task StartSng()
    {
        while (true)
        {
            await Sleep(TimeSpan.FromMilliseconds(700));
            lock (state.Sync)
            {
                if (closed) return;
                if (FreeSeat() < 0) break;
                AddBots(1, SngStartingStack);
                var bot = Occupied.Last(s => s.IsBot);
                All("sng_player_joined", new { seatIndex = bot.Index, playerId = bot.PlayerId, playerName = bot.Name, avatarData = bot.Avatar, playersSeated = Occupied.Count(), playersRequired = Seats.Length });
            }
            await Flush();
        }
        lock (state.Sync)
        {
            int roll = rng.Next(Jackpots.Sum(j => j.Weight));
            Multiplier = Jackpots.First(j => (roll -= j.Weight) < 0).Multiplier;
            SngStatus = "playing";
            BlindLevel = 1;
            levelEnds = DateTime.UtcNow + SngLevelLength;
            foreach (var h in Humans) state.AddStat(h.UserId, Stats.Counter.SngPlayed, 1);
            foreach (var h in Humans)
                To(h.UserId, "sng_starting", new
                {
                    tableId = Id, entryFee = EntryFee, totalPool = EntryFee * Seats.Length, jackpotMultiplier = Multiplier, prizePool = EntryFee * Multiplier,
                    startingStack = SngStartingStack, blindSchedule = SngBlinds.Select(b => new { small = b.Sb, big = b.Bb }), seats = SeatsJson(h.UserId),
                });
            All("sng_blind_level_changed", LevelJson());
        }
        await Flush();
    }

    object LevelJson() => new
    {
        level = BlindLevel, smallBlind = sb, bigBlind = bb, nextLevelInSeconds = (int)Math.Max(0, (levelEnds - DateTime.UtcNow).TotalSeconds),
        nextLevel = BlindLevel < SngBlinds.Length ? new { small = SngBlinds[BlindLevel].Sb, big = SngBlinds[BlindLevel].Bb } : null,
    };

    // ---------------- The hand loop ----------------

    async Task Loop()
    {
        try
        {
            if (Sng) await StartSng();
            while (true)
            {
                bool play;
                lock (state.Sync)
                {
                    if (closed) return;
                    BetweenHands();
                    if (closed) return;
                    play = Occupied.Count(Eligible) >= 2;
                    if (play) StartHand();
                }
                await Flush();
                if (!play) { await Sleep(TimeSpan.FromSeconds(1)); continue; }
                await PlayHand();
                await Flush();
                await WaitReady();
            }
        }
        catch (Exception e) { Console.Error.WriteLine($"poker table {Id} stopped: {e}"); }
    }

    bool Eligible(PokerSeat s) => s.Chips > 0 && !s.SittingOut && !s.Eliminated && s.BustDeadline == null;

    /// <summary>Between hands: drop players who left their seat, timed out a bust or stayed offline; replace broke bots; SNG levels.</summary>
    void BetweenHands()
    {
        var now = DateTime.UtcNow;
        foreach (var h in Humans.ToList())
        {
            h.OfflineSince = state.IsOnline(h.UserId) ? null : h.OfflineSince ?? now;
            if (Sng) continue;
            if (h.BustDeadline < now) Unseat(h.UserId, "bust_timeout", cashOut: true);
            else if (h.OfflineSince < now - OfflineGrace) Unseat(h.UserId, "disconnected", cashOut: true);
        }
        if (closed) return;
        if (!Sng)
        {
            foreach (var b in Occupied.Where(s => s.IsBot && s.Chips <= 0).ToList())
            {
                Seats[b.Index] = null;
                All("player_left", new { playerId = b.PlayerId, seatIndex = b.Index, reason = "busted" });
            }
            while (Occupied.Count(s => s.IsBot) < 3 && FreeSeat() >= 0) AddBots(1, CashStakes[StakeLevel].Buyin);
        }
        else if (now >= levelEnds && BlindLevel < SngBlinds.Length)
        {
            BlindLevel++;
            (sb, bb) = SngBlinds[BlindLevel - 1];
            levelEnds = now + SngLevelLength;
            All("sng_blind_level_changed", LevelJson());
        }
        else if (Sng) All("sng_blind_timer", new
        {
            currentLevel = BlindLevel, smallBlind = sb, bigBlind = bb, secondsRemaining = (int)Math.Max(0, (levelEnds - now).TotalSeconds),
            nextSmallBlind = BlindLevel < SngBlinds.Length ? SngBlinds[BlindLevel].Sb : sb, nextBigBlind = BlindLevel < SngBlinds.Length ? SngBlinds[BlindLevel].Bb : bb,
        });
    }

    int Next(int from, Func<PokerSeat, bool> ok)
    {
        for (int k = 1; k <= Seats.Length; k++)
        {
            var s = Seats[(from + k + Seats.Length) % Seats.Length];
            if (s != null && ok(s)) return s.Index;
        }
        return -1;
    }

    int sbSeat, bbSeat;

    void StartHand()
    {
        handNumber++;
        readyEarly.Clear();
        foreach (var s in Occupied)
        {
            s.Cards.Clear(); s.Bet = 0; s.Contributed = 0; s.Folded = false; s.AllIn = false; s.Acted = false; s.Shown = false;
            s.LastAction = null; s.Voluntary = false; s.InHand = Eligible(s); s.ChipsAtHandStart = s.Chips;
        }
        board.Clear(); departed.Clear(); pot = 0; currentBet = 0; lastRaise = bb; actionOn = -1; phase = "preflop";
        int oldDealer = dealer;
        dealer = Next(dealer, s => s.InHand);
        bool headsUp = Occupied.Count(s => s.InHand) == 2;
        sbSeat = headsUp ? dealer : Next(dealer, s => s.InHand);
        bbSeat = Next(sbSeat, s => s.InHand);
        All("hand_starting", new
        {
            handNumber, dealerSeat = dealer, dealerPosition = dealer, smallBlindSeat = sbSeat, bigBlindSeat = bbSeat,
            seats = Occupied.Select(s => new { seatIndex = s.Index, playerId = s.PlayerId, name = s.Name, chips = s.Chips, isBot = s.IsBot }).ToList(),
        });
        All("dealer_button_moved", new { tableId = Id, oldPosition = Math.Max(oldDealer, 0), newPosition = dealer, handNumber });
        var small = Post(Seats[sbSeat]!, sb);
        var big = Post(Seats[bbSeat]!, bb);
        currentBet = bb;
        All("blinds_posted", new { smallBlind = small, bigBlind = big, potTotal = Seats[sbSeat]!.Bet + Seats[bbSeat]!.Bet });
        deck = PokerCard.ShuffledDeck(rng);
        foreach (var s in Occupied.Where(s => s.InHand)) { s.Cards.Add(Draw()); s.Cards.Add(Draw()); }
        foreach (var s in Humans.Where(s => s.InHand))
        {
            To(s.UserId, "hole_cards_dealt", new { cards = s.Cards.Select(c => c.Json), seatIndex = s.Index });
            To(s.UserId, "hand_strength_update", Strength(s));
        }
    }

    PokerCard Draw() { var c = deck[^1]; deck.RemoveAt(deck.Count - 1); return c; }

    object Post(PokerSeat s, long blind)
    {
        long paid = Pay(s, blind);
        return new { seatIndex = s.Index, amount = paid, playerId = s.PlayerId, isAllIn = s.AllIn, newChipTotal = s.Chips };
    }

    long Pay(PokerSeat s, long amount)
    {
        long paid = Math.Min(amount, s.Chips);
        s.Chips -= paid; s.Bet += paid; s.Contributed += paid;
        if (s.Chips == 0) s.AllIn = true;
        return paid;
    }

    async Task PlayHand()
    {
        string[] streets = { "preflop", "flop", "turn", "river" };
        foreach (var street in streets)
        {
            bool betting;
            lock (state.Sync)
            {
                if (street != "preflop")
                {
                    phase = street;
                    currentBet = 0; lastRaise = bb;
                    var dealt = Enumerable.Range(0, street == "flop" ? 3 : 1).Select(_ => Draw()).ToList();
                    board.AddRange(dealt);
                    All("community_cards_dealt", new { cards = dealt.Select(c => c.Json), allCommunityCards = board.Select(c => c.Json), phase, potTotal = pot });
                    foreach (var h in Humans.Where(h => h.Live)) To(h.UserId, "hand_strength_update", Strength(h));
                }
                betting = Occupied.Count(s => s.CanAct) >= 2 || Occupied.Any(s => s.CanAct && s.Bet < currentBet);
            }
            await Flush();
            if (betting && !await BettingRound()) break;
            if (!betting) await Task.Delay(600);
            lock (state.Sync) if (closed || Occupied.Count(s => s.Live) <= 1) break;
        }
        lock (state.Sync) if (!closed) Finish();
        await Flush();
        await ShowOrMuck();
    }

    /// <summary>One betting round; false when the hand was decided (one player left) or the table closed.</summary>
    async Task<bool> BettingRound()
    {
        int cursor;
        lock (state.Sync)
        {
            foreach (var s in Occupied) s.Acted = false;
            cursor = phase == "preflop" ? bbSeat : dealer;
            All("betting_round_started", new { gamePhase = phase, actionOn = Next(cursor, s => s.CanAct), currentBet, currentPot = pot });
        }
        while (true)
        {
            PokerSeat actor;
            lock (state.Sync)
            {
                if (closed || Occupied.Count(s => s.Live) <= 1) return false;
                int next = Next(cursor, s => s.CanAct && (!s.Acted || s.Bet < currentBet));
                if (next < 0 || (Occupied.Count(s => s.CanAct) == 1 && Seats[next]!.Bet >= currentBet)) break;
                actor = Seats[next]!;
                All("action_moved", new { previousSeat = actionOn, actionOn = next, currentBet, currentPot = pot + Occupied.Sum(s => s.Bet) });
                actionOn = next;
                var (toCall, minTo, maxTo, valid) = Options(actor);
                All("action_timer_started", new
                {
                    playerId = actor.PlayerId, seatIndex = actor.Index, timeLimit = (int)ActionTime.TotalMilliseconds, handNumber, gamePhase = phase,
                    currentBet, playerChips = actor.Chips, callAmount = Math.Min(toCall, actor.Chips), minRaise = minTo, maxRaise = maxTo,
                    validActions = valid, lastRaiseAmount = lastRaise,
                });
                waitingFor = actor.IsBot || actor.SittingOut ? -1 : actor.Index;
                answer = null;
            }
            await Flush();
            var (action, amount, messageId, auto) = actor.IsBot ? await BotAction(actor) : await HumanAction(actor);
            lock (state.Sync)
            {
                waitingFor = -1;
                if (Seats[actor.Index] != actor) continue;   // left the table meanwhile (folded there)
                Apply(actor, action, amount, messageId, auto);
                cursor = actor.Index;
            }
            await Flush();
        }
        lock (state.Sync)
        {
            var bets = Seats.Select(s => s?.Bet ?? 0).ToList();
            pot += bets.Sum();
            foreach (var s in Occupied) s.Bet = 0;
            actionOn = -1;
            All("betting_round_ended", new { gamePhase = phase, totalPot = pot, betsCollected = bets });
        }
        await Flush();
        return true;
    }

    (long ToCall, long MinTo, long MaxTo, List<string> Valid) Options(PokerSeat s)
    {
        long toCall = Math.Max(0, currentBet - s.Bet), maxTo = s.Chips + s.Bet;
        long minTo = Math.Min(currentBet == 0 ? bb : currentBet + lastRaise, maxTo);
        var valid = new List<string> { "fold" };
        valid.Add(toCall == 0 ? "check" : "call");
        if (s.Chips > toCall) valid.Add(currentBet == 0 ? "bet" : "raise");
        valid.Add("all_in");
        return (toCall, minTo, maxTo, valid);
    }

    async Task<(string, long, string?, bool)> HumanAction(PokerSeat s)
    {
        var deadline = DateTime.UtcNow + ActionTime;
        while (true)
        {
            lock (state.Sync)
            {
                if (answer is { } a)
                {
                    answer = null;
                    if (Valid(s, a.Action, a.Amount)) return (a.Action, a.Amount, a.MessageId, false);
                    To(s.UserId, "error", new { error = $"That action is not allowed now: {a.Action}.", errorType = "invalid_action" });
                }
                if (Seats[s.Index] != s || s.SittingOut || DateTime.UtcNow >= deadline)
                    return (currentBet > s.Bet ? "fold" : "check", 0, null, true);
            }
            await Flush();
            await Sleep(deadline - DateTime.UtcNow);
        }
    }

    bool Valid(PokerSeat s, string action, long amount) => action switch
    {
        "fold" or "all_in" => true,
        "check" => s.Bet >= currentBet,
        "call" => s.Bet < currentBet,
        "bet" or "raise" => s.Chips + s.Bet > currentBet && (amount >= Math.Min(currentBet == 0 ? bb : currentBet + lastRaise, s.Chips + s.Bet)),
        _ => false,
    };

    void Apply(PokerSeat s, string action, long amount, string? messageId, bool auto)
    {
        long reported = 0;
        switch (action)
        {
            case "fold": s.Folded = true; break;
            case "check": break;
            case "call": reported = Pay(s, currentBet - s.Bet); break;
            default: // bet, raise, all_in: amount is the total bet this round
                long to = action == "all_in" ? s.Chips + s.Bet : Math.Min(amount, s.Chips + s.Bet);
                if (to <= currentBet) { reported = Pay(s, to - s.Bet); action = s.AllIn ? "all_in" : "call"; break; }
                if (to - currentBet >= lastRaise) lastRaise = to - currentBet;
                currentBet = to;
                Pay(s, to - s.Bet);
                reported = to;
                if (action != "all_in") action = s.AllIn ? "all_in" : action;
                break;
        }
        s.Acted = true;
        s.LastAction = action;
        if (phase == "preflop" && action is "call" or "bet" or "raise" or "all_in") s.Voluntary = true;
        All("player_action", ActionJson(s, action, reported, messageId, auto));
    }

    object ActionJson(PokerSeat s, string action, long amount, string? messageId, bool auto) => new
    {
        playerId = s.PlayerId, seatIndex = s.Index, action, amount, newPotTotal = pot + Occupied.Sum(x => x.Bet), newChipTotal = s.Chips,
        currentBet, lastRaiseAmount = lastRaise, handNumber, gamePhase = phase, isAutoAction = auto, messageId,
    };

    /// <summary>Bots: a plain strength estimate, shifted by play style and blurred by skill.</summary>
    async Task<(string, long, string?, bool)> BotAction(PokerSeat s)
    {
        await Task.Delay(rng.Next(500, 1300));
        lock (state.Sync)
        {
            var (toCall, minTo, maxTo, _) = Options(s);
            double strength;
            if (board.Count == 0)
            {
                int hi = Math.Max(s.Cards[0].Rank, s.Cards[1].Rank), lo = Math.Min(s.Cards[0].Rank, s.Cards[1].Rank);
                strength = (hi + lo) / 28.0 * 0.6 + (hi == lo ? 0.35 : 0) + (s.Cards[0].Suit == s.Cards[1].Suit ? 0.05 : 0) + (hi - lo == 1 ? 0.03 : 0);
            }
            else strength = Math.Min(1, 0.15 + PokerHands.Evaluate(s.Cards.Concat(board)).Category * 0.2);
            int skill = Array.IndexOf(SkillLevels, s.SkillLevel);
            strength += (rng.NextDouble() - 0.5) * (0.4 - skill * 0.08);
            bool tight = s.PlayStyle?.StartsWith("tight") == true, aggressive = s.PlayStyle?.EndsWith("aggressive") == true;
            double callAt = tight ? 0.45 : 0.35, raiseAt = aggressive ? 0.62 : 0.75;
            long potNow = pot + Occupied.Sum(x => x.Bet);
            if (strength > raiseAt && s.Chips > toCall)
            {
                long to = Math.Clamp(Math.Max(minTo, currentBet + potNow / 2), minTo, maxTo);
                return (currentBet == 0 ? "bet" : "raise", to, null, false);
            }
            if (toCall == 0) return ("check", 0, null, false);
            if (strength > callAt || toCall <= bb && strength > callAt - 0.15) return ("call", 0, null, false);
            return ("fold", 0, null, false);
        }
    }

    // ---------------- Showdown and pots ----------------

    /// <summary>Main pot and side pots from what each player put in: each level of a live player's total starts a pot.</summary>
    List<(long Amount, long Level, List<PokerSeat> Eligible)> Pots()
    {
        var pots = new List<(long, long, List<PokerSeat>)>();
        var inHand = InPot.Where(s => s.Contributed > 0).ToList();
        long prev = 0;
        foreach (var level in inHand.Where(s => s.Live).Select(s => s.Contributed).Distinct().OrderBy(x => x))
        {
            long amount = inHand.Sum(s => Math.Min(s.Contributed, level) - Math.Min(s.Contributed, prev));
            var eligible = inHand.Where(s => s.Live && s.Contributed >= level).ToList();
            if (amount > 0) pots.Add((amount, level, eligible));
            prev = level;
        }
        // Chips of folded players above the highest live level go to the last pot.
        long rest = inHand.Sum(s => Math.Max(0, s.Contributed - prev));
        if (rest > 0 && pots.Count > 0) pots[^1] = (pots[^1].Item1 + rest, pots[^1].Item2, pots[^1].Item3);
        return pots;
    }

    PokerSeat? uncontested;

    void Finish()
    {
        pot += Occupied.Sum(s => s.Bet);
        foreach (var s in Occupied) s.Bet = 0;
        var live = Occupied.Where(s => s.Live).ToList();
        // An uncalled bet goes back to whoever made it.
        var top = InPot.Where(s => s.Contributed > 0).OrderByDescending(s => s.Contributed).ToList();
        if (top.Count > 0 && top[0].Live)
        {
            long back = top[0].Contributed - (top.Count > 1 ? top[1].Contributed : 0);
            if (back > 0)
            {
                top[0].Contributed -= back; top[0].Chips += back; pot -= back;
                All("chips_returned", new { playerId = top[0].PlayerId, seatIndex = top[0].Index, amount = back, newChipTotal = top[0].Chips, newPotTotal = pot, reason = "uncalled_bet" });
            }
        }
        phase = "showdown";
        var hands = live.ToDictionary(s => s, s => PokerHands.Evaluate(s.Cards.Concat(board)));
        var pots = Pots();
        var winners = pots.Select(p => { var best = p.Eligible.Max(s => hands[s].Score); return p.Eligible.Where(s => hands[s].Score == best).ToList(); }).ToList();
        uncontested = live.Count == 1 ? live[0] : null;
        if (uncontested == null)
        {
            foreach (var s in live) s.Shown = true;
            All("showdown_started", new { remainingSeats = live.Select(s => s.Index), potSize = pot });
            All("showdown_cards_revealed", new
            {
                tableId = Id, handNumber, communityCards = board.Select(c => c.Json), timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                playerHands = live.Select(s => new { playerId = s.PlayerId, seatIndex = s.Index, name = s.Name, holeCards = s.Cards.Select(c => c.Json), description = hands[s].Description, isWinner = winners.Any(w => w.Contains(s)) }),
            });
        }
        var won = new Dictionary<PokerSeat, long>();
        for (int p = 0; p < pots.Count; p++)
        {
            var ws = winners[p];
            long share = pots[p].Amount / ws.Count, odd = pots[p].Amount % ws.Count;
            // The odd chip goes to the first winner after the button.
            foreach (var w in ws.OrderBy(s => (s.Index - dealer - 1 + Seats.Length) % Seats.Length))
            {
                long amount = share + (odd-- > 0 ? 1 : 0);
                w.Chips += amount;
                won[w] = won.GetValueOrDefault(w) + amount;
                All("pot_awarded", new
                {
                    winnerId = w.PlayerId, seatIndex = w.Index, amount, handRank = uncontested == null ? hands[w].Name : null,
                    description = uncontested == null ? hands[w].Description : null, rakeAmount = 0, winnerNewChips = w.Chips,
                    sidePotIndex = p, totalSidePots = pots.Count,
                });
            }
        }
        pot = 0;
        foreach (var s in Occupied.Where(s => s.InHand && !s.IsBot))
        {
            state.AddStat(s.UserId, Stats.Counter.PokerHands, Sng ? 0 : 1);
            if (Sng) continue;
            if (s.Voluntary) state.AddStat(s.UserId, Stats.Counter.PokerVpipHands, 1);
            if (won.TryGetValue(s, out var amount))
            {
                state.AddStat(s.UserId, Stats.Counter.PokerHandsWon, 1);
                state.AddStat(s.UserId, Stats.Counter.PokerWinnings, amount);
                state.MaxStat(s.UserId, Stats.Counter.PokerBiggestPot, amount);
            }
        }
        All("hand_ended", new
        {
            handNumber, tableId = Id, rakeTotal = 0,
            winners = won.Select(kv => new { playerId = kv.Key.PlayerId, seatIndex = kv.Key.Index, amount = kv.Value, handRank = uncontested == null ? hands[kv.Key].Name : null, cards = kv.Key.Shown ? kv.Key.Cards.Select(c => c.Json) : null, rakeAmount = 0 }),
        });
        if (!Sng) foreach (var s in Occupied.Where(s => s.InHand && !s.IsBot)) foreach (var (t, d) in DailyTasks.Track(state, s.UserId, "poker_hand")) To(s.UserId, t, d);
    }

    /// <summary>A human who won without a showdown may show or muck; then the hand is over.</summary>
    async Task ShowOrMuck()
    {
        PokerSeat? w;
        lock (state.Sync)
        {
            w = uncontested != null && !uncontested.IsBot && Seats[uncontested.Index] == uncontested ? uncontested : null;
            if (w != null)
            {
                To(w.UserId, "show_or_muck_prompt", new { seatIndex = w.Index, isWinner = true, isWonByFolding = true, timeLimit = (int)ShowOrMuckTime.TotalMilliseconds, handNumber });
                waitingFor = w.Index;
                answer = null;
            }
        }
        await Flush();
        if (w != null)
        {
            var deadline = DateTime.UtcNow + ShowOrMuckTime;
            while (DateTime.UtcNow < deadline)
            {
                lock (state.Sync) if (answer is { Action: "show" or "muck" } || Seats[w.Index] != w) break;
                await Sleep(deadline - DateTime.UtcNow);
            }
            lock (state.Sync)
            {
                waitingFor = -1;
                var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (answer?.Action == "show")
                {
                    w.Shown = true;
                    All("showdown_player_revealed", new { tableId = Id, handNumber, playerId = w.PlayerId, seatIndex = w.Index, name = w.Name, holeCards = w.Cards.Select(c => c.Json), description = PokerHands.Evaluate(w.Cards.Concat(board)).Description, isWinner = true, timestamp = ts });
                }
                else All("showdown_player_mucked", new { tableId = Id, handNumber, playerId = w.PlayerId, seatIndex = w.Index, name = w.Name, timestamp = ts });
                answer = null;
            }
        }
        lock (state.Sync)
        {
            if (closed) return;
            phase = "hand_complete";
            foreach (var s in Humans.Where(s => s.PendingChips > 0))
            {
                long old = s.Chips;
                s.Chips += s.PendingChips;
                To(s.UserId, "add_chips_success", new { userId = s.PlayerId, amount = s.PendingChips, oldChips = old, newChips = s.Chips, balanceBefore = state.Accounts.GetValueOrDefault(s.UserId)?.Balance ?? 0, balanceAfter = state.Accounts.GetValueOrDefault(s.UserId)?.Balance ?? 0, transactionId = RandomToken(9) });
                s.PendingChips = 0;
            }
            if (Sng) Eliminate();
            else foreach (var s in Humans.Where(s => s.Chips == 0 && s.BustDeadline == null))
            {
                s.BustDeadline = DateTime.UtcNow + BustTime;
                To(s.UserId, "bust_timer_started", new { playerId = s.PlayerId, seatIndex = s.Index, durationMs = (int)BustTime.TotalMilliseconds, reason = "out_of_chips" });
            }
            AllState("hand_complete");
        }
        await Flush();
    }

    async Task WaitReady()
    {
        lock (state.Sync)
        {
            notReady.Clear();
            foreach (var h in Humans.Where(h => state.IsOnline(h.UserId) && !h.Eliminated && !readyEarly.Contains(h.UserId))) notReady.Add(h.UserId);
        }
        var deadline = DateTime.UtcNow + ReadyWait;
        while (DateTime.UtcNow < deadline)
        {
            lock (state.Sync) if (notReady.Count == 0 || closed) break;
            await Sleep(deadline - DateTime.UtcNow);
        }
        await Task.Delay(500);
    }

    // ---------------- Sit-and-Go end ----------------

    public void BalanceUpdated(Account a, long old, string reason) =>
        To(a.Id, "balance_updated", new { oldBalance = old, newBalance = a.Balance, change = a.Balance - old, reason });

    /// <summary>A player's final place; a human's is kept for api/poker/record-sng (the client records it when told).</summary>
    void Place(PokerSeat s, int place, int prize)
    {
        sngPlaces.Add((s, place));
        if (!s.IsBot && lobby.SngResults.TryGetValue(Id, out var results)) results[s.UserId] = new SngPlacement { Placement = place, Prize = prize };
    }

    /// <summary>Players left without chips are out (the one who started the hand with more places higher); the last one wins the prize pool.</summary>
    void Eliminate()
    {
        var busted = Occupied.Where(s => !s.Eliminated && s.Chips == 0).OrderBy(s => s.ChipsAtHandStart).ToList();
        foreach (var s in busted)
        {
            int remaining = Occupied.Count(x => !x.Eliminated) - 1;
            s.Eliminated = true;
            Place(s, remaining + 1, 0);
            All("sng_player_eliminated", new { playerId = s.PlayerId, seatIndex = s.Index, playerName = s.Name, finishPosition = remaining + 1, prizeWon = 0, remainingPlayers = remaining });
        }
        var alive = Occupied.Where(s => !s.Eliminated).ToList();
        if (alive.Count > 1 && alive.Any(s => !s.IsBot)) return;
        // Over: one player left, or only bots left (they are ranked by their chips).
        foreach (var s in alive.OrderBy(s => s.Chips).SkipLast(1))
        {
            s.Eliminated = true;
            Place(s, Occupied.Count(x => !x.Eliminated) + 1, 0);
        }
        var winner = alive.OrderByDescending(s => s.Chips).First();
        int prize = EntryFee * Multiplier;
        Place(winner, 1, prize);
        if (!winner.IsBot && state.Accounts.GetValueOrDefault(winner.UserId) is { } a)
        {
            a.Balance += prize;
            state.AddStat(a.Id, Stats.Counter.SngWinnings, prize);
            state.MaxStat(a.Id, Stats.Counter.SngHighestMultiplier, Multiplier);
            BalanceUpdated(a, a.Balance - prize, "sng_prize");
        }
        SngStatus = "finished";
        All("sng_finished", new
        {
            tableId = Id, winnerId = winner.PlayerId, winnerName = winner.Name, winnerSeatIndex = winner.Index, prizeWon = prize,
            jackpotMultiplier = Multiplier, entryFee = EntryFee,
            results = sngPlaces.OrderBy(p => p.Place).Select(p => new { position = p.Place, playerId = p.Seat.PlayerId, playerName = p.Seat.Name, prize = p.Place == 1 ? prize : 0 }),
        });
        Close();
    }
}
