// Stand-in for the game's server (not rebuilt): the accounts area — sign-up, sign-in (email and
// password, Google through the desktop code exchange; Apple refused), the player's own record
// (GET auth/user), profile names, avatar, item trade-in, welcome completion, password change and
// reset request, account deletion, the integrity nonce and random names. Paths, fields and status
// codes follow src/API/AuthAPIClient.cs, AvatarAPIClient.cs, SettingsAPIClient.cs and APIResponse.cs.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static GameServer.ServerState;

namespace GameServer;

public static class Accounts
{
    static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    const int MinRegisterPassword = 8;   // LoginSceneController's sign-up check
    const int MinChangedPassword = 6;    // SettingsAPIClient.ChangePassword's check
    const int MaxNamePart = 20, MaxDisplayName = 64;

    // Google sign-in has no Google here: the code from the browser sign-in names the Google
    // account (an email, or any string that is hashed to a stable account id). Desktop exchange
    // turns it into an ID token that auth/google accepts for an hour.
    static readonly Dictionary<string, (string Subject, string? Email, DateTime Expires)> GoogleIdTokens = new();
    static readonly Dictionary<string, DateTime> IntegrityNonces = new();
    static readonly Dictionary<string, (int UserId, DateTime Expires)> PasswordResets = new();

    static readonly string[] FirstNames = { "Vinnie", "Rosa", "Sal", "Lola", "Frankie", "Dolores", "Tony", "Mabel", "Eddie", "Ruby", "Lou", "Greta", "Marty", "Vera", "Benny", "Pearl", "Nico", "Hazel", "Ray", "Stella" };
    static readonly string[] Surnames = { "Moretti", "Kowalski", "Delgado", "Fontaine", "Baxter", "Romano", "Sullivan", "Novak", "Carver", "Lombardi", "Hayes", "Marchetti", "Doyle", "Castillo", "Brennan", "Ricci", "Walsh", "Vance", "Keller", "Santoro" };
    static readonly string[] Nicknames = { "Lucky", "Ace", "High Roller", "Dice", "Slick", "Big Blind", "Chips", "Jackpot", "Snake Eyes", "The Shark", "Queenie", "Deuce", "Wildcard", "Kingpin", "Bluff", "Cash", "Diamond", "Red", "Sevens", "Flush" };

