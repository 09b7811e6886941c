/*
 * End-to-end and unit tests of the poker table client. Most tests sign a fresh player in, reach a
 * table through the welcome screen's skip-to-play button, and then drive the real UI by clicking
 * buttons and polling with RunUntil until socket events or scene changes arrive. Tests that need a
 * repeatable deal start their own seeded server and repoint the shared API config at it. The later
 * rule tests build a socket client with no connection and a state manager directly, then raise the
 * client's events by hand to check how turn options, board resets, count-up animations and
 * pot-award ordering come out.
 */
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Network;
using LorlaVo.Poker.SNG;
using LorlaVo.Poker.UI;
using LorlaVo.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class PokerTests : GameTest
    {
        public PokerTests(ServerFixture server) : base(server) { }


        /// <summary>
        /// Holds the address SignIn registered, so it always belongs to the player signed in by the
        /// current test.
        /// </summary>
        private string email;

        /// <summary>A new player signs in and arrives at the welcome choice.</summary>
        private void SignIn(ServerFixture server = null)
        {
            // Registers on the server passed in, or on the class's shared Server fixture when none
            // is given; the seeded-server tests rely on this to sign in on their own server.
            email = (server ?? Server).Register();
            SignInWithEmail(email);
            // ActiveScene is passed as the failure message, so a timeout reports the scene the
            // game reached instead of the welcome choice.
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
        }

        /// <summary>A new player signs in and takes "skip intro and play" (poker) on the welcome choice.</summary>
        private long SkipIntroToPoker(string table = null, ServerFixture server = null)
        {
            SignIn(server);
            // The table id is stored before the skip button is clicked; the stakes tests rely on
            // the choice already being in place when the poker scene picks its table.
            if (table != null) GameDataManager.Instance.SetData("selected_table_id", table);
            // The balance is read before the click, while no buy-in has been taken yet, so callers
            // can compare it with the balance after seating (for example, before minus the
            // buy-in).
            var balance = PlayerDataManager.Instance.GetBalance();
            Click(Field<Button>(Find<WelcomeChoiceController>(), "skipAndPlayButton"));
            Assert.True(RunUntil(() => ActiveScene == "PokerScene"), ActiveScene);
            return balance;
        }

        /// <summary>
        /// These four lookups run again on every access, so they always return the objects of the
        /// poker scene loaded at that moment, even after a scene reload.
        /// </summary>
        private static PokerSceneController Scene => Find<PokerSceneController>();
        private static ClientGameStateManager Table => ClientGameStateManager.Instance;
        private static PokerWebSocketClient Socket => Field<PokerWebSocketClient>(Scene, "webSocketClient");
        private static PokerActionUIController Actions => Field<PokerActionUIController>(Scene, "actionUIController");

        /// <summary>A server of its own whose poker tables deal the cards and play the bots from the given seed
        /// (the bots play at random), the game pointed at it.</summary>
        private static ServerFixture SeededServer(int seed)
        {
            // The seed argument makes the deal and the bots' random play repeat from run to run;
            // the caller owns the server and disposes it, which every test here does with using.
            var server = new ServerFixture($"--poker-seed {seed}");
            var config = Resources.Load<LorlaVo.API.APIConfig>("APIConfig");
            // Both the HTTP base address and the WebSocket address are repointed to the new
            // server's port, so sign-in, the table join and the live socket all reach the same
            // server.
            config.baseURL = server.BaseUrl;
            config.webSocketURL = $"ws://127.0.0.1:{server.Port}";
            return server;
        }

        /// <summary>Seated at a low-stakes table with the first hand dealt.</summary>
        private long SeatedAtATable(ServerFixture server = null)
        {
            var before = SkipIntroToPoker(server: server);
            // A seat index of zero or more means the join succeeded, and exactly two hole cards
            // means the first hand has been dealt; the limit is raised to 60 because dealing waits
            // on the server.
            Assert.True(RunUntil(() => Table.MySeatIndex >= 0 && Table.MyHoleCards.Count == 2, 60), "not seated");
            return before;
        }

        // ---------------- Jobs ----------------

        [Fact]
        public void SkippingTheIntroSeatsThePlayerAtPokerAndDealsAHand()
        {
            var before = SeatedAtATable();

            Assert.NotNull(Scene.GetCurrentServerTableId());
            // The buy-in is taken out of the account balance when the player sits down: the new
            // balance equals the balance before minus the scene's buy-in amount.
            Assert.Equal(before - Scene.GetBuyinAmount(), PlayerDataManager.Instance.GetBalance());
            Assert.Equal(4, Table.CurrentTableState.seats.FindAll(s => s.IsOccupied).Count);   // the player and three bots
            // Every occupied seat must carry a player id, whether the seat is the player's or a
            // bot's.
            Assert.All(Table.CurrentTableState.seats.FindAll(s => s.IsOccupied), s => Assert.False(string.IsNullOrEmpty(s.playerId)));
        }

        [Fact]
        public void ABuyInAboveTheBalanceIsRefusedAndTheGameGoesBackToTheHub()
        {
            string refused = null;
            // Subscribing after the scene loads is enough, because the refusal only arrives during
            // the RunUntil wait below.
            var before = SkipIntroToPoker("high_stakes");   // 100,000 to buy in, 10,000 held
            EventBus.Instance.OnPokerError += (message, type) => refused = type;

            Assert.True(RunUntil(() => ActiveScene == "MainHub", 60), ActiveScene);
            Assert.Equal("insufficient_chips", refused);
            // A refused buy-in leaves the balance exactly as it was before the attempt.
            Assert.Equal(before, PlayerDataManager.Instance.GetBalance());
        }

        [Fact]
        public void OnItsTurnThePlayerRaisesCallsOrChecksFoldsAndSitsOut()
        {
            using var server = SeededServer(4);   // a deal on which the player's turns come within two hands
            SeatedAtATable(server);
            var mine = new List<string>();
            // Only the player's own seat is recorded, and automatic actions are skipped, so bot
            // moves and timeouts cannot fill the list.
            Socket.OnPlayerAction.AddListener(m => { if (m.seatIndex == Table.MySeatIndex && !m.isAutoAction) mine.Add(m.action); });

            foreach (var button in new[] { "raiseButton", "checkCallButton", "foldButton" })
            {
                // n is a snapshot of the count, so the wait below ends only on an action sent
                // after this click.
                int n = mine.Count;
                // Each button is clicked only once the player's turn has come and that button is
                // enabled; the long limit of 900 covers the bots' turns and any hands played
                // between the player's turns.
                Assert.True(RunUntil(() => Actions.IsMyTurn && Field<Button>(Actions, button).interactable, 900), "no turn for " + button);
                Click(Field<Button>(Actions, button));
                Assert.True(RunUntil(() => mine.Count > n, 60), "no player_action for " + button);
            }
            // The raise button sends bet, raise or all_in depending on whether a bet is already
            // open and how big the stack is, so any of the three is accepted.
            Assert.Contains(mine[0], new[] { "bet", "raise", "all_in" });
            Assert.Contains(mine[1], new[] { "check", "call" });
            Assert.Equal("fold", mine[2]);

            Click(Field<Button>(Actions, "sitOutButton"));
            // Sitting out is confirmed by the table state, not by the click; the button then
            // offers to sit back in.
            Assert.True(RunUntil(() => Table.AmISittingOut, 60), "no sit_out_success");
            Assert.Equal("SIT IN", Field<TextMeshProUGUI>(Actions, "sitOutLabel").text);
        }

        [Fact]
        public void AHandWonWithoutShowdownIsShownThenThePotIsAwardedAndTheNextHandIsAskedFor()
        {
            using var server = SeededServer(4);   // a deal on which the bots all fold to the player's first raise
            SeatedAtATable(server);
            PotAwardedMessage? award = null;
            ShowdownPlayerRevealedMessage? shown = null;
            HandEndedMessage? ended = null;
            Socket.OnShowdownPlayerRevealed.AddListener(m => shown = m);
            long seatChips = -1;
            // The seat's chip count is taken at the moment the award arrives, so the test can
            // check that the table state already shows the winner's new stack at that point.
            Socket.OnPotAwarded.AddListener(m => { if (m.seatIndex == Table.MySeatIndex) { award = m; seatChips = Table.GetMySeatState().chips; } });
            Socket.OnHandEnded.AddListener(m => ended = m);
            var prompt = Field<GameObject>(Actions, "showMuckContainer");

            // Betting at every turn; the uncontested winner is asked to show or muck.
            Assert.True(RunUntil(() =>
            {
                // When the show-or-muck prompt appears, the player chooses to show and the loop
                // ends; until then every turn raises when raising is allowed, and otherwise checks
                // or calls.
                if (prompt.activeSelf) { Click(Field<Button>(Actions, "showButton")); return true; }
                if (Actions.IsMyTurn) Click(Field<Button>(Actions, Field<Button>(Actions, "raiseButton").interactable ? "raiseButton" : "checkCallButton"));
                return false;
            }, 300), "no show_or_muck_prompt");

            Assert.True(RunUntil(() => shown != null, 120), "no showdown_player_revealed");
            // The null-forgiving operator makes a missing hand_ended fail here; the matching hand
            // numbers show the reveal belongs to the hand that just ended.
            Assert.Equal(ended!.Value.handNumber, shown!.Value.handNumber);   // the pot went out with hand_ended before the prompt
            Assert.Equal(Table.MySeatIndex, shown!.Value.seatIndex);
            Assert.Equal(2, shown.Value.holeCards.Count);
            Assert.NotNull(award);
            // At award time the seat's chips already equal the winner's new chip total sent in the
            // award message.
            Assert.Equal(award!.Value.winnerNewChips, seatChips);
            // The scene records the number of the hand it last asked the server to follow up; it
            // must reach the ended hand's number.
            Assert.True(RunUntil(() => Field<int>(Scene, "lastSignaledHandNumber") == ended!.Value.handNumber, 120), "no frontend_ready_for_next_hand");
        }

        [Fact]
        public void AddingChipsMovesThemFromTheBalanceToTheSeat()
        {
            using var server = SeededServer(4);   // a deal whose hand the bots play out quickly
            SeatedAtATable(server);
            AddChipsSuccessMessage? added = null;
            Socket.OnAddChipsSuccess.AddListener(m => added = m);
            var balance = PlayerDataManager.Instance.GetBalance();

            Click(Field<Button>(Actions, "addChipsButton"));
            var overlay = Find<AddChipsOverlayController>();
            Assert.NotNull(overlay);
            // The slider's value is read as a whole chip amount; since the table cap is 2,000, a
            // buy-in below that leaves a positive top-up.
            var amount = (long)Field<Slider>(overlay, "topUpSlider").value;   // the most the table takes: 2,000 less the stack
            Assert.True(amount > 0);
            Click(Field<Button>(overlay, "confirmButton"));

            // Queued while a hand runs: the player folds it, and the chips come at its end.
            Assert.True(RunUntil(() =>
            {
                // Folding at every turn lets the running hand finish quickly, since the queued
                // chips are only added when it ends.
                if (Actions.IsMyTurn) Click(Field<Button>(Actions, "foldButton"));
                return added != null;
            }, 600), "no add_chips_success");
            // The seat grows by exactly the slider amount, the balance falls by the same amount,
            // and the seat state shows the new stack.
            Assert.Equal(amount, added!.Value.newChips - added.Value.oldChips);
            Assert.Equal(balance - amount, PlayerDataManager.Instance.GetBalance());
            Assert.Equal(added.Value.newChips, Table.GetMySeatState().chips);
        }

        [Fact]
        public void WithTheWholeBalanceOnTheTableAddingChipsOffersTheStore()
        {
            SkipIntroToPoker("mid_stakes");   // 10,000 to buy in: all the balance
            // Only the seat is awaited, not a deal; the buy-in has already emptied the balance.
            Assert.True(RunUntil(() => Table.MySeatIndex >= 0, 60), "not seated");
            Assert.Equal(0, PlayerDataManager.Instance.GetBalance());

            Click(Field<Button>(Actions, "addChipsButton"));
            var confirm = Field<Button>(Find<AddChipsOverlayController>(), "confirmButton");
            // With nothing left to move, the confirm button reads as a store offer instead of a
            // top-up.
            Assert.Equal("GET CHIPS", confirm.GetComponentInChildren<TextMeshProUGUI>().text);
            Click(confirm);
            Assert.True(RunUntil(() => Find<LorlaVo.UI.Overlays.PurchaseOverlayController>() != null, 60), "no store");
        }

        [Fact]
        public void ComingBackToTheAppResyncsTheTableAndLeavingCashesTheChipsOut()
        {
            var before = SeatedAtATable();
            var buyin = Scene.GetBuyinAmount();
            TableStateMessage synced = null;
            TableLeftMessage? left = null;
            Socket.OnTableState.AddListener(m => synced = m);
            Socket.OnTableLeft.AddListener(m => left = m);

            // A pause followed by a resume stands for the app going to the background and coming
            // back; the resume must make the client ask for the table state again.
            EngineLoop.SetPaused(true);
            EngineLoop.SetPaused(false);
            // Only a table_state whose reason is state_sync counts, so ordinary state pushes
            // during play do not satisfy the wait.
            Assert.True(RunUntil(() => synced != null && synced.reason == "state_sync", 120), "no get_table_state answer");
            Assert.Equal(Scene.GetCurrentServerTableId(), synced!.tableId);

            Click(Field<Button>(Scene, "leaveTableButton"));
            Assert.True(RunUntil(() => left != null, 120), "no table_left");
            Assert.True(RunUntil(() => ActiveScene == "MainHub", 60), ActiveScene);
            Assert.Equal(left!.Value.newBalance, PlayerDataManager.Instance.GetBalance());
            // Worked check: with 10,000 before, a buy-in of 1,000 and 1,200 cashed out, the new
            // balance must be 10,000 - 1,000 + 1,200 = 11,200.
            Assert.Equal(before - buyin + left.Value.chipsCashedOut, left.Value.newBalance);
        }

        [Fact]
        public void LeavingTheTableByTheBurgerMenuGivesUpTheSeatSoTheNextTableJoinsAtOnce()
        {
            SeatedAtATable();
            var errors = new List<string>();
            // Any poker error from the rejoin, such as an already-seated refusal, would fail the
            // Assert.Empty at the end.
            EventBus.Instance.OnPokerError += (message, type) => errors.Add(type);

            Touch("tap burgerMenuButton");
            Touch("tap GoToMainHub");
            Assert.True(RunUntil(() => ActiveScene == "MainHub", 60), ActiveScene);
            Touch("tap GoToPoker");
            // Scene? guards the moment when the poker scene has loaded but its controller is not
            // yet found.
            Assert.True(RunUntil(() => ActiveScene == "PokerScene" && Scene?.GetCurrentServerTableId() != null, 120), "not joined again");
            Assert.Empty(errors);
        }

        [Fact]
        public void ASitAndGoIsPlayedToTheResultsScreenAndRecorded()
        {
            using var server = SeededServer(6);   // a deal on which the tournament ends within a few hands
            SignIn(server);
            Open("SNGScene");
            var scene = Find<SNGSceneController>();
            var ui = Field<SNGActionUIController>(scene, "actionUIController");
            var results = Field<SNGResultsController>(scene, "resultsController");
            bool? recorded = null;
            // recorded stays null until the recording call answers, so the wait below tells "no
            // answer" apart from a failed recording.
            Field<LorlaVo.Poker.SNG.SNGRecordingAPIClient>(scene, "sngRecordingClient").OnRecordComplete.AddListener(ok => recorded = ok);
            SNGFinishedMessage finished = null;
            Field<SNGWebSocketClient>(scene, "webSocketClient").OnSNGFinished.AddListener(m => finished = m);

            // All in at every turn: the tournament ends within a few hands.
            var buttons = Field<GameObject>(ui, "bettingButtonsContainer");
            var raise = Field<Button>(ui, "raiseButton");
            Assert.True(RunUntil(() =>
            {
                // When raising is allowed the slider is pushed far beyond any stack before the
                // raise is clicked, which the loop uses as an all in; otherwise, while the betting
                // buttons are shown, it checks or calls.
                if (buttons.activeInHierarchy && raise.interactable)
                {
                    Field<PokerBetSliderController>(ui, "betSlider").SetValue(long.MaxValue / 4, false);
                    Click(raise);
                }
                else if (buttons.activeInHierarchy) Click(Field<Button>(ui, "checkCallButton"));
                return finished != null;
            }, 3600), "no sng_finished");

            // The finished message lists one result per player, three in all.
            Assert.Equal(3, finished!.results.Count);
            Assert.True(RunUntil(() => recorded != null, 60), "no api/poker/record-sng answer");
            Assert.True(recorded);
            Assert.True(RunUntil(() => Field<GameObject>(results, "overlayContainer").activeInHierarchy, 60), "no results screen");
        }

        [Fact]
        public void ASitAndGosFirstHandStartsFromTheStartingStacks()
        {
            SignIn();
            Open("SNGScene");
            SNGHandStartingMessage first = null;
            // ??= keeps only the first hand_starting message, so later hands cannot replace it.
            Field<SNGWebSocketClient>(Find<SNGSceneController>(), "webSocketClient").OnHandStarting.AddListener(m => first ??= m);

            Assert.True(RunUntil(() => first != null, 120), "no hand_starting");
            var stack = SNGGameStateManager.Instance.TournamentState.startingStack;
            // All three seats show the tournament's starting stack, since the message is sent
            // before any blind is taken.
            Assert.Equal(new long[] { stack, stack, stack }, first!.seats.Select(s => s.chips));   // before the blinds are posted
        }

        [Fact]
        public void TappingASeatOpensThePlayersInfoWithTheirStats()
        {
            SeatedAtATable();
            // The seat controllers are read from the table UI's private array, in display order.
            var seats = Field<PokerSeatController[]>(Field<PokerTableUIController>(Scene, "tableUIController"), "seatControllers");

            TapSeat(seats[0]);   // the player is always drawn at seat 0
            var popup = Find<PlayerInfoPopupController>();
            Assert.NotNull(popup);
            var hands = Field<TextMeshProUGUI>(popup, "lifetimeHandsValue");
            // The hands label shows an ellipsis until the stats answer arrives, so a change of
            // text means the answer was applied.
            Assert.True(RunUntil(() => hands.text != "…", 60), "no stats/player answer");
            // A player with no display name is shown as "Player".
            Assert.Equal(PlayerDataManager.Instance.CurrentPlayerData.display_name ?? "Player", Field<TextMeshProUGUI>(popup, "nameLabel").text);
            Assert.True(Field<GameObject>(popup, "humanRoot").activeSelf);
        }

        [Fact]
        public void AFriendIsInvitedToTheTableFromThePlayerInfoPopup()
        {
            SeatedAtATable();
            var friend = Server.Register();
            var friendToken = Login(friend);
            var me = PlayerDataManager.Instance.CurrentPlayerData.id;
            // The friend sends the request with their own token; the player then accepts it with
            // the token saved on this device, using the friendship id from the reply.
            var request = Call(friendToken, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{me}}}");
            Call(LorlaVo.Storage.SecureStorage.LoadAuthTokens().userToken, HttpMethod.Put, $"/friends/request/{request["friendship"]!["id"]}", "{\"status\":\"accepted\"}");

            var seats = Field<PokerSeatController[]>(Field<PokerTableUIController>(Scene, "tableUIController"), "seatControllers");
            TapSeat(seats[0]);
            var popup = Find<PlayerInfoPopupController>();
            Click(Field<Button>(popup, "friendsTabButton"));
            FriendRowTableView row = null;
            // The row is assigned inside the predicate so the wait returns it, and it must also be
            // active in the hierarchy before its invite button is clicked.
            Assert.True(RunUntil(() => (row = Find<FriendRowTableView>()) != null && row.gameObject.activeInHierarchy, 60), "no friends list");
            Click(Field<Button>(row, "inviteButton"));

            JToken invite = null;   // on the friend's pager (message 70), from the player, with a choice that joins the table
            // The friend's messages are fetched again on every poll until one with id 70 appears,
            // giving up after a limit of 30.
            Assert.True(RunUntil(() => (invite = Call(friendToken, HttpMethod.Get, "/crm/messages").FirstOrDefault(m => (int)m["message_id"] == 70)) != null, 30), "no invite");
            var join = invite["choice_data"]!["choices"]![0]!;
            Assert.Equal("join_table", (string)join["action_type"]);
            Assert.Equal(Scene.GetCurrentServerTableId(), (string)join["action_data"]!["table_id"]);
            Assert.Equal(me, (int)join["action_data"]!["host_user_id"]);
        }

        /// <summary>A tap on a seat's avatar.</summary>
        private static void TapSeat(PokerSeatController seat) =>
            Field<AvatarDisplayNode>(seat, "avatarDisplay").OnPointerClick(new PointerEventData(EventSystem.current));

        /// <summary>
        /// Posts the fixed password given to registered test accounts and returns the token field
        /// of the JSON reply.
        /// </summary>
        private string Login(string who) =>
            (string)Call(null, HttpMethod.Post, "/auth/login", $"{{\"email\":\"{who}\",\"password\":\"password123\"}}")["token"];

        /// <summary>
        /// Makes a blocking request to the shared Server with a new HttpClient each time; a bearer
        /// token and a JSON body are each optional, and the reply body is parsed as JSON whatever
        /// its status code, so a body that is not JSON makes JToken.Parse throw.
        /// </summary>
        private JToken Call(string bearer, HttpMethod method, string path, string body = null)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, Server.BaseUrl + path);
            if (bearer != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            if (body != null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            return JToken.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        }

        // ---------------- Rules ----------------

        [Fact]
        public void AJoinRefusedAsAlreadySeatedIsRetriedThenForcedOutAndJoinedAfresh()
        {
            SeatedAtATable();
            var oldTable = Scene.GetCurrentServerTableId();
            var errors = new List<string>();

            // The app is closed and opened again while the server still holds the seat.
            Restart();
            // Opening the login scene signs the player in again from the token saved before
            // Restart; the wait ends once player data is loaded and the scene has moved on.
            Open("LoginScene");                      // signed in again from the saved token
            Assert.True(RunUntil(() => PlayerDataManager.Instance?.CurrentPlayerData != null && ActiveScene != "LoginScene", 60), ActiveScene);
            Open("PokerScene");
            // The handler is added after the poker scene opens, so only refusals from this join
            // attempt are collected.
            EventBus.Instance.OnPokerError += (message, type) => errors.Add(type);

            Assert.True(RunUntil(() => Scene.GetCurrentServerTableId() != null, 120), "not joined again");
            // Exactly three already_seated refusals are expected before the client forces its old
            // seat out and joins again, and the new table must differ from the old one.
            Assert.Equal(new[] { "already_seated", "already_seated", "already_seated" }, errors);
            Assert.NotEqual(oldTable, Scene.GetCurrentServerTableId());
        }

        /// <summary>
        /// Worked rows, with seats 0 to 2 occupied and the blinds at 5 and 10: preflop, seat 2's
        /// posted 10 already matches the table bet, so call is 0, the minimum is 10 + 10 = 20 and
        /// the maximum is 990 + 10 = 1000; flop, 40 - 10 = 30 to call, a minimum of 40 + 20 = 60
        /// and a maximum of 100 + 10 = 110; turn, with no open bet the minimum is the big blind,
        /// 10; river, 50 chips cannot cover 200, so only fold and all in remain.
        /// </summary>
        [Theory]
        // phase, table bet, my bet, last raise, my chips, my seat (dealer 0, big blind seat 2) -> actions, call, min, max
        [InlineData("preflop", 10, 0, 0, 990, 2, "fold,check,raise,all_in", 0, 20, 1000)]   // big blind's own blind counts as its bet
        [InlineData("flop", 40, 10, 20, 100, 1, "fold,call,raise,all_in", 30, 60, 110)]
        [InlineData("turn", 0, 20, 0, 500, 1, "fold,check,bet,all_in", 0, 10, 500)]          // an earlier street's bet does not count
        [InlineData("river", 200, 0, 100, 50, 1, "fold,all_in", 50, 300, 50)]               // too short to call
        public void WithoutServerOptionsTheTurnsOptionsAreWorkedOutLocally(string phase, long tableBet, long myBet, long lastRaise, long chips, int mySeat,
            string actions, long call, long min, long max)
        {
            // A client with no connection is used only as an event source; its events are invoked
            // directly below.
            var client = new PokerWebSocketClient(null);
            var manager = new GameObject("manager").AddComponent<ClientGameStateManager>();
            manager.Initialize(client, "me");
            // Five seats, of which only the first three have players, all with 1000 chips before
            // the row's own seat is changed.
            var seats = Enumerable.Range(0, 5).Select(i => new PlayerSeatState { seatIndex = i, playerId = i < 3 ? "p" + i : null, chips = 1000 }).ToList();
            seats[mySeat].chips = chips;
            seats[mySeat].currentBet = myBet;
            var state = new PokerTableState { tableId = "t", gamePhase = phase, dealerPosition = 0, currentBet = tableBet, lastRaiseAmount = lastRaise, seats = seats, config = new PokerTableConfig { smallBlind = 5, bigBlind = 10 } };
            client.OnTableJoined.Invoke(new TableJoinedMessage { tableId = "t", seatIndex = mySeat, tableState = state });
            YourTurnMessage? turn = null;
            client.OnYourTurn.AddListener(m => turn = m);

            // A timer starting on the player's own seat, with no your_turn message, is what makes
            // the manager compute the options itself and raise OnYourTurn.
            client.OnActionTimerStarted.Invoke(new ActionTimerStartedMessage { seatIndex = mySeat, gamePhase = phase, currentBet = tableBet, playerChips = chips, timeLimit = 15000 });

            Assert.NotNull(turn);
            Assert.Equal(actions, string.Join(",", turn!.Value.validActions));
            Assert.Equal((call, min, max), (turn.Value.callAmount, turn.Value.minBet, turn.Value.maxBet));
        }

        [Fact]
        public void ATableStateThatPutsTheTurnOnThePlayerWithoutATurnMessageOffersTheOptionsItselfWithTheBetCountedIn()
        {
            var client = new PokerWebSocketClient(null);
            var manager = new GameObject("manager").AddComponent<ClientGameStateManager>();
            manager.Initialize(client, "me");
            // Seat 1 is the player's, with 100 chips and 10 already put in on this street.
            var seats = Enumerable.Range(0, 3).Select(i => new PlayerSeatState { seatIndex = i, playerId = "p" + i, chips = 1000 }).ToList();
            seats[1].chips = 100;
            seats[1].currentBet = 10;
            var config = new PokerTableConfig { smallBlind = 5, bigBlind = 10 };
            client.OnTableJoined.Invoke(new TableJoinedMessage { tableId = "t", seatIndex = 1, tableState = new PokerTableState { tableId = "t", gamePhase = "flop", actionOnSeat = 0, seats = seats, config = config } });
            YourTurnMessage? turn = null;
            client.OnYourTurn.AddListener(m => turn = m);

            // This table state moves the action from seat 0 to the player's seat 1, and no
            // your_turn message is sent.
            client.OnTableState.Invoke(new TableStateMessage { tableId = "t", gamePhase = "flop", actionOnSeat = 1, currentBet = 40, lastRaiseAmount = 20, seats = seats, config = config });

            Assert.NotNull(turn);
            // Worked numbers: 40 - 10 = 30 to call, a minimum total of 40 + 20 = 60, and a maximum
            // of 100 + 10 = 110.
            Assert.Equal((30L, 60L, 110L), (turn!.Value.callAmount, turn.Value.minBet, turn.Value.maxBet));   // the 10 already in counts toward the total
        }

        [Fact]
        public void ALateTableStateKeepsTheBoardOfItsHandButTheNextHandStartsWithoutIt()
        {
            var client = new PokerWebSocketClient(null);
            var manager = new GameObject("manager").AddComponent<ClientGameStateManager>();
            manager.Initialize(client, "me");
            var flop = new List<Card> { new Card { rank = "A", suit = "hearts" }, new Card { rank = "K", suit = "spades" }, new Card { rank = "7", suit = "clubs" } };
            var state = new PokerTableState { tableId = "t", handNumber = 5, gamePhase = "flop", actionOnSeat = -1, communityCards = flop, seats = new List<PlayerSeatState>(), config = new PokerTableConfig { smallBlind = 5, bigBlind = 10 } };
            client.OnTableJoined.Invoke(new TableJoinedMessage { tableId = "t", seatIndex = 0, tableState = state });

            // The state has the same hand number and no community cards, so the flop already known
            // for hand 5 must be kept.
            client.OnTableState.Invoke(new TableStateMessage { tableId = "t", handNumber = 5, gamePhase = "flop", actionOnSeat = -1 });      // without the board
            Assert.Equal(flop, manager.CurrentTableState.communityCards);
            // A higher hand number with no board means a new hand whose hand_starting was missed,
            // so the old flop must be cleared.
            client.OnTableState.Invoke(new TableStateMessage { tableId = "t", handNumber = 6, gamePhase = "preflop", actionOnSeat = -1 });   // its hand_starting missed
            Assert.Empty(manager.CurrentTableState.communityCards);
        }

        [Fact]
        public void ANewHandStartedDuringThePotsCountUpShowsTheNewHandsPot()
        {
            // The pot display listens through the event bus, so the bus is created first.
            new GameObject("bus").AddComponent<EventBus>();
            var pot = new GameObject("pot").AddComponent<PokerPotDisplayController>();

            EventBus.Instance.TriggerTableStateUpdated(new Dictionary<string, object> { { "pot", 500L } });   // counts up over half a second
            // One step starts the pot counting up toward 500 before the new hand begins.
            EngineLoop.Step();
            EventBus.Instance.TriggerHandStarted(2, 0);
            // A condition that is never true makes RunUntil simply run the loop for the limit of
            // 1, past the half second of the count-up.
            RunUntil(() => false, 1);
            EventBus.Instance.TriggerTableStateUpdated(new Dictionary<string, object> { { "pot", 15L } });    // the blinds

            // The display ends on the new hand's 15, not on the 500 from the count-up that was
            // interrupted.
            Assert.Equal(15, pot.GetPotAmount());
        }

        [Fact]
        public void AChipCountArrivingDuringTheWinCountUpIsTheCountTheSeatEndsOn()
        {
            var seat = new GameObject("seat").AddComponent<LorlaVo.Poker.UI.Seats.SeatChipController>();
            var label = new GameObject("chipCountLabel").AddComponent<TextMeshProUGUI>();
            // The private label field is set by reflection, since the component is built without a
            // prefab.
            seat.GetType().GetField("chipCountLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(seat, label);
            seat.SetChipCount(1000);
            seat.SetChipCount(1500);   // a win, counted up over most of a second
            EngineLoop.Step();

            seat.SetChipCount(1490);   // the next hand's small blind
            // The text is read straight after the new count arrives; the count-up from the win
            // must not change it during the two runs that follow.
            var shown = label.text;
            RunUntil(() => false, 2);

            Assert.Equal(shown, label.text);
        }

        [Fact]
        public void PotAwardsAreBatchedBySidePotAndPlayedInPotOrderBeforeTheHandBoundary()
        {
            var sequencer = new GameObject("sequencer").AddComponent<PokerAnimationSequencer>();
            var played = new List<string>();
            sequencer.OnAnimationStarted += type =>
            {
                // The sequencer's current animation is read at start so that pot awards can be
                // labelled by pot index and number of winners, and every other animation by its
                // type name.
                var current = Field<IPokerAnimationData>(sequencer, "currentAnimation");
                played.Add(current is AnimationPotAwardData award ? $"pot{award.PotIndex}:{award.Winners.Count}" : type);
            };
            AnimationPotAwardData Award(int pot, int seat) =>
                new AnimationPotAwardData { PotIndex = pot, TotalPots = 2, Winners = new List<PotWinnerShare> { new PotWinnerShare { SeatIndex = seat, Amount = 100 } } };

            // Pot 1 is queued before pot 0 on purpose; the expected order below shows that play
            // follows the pot index, not the queue order.
            sequencer.QueuePotAward(Award(1, 2));
            sequencer.QueuePotAward(Award(0, 0));
            // The two awards for pot 0 are merged into one animation with two winners, as "pot0:2"
            // below shows.
            sequencer.QueuePotAward(Award(0, 1));   // the main pot split between seats 0 and 1
            EngineLoop.Step();
            Assert.Empty(played);                    // the batch window is still open
            // Queuing the hand boundary ends the batch wait at once; the boundary plays after
            // every pot, and OnHandVisualsComplete then reports hand 7.
            sequencer.QueueHandBoundary(7);          // closes it at once

            int? done = null;
            sequencer.OnHandVisualsComplete += n => done = n;
            Assert.True(RunUntil(() => done == 7, 30));
            Assert.Equal(new[] { "pot0:2", "pot1:1", "HandBoundary" }, played);
        }
    }
}
