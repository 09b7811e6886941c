// Stand-in for the NativeWebSocket package's WebSocket (engine not rebuilt): a real connection through
// System.Net.WebSockets.ClientWebSocket. Connect() completes when the socket has closed (or failed to open);
// OnOpen/OnMessage/OnError/OnClose are queued from the network thread and raised only by DispatchMessageQueue().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public enum WebSocketCloseCode
    {
        NotSet = 0,
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        UnsupportedData = 1003,
        Undefined = 1004,
        NoStatus = 1005,
        Abnormal = 1006,
        InvalidData = 1007,
        PolicyViolation = 1008,
        TooBig = 1009,
        MandatoryExtension = 1010,
        ServerError = 1011,
        TlsHandshakeFailure = 1015,
    }

    public class WebSocket
    {
        private static readonly ConcurrentDictionary<WebSocket, bool> Live = new ConcurrentDictionary<WebSocket, bool>();
        private readonly string url;
        private readonly Dictionary<string, string> headers;
        private readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource connectCancel = new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private ClientWebSocket socket;
        private volatile WebSocketState state = WebSocketState.Closed;
        private volatile bool closeRequested;

        public WebSocket(string url, Dictionary<string, string> headers = null)
        {
            this.url = url;
            this.headers = headers;
        }

        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action<string> OnError;
        public event Action<WebSocketCloseCode> OnClose;

        public WebSocketState State => state;

        /// <summary>Opens the connection and keeps receiving; the task ends when the socket is closed.
        /// A failure to open is reported through OnError (not thrown).</summary>
        public async Task Connect()
        {
            state = WebSocketState.Connecting;
            socket = new ClientWebSocket();
            try
            {
                if (headers != null)
                    foreach (var h in headers) socket.Options.SetRequestHeader(h.Key, h.Value);
                await socket.ConnectAsync(new Uri(url), connectCancel.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                state = WebSocketState.Closed;
                socket.Dispose();
                if (!closeRequested) events.Enqueue(() => OnError?.Invoke(Describe(e)));
                finished.TrySetResult(true);
                return;
            }

            state = closeRequested ? WebSocketState.Closing : WebSocketState.Open;
            events.Enqueue(() => OnOpen?.Invoke());
            Live[this] = true;
            WebSocketCloseCode code = await Receive().ConfigureAwait(false);
            Live.TryRemove(this, out _);
            state = WebSocketState.Closed;
            socket.Dispose();
            events.Enqueue(() => OnClose?.Invoke(code));
            finished.TrySetResult(true);
        }

        private async Task<WebSocketCloseCode> Receive()
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        var status = socket.CloseStatus ?? WebSocketCloseStatus.Empty;
                        if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            state = WebSocketState.Closing;
                            await SendClose(status).ConfigureAwait(false);
                        }
                        return closeRequested ? WebSocketCloseCode.Normal : (WebSocketCloseCode)(int)status;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    events.Enqueue(() => OnMessage?.Invoke(data));
                }
            }
            catch (Exception)
            {
                return closeRequested ? WebSocketCloseCode.Normal : WebSocketCloseCode.Abnormal;
            }
        }

        private async Task SendClose(WebSocketCloseStatus status)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    await socket.CloseOutputAsync(status, "", limit.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
            finally { sendLock.Release(); }
        }

        public async Task SendText(string message)
        {
            if (state != WebSocketState.Open) return;
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            await sendLock.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sendLock.Release(); }
        }

        /// <summary>Closes with a normal close code and waits (a few seconds at most) until the socket is closed.</summary>
        public async Task Close()
        {
            closeRequested = true;
            if (state == WebSocketState.Closed) return;
            if (state == WebSocketState.Connecting) connectCancel.Cancel();
            else if (state == WebSocketState.Open)
            {
                state = WebSocketState.Closing;
                await SendClose(WebSocketCloseStatus.NormalClosure).ConfigureAwait(false);
            }
            if (await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false) != finished.Task)
                socket?.Abort();
        }

        /// <summary>The system drops every open connection (an app suspended in the background): each closes abnormally.</summary>
        internal static void DropAll()
        {
            foreach (var ws in Live.Keys)
            {
                ws.state = WebSocketState.Closed;
                ws.socket.Abort();
            }
        }

        /// <summary>Raises the queued events on the calling (main) thread.</summary>
        public void DispatchMessageQueue()
        {
            // Open, error and close events wait in this queue too, whereas NativeWebSocket queues
            // only incoming messages and raises OnOpen, OnError and OnClose straight from the
            // connecting task.
            for (int n = events.Count; n > 0 && events.TryDequeue(out var raise); n--) raise();
        }

        private static string Describe(Exception e)
        {
            string text = e.Message;
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException) text += " " + inner.Message;
            return text;
        }
    }
}
