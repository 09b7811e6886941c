// Stand-in for the game's server (not rebuilt): one ASP.NET Core process, state in memory, bound to
// 127.0.0.1 on APIConfig's default port 3000 (src/API/APIConfig.cs), or on the port given with
// `--port N` (`--port 0` picks a free one). Prints `listening on http://127.0.0.1:N` once it
// accepts connections. Each area maps its own routes from a Map...(app, state) method in its file.
//
// Optional: --min-client-version V (older X-App-Version headers get 403 UPDATE_REQUIRED, as
// BaseAPIClient.FlagIfUpdateRequired reads it), --latest-client-version V and --update-url URL
// (auth/user then carries client_update for older clients). --starter-packs envelope=1,holdall=2 gives
// every player those unopened packs (Packs.cs). --roulette-answer-delay S / --roulette-arrival-delay S
// slow each roulette spin's answer / request by S seconds (Roulette.cs).
// --plinko-bonus-max N fills the Plinko bonus after N trigger balls instead of 90 (Plinko.cs).
// --poker-seed N deals every poker table's cards and plays its bots from the random seed N (Poker.cs).
// --day-seconds N makes a server day last N seconds instead of a real day: the daily and weekly
// leaderboards' periods (Leaderboard.cs) and the login days of the 7-day streak (ServerState.cs) follow it.
// --sports-hour-seconds N makes an hour of the sports fixtures' calendar last N seconds: fixtures kick
// off six such hours apart and a match is over two after kick-off, when its bets are settled (SportsBetting.cs).
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using GameServer;

var state = new ServerState();
int port = 3000;
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--min-client-version": state.MinClientVersion = Version.Parse(Next()); break;
        case "--latest-client-version": state.LatestClientVersion = Version.Parse(Next()); break;
        case "--update-url": state.ClientUpdateUrl = Next(); break;
        case "--roulette-answer-delay": Roulette.AnswerDelay = TimeSpan.FromSeconds(double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture)); break;
        case "--roulette-arrival-delay": Roulette.ArrivalDelay = TimeSpan.FromSeconds(double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture)); break;
        case "--starter-packs": foreach (var p in Next().Split(',', StringSplitOptions.RemoveEmptyEntries)) Packs.StarterPacks[p.Split('=')[0]] = int.Parse(p.Split('=')[1]); break;
        case "--plinko-bonus-max": Plinko.BonusMax = int.Parse(Next()); break;
        case "--poker-seed": PokerTable.Seed = int.Parse(Next()); break;
        case "--day-seconds": ServerState.DayLength = TimeSpan.FromSeconds(double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture)); break;
        case "--sports-hour-seconds": SportsBetting.Hour = TimeSpan.FromSeconds(double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture)); break;
        default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
    }
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));

var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

// Version gate: a client older than --min-client-version is refused on every path.
app.Use(async (ctx, next) =>
{
    if (state.MinClientVersion != null && Version.TryParse(ctx.Request.Headers["X-App-Version"].ToString(), out var v) && v < state.MinClientVersion)
    {
        await ServerState.Error(403, "A newer version of the game is required. Please update.", "UPDATE_REQUIRED").ExecuteAsync(ctx);
        return;
    }
    await next(ctx);
});

Accounts.MapAccounts(app, state);
Stats.MapStats(app, state);
Sockets.MapSockets(app, state);
Blackjack.MapBlackjack(app, state);
Poker.MapPoker(app, state);
DailyTasks.MapDailyTasks(app, state);
SeasonPass.MapSeasonPass(app, state);
Ticker.MapTicker(app, state);
Shop.MapShop(app, state);
Packs.MapPacks(app, state);
Leaderboard.MapLeaderboard(app, state);
Friends.MapFriends(app, state);
Referral.MapReferral(app, state);
Crm.MapCrm(app, state);
Surveys.MapSurveys(app, state);
Roulette.MapRoulette(app, state);
Plinko.MapPlinko(app, state);
PowerPump.MapPowerPump(app, state);
Slots.MapSlots(app, state);
SportsBetting.MapSportsBetting(app, state);

// Any other path: a JSON 404 the clients can read (BaseAPIClient takes "message").
app.MapFallback(() => ServerState.Error(404, "Not found"));

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
Console.WriteLine($"listening on http://127.0.0.1:{new Uri(address).Port}");
await app.WaitForShutdownAsync();
return 0;
