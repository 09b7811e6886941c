// Stand-in for the game's server (not rebuilt): the state shared by every area, held in memory
// for the life of the process — accounts, tokens, player stats, the item catalog, the players'
// WebSocket connections and the handlers for incoming WebSocket messages — plus the small helpers
// every area uses to read request bodies and to answer in the shapes the game's clients parse
// (src/API/BaseAPIClient.cs, src/API/APIResponse.cs, src/Managers/WebSocketManager.cs).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameServer;

public sealed class Account
{
    public int Id;
    public string Email = "";
    public string? PasswordHash;          // base64 PBKDF2-SHA256; null for Google-only accounts
    public string? PasswordSalt;          // base64, per user
    public string AuthProvider = "local"; // "local" or "google" (UserData.auth_provider)
    public string? GoogleSubject;
    public string? ReferralCodeUsed;      // referral_code sent at sign-up, for the referral area
    public DateTime CreatedAt = DateTime.UtcNow;

    public string? FirstName, Surname, Nickname, DisplayName;
    public long Balance;                  // chips
    public long Gems;                     // gems, called "flash" in some responses
    public int ActionPoints;
    public bool WelcomeCompleted;
    public string? LanguagePreference;    // "en", "tr" or null
    public long LastFreeChipsClaim;       // unix ms
    public readonly HashSet<DateOnly> LoginDays = new(); // server days (ServerState.Today) the player signed in or fetched auth/user

    /// <summary>Days of the login streak cycle (the client's 7-day login streak).</summary>
    public const int LoginStreakLength = 7;

    /// <summary>Consecutive server days with a login, ending today.</summary>
    public int LoginStreakDays()
    {
        var day = ServerState.Today;
        var n = 0;
        while (LoginDays.Contains(day)) { n++; day = day.AddDays(-1); }
        return n;
    }

    /// <summary>UserData.login_streak_completed: a login on each of the last 7 days.</summary>
    public bool LoginStreakCompleted => LoginStreakDays() >= LoginStreakLength;

    public void RecordLogin() => LoginDays.Add(ServerState.Today);
    public bool WelcomeBundlePurchased, WelcomeBundle4999Purchased, ComebackBundlePurchased;
    public int FriendCount;

    public Dictionary<string, string>? AvatarData;                 // slot -> item id (or flag)
    public Dictionary<string, int> OwnedAvatarParts = new();       // item id -> copies owned
}

/// <summary>One open WebSocket of a signed-in player.</summary>
public sealed class WsSession
{
    public required int UserId;
    public required WebSocket Socket;
    public required ServerState State;
    internal readonly SemaphoreSlim SendLock = new(1, 1);

    /// <summary>Sends {type, data} to this socket only.</summary>
    public Task Send(string type, object? data) => State.SendTo(this, type, data);
}

public sealed class ServerState
{
    /// <summary>Every area locks this while it reads or changes accounts, stats or its own state.</summary>
    public readonly object Sync = new();

    // ---- Accounts ----
    public readonly Dictionary<int, Account> Accounts = new();
    public readonly Dictionary<string, int> AccountIdByEmail = new(StringComparer.OrdinalIgnoreCase);
    int nextAccountId = 1;

    /// <summary>Starting money on a new account: WelcomeScene3Controller shows it on the ATM
    /// (reading the balance from auth/user before it calls mark-welcome-completed), and
    /// SkipIntroController reports the same defaults.</summary>
    public const long StartingChips = 10000, StartingGems = 500;

    /// <summary>Avatar items every new player owns one of (WelcomeSceneAvatarSelectionController.STARTER_ITEMS);
    /// they cannot be traded.</summary>
    public static readonly string[] StarterItems =
    {
        "S1char1", "S1char3", "S2character1", "S2character2", "S2character3", "S2character4",
        "S1clothinglayer1_1", "S1clothinglayer1_12", "S1clothinglayer1_13", "S1clothinglayer2_4",
        "S1hair1", "S1sunglasses5",
    };

