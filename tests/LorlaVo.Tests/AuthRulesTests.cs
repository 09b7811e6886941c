using System.Net;
using System.Net.Sockets;
using System.Text;
using LorlaVo.API;
using LorlaVo.Storage;
using UnityEngine;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class AuthRulesTests : GameTest
    {
        public AuthRulesTests(ServerFixture server) : base(server) { }

        private static APIConfig ConfigFor(string baseUrl)
        {
            var config = Resources.Load<APIConfig>("APIConfig");
            config.baseURL = baseUrl;
            return config;
        }

        [Fact]
        public void SavedTokensAreStoredEncryptedLoadBackAndClear()
        {
            SecureStorage.SaveAuthTokens("user-token-1", "refresh-token-1", "me@example.test");

            Assert.NotEqual("user-token-1", PlayerPrefs.GetString("user_token"));
            Assert.Equal(("user-token-1", "refresh-token-1", "me@example.test"), SecureStorage.LoadAuthTokens());

            SecureStorage.ClearAuthTokens();
            Assert.False(SecureStorage.HasSavedTokens());
            Assert.Equal((null, null, null), SecureStorage.LoadAuthTokens());
            Assert.True(SecureStorage.IsTokenExpired());
        }

        [Theory]
        [InlineData(1, 4320, false)]
        [InlineData(4321, 4320, true)]
        [InlineData(3, 2, true)]
        public void TokenExpiresByItsSavedTimeAndTheExpiryHours(int savedHoursAgo, int expiryHours, bool expired)
        {
            SecureStorage.SaveAuthTokens("t", "r", "me@example.test");
            PlayerPrefs.SetString("token_timestamp", DateTime.UtcNow.AddHours(-savedHoursAgo).ToString("o"));

            Assert.Equal(expired, SecureStorage.IsTokenExpired(expiryHours));
        }

        [Theory]
        [InlineData(502, 2, 3, true)]    // two gateway errors, then the answer
        [InlineData(504, 9, 3, false)]   // gives up after MAX_RETRIES attempts
        [InlineData(500, 9, 1, false)]   // not a transient gateway error: no retry
        public void GetRetriesOnlyTransientGatewayErrors(int status, int failures, int expectedRequests, bool answered)
        {
            using var server = new ScriptedServer(status, failures, "{\"message\":\"busy\"}", "{\"success\":true,\"stats\":{\"overall\":[]}}");
            bool done = false;
            MyStatsData stats = null;
            new StatsAPIClient(ConfigFor(server.Url)).GetMyStats(s => { stats = s; done = true; });

            Assert.True(RunUntil(() => done));
            Assert.Equal(expectedRequests, server.Requests);
            Assert.Equal(answered, stats != null);
        }

        [Theory]
        [InlineData("{\"message\":\"Try again shortly\",\"error\":\"Bad Gateway\"}", "Try again shortly")]
        [InlineData("{\"error\":\"Bad Gateway\"}", "Bad Gateway")]
        [InlineData("<html>bad gateway</html>", "HTTP/1.1 502 Bad Gateway")]
        public void PostIsSentOnceAndSurfacesTheErrorMessage(string errorBody, string expected)
        {
            using var server = new ScriptedServer(502, 9, errorBody, "{}");
            string message = null;
            var auth = new AuthAPIClient(ConfigFor(server.Url));
            auth.OnForgotPasswordCompleted.AddListener((ok, m) => message = m);
            auth.ForgotPassword("me@example.test");

            Assert.True(RunUntil(() => message != null));
            Assert.Equal(expected, message);
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public void UpdateRequiredRefusalIsFlaggedForTheUpdateNotice()
        {
            using var gated = new ServerFixture("--min-client-version 2.0");   // this build is Application.version 1.0.0
            Assert.False(ClientUpdateNotice.IsRequired);
            string message = null;
            var auth = new AuthAPIClient(ConfigFor(gated.BaseUrl));
            auth.OnLoginCompleted.AddListener((ok, m) => message = m);
            auth.Login(gated.Register(), "password123");

            Assert.True(RunUntil(() => message != null));
            Assert.Equal("A newer version of the game is required. Please update.", message);
            Assert.True(ClientUpdateNotice.IsRequired);
            Assert.True(ClientUpdateNotice.ShouldShow);
        }

        /// <summary>Answers every path with the given status for the first requests, then 200; counts requests.</summary>
        private sealed class ScriptedServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private int requests;

            public string Url { get; }
            public int Requests => Volatile.Read(ref requests);

            public ScriptedServer(int status, int failures, string errorBody, string okBody)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
                probe.Stop();
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext ctx;
                        try { ctx = await listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        bool fail = Interlocked.Increment(ref requests) <= failures;
                        ctx.Response.StatusCode = fail ? status : 200;
                        var bytes = Encoding.UTF8.GetBytes(fail ? errorBody : okBody);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }
    }
}
