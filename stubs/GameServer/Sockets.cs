// Stand-in for the game's server (not rebuilt): the WebSocket endpoint that
// src/Managers/WebSocketManager.cs opens at APIConfig.webSocketURL (ws://host:port, path "/") with
// "Authorization: Bearer <token>" on the upgrade. A bad or missing token is refused before the
// upgrade (401). Each message either way is {"type": string, "data": object}; incoming ones go to
// state.WsHandlers[type], and areas answer through WsSession.Send or state.SendToPlayer.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameServer;

public static class Sockets
{
    public static void MapSockets(WebApplication app, ServerState state)
    {
        app.Map("/", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                await ServerState.Error(400, "Expected a WebSocket upgrade").ExecuteAsync(ctx);
                return;
            }
            Account? user;
            lock (state.Sync) user = state.UserFrom(ctx);
            if (user == null)
            {
                await ServerState.Unauthorized().ExecuteAsync(ctx);
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var session = new WsSession { UserId = user.Id, Socket = socket, State = state };
            state.AddSocket(session);
            try { await Receive(state, session, ctx.RequestAborted); }
            finally { state.RemoveSocket(session); }
        });
    }

    static async Task Receive(ServerState state, WsSession session, CancellationToken abort)
    {
        var socket = session.Socket;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(buffer, abort);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await session.SendLock.WaitAsync();
                    try { if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                    finally { session.SendLock.Release(); }
                    break;
                }
                message.Write(buffer, 0, r.Count);
                if (message.Length > 1024 * 1024) { await session.Send("error", new { error = "Message too large", errorType = "invalid_action" }); message.SetLength(0); continue; }
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                await Dispatch(state, session, text);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    static async Task Dispatch(ServerState state, WsSession session, string text)
    {
        JsonObject? msg;
        try { msg = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { msg = null; }
        var type = msg == null ? null : ServerState.Str(msg, "type");
        if (string.IsNullOrEmpty(type))
        {
            await session.Send("error", new { error = "Messages must be JSON {type, data}", errorType = "invalid_action" });
            return;
        }
        var data = msg!["data"] as JsonObject ?? new JsonObject();
        if (!state.WsHandlers.TryGetValue(type, out var handler))
        {
            await session.Send("error", new { error = $"Unknown message type: {type}", errorType = "invalid_action", type });
            return;
        }
        try { await handler(session, data); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"ws handler {type} failed: {e}");
            await session.Send("error", new { error = "Something went wrong. Please try again.", errorType = "server_error", type });
        }
    }
}
