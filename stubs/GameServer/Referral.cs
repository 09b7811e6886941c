// Stand-in for the game's server (not rebuilt): refer-a-friend — GET referral/my-code and
// GET referral/stats, shaped as src/API/ReferralAPIClient.cs reads them. Each player gets a code
// of their own on first ask; a player referred is an account that signed up with that code
// (Account.ReferralCodeUsed, sent with auth/register). The referrer's reward for each referred
// player is paid to their balance once, when the referral is first counted.
using static GameServer.ServerState;

namespace GameServer;

public static class Referral
{
    /// <summary>Chips paid to the referrer for each player who signed up with their code.</summary>
    public const int ReferrerReward = 5000;

    public static void MapReferral(WebApplication app, ServerState state)
    {
        var codes = new Dictionary<int, string>();     // user -> code
        var paid = new HashSet<int>();                 // referred users whose referrer was paid
        lock (state.Sync) state.AccountDeleted += id => codes.Remove(id);

        string CodeOf(Account a)
        {
            if (codes.TryGetValue(a.Id, out var c)) return c;
            do c = "LV" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3));
            while (codes.ContainsValue(c));
            return codes[a.Id] = c;
        }

        app.MapGet("/referral/my-code", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                return a == null ? Unauthorized() : Ok(new { referral_code = CodeOf(a) });
            }
        });

        app.MapGet("/referral/stats", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var code = CodeOf(a);
                var referred = state.Accounts.Values.Where(x => x.Id != a.Id && string.Equals(x.ReferralCodeUsed, code, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var r in referred.Where(r => paid.Add(r.Id))) a.Balance += ReferrerReward;
                return Ok(new
                {
                    referral_code = code,
                    total_referred = referred.Count,
                    total_rewards_earned = referred.Count * ReferrerReward,
                    can_refer = true,
                    ineligible_reason = "",
                });
            }
        });
    }
}
