/*
 * Drives the roulette table end to end against a test server: a player signs in and opens the
 * scene. Chips are then placed through the same chip rack, spot buttons and board hit areas a
 * player uses, and the table is spun. Bets, balance, the results panel and repeat bets are checked
 * against the server's spin answer. Private scene objects are reached by field name through Field,
 * while RouletteGameManager, PlayerDataManager and EventBus are read as shared singletons. Three
 * theories build the board, spots, state machine or game state directly, without a scene. One
 * theory starts its own slow server to push the spin watchdog into reconciliation.
 */
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Roulette.Core;
using LorlaVo.Roulette.Data;
using LorlaVo.Roulette.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>
    /// Shares the game collection with the other game test classes, so their tests do not run in
    /// parallel while they all drive the same static singletons.
    /// </summary>
    [Collection("game")]
    public class RouletteTests : GameTest
    {
        public RouletteTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Each of these is evaluated on every access, so after a scene load it reads the current
        /// scene's controllers rather than ones cached from an earlier test.
        /// </summary>
        private static RouletteSceneController Scene => UnityEngine.Object.FindObjectOfType<RouletteSceneController>();
        private static RouletteGameManager Game => RouletteGameManager.Instance;
        private static RouletteBoardController Board => Field<RouletteBoardController>(Scene, "boardController");

        /// <summary>A player signs in on the given server and opens the roulette table.</summary>
        private static void SitAtRoulette(ServerFixture server)
        {
            var email = server.Register();
            SignInWithEmail(email);
            // The sign-in must reach WelcomeChoice before the roulette scene is opened, and the
            // wait for Betting makes sure the table takes chips; each failure message carries the
            // scene or phase the wait ended on.
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Open("RouletteScene");
            Assert.True(RunUntil(() => Game.CurrentPhase == RoulettePhase.Betting), Game.CurrentPhase.ToString());
        }

        /// <summary>A tap on the chip rack's button for the index-th chip of the table.</summary>
        private static void ChooseChip(int index)
        {
            // The rack's buttons sit under chipButtonContainer in chip order, so the child index
            // picks the chip; index 1 is the 50 chip and index 4 the 1000 chip in the tests below.
            var rack = Field<Transform>(Field<RouletteChipRackController>(Scene, "chipRackController"), "chipButtonContainer");
            Click(rack.GetChild(index).GetComponent<Button>());
        }

        /// <summary>A bet spot of the scene, under the board's BetSpots container.</summary>
        private static RouletteBetSpotButton Spot(string name) => Field<Transform>(Board, "betSpotsContainer").Find(name).GetComponent<RouletteBetSpotButton>();

        /// <summary>A tap on the board at the middle of the spot with this key (the board's own hit areas).</summary>
        private static void TapBoard(string key, bool right = false)
        {
            var container = Field<RectTransform>(Board, "boardContainer");
            // betPositions maps a bet key to the board's hit area; the entry is read untyped, so
            // its rect field is fetched by reflection.
            var area = Field<System.Collections.IDictionary>(Board, "betPositions")[key]!;
            var r = (Rect)area.GetType().GetField("rect")!.GetValue(area)!;
            var box = container.rect;
            // The rect is in fractions of the board, and box.x and box.y are the container's left
            // and bottom edges relative to its pivot. For a 1000 by 400 board with a centered
            // pivot, box starts at (-500, -200), and a center of (0.25, 0.5) gives the local point
            // (-250, 0) before it is turned into world space.
            var world = container.TransformPoint(new Vector3(box.x + r.center.x * box.width, box.y + r.center.y * box.height, 0));
            var tap = new PointerEventData(EventSystem.current) { position = new Vector2(world.x, world.y), button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            // The handlers are called directly with the world point as the pointer position, so
            // the test depends on the board turning that position back into the same key.
            if (right) Board.OnBoardRightClicked(tap); else Board.OnBoardClicked(tap);
        }

        /// <summary>
        /// A position with no bet reads as 0, so removals and refused chips are checked the same
        /// way as placements.
        /// </summary>
        private static long Placed(string key) => Game.GameState.GetBetAtPosition(key)?.amount ?? 0;

        private static void Spin() => Click(Field<Button>(Scene, "spinButton"));

        /// <summary>The clear button: a tap undoes the last chip, a hold clears the table.</summary>
        private static void PressClear(float hold)
        {
            // The clear button is driven through its EventTrigger's pointer down and up rather
            // than onClick, because the time between them decides undo versus clear.
            var trigger = Field<Button>(Scene, "clearBetsButton").GetComponent<EventTrigger>();
            var press = new PointerEventData(EventSystem.current);
            trigger.OnPointerDown(press);
            // A condition that is never true makes RunUntil wait the whole hold time while the
            // game runs, keeping the press down; a hold of 0 skips the wait and makes a tap.
            if (hold > 0) RunUntil(() => false, hold);
            trigger.OnPointerUp(press);
        }

        [Fact]
        public void ChipsArePlacedOnSpotsAndTheBoardThenRemovedUndoneAndCleared()
        {
            SitAtRoulette(Server);
            var red = Spot("BetSpot_Red");
            ChooseChip(1);                                  // 50
            Assert.Equal(50, Game.SelectedChipValue);

            // Two taps on the red spot stack two 50 chips on one bet, so red reaches 100 while the
            // other two positions hold 50 each, 100 + 50 + 50 = 200 in total.
            Click(red.GetComponent<Button>());
            Click(red.GetComponent<Button>());
            TapBoard("straight_17");
            Click(Spot("BetSpot_SixLine_1_4").GetComponent<Button>());
            Assert.Equal(100, Placed("red"));
            Assert.Equal(50, Placed("straight_17"));
            Assert.Equal(50, Placed("sixline_1_4"));
            Assert.Equal(200, Game.GameState.totalBetAmount);

            // A right click on a spot takes one chip off, so red goes from 100 to 50; a right tap
            // on the board does the same for straight_17's single chip.
            red.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
            Assert.Equal(50, Placed("red"));
            Assert.Equal(50, Field<long>(red, "currentBetAmount"));   // the spot's stack shows what is left
            TapBoard("straight_17", right: true);
            Assert.Equal(0, Placed("straight_17"));

            PressClear(0);                                  // undo: the last chip placed (the six-line)
            Assert.Equal(0, Placed("sixline_1_4"));
            // 200 less the red chip and the straight chip taken off by right clicks, and less the
            // undone six-line: 200 - 50 - 50 - 50 = 50, red's remaining chip.
            Assert.Equal(50, Game.GameState.totalBetAmount);

            PressClear(1f);                                 // hold: clear the table
            Assert.Empty(Game.GameState.currentBets);
            Assert.Equal(0, Field<long>(red, "currentBetAmount"));
        }

        [Fact]
        public void ASpinDebitsTheBetsShowsTheWheelResultPaysEachBetAndTheBetsRepeat()
        {
            SitAtRoulette(Server);
            // The default chip is 10, so the three taps below put 30 on the table.
            long before = PlayerDataManager.Instance.Balance;
            TapBoard("red");                                // the first chip, 10
            TapBoard("straight_17");
            TapBoard("dozen_2");
            // The result event is captured to check that the broadcast carries the same winning
            // number as the stored result.
            EventBus.RouletteResultEvent? result = null;
            EventBus.Instance.OnRouletteResult += e => result = e;

            Spin();
            // Checked right after the click with no wait for the server, so the stakes leave the
            // balance when the spin is sent and payouts come only with the result.
            Assert.Equal(before - 30, PlayerDataManager.Instance.Balance);          // debited at once
            Assert.True(RunUntil(() => Game.GameState.lastResult != null), "no spin answer");
            var spin = Game.GameState.lastResult;
            int n = spin.winningNumber;
            Assert.Equal(n, result!.Value.winningNumber);
            // Each payout includes the returned stake: a 10 chip pays 20 on red, 360 on a straight
            // and 30 on a dozen, and 0 when it loses; dozen_2 covers 13 to 24. If n is 17 the
            // straight and the dozen both win, 360 + 30, plus 20 more if 17 is in RED_NUMBERS.
            long Paid(string type) => spin.payouts.Single(p => p.betType == type).payout;
            Assert.Equal(RouletteConstants.RED_NUMBERS.Contains(n) ? 20 : 0, Paid("red"));
            Assert.Equal(n == 17 ? 360 : 0, Paid("straight"));
            Assert.Equal(n >= 13 && n <= 24 ? 30 : 0, Paid("dozen"));
            Assert.Equal(before - 30 + spin.totalPayout, PlayerDataManager.Instance.Balance);

            var panel = Field<RouletteResultsPanel>(Scene, "resultsPanel");
            var image = Field<Image>(panel, "winningNumberImage");
            var message = Field<TextMeshProUGUI>(panel, "resultMessageText");
            // The wait covers the wheel animation; a timeout reports the phase the round stopped
            // in.
            Assert.True(RunUntil(() => message.gameObject.activeSelf && image.gameObject.activeSelf), Game.CurrentPhase.ToString());   // once the wheel has stopped
            Assert.EndsWith($"number_{spin.winningNumberDisplay}-100x100px", image.sprite.name);
            Assert.Equal(spin.totalPayout > 0 ? "You Win!" : "No Win", message.text);
            // Only texts named PayoutText count, and they must match the winning payouts in the
            // result's order, each with a leading +.
            var paid = Field<Transform>(panel, "payoutListContainer").GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == "PayoutText");
            Assert.Equal(spin.payouts.Where(p => p.payout > 0).Select(p => "+" + p.payout), paid.Select(t => t.text));   // each winning bet
            // After the single spin of this test, the history's first text is this spin's number.
            Assert.Equal(spin.winningNumberDisplay, Field<Transform>(panel, "historyContainer").GetComponentInChildren<TextMeshProUGUI>().text);

            Click(Field<Button>(panel, "closeButton"));
            Assert.False(message.gameObject.activeInHierarchy || paid.Any(t => t.gameObject.activeInHierarchy));   // closing hides the result
            Assert.Equal(RoulettePhase.Betting, Game.CurrentPhase);
            // Closing returns to Betting with an empty table, but the last round's bets are kept
            // for the repeat button, which restores them in placing order with their 30 total.
            Assert.Empty(Game.GameState.currentBets);
            Click(Field<Button>(Scene, "repeatBetsButton"));
            Assert.Equal(new[] { "red", "straight_17", "dozen_2" }, Game.GameState.currentBets.Select(b => b.GetPositionKey()));
            Assert.Equal(30, Game.GameState.totalBetAmount);
        }

        [Fact]
        public void BetsTappedOnTheBoardsSpotsAreSpunAndPaidByTheirRule()
        {
            SitAtRoulette(Server);
            long before = PlayerDataManager.Instance.Balance;
            Click(Spot("BetSpot_Straight_00").GetComponent<Button>());     // the first chip, 10
            Click(Spot("BetSpot_Column_2").GetComponent<Button>());
            Assert.Equal(new[] { "straight_00", "column_2" }, Game.GameState.currentBets.Select(b => b.GetPositionKey()));

            Spin();
            Assert.True(RunUntil(() => Game.GameState.lastResult != null), "no spin answer");
            var spin = Game.GameState.lastResult;
            int n = spin.winningNumber;
            // Double zero is stored as 37, so straight_00 wins only on 37; column_2 covers the
            // numbers with n % 3 == 2, that is 2, 5, ..., 35, and pays 30 on a 10 chip. The two
            // chips cost 20.
            Assert.Equal(n == 37 ? 360 : 0, spin.payouts.Single(p => p.betType == "straight").payout);
            Assert.Equal(n >= 1 && n <= 36 && n % 3 == 2 ? 30 : 0, spin.payouts.Single(p => p.betType == "column").payout);
            Assert.Equal(before - 20 + spin.totalPayout, PlayerDataManager.Instance.Balance);
        }

        [Fact]
        public void TapsOnTheBoardsLinesPlaceSplitCornerAndSixLineBets()
        {
            SitAtRoulette(Server);
            // Each key names the numbers whose shared line or corner is tapped, such as split_2_3
            // between 2 and 3; the bets are kept in tap order.
            TapBoard("split_2_3");                          // the first chip, 10
            TapBoard("split_1_4");
            TapBoard("corner_2_5_3_6");
            TapBoard("sixline_1_4");
            Assert.Equal(new[] { "split_2_3", "split_1_4", "corner_2_5_3_6", "sixline_1_4" }, Game.GameState.currentBets.Select(b => b.GetPositionKey()));
        }

        [Fact]
        public void ChipsOverTheTableLimitAreRefused()
        {
            SitAtRoulette(Server);
            // Ten 1000 chips reach the 10000 limit exactly, so the tenth is still taken; one more
            // chip, even on another position, would make 11000 and is refused without changing the
            // total.
            ChooseChip(4);                                  // 1000; the low table takes at most 10000 a spin
            for (int i = 0; i < 10; i++) TapBoard("black");
            Assert.Equal(10000, Placed("black"));

            TapBoard("red");
            Assert.Equal(0, Placed("red"));
            Assert.Equal(10000, Game.GameState.totalBetAmount);
        }

        [Theory]
        [InlineData("--roulette-answer-delay 6", true)]    // the spin was taken; only its answer is late
        [InlineData("--roulette-arrival-delay 6", false)]  // the spin had not reached the server
        public void WhenNoSpinAnswerComesTheSpinStatusReplaysOrRefundsIt(string slowNetwork, bool taken)
        {
            // This theory runs its own server with a delay flag instead of the shared one, and
            // points the loaded APIConfig at it.
            using var server = new ServerFixture(slowNetwork);
            var config = Resources.Load<APIConfig>("APIConfig");
            float watchdog = config.rouletteSpinResponseTimeoutSeconds;
            config.baseURL = server.BaseUrl;
            config.webSocketURL = $"ws://127.0.0.1:{server.Port}";
            // The spin answer watchdog is cut to 1 second so the 6-second delay outlasts it; the
            // old value is put back in finally so later tests that load the same asset see their
            // usual timeout.
            config.rouletteSpinResponseTimeoutSeconds = 1f;
            try
            {
                SitAtRoulette(server);
                long before = PlayerDataManager.Instance.Balance;
                var ended = new List<EventBus.RouletteReconcileResult>();
                // Reconciliation reports Found when the server had taken the spin and NotFound
                // when it had not.
                EventBus.Instance.OnRouletteReconcileEnded += e => ended.Add(e.result);
                TapBoard("odd");
                Spin();

                Assert.True(RunUntil(() => ended.Count > 0), Game.CurrentPhase.ToString());
                Assert.Equal(taken ? EventBus.RouletteReconcileResult.Found : EventBus.RouletteReconcileResult.NotFound, ended[0]);
                if (taken)
                {
                    var spin = Game.GameState.lastResult;
                    // A found spin is replayed as if answered: the 10 staked on odd, plus whatever
                    // it paid.
                    Assert.Equal(before - 10 + spin.totalPayout, PlayerDataManager.Instance.Balance);
                }
                else
                {
                    Assert.Equal(RoulettePhase.Betting, Game.CurrentPhase);
                    Assert.Equal(before, PlayerDataManager.Instance.Balance);   // refunded, the bet still on the table
                    Assert.Equal(10, Placed("odd"));
                }
                RunUntil(() => false, 6.5f);                                     // the late request lands meanwhile
                // After the late request lands, the answer-delay case still counts one spin, and
                // the arrival-delay case counts none; either way the client's balance must equal
                // the server's.
                Assert.Equal(taken ? 1 : 0, Game.GameState.totalSpins);
                Assert.Equal(ServerBalance(server), PlayerDataManager.Instance.Balance);
            }
            finally { config.rouletteSpinResponseTimeoutSeconds = watchdog; }
        }

        [Theory]
        [InlineData(RouletteBetType.Straight, new[] { 37 }, 0, "straight_00")]
        [InlineData(RouletteBetType.Straight, new[] { 17 }, 0, "straight_17")]
        [InlineData(RouletteBetType.Split, new[] { 2, 5 }, 0, "split_2_5")]
        [InlineData(RouletteBetType.Street, new[] { 4, 5, 6 }, 0, "street_4")]
        [InlineData(RouletteBetType.Corner, new[] { 2, 5, 3, 6 }, 0, "corner_2_5_3_6")]
        [InlineData(RouletteBetType.SixLine, new[] { 1, 2, 3, 4, 5, 6 }, 0, "sixline_1_4")]
        [InlineData(RouletteBetType.FiveNumber, new[] { 0, 37, 1, 2, 3 }, 0, "five_number")]
        [InlineData(RouletteBetType.Column, new int[0], 2, "column_2")]
        [InlineData(RouletteBetType.Red, new int[0], 0, "red")]
        public void ASpotAndTheBoardNameTheSameBetByOneKey(RouletteBetType type, int[] numbers, int column, string key)
        {
            // The board is a bare component on a new GameObject, outside any scene layout, yet its
            // betPositions must already hold the key.
            var board = new GameObject("board").AddComponent<RouletteBoardController>();
            var area = Field<System.Collections.IDictionary>(board, "betPositions")[key];
            Assert.NotNull(area);                           // the board has a spot by that key
            // The private CreateBetFromPosition turns the board's area into a bet.
            var fromBoard = (RouletteBet)typeof(RouletteBoardController).GetMethod("CreateBetFromPosition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(board, new[] { area })!;
            var spot = new GameObject("spot").AddComponent<Button>().gameObject.AddComponent<RouletteBetSpotButton>();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // The spot's private fields are set as a scene would set them: numbers is empty for
            // outside bets, column is 0 except for the column bet, and 37 stands for 00, as in the
            // five-number bet 0, 00, 1, 2, 3.
            typeof(RouletteBetSpotButton).GetField("betType", flags)!.SetValue(spot, type);
            typeof(RouletteBetSpotButton).GetField("numbers", flags)!.SetValue(spot, numbers);
            typeof(RouletteBetSpotButton).GetField("column", flags)!.SetValue(spot, column);

            Assert.Equal(key, fromBoard.GetPositionKey());
            // Both sides must build the same key, since bets are looked up by key, as Placed does.
            Assert.Equal(key, typeof(RouletteBetSpotButton).GetMethod("GetPositionKey", flags)!.Invoke(spot, null));
        }

        [Theory]
        [InlineData(new[] { RoulettePhase.Betting, RoulettePhase.Spinning, RoulettePhase.BallLanding, RoulettePhase.ShowingResult, RoulettePhase.PayingOut, RoulettePhase.Finished, RoulettePhase.Betting }, RoulettePhase.Betting)]
        [InlineData(new[] { RoulettePhase.Betting, RoulettePhase.Spinning, RoulettePhase.Betting }, RoulettePhase.Spinning)]          // a spin is not taken back
        [InlineData(new[] { RoulettePhase.Betting, RoulettePhase.Spinning, RoulettePhase.Reconciling }, RoulettePhase.Spinning)]      // reconciling only by force
        [InlineData(new[] { RoulettePhase.Spinning }, RoulettePhase.Idle)]                                                             // no spin before the table opens
        [InlineData(new[] { RoulettePhase.Betting, RoulettePhase.Spinning, RoulettePhase.ShowingResult }, RoulettePhase.Spinning)]    // the ball lands first
        public void TheRouletteStateMachineTakesOnlyTheRoundsOwnTransitions(RoulettePhase[] steps, RoulettePhase end)
        {
            // Refused steps leave the phase where it was, so each case checks only the last phase;
            // a new machine starts in Idle, which the Spinning-only case shows.
            var machine = new RouletteStateMachine();
            foreach (var step in steps) machine.TransitionTo(step);
            Assert.Equal(end, machine.CurrentPhase);
        }

        [Theory]
        [InlineData(100, 0, 100, true)]
        [InlineData(100, 80, 20, true)]
        [InlineData(100, 80, 50, false)]
        public void ABetIsAffordableOnlyWithTheTableTotalWithinTheBalance(long balance, long onTable, long chip, bool affordable)
        {
            // A chip fits when the table total plus the chip stays within the balance: 80 + 20 =
            // 100 fits a balance of 100, while 80 + 50 = 130 does not.
            var state = new RouletteGameState { playerBalance = balance, totalBetAmount = onTable };
            Assert.Equal(affordable, state.CanAffordBet(chip));
        }

        private static long ServerBalance(ServerFixture server)
        {
            // Reads the balance straight from the server with the user token the game saved, to
            // compare with the client's figure; .Result blocks until the reply arrives.
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LorlaVo.Storage.SecureStorage.LoadAuthTokens().userToken);
            var user = Newtonsoft.Json.Linq.JObject.Parse(http.GetStringAsync($"{server.BaseUrl}/auth/user").Result);
            return (long)user["balance"]!;
        }
    }
}
