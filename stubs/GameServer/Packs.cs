// Stand-in for the game's server (not rebuilt): the packs area — buying a pack with gems and opening
// it at once (POST season-pass/packs/open), the items packs can drop (GET season-pass/packs/spin-pool),
// the player's inventory of unopened packs (GET inventory, POST inventory/open-pack) and the count of
// each avatar item in circulation (season-pass/items/circulation), and the serial numbers of the
// player's copies (GET season-pass/user/avatar-items). Paths and fields follow
// src/API/InventoryAPIClient.cs, PackOpenResult.cs, CirculationAPIClient.cs,
// src/UI/PurchaseSceneController.cs (OpenPackFromServer) and AvatarCustomizerController.cs.
//
// Pack prices match src/Resources/PackDataSO.json; slots, rarity odds and currency bundles match the
// odds the game shows (src/UI/PackProbabilitiesPopupController.cs). Items are drawn from the catalog
// (Catalog.cs) by rarity and granted to the player on opening, so they can be kept or traded in
// (auth/trade-item). Unopened packs come from other areas' rewards through GrantPack; with
// --starter-packs (e.g. "envelope=1,holdall=2") every player also starts with those packs.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Packs
{
    public enum Roll { Standard, UncommonPlus, RarePlus }
    public sealed record PackType(string Id, long CostGems, Roll[] Slots);
    public sealed record CurrencyBundle(string Tier, string Name, double Chance, long Chips, long Gems);

    public static readonly PackType[] Types =
    {
        new("envelope", 400, new[] { Roll.Standard }),
        new("holdall", 1200, new[] { Roll.UncommonPlus, Roll.Standard }),
        new("briefcase", 3000, new[] { Roll.RarePlus, Roll.Standard, Roll.Standard }),
    };

    // Odds per roll: rarity class -> chance ("currency" = a currency bundle).
    static readonly Dictionary<Roll, (string Class, double Chance)[]> Odds = new()
    {
        [Roll.Standard] = new[] { ("common", 0.6), ("uncommon", 0.17), ("rare", 0.029), ("ultrarare", 0.001), ("currency", 0.2) },
        [Roll.UncommonPlus] = new[] { ("uncommon", 0.82), ("rare", 0.16), ("ultrarare", 0.02) },
        [Roll.RarePlus] = new[] { ("rare", 0.9), ("ultrarare", 0.1) },
    };

    static readonly Dictionary<string, string[]> RaritiesOfClass = new()
    {
        ["common"] = new[] { "commonblue", "commonred" },
        ["uncommon"] = new[] { "uncommonbrown", "uncommongreen" },
        ["rare"] = new[] { "rare" },
        ["ultrarare"] = new[] { "ultrarare" },
    };

    static readonly Dictionary<string, int> RarityStars = new()
    {
        ["basic"] = 0, ["commonblue"] = 1, ["commonred"] = 1, ["uncommonbrown"] = 2, ["uncommongreen"] = 2, ["rare"] = 3, ["ultrarare"] = 4,
    };

    public static readonly CurrencyBundle[] CurrencyBundles =
    {
        new("small", "Small Bundle", 0.6, 500, 50),
        new("medium", "Medium Bundle", 0.3, 2000, 200),
        new("large", "Large Bundle", 0.09, 10000, 500),
        new("jackpot", "Jackpot Bundle", 0.01, 50000, 2000),
    };

    /// <summary>Every catalog item a pack can drop: all but the basic (starter) items.</summary>
    public static readonly Catalog.Item[] Droppable = Catalog.Items.Where(i => i.Rarity != "basic").ToArray();

    /// <summary>Unopened packs given to every player (from --starter-packs), pack type -> count.</summary>
    public static readonly Dictionary<string, int> StarterPacks = new();

    // user id -> pack type -> (instance id of the stack, quantity)
    static readonly Dictionary<int, Dictionary<string, (int InstanceId, int Quantity)>> Inventories = new();
    static readonly Dictionary<string, int> Minted = new();                       // item id -> serial numbers issued
    static readonly Dictionary<int, List<(string ItemId, int Serial, DateTime Acquired)>> Serials = new(); // user id -> copies drawn
    static readonly Dictionary<string, object> AnswersByRequestId = new();        // a retried purchase gets its first answer
    static int nextInstanceId = 1;

    public static void MapPacks(WebApplication app, ServerState state)
    {
        lock (state.Sync) state.AccountDeleted += id => { Inventories.Remove(id); Serials.Remove(id); };

        app.MapPost("/season-pass/packs/open", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var type = FindType(Str(b, "pack_type_id"));
                if (type == null) return Error(400, "Unknown pack type", "UNKNOWN_PACK_TYPE");
                var currency = Str(b, "currency_type") ?? "gems";
                if (currency != "gems") return Error(400, "Packs are sold for gems only", "UNSUPPORTED_CURRENCY");
                var requestId = Str(b, "request_id");
                var key = requestId == null ? null : $"{a.Id}:{requestId}";
                if (key != null && AnswersByRequestId.TryGetValue(key, out var earlier)) return Ok(earlier);
                if (a.Gems < type.CostGems)
                    return Error(400, $"Not enough gems. The {type.Id} costs {type.CostGems} gems.", "INSUFFICIENT_GEMS");
                a.Gems -= type.CostGems;
                var answer = Open(state, a, type);
                if (key != null) AnswersByRequestId[key] = answer;
                return Ok(answer);
            }
        });

        app.MapGet("/season-pass/packs/spin-pool", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                return Ok(new { item_ids = Droppable.Select(i => i.Id) });
            }
        });

        app.MapGet("/inventory", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                return Ok(new
                {
                    items = InventoryOf(a.Id).Where(kv => kv.Value.Quantity > 0).Select(kv => new
                    {
                        instance_id = kv.Value.InstanceId, pack_type_id = kv.Key + "_pack", quantity = kv.Value.Quantity,
                    }),
                });
            }
        });

        app.MapPost("/inventory/open-pack", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                if (b["instance_id"] is not JsonValue v || !v.TryGetValue<int>(out var instanceId)) return Error(400, "Missing instance_id");
                var inv = InventoryOf(a.Id);
                var stack = inv.FirstOrDefault(kv => kv.Value.InstanceId == instanceId && kv.Value.Quantity > 0);
                if (stack.Key == null) return Error(404, "You don't have this pack.", "PACK_NOT_OWNED");
                inv[stack.Key] = (stack.Value.InstanceId, stack.Value.Quantity - 1);
                return Ok(Open(state, a, FindType(stack.Key)!));
            }
        });

        // ---- Circulation: copies of each item held by all players ----

        app.MapGet("/season-pass/items/circulation", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                var map = Catalog.Items.ToDictionary(i => i.Id, i => Circulation(state, i.Id));
                return Ok(new { success = true, circulation = map, total_items = map.Count });
            }
        });

        app.MapGet("/season-pass/items/circulation/{itemId}", (HttpContext ctx, string itemId) =>
        {
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                if (Catalog.Items.All(i => i.Id != itemId)) return Error(404, "Unknown item");
                return Ok(new { success = true, item_id = itemId, total_in_circulation = Circulation(state, itemId) });
            }
        });

        // The serial numbers of the copies the player drew and still owns, in the order drawn.
        app.MapGet("/season-pass/user/avatar-items", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var copies = Serials.GetValueOrDefault(a.Id, new()).Where(c => a.OwnedAvatarParts.GetValueOrDefault(c.ItemId) > 0);
                return Ok(new
                {
                    success = true,
                    items = copies.Select(c => new
                    {
                        user_id = a.Id, item_id = c.ItemId, serial_number = c.Serial, total_in_circulation = Circulation(state, c.ItemId),
                        total_ever_distributed = Minted[c.ItemId], acquired_date = c.Acquired, source = "pack",
                    }).ToList(),
                });
            }
        });

        app.MapPost("/season-pass/items/circulation/batch", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                if (state.UserFrom(ctx) == null) return Unauthorized();
                if (b == null) return Error(400, "Invalid JSON body");
                var ids = (b["item_ids"] as JsonArray)?.Select(n => n?.GetValue<string>()).Where(s => s != null).Distinct().ToList() ?? new();
                var map = ids.Where(id => Catalog.Items.Any(i => i.Id == id)).ToDictionary(id => id!, id => Circulation(state, id!));
                return Ok(new { success = true, circulation = map, total_items = map.Count });
            }
        });
    }

    /// <summary>Gives a player unopened packs ("envelope", "holdall", "briefcase", with or without
    /// "_pack"), for other areas' rewards. Call under Sync.</summary>
    public static bool GrantPack(int userId, string packType, int count = 1)
    {
        var type = FindType(packType);
        if (type == null || count <= 0) return false;
        var inv = InventoryOf(userId);
        var stack = inv.TryGetValue(type.Id, out var s) ? s : (nextInstanceId++, 0);
        inv[type.Id] = (stack.Item1, stack.Item2 + count);
        return true;
    }

    static PackType? FindType(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        id = id.Trim().ToLowerInvariant();
        if (id.EndsWith("_pack")) id = id[..^5];
        return Types.FirstOrDefault(t => t.Id == id);
    }

    static Dictionary<string, (int InstanceId, int Quantity)> InventoryOf(int userId)
    {
        if (Inventories.TryGetValue(userId, out var inv)) return inv;
        inv = Inventories[userId] = new();
        foreach (var (type, n) in StarterPacks)
            if (FindType(type) is PackType t && n > 0) inv[t.Id] = (nextInstanceId++, n);
        return inv;
    }

    static int Circulation(ServerState state, string itemId) =>
        state.Accounts.Values.Sum(a => a.OwnedAvatarParts.GetValueOrDefault(itemId));

    /// <summary>Draws each slot of the pack, grants what it drew and answers PackOpenResult. Call under Sync.</summary>
    static object Open(ServerState state, Account a, PackType type)
    {
        var items = new List<object>();
        long chips = 0, gems = 0;
        foreach (var roll in type.Slots)
        {
            var cls = Pick(Odds[roll], o => o.Chance).Class;
            if (cls == "currency")
            {
                var bundle = Pick(CurrencyBundles, c => c.Chance);
                chips += bundle.Chips;
                gems += bundle.Gems;
                items.Add(new
                {
                    id = "currency_" + bundle.Tier, display_name = bundle.Name, type = "currency_bundle", rarity = "basic",
                    rarity_stars = 0, trade_value = 0L, flavour_text = $"{bundle.Chips:N0} chips and {bundle.Gems:N0} gems.",
                    is_currency = true, currency_chips = bundle.Chips, currency_flash = bundle.Gems, bundle_tier = bundle.Tier,
                    serial_number = (int?)null, total_in_circulation = 0,
                });
                continue;
            }
            var pool = Droppable.Where(i => RaritiesOfClass[cls].Contains(i.Rarity)).ToArray();
            var item = pool[Random.Shared.Next(pool.Length)];
            state.GrantItem(a, item.Id);
            var serial = Minted[item.Id] = Minted.GetValueOrDefault(item.Id) + 1;
            (Serials.TryGetValue(a.Id, out var drawn) ? drawn : Serials[a.Id] = new()).Add((item.Id, serial, DateTime.UtcNow));
            items.Add(new
            {
                id = item.Id, display_name = item.Name, type = item.Slot, rarity = item.Rarity,
                rarity_stars = RarityStars[item.Rarity], trade_value = state.ItemTradeValues.GetValueOrDefault(item.Id),
                flavour_text = item.FlavourText, is_currency = false, currency_chips = 0L, currency_flash = 0L, bundle_tier = (string?)null,
                serial_number = (int?)serial, total_in_circulation = Circulation(state, item.Id),
            });
        }
        a.Balance += chips;
        a.Gems += gems;
        return new
        {
            success = true,
            message = "Pack opened",
            pack_type_id = type.Id,
            rewards = new { items, currency = new { chips, gems } },
            new_balance = new { chips = a.Balance, gems = a.Gems },
        };
    }

    static T Pick<T>(IReadOnlyList<T> options, Func<T, double> chance)
    {
        var r = Random.Shared.NextDouble() * options.Sum(chance);
        foreach (var o in options)
        {
            r -= chance(o);
            if (r < 0) return o;
        }
        return options[^1];
    }
}