    public static void MapAccounts(WebApplication app, ServerState state)
    {
        // ---- Sign-up and sign-in ----

        app.MapPost("/auth/register", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            var email = Str(b, "email")?.Trim().ToLowerInvariant();
            var password = Str(b, "password");
            if (string.IsNullOrEmpty(email) || !EmailPattern.IsMatch(email)) return Error(400, "Please enter a valid email address.");
            if (string.IsNullOrEmpty(password) || password.Length < MinRegisterPassword)
                return Error(400, $"Password must be at least {MinRegisterPassword} characters.");
            lock (state.Sync)
            {
                if (state.FindByEmail(email) != null) return Error(409, "An account with this email already exists.", "EMAIL_TAKEN");
                var a = state.CreateAccount(email, "local");
                SetPassword(a, password);
                a.ReferralCodeUsed = NullIfEmpty(Str(b, "referral_code"));
                // Registration returns no tokens: the client signs in with auth/login next.
                return Ok(new { success = true, message = "Registration successful", user = UserJson(state, a, ctx) }, 201);
            }
        });

        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            var email = Str(b, "email")?.Trim().ToLowerInvariant();
            var password = Str(b, "password");
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return Error(400, "Email and password are required.");
            lock (state.Sync)
            {
                var a = state.FindByEmail(email);
                if (a != null && a.PasswordHash == null) return Error(401, "This account signs in with Google.", "USE_GOOGLE_SIGNIN");
                if (a == null || !CheckPassword(a, password)) return Error(401, "Invalid email or password", "INVALID_CREDENTIALS");
                return SignedIn(state, a, ctx, 200);
            }
        });

        app.MapPost("/auth/google/desktop-exchange", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            var code = Str(b, "code")?.Trim();
            if (string.IsNullOrEmpty(code)) return Error(400, "Missing authorization code");
            // This stub checks only that code_verifier and redirect_uri are present. In a real
            // OAuth code exchange, both are sent to the token endpoint and must match the original
            // authorization request, or the exchange fails.
            if (string.IsNullOrEmpty(Str(b, "code_verifier"))) return Error(400, "Missing code_verifier");
            if (string.IsNullOrEmpty(Str(b, "redirect_uri"))) return Error(400, "Missing redirect_uri");
            var email = EmailPattern.IsMatch(code) ? code.ToLowerInvariant() : null;
            var subject = "google-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(email ?? code)))[..20].ToLowerInvariant();
            var idToken = RandomToken();
            lock (state.Sync) GoogleIdTokens[idToken] = (subject, email, DateTime.UtcNow.AddHours(1));
            return Ok(new { firebaseIdToken = idToken });
        });

        app.MapPost("/auth/google", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            var idToken = Str(b, "id_token");
            if (string.IsNullOrEmpty(idToken)) return Error(400, "Missing id_token");
            lock (state.Sync)
            {
                if (!GoogleIdTokens.TryGetValue(idToken, out var g) || g.Expires < DateTime.UtcNow)
                    return Error(401, "Invalid or expired Google token", "INVALID_GOOGLE_TOKEN");
                var a = state.Accounts.Values.FirstOrDefault(x => x.GoogleSubject == g.Subject);
                var status = 200;
                if (a == null)
                {
                    var email = g.Email ?? g.Subject + "@google.invalid";
                    a = state.FindByEmail(email);   // same email as an existing account: link it
                    if (a == null)
                    {
                        a = state.CreateAccount(email, "google");
                        a.ReferralCodeUsed = NullIfEmpty(Str(b, "referral_code"));
                        status = 201;
                    }
                    a.GoogleSubject = g.Subject;
                }
                return SignedIn(state, a, ctx, status);
            }
        });

        app.MapPost("/auth/apple", () =>
            Error(501, "Sign in with Apple is not supported. Please sign in with email or Google.", "APPLE_SIGNIN_UNSUPPORTED"));

        app.MapGet("/auth/integrity-nonce", () =>
        {
            var nonce = RandomToken();
            lock (state.Sync)
            {
                foreach (var old in IntegrityNonces.Where(kv => kv.Value < DateTime.UtcNow).Select(kv => kv.Key).ToList()) IntegrityNonces.Remove(old);
                IntegrityNonces[nonce] = DateTime.UtcNow.AddMinutes(10);
            }
            return Ok(new { nonce });
        });

        app.MapPost("/auth/forgot-password", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            if (b == null) return Error(400, "Invalid JSON body");
            var email = Str(b, "email")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(email) || !EmailPattern.IsMatch(email)) return Error(400, "Please enter a valid email address.");
            lock (state.Sync)
            {
                var a = state.FindByEmail(email);
                if (a != null && a.PasswordHash != null)
                {
                    // No mail is sent from the stand-in; the reset is only recorded.
                    PasswordResets[RandomToken()] = (a.Id, DateTime.UtcNow.AddHours(1));
                }
            }
            // Same answer whether or not the account exists.
            return Ok(new { success = true, message = "If an account with that email exists, a reset link has been sent." });
        });

        // ---- The signed-in player ----

        app.MapGet("/auth/user", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                a.RecordLogin();
                return Ok(UserJson(state, a, ctx));
            }
        });

        app.MapPut("/auth/update-profile", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var first = Str(b, "first_name")?.Trim();
                var surname = Str(b, "surname")?.Trim();
                var nick = Str(b, "nickname")?.Trim();
                foreach (var (value, label) in new[] { (first, "first name"), (nick, "nickname"), (surname, "last name") })
                {
                    if (string.IsNullOrEmpty(value)) return Error(400, $"Please enter a {label}.");
                    if (value.Length > MaxNamePart) return Error(400, $"That {label} is too long (at most {MaxNamePart} characters).");
                    if (value.Any(c => !(char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '.')))
                        return Error(400, $"That {label} is not allowed. Please choose another.");
                }
                var display = Str(b, "display_name")?.Trim();
                if (string.IsNullOrEmpty(display)) display = $"{first} \"{nick}\" {surname}";
                if (display.Length > MaxDisplayName) return Error(400, "That name is too long. Please choose another.");
                if (state.Accounts.Values.Any(x => x.Id != a.Id && string.Equals(x.DisplayName, display, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "That name is already taken. Please choose another.", "DISPLAY_NAME_TAKEN");
                a.FirstName = first; a.Surname = surname; a.Nickname = nick; a.DisplayName = display;
                return Ok(new
                {
                    id = a.Id, email = a.Email, balance = a.Balance, gems = a.Gems,
                    display_name = a.DisplayName, first_name = a.FirstName, surname = a.Surname, nickname = a.Nickname,
                    welcome_completed = a.WelcomeCompleted,
                });
            }
        });

        app.MapPut("/auth/update-avatar", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                if (b["avatar_data"] is not JsonObject slots) return Error(400, "avatar_data must be an object");
                var avatar = new Dictionary<string, string>();
                foreach (var (slot, value) in slots)
                {
                    if (value is not JsonValue v || !v.TryGetValue<string>(out var s)) return Error(400, $"avatar_data.{slot} must be a string");
                    avatar[slot] = s;
                }
                a.AvatarData = avatar;
                // Ownership is the server's record: owned_avatar_parts sent by the client is not taken.
                return Ok(new { success = true, message = "Avatar updated", avatar_data = a.AvatarData, owned_avatar_parts = a.OwnedAvatarParts });
            }
        });

        app.MapPost("/auth/trade-item", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var item = Str(b, "item_id");
                if (string.IsNullOrEmpty(item)) return Error(400, "Missing item_id");
                if (a.OwnedAvatarParts.GetValueOrDefault(item) <= 0) return Error(400, "You don't own this item.", "ITEM_NOT_OWNED");
                if (StarterItems.Contains(item)) return Error(400, "Starter items can't be traded.", "ITEM_NOT_TRADEABLE");
                if (!state.ItemTradeValues.TryGetValue(item, out var value) || value <= 0)
                    return Error(400, "This item can't be traded.", "ITEM_NOT_TRADEABLE");
                var remaining = a.OwnedAvatarParts[item] - 1;
                if (remaining > 0) a.OwnedAvatarParts[item] = remaining;
                else
                {
                    a.OwnedAvatarParts.Remove(item);
                    foreach (var slot in a.AvatarData?.Where(kv => kv.Value == item).Select(kv => kv.Key).ToList() ?? new()) a.AvatarData!.Remove(slot);
                }
                a.Gems += value;
                return Ok(new
                {
                    success = true, message = "Item traded", gems_received = value, new_gems_balance = a.Gems,
                    new_flash_balance = a.Gems, owned_avatar_parts = a.OwnedAvatarParts, remaining_quantity = remaining,
                });
            }
        });

        app.MapPut("/auth/mark-welcome-completed", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                // The starting money was put on the account when it was made (the welcome ATM shows
                // it before this call); completing the welcome only sets the flag, once.
                a.WelcomeCompleted = true;
                return Ok(new { success = true, welcome_completed = true });
            }
        });

        app.MapPost("/auth/change-password", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var current = Str(b, "current_password");
                var next = Str(b, "new_password");
                if (string.IsNullOrEmpty(current)) return Error(400, "Current password is required");
                if (string.IsNullOrEmpty(next) || next.Length < MinChangedPassword)
                    return Error(400, $"New password must be at least {MinChangedPassword} characters");
                if (a.PasswordHash == null) return Error(400, "This account signs in with Google and has no password to change.");
                if (!CheckPassword(a, current)) return Error(401, "Current password is incorrect", "WRONG_PASSWORD");
                SetPassword(a, next);
                return Ok(new { success = true, message = "Password changed successfully" });
            }
        });

        app.MapPost("/auth/delete-account", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var reason = b == null ? null : Str(b, "reason");
                Console.WriteLine($"account {a.Id} deleted (reason: {reason ?? "none"})");
                state.DeleteAccount(a);
                return Ok(new { success = true, message = "Your account has been deleted." });
            }
        });

        // ---- Random names for the name pickers (AvatarAPIClient.GetRandomName) ----

        app.MapGet("/names/random", (string? type) =>
        {
            var list = type?.Trim().ToLowerInvariant() switch
            {
                "first" or "first_name" or "firstname" => FirstNames,
                "surname" or "last" or "last_name" or "lastname" => Surnames,
                "nickname" or "nick" => Nicknames,
                _ => null,
            };
            if (list == null) return Error(400, "type must be first_name, surname or nickname");
            return Ok(new { name = list[Random.Shared.Next(list.Length)], type });
        });
    }

    static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    static IResult SignedIn(ServerState state, Account a, HttpContext ctx, int status)
    {
        var (token, refresh) = state.IssueTokens(a);
        a.RecordLogin();
        return Ok(new { token, refreshToken = refresh, user = UserJson(state, a, ctx) }, status);
    }

    /// <summary>Every field of the client's UserData (src/API/APIResponse.cs), by its JSON name.</summary>
    public static object UserJson(ServerState state, Account a, HttpContext ctx) => new
    {
        id = a.Id,
        email = a.Email,
        display_name = a.DisplayName,
        first_name = a.FirstName,
        surname = a.Surname,
        nickname = a.Nickname,
        balance = a.Balance,
        gems = a.Gems,
        action_points = a.ActionPoints,
        welcome_completed = a.WelcomeCompleted,
        has_composite_avatar = a.AvatarData is { Count: > 0 },
        language_preference = a.LanguagePreference,
        last_free_chips_claim = a.LastFreeChipsClaim,
        auth_provider = a.AuthProvider,
        login_streak_completed = a.LoginStreakCompleted,
        welcome_bundle_purchased = a.WelcomeBundlePurchased,
        welcome_bundle_4999_purchased = a.WelcomeBundle4999Purchased,
        comeback_bundle_purchased = a.ComebackBundlePurchased,
        friend_count = a.FriendCount,
        client_update = ClientUpdate(state, ctx),
        avatar_data = a.AvatarData,
        owned_avatar_parts = a.OwnedAvatarParts,
    };

    /// <summary>client_update for auth/user: set only when the server knows a newer client than
    /// the X-App-Version the request carries (ClientUpdateNotice's two statuses).</summary>
    static object? ClientUpdate(ServerState state, HttpContext ctx)
    {
        if (state.LatestClientVersion == null || !Version.TryParse(ctx.Request.Headers["X-App-Version"].ToString(), out var v)) return null;
        if (v >= state.LatestClientVersion) return null;
        var required = state.MinClientVersion != null && v < state.MinClientVersion;
        return new
        {
            status = required ? "update_required" : "update_available",
            latest = state.LatestClientVersion.ToString(),
            url = state.ClientUpdateUrl,
        };
    }
}
