// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (engine not rebuilt): real HTTP through one
// shared HttpClient on a worker thread; the answer is stored and the operation completed on the player loop
// (next frame), with Unity's result kinds and error wording.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;
        private volatile bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds before the request gives up; 0 means no limit.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            var request = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            if (!string.IsNullOrEmpty(form))
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(form)) { contentType = "application/x-www-form-urlencoded" };
            return request;
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and cannot be sent again");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception e)
            {
                Finish(0, null, null, Result.ConnectionError, e is UriFormatException ? "Cannot resolve destination host" : e.Message);
                return operation;
            }
            var token = cancel.Token;
            Interlocked.Increment(ref EngineLoop.RequestsInFlight);
            Task.Run(() => Exchange(message, token));
            return operation;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), new Uri(url));
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string type = requestHeaders.TryGetValue("Content-Type", out var t) ? t : uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
            }
            foreach (var h in requestHeaders)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        private async Task Exchange(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                await ExchangeOnce(message, token).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref EngineLoop.RequestsInFlight);
            }
        }

        private async Task ExchangeOnce(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (var response = await Client.SendAsync(message, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers.Concat(response.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                    int code = (int)response.StatusCode;
                    if (code >= 400)
                        Finish(code, body, headers, Result.ProtocolError,
                               $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}".TrimEnd());
                    else
                        Finish(code, body, headers, Result.Success, null);
                }
            }
            catch (OperationCanceledException)
            {
                Finish(0, null, null, Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                string text;
                switch (e.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError: text = "Cannot resolve destination host"; break;
                    case HttpRequestError.SecureConnectionError: text = "Unable to complete SSL connection"; break;
                    case HttpRequestError.ConnectionError: text = "Cannot connect to destination host"; break;
                    default: text = e.Message; break;
                }
                Finish(0, null, null, Result.ConnectionError, text);
            }
            catch (Exception e)
            {
                Finish(0, null, null, Result.ConnectionError, e.Message);
            }
        }

        // Stores the outcome on the player loop at the start of the next frame, then completes the operation.
        private void Finish(long code, byte[] body, Dictionary<string, string> headers, Result outcome, string message)
        {
            EngineLoop.Post(() =>
            {
                if (isDone) return;
                responseCode = code;
                if (headers != null) responseHeaders = headers;
                downloadHandler?.Receive(body);
                result = outcome;
                error = message;
                isDone = true;
                operation.Complete();
            });
        }

        public void Abort()
        {
            if (operation == null || isDone) return;
            aborted = true;
            cancel?.Cancel();
        }

        /// <summary>
        /// This only aborts: unlike Unity, whose Dispose by default also disposes the download and
        /// upload handlers, the handlers here stay readable after Dispose.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);

        internal void Receive(byte[] body) => data = body ?? Array.Empty<byte>();
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