    /// <summary>Gems paid for trading in one copy of an item (TradeItemResponse.gems_received),
    /// filled from the item catalog (Catalog.cs) by rarity.</summary>
    public readonly Dictionary<string, long> ItemTradeValues = Catalog.TradeValues();

    /// <summary>Raised (under Sync) after an account was deleted, so areas can drop what they hold for it.</summary>
    public event Action<int>? AccountDeleted;

    // ---- The server's calendar (--day-seconds): the days of the daily leaderboard and of login streaks ----
    /// <summary>Length of a server day; a real day unless --day-seconds shortens it.</summary>
    public static TimeSpan DayLength = TimeSpan.FromDays(1);
    /// <summary>Days are counted from the midnight (UTC) before the server started.</summary>
    static readonly DateTime CalendarStart = DateTime.UtcNow.Date;

    /// <summary>The server day containing the given UTC time: its UTC date with real days.</summary>
    public static DateOnly DayOf(DateTime utc) =>
        DateOnly.FromDateTime(CalendarStart).AddDays((int)Math.Floor((utc - CalendarStart) / DayLength));

    public static DateOnly Today => DayOf(DateTime.UtcNow);

    // ---- Tokens ----
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(4320); // APIConfig.tokenExpiryHours
    public readonly Dictionary<string, (int UserId, DateTime Expires)> AccessTokens = new();
    public readonly Dictionary<string, int> RefreshTokens = new();

    // ---- Client version gate (optional, from the command line) ----
    public Version? MinClientVersion;     // older X-App-Version -> 403 UPDATE_REQUIRED
    public Version? LatestClientVersion;  // older X-App-Version -> client_update "update_available"
    public string? ClientUpdateUrl;

    // ---- Stats counters: user id -> stat key -> value (see Stats.cs for the keys) ----
    public readonly Dictionary<int, Dictionary<string, double>> StatCounters = new();

    // ---- WebSockets ----
    public readonly ConcurrentDictionary<int, List<WsSession>> Sockets = new();

    /// <summary>Handlers for incoming WebSocket messages, by message type. The data is the
    /// message's "data" object ({} when the client sent none).</summary>
    public readonly ConcurrentDictionary<string, Func<WsSession, JsonObject, Task>> WsHandlers = new();

    /// <summary>The poker cash table a player sits at (set by the poker area), for the friends' presence. Call under Sync.</summary>
    public Func<int, (string TableId, int StakeLevel)?>? PlayerTable;

    /// <summary>Gives a player a pager message made from the template (set by the CRM area). Call under Sync.</summary>
    public Action<Account, Crm.Template>? GivePagerMessage;

    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // ================= Accounts =================

    public Account CreateAccount(string email, string provider)
    {
        var a = new Account
        {
            Id = nextAccountId++,
            Email = email,
            AuthProvider = provider,
            Balance = StartingChips,
            Gems = StartingGems,
        };
        foreach (var item in StarterItems) a.OwnedAvatarParts[item] = 1;
        Accounts[a.Id] = a;
        AccountIdByEmail[email] = a.Id;
        return a;
    }

    public Account? FindByEmail(string email) =>
        AccountIdByEmail.TryGetValue(email, out var id) && Accounts.TryGetValue(id, out var a) ? a : null;

    public void DeleteAccount(Account a)
    {
        Accounts.Remove(a.Id);
        AccountIdByEmail.Remove(a.Email);
        StatCounters.Remove(a.Id);
        foreach (var t in AccessTokens.Where(kv => kv.Value.UserId == a.Id).Select(kv => kv.Key).ToList()) AccessTokens.Remove(t);
        foreach (var t in RefreshTokens.Where(kv => kv.Value == a.Id).Select(kv => kv.Key).ToList()) RefreshTokens.Remove(t);
        AccountDeleted?.Invoke(a.Id);
        if (Sockets.TryRemove(a.Id, out var list))
            foreach (var s in list)
                _ = Close(s, "account deleted");
    }

