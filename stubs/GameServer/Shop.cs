// Stand-in for the game's server (not rebuilt): the shop area — the chip packages (GET packages), the
// player's timed offers (GET offers/active), the rebuy-moment pick (POST offers/rebuy-moment), the
// purchase-started report (POST offers/purchase-initiated), the balance routes (POST
// balance/claim-free-chips with its cooldown, POST balance/subtract-gems, PUT balance/update-chips) and
// the purchase routes. Paths and fields follow src/API/PurchaseAPIClient.cs, OffersAPIClient.cs,
// BalanceAPIClient.cs, src/UI/PurchaseSceneController.cs and src/Managers/IAPManager.cs.
//
// Billing is not rebuilt: no payment is ever taken here, so nothing on these routes grants chips or
// gems for money. purchases/create-checkout-session answers a checkout session and its URL (a page of
// this server saying that payment is not available); the session stays unpaid. purchases/validate
// refuses every receipt. A checkout started and never paid leaves the player a timed offer for the
// next visit (the abandoned-checkout offer), which offers/active then lists.
using System.Globalization;
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Shop
{
    public sealed record Package(int Id, string ProductId, decimal Price, long Chips, long Gems);

    /// <summary>The store's chip packages: the six the client keeps as its defaults
    /// (PurchaseSceneController.SetupDefaultPackages) under the product ids of its legacy mapping and
    /// of src/Resources/IAPProductCatalog.json, the offer-only "_bonus" variant of the $9.99 pack
    /// that a timed offer pins (double chips), and the products the promo panels check out: the two
    /// welcome bundles (their chips and gems as their panels report them) and the Inside Track.</summary>
    public static readonly Package[] Packages =
    {
        new(1, "pack_199", 1.99m, 25000, 200),
        new(2, "pack_499", 4.99m, 70000, 500),
        new(3, "pack_999", 9.99m, 150000, 1250),
        new(4, "pack_1999", 19.99m, 350000, 3200),
        new(5, "pack_4999", 49.99m, 1000000, 8000),
        new(6, "pack_9999", 99.99m, 2500000, 20000),
        new(7, "pack_999_bonus", 9.99m, 300000, 1250),
        new(8, "welcome_bundle_999", 9.99m, 300000, 2500),
        new(9, "welcome_bundle_4999", 49.99m, 2000000, 16000),
        new(10, "inside_track", 9.99m, 0, 0),
    };

    /// <summary>Chips per free claim and hours between claims (FreeChipsManager.cooldownHours).</summary>
    public const long FreeChipsAmount = 25000;
    public static readonly TimeSpan FreeChipsCooldown = TimeSpan.FromHours(24);

    /// <summary>How long an abandoned-checkout offer stays live, and the SKU it features.</summary>
    public static readonly TimeSpan OfferLifetime = TimeSpan.FromHours(24);
    public const string AbandonedCheckoutOfferKey = "abandoned_checkout";
    public const string AbandonedCheckoutOfferSku = "pack_999_bonus";

    public sealed class Offer
    {
        public int UserOfferId;
        public string OfferKey = "";
        public string ProductId = "";
        public DateTime ExpiresAt;
        public string? AbandonedProductId;
    }

    public sealed record CheckoutSession(string Id, int UserId, string ProductId, DateTime CreatedAt);

    static readonly Dictionary<int, List<Offer>> OffersByUser = new();
    static readonly Dictionary<string, CheckoutSession> Sessions = new();
    static int nextUserOfferId = 1;

    public static void MapShop(WebApplication app, ServerState state)
    {
        lock (state.Sync)
            state.AccountDeleted += id =>
            {
                OffersByUser.Remove(id);
                foreach (var s in Sessions.Values.Where(s => s.UserId == id).ToList()) Sessions.Remove(s.Id);
            };

        // ---- Packages ----

        app.MapGet("/packages", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                return Ok(new { packages = Packages.Select(PackageJson) });
            }
        });

        // ---- Offers ----

        app.MapGet("/offers/active", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                return Ok(new { offers = LiveOffers(a.Id).Select(OfferJson) });
            }
        });

        // The featured SKU for the low-balance popup, as its local mirror composes it
        // (LowBalancePopupController.ComposeLocalFallback): a live "_bonus" offer of the player first,
        // then the welcome bundle while it is unbought and sold, else the cheapest plain pack above $9.99.
        app.MapPost("/offers/rebuy-moment", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var offer = LiveOffers(a.Id).FirstOrDefault(o => o.ProductId.EndsWith("_bonus") && Packages.Any(p => p.ProductId == o.ProductId));
                if (offer != null) return Ok(new { product_id = offer.ProductId, user_offer_id = (int?)offer.UserOfferId });
                string? sku = !a.WelcomeBundlePurchased && Packages.Any(p => p.ProductId == "welcome_bundle_999")
                    ? "welcome_bundle_999"
                    : Packages.Where(p => p.ProductId.StartsWith("pack_") && !p.ProductId.EndsWith("_bonus") && p.Price > 9.99m)
                              .OrderBy(p => p.Price).Select(p => p.ProductId).FirstOrDefault();
                return Ok(new { product_id = sku, user_offer_id = (int?)null });
            }
        });

        app.MapPost("/offers/purchase-initiated", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var product = Str(b, "product_id");
                if (string.IsNullOrEmpty(product)) return Error(400, "Missing product_id");
                // A store purchase that was started cannot be paid here, so it is abandoned.
                GrantAbandonedCheckoutOffer(a.Id, product);
                return Ok(new { success = true });
            }
        });

        // ---- Balance ----

        app.MapPost("/balance/claim-free-chips", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var now = DateTimeOffset.UtcNow;
                var next = DateTimeOffset.FromUnixTimeMilliseconds(a.LastFreeChipsClaim) + FreeChipsCooldown;
                if (a.LastFreeChipsClaim > 0 && next > now)
                {
                    var left = next - now;
                    return Results.Json(new
                    {
                        success = false,
                        message = $"Free chips were already claimed. Please wait {(int)left.TotalHours}h {left.Minutes}m before claiming again.",
                        error = "Free chips already claimed",
                        error_code = "FREE_CHIPS_COOLDOWN",
                        time_remaining = (int)Math.Ceiling(left.TotalSeconds),
                    }, Json, statusCode: 429);
                }
                a.Balance += FreeChipsAmount;
                a.LastFreeChipsClaim = now.ToUnixTimeMilliseconds();
                // PurchaseAPIClient.ClaimFreeChips reads new_balance and last_free_chips_claim (unix
                // seconds here, as FreeChipsManager.SetNextClaimTime takes it; auth/user keeps ms).
                return Ok(new
                {
                    success = true,
                    amount = FreeChipsAmount,
                    new_balance = a.Balance,
                    last_free_chips_claim = now.ToUnixTimeSeconds(),
                    next_claim_at = (now + FreeChipsCooldown).ToUnixTimeSeconds(),
                });
            }
        });

        app.MapPost("/balance/subtract-gems", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                if (b["amount"] is not JsonValue v || !v.TryGetValue<long>(out var amount) || amount <= 0)
                    return Error(400, "amount must be a positive whole number");
                if (a.Gems < amount) return Error(400, "Not enough gems", "INSUFFICIENT_GEMS");
                a.Gems -= amount;
                return Ok(new { success = true, new_gems = a.Gems, gems = a.Gems, deducted = amount, source = Str(b, "source") });
            }
        });

        // The client may report chips it has spent; it cannot raise its own balance.
        app.MapPut("/balance/update-chips", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                if (b["balance"] is not JsonValue v || !v.TryGetValue<long>(out var balance) || balance < 0)
                    return Error(400, "balance must be a whole number of at least 0");
                if (balance > a.Balance) return Error(403, "The balance can only be raised by the server.", "BALANCE_INCREASE_REFUSED");
                var old = a.Balance;
                a.Balance = balance;
                return Ok(new { success = true, new_balance = a.Balance, old_balance = old, difference = a.Balance - old, message = "Balance updated" });
            }
        });

        // ---- Purchases ----

        app.MapPost("/purchases/create-checkout-session", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var product = Str(b, "product_id");
                if (string.IsNullOrEmpty(product) || Packages.All(p => p.ProductId != product))
                    return Error(400, "Unknown product", "UNKNOWN_PRODUCT");
                var session = new CheckoutSession("cs_" + RandomToken(18), a.Id, product, DateTime.UtcNow);
                Sessions[session.Id] = session;
                GrantAbandonedCheckoutOffer(a.Id, product);
                var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/purchases/checkout/{session.Id}";
                return Ok(new { success = true, session_id = session.Id, url });
            }
        });

        // The page the checkout URL opens: no payment provider here, so nothing can be paid.
        app.MapGet("/purchases/checkout/{sessionId}", (string sessionId) =>
        {
            CheckoutSession? s;
            lock (state.Sync) s = Sessions.GetValueOrDefault(sessionId);
            if (s == null) return Results.Content("<h1>Checkout not found</h1>", "text/html", statusCode: 404);
            return Results.Content($"<h1>Payment is not available</h1><p>This server takes no payments. " +
                $"Nothing was charged for {System.Net.WebUtility.HtmlEncode(s.ProductId)} and nothing was granted. " +
                "You can close this window and return to the game.</p>", "text/html");
        });

        // Receipts are checked by the store's billing service, which is not rebuilt: none is accepted.
        app.MapPost("/purchases/validate", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                return Results.Json(new
                {
                    success = false,
                    error = "Receipt could not be verified. No payment was taken and nothing was granted.",
                    message = "Receipt could not be verified. No payment was taken and nothing was granted.",
                    error_code = "RECEIPT_NOT_VERIFIED",
                }, Json, statusCode: 402);
            }
        });
    }

    /// <summary>The player's offers that have not expired. Call under Sync.</summary>
    static IEnumerable<Offer> LiveOffers(int userId) =>
        OffersByUser.TryGetValue(userId, out var l) ? l.Where(o => o.ExpiresAt > DateTime.UtcNow).ToList() : Enumerable.Empty<Offer>();

    /// <summary>Gives the player the abandoned-checkout offer for a plain pack they started to buy,
    /// unless they already hold a live one. Call under Sync.</summary>
    static void GrantAbandonedCheckoutOffer(int userId, string productId)
    {
        if (!productId.StartsWith("pack_") || productId.EndsWith("_bonus")) return;
        if (LiveOffers(userId).Any(o => o.OfferKey == AbandonedCheckoutOfferKey)) return;
        var list = OffersByUser.TryGetValue(userId, out var l) ? l : OffersByUser[userId] = new();
        list.RemoveAll(o => o.ExpiresAt <= DateTime.UtcNow);
        list.Add(new Offer
        {
            UserOfferId = nextUserOfferId++,
            OfferKey = AbandonedCheckoutOfferKey,
            ProductId = AbandonedCheckoutOfferSku,
            ExpiresAt = DateTime.UtcNow + OfferLifetime,
            AbandonedProductId = productId,
        });
    }

    static object PackageJson(Package p) => new
    {
        id = p.Id, product_id = p.ProductId, price = p.Price, chips = p.Chips, gems = p.Gems,
    };

    /// <summary>OfferData (src/API/OffersAPIClient.cs).</summary>
    static object OfferJson(Offer o) => new
    {
        user_offer_id = o.UserOfferId,
        offer_key = o.OfferKey,
        product_id = o.ProductId,
        expires_at = o.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        display = new { product_ids = new[] { o.ProductId } },
        context = o.AbandonedProductId == null ? (object)new { } : new { abandoned_product_id = o.AbandonedProductId },
    };
}
