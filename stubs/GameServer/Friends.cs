// Stand-in for the game's server (not rebuilt): the friends area — search, requests in and out,
// accept/reject, the list with each friend's presence, and remove — shaped as
// src/API/FriendsAPIClient.cs reads them. Presence comes from what the server holds: an open
// WebSocket is "online-in-lobby", a seat at a poker cash table (state.PlayerTable) is
// "online-in-game" with that table, otherwise "offline".
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public sealed class Friendship
{
    public int Id, UserId, FriendId;          // UserId sent the request to FriendId
    public string Status = "pending";         // pending | accepted | rejected
    public DateTime CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow;
    public int Other(int me) => me == UserId ? FriendId : UserId;
}

public static class Friends
{
    /// <summary>Shortest search text the server looks up (the client asks for 3).</summary>
    public const int MinQueryLength = 2;

    public static void MapFriends(WebApplication app, ServerState state)
    {
        var rows = new List<Friendship>();
        int nextId = 1;
        lock (state.Sync) state.AccountDeleted += id => rows.RemoveAll(f => f.UserId == id || f.FriendId == id);

        Friendship? Between(int a, int b) => rows.FirstOrDefault(f => f.Status != "rejected" && (f.UserId == a && f.FriendId == b || f.UserId == b && f.FriendId == a));

        void Recount(Account a) => a.FriendCount = rows.Count(f => f.Status == "accepted" && (f.UserId == a.Id || f.FriendId == a.Id));

        object Row(Friendship f) => new { id = f.Id, user_id = f.UserId, friend_id = f.FriendId, status = f.Status, createdAt = f.CreatedAt.ToString("o"), updatedAt = f.UpdatedAt.ToString("o") };

        object Summary(Account a) => new { id = a.Id, display_name = Name(a), avatar_data = a.AvatarData };

        app.MapGet("/friends/search", (HttpContext ctx, string? query) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                var q = query?.Trim() ?? "";
                if (q.Length < MinQueryLength) return Error(400, $"Search needs at least {MinQueryLength} characters");
                var found = state.Accounts.Values
                    .Where(a => a.Id != me.Id && new[] { a.DisplayName, a.Nickname, a.FirstName }.Any(n => n?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
                    .OrderBy(a => Name(a), StringComparer.OrdinalIgnoreCase).Take(20)
                    .Select(a =>
                    {
                        var f = Between(me.Id, a.Id);
                        var relationship = f == null ? "none" : f.Status == "accepted" ? "accepted" : f.UserId == me.Id ? "pending_outgoing" : "pending_incoming";
                        return new { id = a.Id, display_name = Name(a), avatar_data = a.AvatarData, status = Presence(state, a.Id).Status, relationship, friendship_id = f?.Id };
                    }).ToList();
                return Ok(found);
            }
        });

        app.MapPost("/friends/request", async (HttpContext ctx) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                if (b == null || b["friendId"] is not JsonValue v || !v.TryGetValue<int>(out var friendId)) return Error(400, "friendId is required");
                if (friendId == me.Id) return Error(400, "You can't add yourself as a friend");
                if (!state.Accounts.ContainsKey(friendId)) return Error(404, "Player not found");
                var existing = Between(me.Id, friendId);
                if (existing?.Status == "accepted") return Error(409, "You are already friends");
                if (existing != null) return Error(409, existing.UserId == me.Id ? "Friend request already sent" : "This player has already sent you a request");
                var f = new Friendship { Id = nextId++, UserId = me.Id, FriendId = friendId };
                rows.Add(f);
                return Ok(new { message = "Friend request sent", friendship = Row(f) }, 201);
            }
        });

        app.MapPut("/friends/request/{id:int}", async (HttpContext ctx, int id) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                var status = b == null ? null : Str(b, "status");
                if (status is not ("accepted" or "rejected")) return Error(400, "status must be accepted or rejected");
                var f = rows.FirstOrDefault(r => r.Id == id && r.FriendId == me.Id);
                if (f == null) return Error(404, "Friend request not found");
                if (f.Status != "pending") return Error(409, "This request has already been answered");
                f.Status = status;
                f.UpdatedAt = DateTime.UtcNow;
                Recount(me);
                if (state.Accounts.TryGetValue(f.UserId, out var requester)) Recount(requester);
                return Ok(new { message = status == "accepted" ? "Friend request accepted" : "Friend request rejected", friendship = Row(f) });
            }
        });

        app.MapGet("/friends/pending", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                return Ok(rows.Where(f => f.FriendId == me.Id && f.Status == "pending" && state.Accounts.ContainsKey(f.UserId))
                    .Select(f => new { id = f.Id, user_id = f.UserId, friend_id = f.FriendId, status = f.Status, createdAt = f.CreatedAt.ToString("o"), updatedAt = f.UpdatedAt.ToString("o"), User = Summary(state.Accounts[f.UserId]) }).ToList());
            }
        });

        app.MapGet("/friends/pending/outgoing", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                return Ok(rows.Where(f => f.UserId == me.Id && f.Status == "pending" && state.Accounts.ContainsKey(f.FriendId))
                    .Select(f => new { id = f.Id, user_id = f.UserId, friend_id = f.FriendId, status = f.Status, createdAt = f.CreatedAt.ToString("o"), updatedAt = f.UpdatedAt.ToString("o"), Friend = Summary(state.Accounts[f.FriendId]) }).ToList());
            }
        });

        app.MapGet("/friends/list", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                return Ok(rows.Where(f => f.Status == "accepted" && (f.UserId == me.Id || f.FriendId == me.Id) && state.Accounts.ContainsKey(f.Other(me.Id)))
                    .Select(f =>
                    {
                        var a = state.Accounts[f.Other(me.Id)];
                        var p = Presence(state, a.Id);
                        return new { id = a.Id, display_name = Name(a), avatar_data = a.AvatarData, status = p.Status, gameType = p.GameType, tableId = p.TableId, stakeLevel = p.StakeLevel, friendship_id = f.Id };
                    }).ToList());
            }
        });

        app.MapDelete("/friends/{friendId:int}", (HttpContext ctx, int friendId) =>
        {
            lock (state.Sync)
            {
                var me = state.UserFrom(ctx);
                if (me == null) return Unauthorized();
                var f = Between(me.Id, friendId);
                if (f == null || f.Status != "accepted") return Error(404, "This player is not your friend");
                rows.Remove(f);
                Recount(me);
                if (state.Accounts.TryGetValue(friendId, out var other)) Recount(other);
                return Ok(new { message = "Friend removed", friendId });
            }
        });
    }

    public static string Name(Account a) => a.DisplayName ?? a.Nickname ?? a.FirstName ?? $"Player {a.Id}";

    /// <summary>A player's presence as the friends list shows it. Call under Sync.</summary>
    public static (string Status, string? GameType, string? TableId, int? StakeLevel) Presence(ServerState state, int userId)
    {
        if (state.PlayerTable?.Invoke(userId) is { } t) return ("online-in-game", "poker", t.TableId, t.StakeLevel);
        return state.IsOnline(userId) ? ("online-in-lobby", null, null, null) : ("offline", null, null, null);
    }
}