    /// <summary>Gives copies of an item to a player and records its trade value when one is given.</summary>
    public void GrantItem(Account a, string itemId, int copies = 1, long? tradeValue = null)
    {
        a.OwnedAvatarParts[itemId] = a.OwnedAvatarParts.GetValueOrDefault(itemId) + copies;
        if (tradeValue.HasValue) ItemTradeValues[itemId] = tradeValue.Value;
    }

    public static string HashPassword(string password, string saltB64) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(saltB64), 100_000, HashAlgorithmName.SHA256, 32));

    public static void SetPassword(Account a, string password)
    {
        a.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        a.PasswordHash = HashPassword(password, a.PasswordSalt);
    }

    public static bool CheckPassword(Account a, string password) =>
        a.PasswordHash != null && a.PasswordSalt != null &&
        CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(a.PasswordHash),
                                                Convert.FromBase64String(HashPassword(password, a.PasswordSalt)));

    public static string RandomToken(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Issues a fresh access token and refresh token for one login.</summary>
    public (string Token, string Refresh) IssueTokens(Account a)
    {
        var token = RandomToken();
        var refresh = RandomToken();
        AccessTokens[token] = (a.Id, DateTime.UtcNow + AccessTokenLifetime);
        RefreshTokens[refresh] = a.Id;
        return (token, refresh);
    }

    /// <summary>The account whose valid access token is in "Authorization: Bearer …", or null. Call under Sync.</summary>
    public Account? UserFromToken(string? authorizationHeader)
    {
        if (authorizationHeader == null || !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = authorizationHeader.Substring(7).Trim();
        if (!AccessTokens.TryGetValue(token, out var t)) return null;
        if (t.Expires < DateTime.UtcNow) { AccessTokens.Remove(token); return null; }
        return Accounts.GetValueOrDefault(t.UserId);
    }

    public Account? UserFrom(HttpContext ctx) => UserFromToken(ctx.Request.Headers.Authorization.ToString());

    // ================= Answers =================

    /// <summary>Error answer in the shape BaseAPIClient parses (ErrorResponse: message, error, error_code).</summary>
    public static IResult Error(int status, string message, string? errorCode = null) =>
        Results.Json(new { success = false, message, error = message, error_code = errorCode }, Json, statusCode: status);

    public static IResult Unauthorized() => Error(401, "Authentication required", "UNAUTHORIZED");

    public static IResult Ok(object body, int status = 200) => Results.Json(body, Json, statusCode: status);

    /// <summary>Reads the JSON object body; an empty body reads as {}; anything else that is not a JSON object gives null.</summary>
    public static async Task<JsonObject?> ReadBody(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { return JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
    }

    public static string? Str(JsonObject b, string key) =>
        b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // ================= WebSockets =================

    public void AddSocket(WsSession s) =>
        Sockets.AddOrUpdate(s.UserId, _ => new List<WsSession> { s }, (_, l) => { lock (l) l.Add(s); return l; });

    public void RemoveSocket(WsSession s)
    {
        if (Sockets.TryGetValue(s.UserId, out var l)) lock (l) l.Remove(s);
    }

    public bool IsOnline(int userId) => Sockets.TryGetValue(userId, out var l) && l.Count > 0;

    /// <summary>Sends {"type": type, "data": data} to every open socket of a player (data null -> {}).</summary>
    public async Task SendToPlayer(int userId, string type, object? data)
    {
        if (!Sockets.TryGetValue(userId, out var l)) return;
        WsSession[] sessions;
        lock (l) sessions = l.ToArray();
        foreach (var s in sessions) await SendTo(s, type, data);
    }

    /// <summary>Closes one socket with a normal closure (the client then does not reconnect).</summary>
    public static async Task Close(WsSession s, string reason)
    {
        await s.SendLock.WaitAsync();
        try { if (s.Socket.State == WebSocketState.Open) await s.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { s.SendLock.Release(); }
    }

    public async Task SendTo(WsSession s, string type, object? data)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type, data = data ?? new { } }, Json));
        await s.SendLock.WaitAsync();
        try
        {
            if (s.Socket.State == WebSocketState.Open)
                await s.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { s.SendLock.Release(); }
    }
}
