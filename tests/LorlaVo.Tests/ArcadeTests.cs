/*
 * Drives the arcade scenes end to end against ServerFixture processes and compares what the UI
 * shows with the server's own records. SignInAndOpen points the loaded APIConfig at one server's
 * HTTP and WebSocket addresses, registers and signs in a new player, waits for the socket and a
 * loaded balance, and then opens a game scene. Get reads the server directly with the stored
 * bearer token, so balances and bet records can be checked against it. Controllers, buttons and
 * labels are reached through private fields, which Field reads and Set writes by reflection. The
 * rules tests build board configs, fixture rows and a slot controller in memory to check geometry,
 * stake caps and bet snapping.
 */
using System.Reflection;
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Monetization;
using LorlaVo.Plinko;
using LorlaVo.Plinko.API;
using LorlaVo.PowerPump;
using LorlaVo.Slots.Core;
using LorlaVo.Slots.Data;
using LorlaVo.Slots.Networking;
using LorlaVo.Slots.UI;
using LorlaVo.SportsBetting;
using LorlaVo.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>A second server stand-in whose Plinko bonus fills after one trigger ball.</summary>
    public sealed class QuickPlinkoBonusServer : IDisposable
    {
        /// <summary>
        /// The "--plinko-bonus-max 1" argument starts a separate server process. As a class fixture
        /// it is created once for every test in ArcadeTests and disposed after them.
        /// </summary>
        public readonly ServerFixture Server = new ServerFixture("--plinko-bonus-max 1");
        public void Dispose() => Server.Dispose();
    }

    [Collection("game")]
    public class ArcadeTests : GameTest, IClassFixture<QuickPlinkoBonusServer>
    {
        private readonly ServerFixture quickBonus;

        /// <summary>
        /// xUnit injects the shared game server through the base constructor and the quick-bonus
        /// server as a class fixture, and only its ServerFixture is kept.
        /// </summary>
        public ArcadeTests(ServerFixture server, QuickPlinkoBonusServer quickBonus) : base(server) { this.quickBonus = quickBonus.Server; }


        /// <summary>A new player signs in on the given server and, once the game's socket is up, opens a game's scene.</summary>
        private static void SignInAndOpen(ServerFixture server, string scene)
        {
            // The asset returned by Resources.Load is changed in memory, so later API and socket
            // calls go to this server. Each call re-points it, which lets tests move between the
            // shared server and their own.
            var config = Resources.Load<APIConfig>("APIConfig");
            config.baseURL = server.BaseUrl;
            config.webSocketURL = $"ws://127.0.0.1:{server.Port}";
            var email = server.Register();
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            // The game scene opens only after the socket is connected and a positive balance has
            // loaded.
            Assert.True(RunUntil(() => WebSocketManager.Instance.IsConnected && PlayerDataManager.Instance.Balance > 0));
            Open(scene);
        }

        /// <summary>GET of a path on the server as the signed-in player.</summary>
        private static JToken Get(ServerFixture server, string path)
        {
            // A new HttpClient is used for each call, and .Result blocks the test thread until the
            // response arrives.
            using var http = new HttpClient();
            // The bearer token is the one the game stored at sign-in, so each read is made as the
            // current player.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LorlaVo.Storage.SecureStorage.LoadAuthTokens().userToken);
            return JToken.Parse(http.GetStringAsync(server.BaseUrl + path).Result);
        }

        private static long ServerBalance(ServerFixture server) => (long)Get(server, "/auth/user")["balance"]!;

        /// <summary>
        /// Writes a field of any visibility declared on the object's runtime type. GetField does
        /// not find private fields of base classes, and a wrong name fails with a
        /// NullReferenceException.
        /// </summary>
        private static void Set(object owner, string field, object value) =>
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(owner, value);

        /// <summary>
        /// Returns true if any notification on screen has a message starting with the given text.
        /// The ?. and the == true comparison make a notification without a message label count as
        /// no match.
        /// </summary>
        private static bool Notice(string startsWith) => UnityEngine.Object.FindObjectsOfType<GeneralNotificationController>()
            .Any(n => Field<TMP_Text>(n, "messageText")?.text.StartsWith(startsWith) == true);

        // ================= Plinko =================

        [Fact]
        public void PlinkoBallsLandOnTheirSlotsArePaidAndFillTheBonusForAFreeRound()
        {
            // Runs on the quick-bonus server so that a single trigger ball fills the bonus.
            SignInAndOpen(quickBonus, "PlinkoScene");
            var scene = Find<PlinkoSceneController>();
            var game = Field<PlinkoGameManager>(scene, "gameManager");
            var bets = Field<PlinkoBetController>(scene, "betController");
            var results = Field<PlinkoResultsPanel>(scene, "resultsPanel");
            var bonus = Field<PlinkoBonusController>(scene, "bonusController");
            var validated = new List<PlinkoBallValidatedMessage>();
            PlinkoGameResults ended = null;
            // The listeners collect each ball's validation and the final round results so the
            // assertions can compare them.
            game.OnBallValidated.AddListener(validated.Add);
            game.OnGameEnded.AddListener(r => ended = r);
            var balance = PlayerDataManager.Instance.Balance;

            Click(Field<Button>(bets, "betPlusButton"));                       // 50 -> 100 a ball
            for (var i = 1; i < 10; i++) Click(Field<Button>(bets, "ballPlusButton"));  // 10 balls
            // Plays one paid round of 10 balls at 100 each. Each ball must pay floor(100 ×
            // multiplier): 0.1 pays 10 and 1.5 pays 150. The round total must be their sum, and
            // the expected balance moves by that total less the 1,000 staked.
            void PlayRound()
            {
                validated.Clear();
                ended = null;
                Click(Field<Button>(scene, "playButton"));
                // Ten balls can take a while to drop, hence the 60-second limit.
                Assert.True(RunUntil(() => ended != null, 60), "no game end");
                Assert.Equal(10, validated.Count);
                Assert.All(validated, v => Assert.True(v.validation.valid, v.validation.reason));   // each ball followed its path to the server's slot
                // Converting to decimal first keeps a binary product such as 100 × 0.29 from
                // landing just under 29 and flooring to 28.
                Assert.All(validated, v => Assert.Equal((long)Math.Floor(100 * (decimal)v.multiplier), v.winAmount));
                Assert.Equal(validated.Sum(v => v.winAmount), ended!.totalWin);
                balance += ended.totalWin - 1000;
            }

            PlayRound();
            // After the first round, the tracked balance must match the server's figure exactly.
            Assert.Equal(balance, ServerBalance(quickBonus));
            // The results panel shows one non-empty line per ball.
            Assert.Equal(10, Field<TMP_Text>(results, "ballResultsLabel").text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.True(RunUntil(() => Field<TMP_Text>(results, "totalWinLabel").text == UtilitiesManager.FormatNumberWithCommas(ended!.totalWin)));
            Assert.True(RunUntil(() => Field<TMP_Text>(bets, "balanceLabel").text == UtilitiesManager.FormatNumber(balance, 4)));

            // A ball on a 0.1 slot fills this server's one-ball bonus (more than half the balls land there).
            for (var round = 1; round < 3 && !game.IsBonusReady; round++) PlayRound();
            // The first round plus at most two more must have filled the bonus, and its label must
            // read full.
            Assert.True(game.IsBonusReady);
            Assert.Equal("1/1", Field<TMP_Text>(bonus, "progressLabel").text);
            var startBonus = Field<Button>(bonus, "startBonusButton");
            Assert.True(RunUntil(() => startBonus.gameObject.activeSelf));

            validated.Clear();
            ended = null;
            Click(startBonus);
            Assert.True(RunUntil(() => ended != null, 60), "no bonus round end");
            // The bonus round drops five balls, not the ten chosen for the paid rounds.
            Assert.Equal(5, validated.Count);
            Assert.All(validated, v => Assert.Equal((long)Math.Floor(100 * (decimal)v.multiplier), v.winAmount));
            Assert.Equal(balance + ended!.totalWin, ServerBalance(quickBonus));   // the bonus round is free
            // Starting the bonus round uses up the progress, which returns to 0/1.
            Assert.True(RunUntil(() => Field<TMP_Text>(bonus, "progressLabel").text == "0/1"));
        }

        /// <summary>
        /// Each case writes the bet and ball count straight into the bet controller, so the plus
        /// buttons' own limits do not apply. A null notice accepts either the low-balance popup or
        /// a "Not enough chips" notice.
        /// </summary>
        [Theory]
        [InlineData(2_000_000, 1, "Maximum bet is")]   // over the board's 1,000,000 a ball
        [InlineData(5_000, 10, null)]                    // 50,000 in all, over the new player's 10,000
        [InlineData(10, 1, "Bets are between")]          // under the server's 50 a ball: the server refuses the start
        public void APlinkoStakeOverTheMaximumOrTheBalanceIsRefused(long stake, int balls, string notice)
        {
            SignInAndOpen(Server, "PlinkoScene");
            var scene = Find<PlinkoSceneController>();
            var bets = Field<PlinkoBetController>(scene, "betController");
            var game = Field<PlinkoGameManager>(scene, "gameManager");
            Set(bets, "currentBet", stake);
            Set(bets, "currentBallCount", balls);

            Click(Field<Button>(scene, "playButton"));
            Assert.True(RunUntil(() => notice != null ? Notice(notice) : Find<LowBalancePopupController>() != null || Notice("Not enough chips")));
            // The extra second gives a round that started late the chance to show up before the
            // checks below.
            RunUntil(() => false, 1);
            Assert.False(game.IsGameActive);
            Assert.True(Field<Button>(scene, "playButton").interactable);
            // The server must still hold the new player's untouched 10,000.
            Assert.Equal(10000, ServerBalance(Server));
        }

        [Fact]
        public void APlinkoRoundCutOffByALostConnectionShowsTheBalanceItHadReached()
        {
            SignInAndOpen(Server, "PlinkoScene");
            var scene = Find<PlinkoSceneController>();
            var game = Field<PlinkoGameManager>(scene, "gameManager");
            var bets = Field<PlinkoBetController>(scene, "betController");
            var validated = new List<PlinkoBallValidatedMessage>();
            game.OnBallValidated.AddListener(validated.Add);
            // With a 2-second gap between balls, a 10-ball round lasts about 20 seconds, which is
            // long enough to be cut off partway.
            Set(scene, "ballDropDelay", 2f);
            for (var i = 1; i < 10; i++) Click(Field<Button>(bets, "ballPlusButton"));  // 10 balls, one every 2 s

            Click(Field<Button>(scene, "playButton"));
            Assert.True(RunUntil(() => game.IsGameActive));
            Touch("pause");
            RunUntil(() => false, 6f);           // long enough away for the device to drop the connection
            Touch("resume");
            // The play button must be usable again right after resume, without waiting for the
            // round to finish.
            Assert.True(Field<Button>(scene, "playButton").interactable);   // the round is released
            Assert.NotEmpty(validated);
            // Within 2 seconds, the bet panel must show the balance carried by the last ball
            // validated before the cut.
            Assert.True(RunUntil(() => Field<TMP_Text>(bets, "balanceLabel").text == UtilitiesManager.FormatNumber(validated.Last().balance, 4), 2));
        }

        // ================= Power Pump =================

        [Fact]
        public void PowerPumpRoundsAreWonOrBurstWinningsAreCashedOutOrPaidAfterTheFifthAndALeftGameIsRefunded()
        {
            SignInAndOpen(Server, "PowerPumpScene");
            var scene = Find<PowerPumpSceneController>();
            var game = scene.GameManager;
            var ui = scene.UIController;
            var play = Field<Button>(ui, "playButton");
            // Each event keeps its latest value here, and the null results show that a given
            // outcome has not been raised yet.
            var phase = PowerPumpPhase.Betting;
            RoundParams round = default;
            RoundWinResult? won = null;
            RoundFailResult? burst = null;
            CashoutResult? cashed = null;
            game.OnPhaseChanged.AddListener(p => phase = p);
            game.OnRoundParamsReceived.AddListener(p => round = p);
            game.OnRoundWon.AddListener(r => won = r);
            game.OnRoundFailed.AddListener(r => burst = r);
            game.OnCashedOut.AddListener(r => cashed = r);
            var balance = PlayerDataManager.Instance.Balance;
            // The stake is whatever the bet controller starts with, and it is not changed anywhere
            // in this test.
            var stake = ui.BetController.CurrentBet;

            // Pump starts pumping with one press of play and waits up to 90 seconds for the
            // display to reach stopAt. A second press then stops it. stopAt is a function so that
            // it reads the current round's target at the moment of the call.
            void Pump(Func<float> stopAt)
            {
                Click(play);                                                    // PLAY: the round begins
                Assert.True(RunUntil(() => phase == PowerPumpPhase.Pumping));
                Assert.True(RunUntil(() => ui.PumpDisplay.GetDisplayedValue() >= stopAt(), 90));
                Click(play);                                                    // STOP
            }

            // Bet and start (once the active-game check has answered): round 1 of 5 against the target.
            Assert.True(RunUntil(() => !Field<bool>(game, "isRequestInFlight")));
            // This first press places the bet: the server takes the stake at once, and round 1
            // arrives with a target of 90.
            Click(play);
            Assert.True(RunUntil(() => phase == PowerPumpPhase.ReadyToStart));
            Assert.Equal(balance - stake, ServerBalance(Server));
            Assert.Equal((1, 90f), (round.Round, round.Target));

            // Stopped on the target: the round is won within its multiplier range.
            Pump(() => round.Target);
            Assert.True(RunUntil(() => won != null));
            Assert.InRange(won!.Value.RoundMultiplier, round.MultiplierRange.Min, round.MultiplierRange.Max);
            // The cumulative winnings are profit only, floor(stake × (multiplier − 1)). A stake of
            // 100 at 1.25 gives 25.
            Assert.Equal((long)Math.Floor(stake * ((decimal)won.Value.RoundMultiplier - 1m)), won.Value.CumulativeWinnings);
            Assert.True(RunUntil(() => phase == PowerPumpPhase.ReadyToStart && round.Round == 2));

            // Cash out: the stake and the winnings come back.
            Click(Field<Button>(ui, "cashoutButton"));
            // The tracked balance was captured before the bet. After balance − stake + (stake +
            // winnings), the net change is just the winnings.
            Assert.True(RunUntil(() => cashed != null));
            balance += won.Value.CumulativeWinnings;
            Assert.Equal((stake + won.Value.CumulativeWinnings, balance), (cashed!.Value.TotalPayout, cashed.Value.NewBalance));
            Assert.Equal(balance, ServerBalance(Server));

            // A new game won to the fifth round is paid out by itself.
            game.ResetGame();
            cashed = null;
            Click(play);
            for (var r = 1; r <= 5; r++)
            {
                Assert.True(RunUntil(() => phase == PowerPumpPhase.ReadyToStart && round.Round == r), $"no round {r}");
                Pump(() => round.Target);
            }
            Assert.True(RunUntil(() => cashed != null && phase == PowerPumpPhase.GameOver), "not paid after the fifth round");
            // The payout includes the stake taken when this game began, so the net change is the
            // payout less the stake.
            balance += cashed!.Value.TotalPayout - stake;
            Assert.Equal((balance, balance), (cashed.Value.NewBalance, ServerBalance(Server)));

            // A new game pumped past target + margin bursts and loses the stake.
            game.ResetGame();
            Click(play);
            Assert.True(RunUntil(() => phase == PowerPumpPhase.ReadyToStart));
            // Stopping one unit beyond target plus margin must burst the round.
            Pump(() => round.Target + round.MarginValue + 1f);
            Assert.True(RunUntil(() => burst != null && phase == PowerPumpPhase.GameOver));
            balance -= stake;
            Assert.Equal((stake, balance), (burst!.Value.LostBet, burst.Value.NewBalance));
            Assert.Equal(balance, ServerBalance(Server));

            // A game left after its bet is refunded when the player comes back, with a notice.
            game.ResetGame();
            Click(play);
            Assert.True(RunUntil(() => phase == PowerPumpPhase.ReadyToStart));
            // Reopening the scene abandons the game that already has a bet. On return, the stake
            // must be refunded with a notice, and the balance must go back to its value before
            // that bet.
            Open("PowerPumpScene");
            Assert.True(RunUntil(() => Notice($"Your previous session was interrupted. {UtilitiesManager.FormatNumber(stake, 4)} chips have been refunded.")));
            Assert.Equal(balance, ServerBalance(Server));
            Assert.Equal(balance, PlayerDataManager.Instance.Balance);
        }

        // ================= Slots =================

        private static SlotsGameController OpenSlotMachine(ServerFixture server)
        {
            SignInAndOpen(server, "SlotMachineScene");
            var slots = Find<SlotsGameController>();
            // The helper waits until the controller holds its machine definition before any reel
            // or bet checks.
            Assert.True(RunUntil(() => Field<SlotMachineDef>(slots, "machine") != null), "no machine config");
            return slots;
        }

        [Fact]
        public void SlotSpinsStopTheReelsOnTheServersStopsAndShowTheWin()
        {
            var slots = OpenSlotMachine(Server);
            var machine = Field<SlotMachineDef>(slots, "machine");
            var reels = Field<SlotReelView[]>(slots, "reels");
            Assert.Equal(machine.reels.Length, reels.Length);
            // The bet label starts at the machine's minimum bet.
            Assert.Equal(UtilitiesManager.FormatNumber(machine.minBet, 4), Field<TextMeshProUGUI>(slots, "betLabel").text);
            SlotsSpinResponse spin = null;
            Field<SlotsAPIClient>(slots, "apiClient").OnSpinComplete.AddListener(r => spin = r);
            var presenter = Field<SlotWinPresenter>(slots, "winPresenter");

            var spinButton = Field<Button>(slots, "spinButton");
            // Spins at the opening bet until one wins (about one spin in three does).
            for (var n = 0; n < 40 && (spin == null || spin.result.winAmount == 0); n++)
            {
                // A spin counts as resolved only when its answer has arrived and activeRequestId
                // is clear. The reels must then rest on the server's stops and show the symbols at
                // those stops.
                spin = null;
                Click(spinButton);
                Assert.True(RunUntil(() => spin != null && Field<string>(slots, "activeRequestId") == null, 30), "spin not resolved");
                Assert.Equal(spin!.result.stops, reels.Select(r => r.CurrentStop).ToArray());
                // machine.reels[i][stop] is the symbol on reel i at that stop, so the visible line
                // is rebuilt from the stops.
                Assert.Equal(spin.result.line, reels.Select((r, i) => machine.reels[i][r.CurrentStop]).ToArray());
                Assert.Equal(spin.newBalance, PlayerDataManager.Instance.Balance);
            }
            var win = spin!.result.winAmount;
            Assert.True(win > 0, "no win in 40 spins");
            // The win type selects the pay-table key: "three_cherry" maps to "CH", any other
            // "three_" type drops those six characters, and any other type is used as it is. The
            // win must equal the minimum bet times that pay.
            Assert.Equal(machine.minBet * machine.pays[spin.result.winType switch { "three_cherry" => "CH", var t when t.StartsWith("three_") => t[6..], var t => t }], win);
            // A win of 15 times the bet or more shows on the big-win label: a bet of 10 winning
            // 150 uses bigWinLabel.
            var label = Field<TMP_Text>(presenter, win >= spin.result.bet * 15 ? "bigWinLabel" : "winLabel");
            Assert.True(RunUntil(() => label.text == UtilitiesManager.FormatNumber(win, 4)));
            Assert.Equal(spin.newBalance, ServerBalance(Server));
        }

        [Fact]
        public void ASlotSpinWhoseAnswerIsLostIsReconciledThroughTheSpinStatus()
        {
            var slots = OpenSlotMachine(Server);
            var reels = Field<SlotReelView[]>(slots, "reels");
            Field<SlotsAPIClient>(slots, "apiClient").OnSpinComplete.RemoveAllListeners();   // the answer never reaches the machine

            Click(Field<Button>(slots, "spinButton"));
            // The request id is set as soon as the spin button is clicked, so the test can read it
            // right away.
            var requestId = Field<string>(slots, "activeRequestId");
            // The test polls the server's spin-status until the spin is recorded as found.
            Assert.True(RunUntil(() => (string)Get(Server, $"/slots/spin-status/{requestId}")["status"] == "found"));
            var spin = Get(Server, $"/slots/spin-status/{requestId}")["spin"]!;

            // The watchdog asks for the spin's status and the reels stop where the server's spin stopped.
            Assert.True(RunUntil(() => Field<string>(slots, "activeRequestId") == null && !reels.Any(r => r.IsBusy), 30));
            // The reels and balances are compared with the spin record that spin-status returned,
            // since the normal answer was never handled.
            Assert.Equal(spin["result"]!["stops"]!.ToObject<int[]>(), reels.Select(r => r.CurrentStop).ToArray());
            Assert.Equal((long)spin["newBalance"]!, PlayerDataManager.Instance.Balance);
            Assert.Equal((long)spin["newBalance"]!, ServerBalance(Server));
        }

        // ================= Sports betting =================

        [Fact]
        public void SportsFixturesShowTheirOddsAndTheSlipIsPlacedIntoTheBetHistory()
        {
            SignInAndOpen(Server, "SportsBettingScene");
            var scene = Find<SportsBettingSceneController>();
            var rows = Field<List<SportsFixtureRowController>>(scene, "fixtureRows");
            Assert.True(RunUntil(() => rows.Count > 0), "no fixtures");
            // The events reply carries the fixtures together with the stake limits used below.
            var events = Get(Server, "/sports-betting/events");
            var limits = events["limits"]!;
            Assert.Equal(events["events"]!.Count(), rows.Count);
            var odds = rows.Select(r => Field<List<SportsSelectionButtonController>>(r, "selectionButtons").Select(b => Field<TMP_Text>(b, "label").text).ToArray()).ToArray();
            // Each button label shows WIN, or DRAW for the "draw" code, followed by the odds to
            // two places: odds of 2.1 read "WIN 2.10".
            Assert.Equal(events["events"]!.Select(e => e["selections"]!.Select(s => $"{((string)s["code"] == "draw" ? "DRAW" : "WIN")} {(decimal)s["odds_decimal"]:0.00}").ToArray()).ToArray(), odds);

            // The first fixture's home side at 300, the second's draw at a stake over the limits, which is held to them.
            SportsBetSlipItem Choose(int row, int selection, float stake)
            {
                // Clicks a selection, sets the slider stake, adds it to the slip and returns the
                // newest slip item.
                var fixture = rows[row];
                Click(Field<Button>(Field<List<SportsSelectionButtonController>>(fixture, "selectionButtons")[selection], "button"));
                Field<Slider>(fixture, "stakeSlider").value = stake;
                Click(Field<Button>(fixture, "addToSlipButton"));
                return Field<List<SportsBetSlipItem>>(scene, "slip").Last();
            }
            var home = Choose(0, 0, 260);
            var draw = Choose(1, 1, 1_000_000);
            // The slider value of 260 is snapped to the nearest 100, which gives 300.
            Assert.Equal(300, home.Stake);
            var drawOdds = (decimal)events["events"]![1]!["selections"]![1]!["odds_decimal"]!;
            // The cap is the lower of the maximum stake and floor(max payout / odds). With a
            // 20,000 payout cap at 4.59, that is 4,357. The nearest 100 is then 4,400, which is
            // over the cap, so the stake stays at 4,357.
            var drawCap = Math.Min((long)limits["max_stake"]!, (long)Math.Floor((long)limits["max_payout"]! / drawOdds));
            Assert.Equal(Math.Min((long)Math.Round(drawCap / 100.0) * 100, drawCap), draw.Stake);   // the nearest 100 within the cap
            Assert.True(draw.PotentialPayout <= (long)limits["max_payout"]!);
            Assert.Contains($"TOTAL STAKE {UtilitiesManager.FormatNumberWithCommas(home.Stake + draw.Stake)}", Field<TextMeshProUGUI>(scene, "slipLabel").text);

            Click(Field<Button>(scene, "placeBetsButton"));
            var history = Field<List<BetHistoryRowController>>(scene, "historyRows");
            Assert.True(RunUntil(() => history.Count == 2), "no bet history");
            Assert.Equal("2 BETS PLACED", Field<TextMeshProUGUI>(scene, "statusLabel").text);
            Assert.Empty(Field<List<SportsBetSlipItem>>(scene, "slip"));
            // A new player starts with 10,000, which is reduced by both stakes.
            var balance = 10000 - home.Stake - draw.Stake;
            Assert.Equal(balance, PlayerDataManager.Instance.Balance);
            Assert.Equal(balance, ServerBalance(Server));
            // The history lists the later draw bet before the home bet.
            Assert.Equal(new[] { $"PAYS {UtilitiesManager.FormatNumberWithCommas(draw.PotentialPayout)}", $"PAYS {UtilitiesManager.FormatNumberWithCommas(home.PotentialPayout)}" },
                history.Select(h => Field<TMP_Text>(h, "outcomeLabel").text).ToArray());
        }

        [Fact]
        public void AFinishedMatchSettlesItsBetsWonAndLostAndPaysTheWin()
        {
            // The using statement disposes this dedicated server when the test ends.
            using var server = new ServerFixture("--sports-hour-seconds 1");   // kick-offs six seconds apart, matches of two
            SignInAndOpen(server, "SportsBettingScene");
            var scene = Find<SportsBettingSceneController>();
            var rows = Field<List<SportsFixtureRowController>>(scene, "fixtureRows");
            Assert.True(RunUntil(() => rows.Count > 0), "no fixtures");

            // 100 on each outcome of a fixture still two seconds from kick-off: one of the three wins.
            var fixture = rows.First(r => Field<SportsEventData>(r, "eventData").commenceTime > DateTime.UtcNow.AddSeconds(2));
            // Every outcome is added at the row's default stake, and the three together cost the
            // 300 checked below.
            foreach (var selection in Field<List<SportsSelectionButtonController>>(fixture, "selectionButtons"))
            {
                Click(Field<Button>(selection, "button"));
                Click(Field<Button>(fixture, "addToSlipButton"));
            }
            Click(Field<Button>(scene, "placeBetsButton"));
            Assert.True(RunUntil(() => Field<List<BetHistoryRowController>>(scene, "historyRows").Count == 3), "bets not placed");
            // SpinWait polls the server directly, without running game frames, for up to 15
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => (int)Get(server, "/sports-betting/bets?status=settled")["total"]! == 3, 15000), "bets not settled");

            // The scene is reopened so it loads the settled history again.
            Open("SportsBettingScene");
            var history = Field<List<BetHistoryRowController>>(Find<SportsBettingSceneController>(), "historyRows");
            Assert.True(RunUntil(() => history.Count == 3), "no bet history");
            // Single requires exactly one of the three settled bets to have won.
            var payout = (long)Get(server, "/sports-betting/bets?status=settled")["bets"]!.Single(b => (string)b["status"] == "won")["payout"]!;
            // The labels are sorted before comparing, so the order of the rows does not matter.
            Assert.Equal(new[] { "LOST", "LOST", $"WON {UtilitiesManager.FormatNumberWithCommas(payout)}" },
                history.Select(h => Field<TMP_Text>(h, "outcomeLabel").text).OrderBy(t => t));
            // The balance is the new player's 10,000, less the 300 staked, plus the one win's
            // payout.
            Assert.Equal(10000 - 300 + payout, ServerBalance(server));
        }

        // ================= Rules =================

        private static PlinkoCoordinateSystem Board() => new PlinkoCoordinateSystem(ScriptableObject.CreateInstance<PlinkoBoardConfig>());

        /// <summary>
        /// Each position is mapped both directly and through its normalized coordinate, so the two
        /// paths must give the same slot.
        /// </summary>
        [Theory]
        [InlineData(0f, 8)]          // the board's centre is the centre slot
        [InlineData(-1.52f, 0)]      // the first slot's centre
        [InlineData(1.52f, 16)]      // the last slot's centre
        [InlineData(-1.425f, 1)]     // an edge between slots belongs to the slot on its right
        [InlineData(-3f, 0)]         // beyond the slots: the edge slots
        [InlineData(3f, 16)]
        public void PlinkoBoardPositionsMapToSlots(float boardX, int slot)
        {
            var board = Board();
            Assert.Equal(slot, board.CalculateSlotFromBoardX(boardX));
            Assert.Equal(slot, board.CalculateSlotFromNormalizedX(board.WorldXToNormalized(boardX)));
        }

        [Fact]
        public void EachPlinkoSlotCentreLiesWithinItsOwnBoundariesAndTheSlotsSpanTheLastPegRow()
        {
            var board = Board();
            // A second default config is made only to read slotCount and LastRowWidth, which match
            // the board built by Board().
            var config = ScriptableObject.CreateInstance<PlinkoBoardConfig>();
            for (var slot = 0; slot < config.slotCount; slot++)
            {
                var check = board.ValidateSlotCalculation(board.GetSlotCenterX(slot), slot);
                Assert.True(check.WithinBoundaries, $"slot {slot}");
                Assert.Equal(slot, board.CalculateSlotFromBoardX(check.SlotCenter));
                // At a slot's centre, the distance from the centre plus the gap to the right
                // boundary must equal half a slot width, checked to four places.
                Assert.Equal(board.SlotWidth / 2, check.DistanceFromCenter + (check.RightBoundary - check.SlotCenter), 4);
            }
            var edges = board.GetSlotBoundaries();
            // The outer boundaries must sit at plus and minus half the last peg row's width.
            Assert.Equal(-config.LastRowWidth / 2, edges[0], 4);
            Assert.Equal(config.LastRowWidth / 2, edges[^1], 4);
        }

        /// <summary>
        /// Each path holds one bounce per row, and the landing slot equals the number of +1
        /// bounces. The target 3 path has three, while the all −1 path lands in slot 0.
        /// </summary>
        [Theory]
        [InlineData(0, "-1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1")]
        [InlineData(16, "1 1 1 1 1 1 1 1 1 1 1 1 1 1 1 1")]
        [InlineData(8, "1 -1 1 -1 1 -1 1 -1 1 -1 1 -1 1 -1 1 -1")]
        [InlineData(3, "-1 -1 1 -1 -1 -1 1 -1 -1 -1 -1 1 -1 -1 -1 -1")]
        public void APlinkoBallFollowsItsBouncePathIntoItsTargetSlot(int target, string path)
        {
            var config = ScriptableObject.CreateInstance<PlinkoBoardConfig>();
            var board = new PlinkoCoordinateSystem(config);
            var ball = new GameObject("ball").AddComponent<PlinkoBallPathFollower>();
            int landed = -1;
            var pegRows = new List<float>();
            ball.OnBallLanded += (_, slot) => landed = slot;
            ball.OnPegHit += (_, at) => pegRows.Add(at.y);
            // The ball starts at the origin with no pegs supplied, so only its path decides where
            // it lands.
            ball.Initialize(0, target, path.Split(' ').Select(int.Parse).ToArray(), Vector3.zero, board, config, new List<PlinkoPeg>());

            Assert.True(RunUntil(() => landed >= 0, 10));
            Assert.Equal(target, landed);
            Assert.Equal(config.rows, pegRows.Count);                                  // one bounce a peg row
            Assert.Equal(board.GetSlotCenterX(target), ball.transform.position.x, 4);  // settled over the slot's centre
        }

        [Theory]
        [InlineData("1.50", 10_000, 5_000)]   // the stake limit
        [InlineData("4.59", 10_000, 4_357)]   // the payout cap: 20,000 / 4.59
        [InlineData("1.50", 3_000, 3_000)]    // the balance
        [InlineData("1.50", 50, -1)]          // under the minimum stake: nothing to add
        public void ASportsStakeIsCappedByTheLimitThePayoutCapAndTheBalance(string odds, long balance, long cap)
        {
            Open("SportsBettingScene");
            // The balance is set only locally, so the row's cap is based on it without any server
            // call.
            PlayerDataManager.Instance.UpdatePlayerData(new UserData { balance = balance });
            var scene = Find<SportsBettingSceneController>();
            var fixture = UnityEngine.Object.Instantiate(Field<SportsFixtureRowController>(scene, "fixtureRowPrefab"), Field<Transform>(scene, "fixtureListContainer"));
            SportsBetSlipItem added = null;
            var evt = new SportsEventData { eventId = 1, homeTeam = "Home", awayTeam = "Away", commenceTime = DateTime.UtcNow.AddDays(1), selections = new List<SportsSelectionData> { new SportsSelectionData { code = "home", label = "Home", oddsDecimal = decimal.Parse(odds, System.Globalization.CultureInfo.InvariantCulture) } } };
            // The limits passed here (minimum 100, maximum 5,000, payout cap 20,000) are the ones
            // the theory's cases rely on.
            fixture.Setup(evt, new SportsStakeLimits { minStake = 100, maxStake = 5_000, maxPayout = 20_000 }, ScriptableObject.CreateInstance<SportsBettingConfigSO>(), item => added = item);

            Click(Field<Button>(Field<List<SportsSelectionButtonController>>(fixture, "selectionButtons")[0], "button"));
            // The slider is pushed far past every limit, so the cap alone decides the stake.
            Field<Slider>(fixture, "stakeSlider").value = 1_000_000;
            Click(Field<Button>(fixture, "addToSlipButton"));

            // A negative cap means the balance of 50 is below the 100 minimum, so nothing reaches
            // the slip.
            if (cap < 0)
            {
                Assert.Null(added);
                Assert.Equal("NOT ENOUGH CHIPS", Field<TextMeshProUGUI>(fixture, "stakeSummaryLabel").text);
                return;
            }
            Assert.Equal(cap, added!.Stake);
            // The potential payout must come from the same CalculatePayout used for slip items.
            Assert.Equal(SportsBetSlipItem.CalculatePayout(cap, evt.selections[0].oddsDecimal), added.PotentialPayout);
        }

        /// <summary>
        /// Bets snap to the nearest step counted from the minimum, with a half step rounding up.
        /// With a minimum of 100 and a step of 50, 174 is 1.48 steps and becomes 150, while 175 is
        /// 1.5 steps and becomes 200.
        /// </summary>
        [Theory]
        [InlineData(100, 50, 1000, 174, 150)]     // snapped to the nearest step from the minimum
        [InlineData(100, 50, 1000, 175, 200)]
        [InlineData(100, 50, 1000, 40, 100)]      // held to the minimum
        [InlineData(100, 50, 1000, 99_999, 1000)] // held to the maximum
        [InlineData(100, 50, 1030, 1029, 1030)]   // a maximum off the grid is still reached
        [InlineData(100, 100, 0, 20_000, 12_300)] // no maximum: ten times the balance (1,234), down to the grid
        public void ASlotBetSnapsToTheMachinesBetGrid(long minBet, long step, long maxBet, long bet, long expected)
        {
            PlayerDataManager.Instance.UpdatePlayerData(new UserData { balance = 1234 });
            var go = new GameObject("slots");
            go.SetActive(false);   // the grid alone: the machine's scene is not started
            // Unity runs Awake only when the object becomes active, so the controller's startup
            // never runs here.
            var slots = go.AddComponent<SlotsGameController>();
            Set(slots, "machine", new SlotMachineDef { minBet = minBet, betStep = step, maxBet = maxBet });
            var clamp = typeof(SlotsGameController).GetMethod("ClampBet", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // ClampBet is private and is reached by reflection. Invoke returns the result boxed as
            // an object, which is unboxed to long.
            Assert.Equal(expected, (long)clamp.Invoke(slots, new object[] { bet })!);
        }
    }
}
