/*
 * Exercises the hub's social features and pager messages against a test server, from two sides.
 * One side is the game on screen for the signed-in player; the other is direct HTTP calls or a
 * separate socket acting as the player's other device or another player. SignInToHub sets up the
 * player and keeps its email and token in fields for those calls, so it must run before token is
 * used. Friend, search and leaderboard tests drive panel buttons and check both the panel rows and
 * the server's lists. Pager tests open a message made from a server template, act on it through
 * Choose or its buttons, and check local and server state.
 */
using System.Net.Http.Headers;
using System.Text;
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.CRM;
using LorlaVo.Managers;
using LorlaVo.Scenes;
using LorlaVo.UI.Social;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>
    /// In the same game collection as the other game tests, so these do not run in parallel with
    /// them.
    /// </summary>
    [Collection("game")]
    public class SocialTests : GameTest
    {
        public SocialTests(ServerFixture server) : base(server) { }


        /// <summary>
        /// Set by SignInToHub: the signed-in player's email, and a separate login token used for
        /// direct server calls as that player.
        /// </summary>
        private string email, token;

        /// <summary>A player who finished the welcome flow signs in and lands on the hub.</summary>
        private void SignInToHub()
        {
            email = Server.Register();
            token = Login(email);
            // Marking the welcome flow done through the server first makes sign-in land on MainHub
            // rather than WelcomeChoice; the wait also lets the scene transition finish before
            // panels are touched.
            Call(token, HttpMethod.Put, "/auth/mark-welcome-completed", "{}");
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "MainHub" && !Field<bool>(SceneTransitionManager.Instance, "isTransitioning")), ActiveScene);
        }

        /// <summary>
        /// Logs in with the password password123 and returns the reply's token field; it sends no
        /// bearer.
        /// </summary>
        private string Login(string who) =>
            (string)Call(null, HttpMethod.Post, "/auth/login", $"{{\"email\":\"{who}\",\"password\":\"password123\"}}")["token"];

        /// <summary>A call straight to the server as another player (or the player's other device).</summary>
        private JToken Call(string bearer, HttpMethod method, string path, string body = null)
        {
            // A fresh HttpClient with the blocking Send makes each call finish before the test
            // goes on; a null bearer sends no Authorization header.
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, Server.BaseUrl + path);
            if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return JToken.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The signed-in player's id as the game holds it, used as the friendId other players send
        /// requests to.
        /// </summary>
        private int MyId() => PlayerDataManager.Instance.CurrentPlayerData.id;

        [Fact]
        public void TheLeaderboardShowsThePlayersStandingForThePickedPeriodAndType()
        {
            SignInToHub();
            Open("LeaderBoardScene");
            var board = Find<LeaderboardSceneController>();
            Click(Field<Button>(board, "weeklyButton"));
            Click(Field<Button>(board, "casinoTab"));

            // The overlay hiding marks the data as loaded; the period and type strings are what
            // the two buttons selected.
            Assert.True(RunUntil(() => !Field<GameObject>(board, "loadingOverlay").activeSelf), "leaderboard not received");
            Assert.Equal("weekly", Field<string>(board, "currentPeriod"));
            Assert.Equal("casino_winnings", Field<string>(board, "currentLeaderboardType"));
            Assert.True(Field<GameObject>(board, "currentUserPanel").activeSelf);
            // The player registered in SignInToHub has no standing yet, so the user panel shows
            // Unranked.
            Assert.Equal("Unranked", Field<TextMeshProUGUI>(board, "currentUserRankLabel").text);
        }

        [Fact]
        public void AnIncomingFriendRequestIsAcceptedFromTheFriendsPanel()
        {
            var other = Server.Register();
            var otherToken = Login(other);
            SignInToHub();
            var panel = Find<FriendsPanelController>();
            Assert.True(RunUntil(() => !Field<bool>(panel, "isFetching")), "friends not loaded");   // a refresh asked meanwhile is dropped
            // The request is sent straight from the other player's token, so the panel learns of
            // it only when refreshed.
            Call(otherToken, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{MyId()}}}");

            panel.Refresh();
            var rows = Field<List<FriendRowView>>(panel, "spawnedRows");
            // The pending request shows up as a row of its own.
            Assert.True(RunUntil(() => rows.Count == 1), "no request row");
            Click(Field<Button>(rows[0], "acceptButton"));

            // After acceptance the row carries friendData, and the server gives the other player
            // exactly one friend.
            Assert.True(RunUntil(() => rows.Count == 1 && Field<FriendEntry>(rows[0], "friendData") != null), "friend not listed");
            Assert.Equal(1, Call(otherToken, HttpMethod.Get, "/friends/list").Count());
        }

        [Fact]
        public void AnIncomingFriendRequestIsRejectedFromTheFriendsPanel()
        {
            var otherToken = Login(Server.Register());
            SignInToHub();
            var panel = Find<FriendsPanelController>();
            Assert.True(RunUntil(() => !Field<bool>(panel, "isFetching")), "friends not loaded");
            Call(otherToken, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{MyId()}}}");

            panel.Refresh();
            var rows = Field<List<FriendRowView>>(panel, "spawnedRows");
            Assert.True(RunUntil(() => rows.Count == 1), "no request row");
            Click(Field<Button>(rows[0], "rejectButton"));

            // The server's pending list is checked first, then the panel once it has refetched;
            // rejecting leaves neither player a friend.
            Assert.True(RunUntil(() => Call(token, HttpMethod.Get, "/friends/pending").Count() == 0), "request still pending");
            Assert.True(RunUntil(() => rows.Count == 0 && !Field<bool>(panel, "isFetching")), "request still listed");
            Assert.Equal(0, Call(otherToken, HttpMethod.Get, "/friends/list").Count());
        }

        [Fact]
        public void JoiningAFriendsTableFromTheFriendsListSeatsThePlayerThere()
        {
            SignInToHub();
            var panel = Find<FriendsPanelController>();
            Assert.True(RunUntil(() => !Field<bool>(panel, "isFetching")), "friends not loaded");
            var friend = OtherPlayer("Cleo");
            Call(friend.Token, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{MyId()}}}");
            // The request is accepted over HTTP with the player's own token, not through the
            // panel, so the friendship exists before the friend sits down.
            var requestId = (int)Call(token, HttpMethod.Get, "/friends/pending")[0]["id"];
            Call(token, HttpMethod.Put, $"/friends/request/{requestId}", "{\"status\":\"accepted\"}");
            // The using keeps the friend's socket open for the whole test, so the friends list can
            // report their tableId.
            using var friendDevice = SeatAtACashTable(friend.Token);
            var tableId = (string)Call(token, HttpMethod.Get, "/friends/list")[0]["tableId"];
            Assert.NotNull(tableId);

            panel.Refresh();
            var rows = Field<List<FriendRowView>>(panel, "spawnedRows");
            // The row's JOIN GAME button is waited for until active, and seating is given up to 30
            // seconds.
            Assert.True(RunUntil(() => rows.Count == 1 && Field<Button>(rows[0], "joinGameButton").gameObject.activeSelf), "no JOIN GAME");
            Click(Field<Button>(rows[0], "joinGameButton"));

            Assert.True(RunUntil(() => ActiveScene == "PokerScene"), ActiveScene);
            Assert.True(RunUntil(() => Find<LorlaVo.Poker.Core.PokerSceneController>()?.GetCurrentServerTableId() != null, 30), "not seated");
            Assert.Equal(tableId, Find<LorlaVo.Poker.Core.PokerSceneController>().GetCurrentServerTableId());
            // Both players' friends lists and the poker scene agree on the table id.
            Assert.Equal(tableId, (string)Call(friend.Token, HttpMethod.Get, "/friends/list")[0]["tableId"]);
        }

        [Fact]
        public void AFriendsPokerInviteOnThePagerSeatsThePlayerAtTheirTable()
        {
            SignInToHub();
            var friend = OtherPlayer("Dina");
            Call(friend.Token, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{MyId()}}}");
            // The same set-up as the join test in one step: the player accepts the friend's
            // request over HTTP.
            Call(token, HttpMethod.Put, $"/friends/request/{(int)Call(token, HttpMethod.Get, "/friends/pending")[0]["id"]}", "{\"status\":\"accepted\"}");
            using var friendDevice = SeatAtACashTable(friend.Token);
            var tableId = (string)Call(token, HttpMethod.Get, "/friends/list")[0]["tableId"];
            // The friend invites the player to their own table; the invite reaches the player as a
            // pager message made from template 70.
            Call(friend.Token, HttpMethod.Post, "/poker/invite", $"{{\"friendId\":{MyId()},\"tableId\":\"{tableId}\"}}");

            var pager = OpenPagerOn(70, out var invite);
            Assert.Equal(friend.Name, invite.SenderName);
            Choose(pager, 1);   // "Join the table"

            Assert.True(RunUntil(() => Find<LorlaVo.Poker.Core.PokerSceneController>()?.GetCurrentServerTableId() != null, 30), "not seated");
            Assert.Equal(tableId, Find<LorlaVo.Poker.Core.PokerSceneController>().GetCurrentServerTableId());
        }

        /// <summary>The friend, on their own device, sits down at a low-stakes poker cash table; their socket stays open.</summary>
        private System.Net.WebSockets.ClientWebSocket SeatAtACashTable(string bearer)
        {
            // Connects a raw socket with the friend's bearer token, sends join_table for stake
            // level 1 with a 1000 buy-in, and reads messages until one contains table_joined. The
            // 10-second token cancels the reads, so a table that never answers fails the test
            // instead of hanging it.
            var ws = new System.Net.WebSockets.ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Server.Port}/"), CancellationToken.None).Wait();
            var join = Encoding.UTF8.GetBytes("{\"type\":\"join_table\",\"data\":{\"stakeLevel\":1,\"buyinAmount\":1000}}");
            ws.SendAsync(join, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // Each read overwrites the start of the buffer, and only the bytes received are
            // decoded.
            var buffer = new byte[256 * 1024];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (!Encoding.UTF8.GetString(buffer, 0, ws.ReceiveAsync(buffer, timeout.Token).Result.Count).Contains("\"table_joined\"")) { }
            return ws;
        }

        [Fact]
        public void AFriendRequestToAnUnknownPlayerIsRefused()
        {
            SignInToHub();
            FriendRequestResult result = null;
            bool answered = false;
            // 987654 is an id the test expects no player to have; answered tells a null result
            // apart from no answer yet.
            new FriendsAPIClient(Resources.Load<APIConfig>("APIConfig")).SendRequest(987654, r => { result = r; answered = true; });

            Assert.True(RunUntil(() => answered));
            Assert.Null(result);
            // Nothing is left pending on the server.
            Assert.Equal(0, Call(token, HttpMethod.Get, "/friends/pending/outgoing").Count());
        }

        [Fact]
        public void ClaimingTheWelcomeGiftOnThePagerPaysItsChips()
        {
            SignInToHub();
            Click(Find<PagerButton>().GetComponent<Button>());
            var pager = Find<PagerController>();
            Assert.NotNull(pager);
            // The REWARD message may not be loaded yet, so the test waits for it.
            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().Any(m => m.MessageType == "REWARD")), "no messages");
            // Taken before the claim, to compare with the 1000 chips the test expects it to add.
            var balance = PlayerDataManager.Instance.GetBalance();

            var gift = CRMManager.Instance.GetMessages().First(m => m.MessageType == "REWARD");
            // Matches a pager item to the gift by the item's private _messageId against the
            // message's Id; it is re-read on each call because the wait below polls it.
            CRMMessageItem Item() => Field<List<GameObject>>(pager, "_messageItems").Select(i => i.GetComponent<CRMMessageItem>()).FirstOrDefault(i => Field<int>(i, "_messageId") == gift.Id);
            Assert.True(RunUntil(() => Item() != null), "gift not listed on the pager");
            var item = Item();
            // Clicking the item shows the gift, and accept then claims it.
            item.OnPointerClick(new PointerEventData(EventSystem.current));
            Click(Field<Button>(pager, "acceptButton"));

            // The client balance is waited for, then checked against the server's.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetBalance() == balance + 1000), PlayerDataManager.Instance.GetBalance().ToString());
            Assert.Equal(balance + 1000, (long)Call(token, HttpMethod.Get, "/auth/user")["balance"]);
        }

        /// <summary>Another player, named (display names are unique, so the surname is made unique), and their token.</summary>
        private (int Id, string Token, string Name) OtherPlayer(string nickname)
        {
            var otherToken = Login(Server.Register());
            // The surname ends in 10 hex characters of a new Guid, keeping the display name
            // unique; the display_name the server returns is what panels are compared to.
            Call(otherToken, HttpMethod.Put, "/auth/update-profile",
                $"{{\"first_name\":\"Rosa\",\"nickname\":\"{nickname}\",\"surname\":\"N{Guid.NewGuid().ToString("N")[..10]}\"}}");
            var me = Call(otherToken, HttpMethod.Get, "/auth/user");
            return ((int)me["id"], otherToken, (string)me["display_name"]);
        }

        [Fact]
        public void AFriendsProfileShowsTheirStatsAndRemoveTakesThemOffTheList()
        {
            SignInToHub();
            var panel = Find<FriendsPanelController>();
            Assert.True(RunUntil(() => !Field<bool>(panel, "isFetching")), "friends not loaded");   // a refresh asked meanwhile is dropped
            // The friend is made and accepted over HTTP, so the refresh is the first the panel
            // sees of them.
            var friend = OtherPlayer("Bea");
            Call(friend.Token, HttpMethod.Post, "/friends/request", $"{{\"friendId\":{MyId()}}}");
            var requestId = (int)Call(token, HttpMethod.Get, "/friends/pending")[0]["id"];
            Call(token, HttpMethod.Put, $"/friends/request/{requestId}", "{\"status\":\"accepted\"}");

            panel.Refresh();
            var rows = Field<List<FriendRowView>>(panel, "spawnedRows");
            Assert.True(RunUntil(() => rows.Count == 1 && Field<FriendEntry>(rows[0], "friendData") != null), "friend not listed");
            Click(Field<Button>(rows[0], "profileButton"));

            var popup = Find<PlayerProfilePopupController>();
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal(friend.Name, Field<TextMeshProUGUI>(popup, "nameLabel").text);
            // The label holds … until the full stats arrive.
            Assert.True(RunUntil(() => Field<TextMeshProUGUI>(popup, "itemsCollectedLabel").text != "…"), "no full stats");
            Assert.Equal("12", Field<TextMeshProUGUI>(popup, "itemsCollectedLabel").text);   // the starter items

            // Removal takes two clicks, the remove tab and its confirm; then the popup closes, the
            // server list empties and the row goes.
            Click(Field<Button>(popup, "removeTabButton"));
            Click(Field<Button>(popup, "confirmDeleteButton"));
            Assert.True(RunUntil(() => !popup.gameObject.activeSelf), "popup still open");
            Assert.Equal(0, Call(token, HttpMethod.Get, "/friends/list").Count());
            Assert.True(RunUntil(() => rows.Count == 0), "removed friend still listed");
        }

        [Fact]
        public void SearchingAPlayerByNameAndAddingSendsThemARequest()
        {
            // Six hex characters of a Guid make the nickname unique, so the search returns just
            // this player.
            var nickname = "Zelda" + Guid.NewGuid().ToString("N")[..6];
            // The other player exists before sign-in, so the search can find them.
            var other = OtherPlayer(nickname);
            SignInToHub();
            var search = Find<SearchPanelController>();
            Field<TMP_InputField>(search, "searchInput").text = nickname;
            Click(Field<Button>(search, "searchButton"));

            var rows = Field<List<SearchRowView>>(search, "spawnedRows");
            Assert.True(RunUntil(() => rows.Count == 1), "no search result");
            Click(Field<Button>(rows[0], "actionButton"));

            Assert.True(RunUntil(() => Call(other.Token, HttpMethod.Get, "/friends/pending").Count() == 1), "no request received");
            Assert.Equal(MyId(), (int)Call(other.Token, HttpMethod.Get, "/friends/pending")[0]["user_id"]);
            // The result row's label turns to PENDING once the request is sent.
            Assert.Equal("PENDING", Field<TextMeshProUGUI>(rows[0], "actionLabel").text);
        }

        /// <summary>Opens the pager from its hub button and shows the player's message made from the given server template.</summary>
        private PagerController OpenPagerOn(int templateId, out CRMMessage message)
        {
            Click(Find<PagerButton>().GetComponent<Button>());
            var pager = Find<PagerController>();
            // MessageId is the template the message was made from, while Id identifies this
            // player's copy; pager items and server records use the copy's Id.
            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().Any(m => m.MessageId == templateId)), "message not received");
            var id = CRMManager.Instance.GetMessages().First(m => m.MessageId == templateId).Id;
            CRMMessageItem Item() => Field<List<GameObject>>(pager, "_messageItems").Select(i => i.GetComponent<CRMMessageItem>()).FirstOrDefault(i => Field<int>(i, "_messageId") == id);
            Assert.True(RunUntil(() => Item() != null), "message not listed on the pager");
            Item().OnPointerClick(new PointerEventData(EventSystem.current));
            // Read again after the click rather than reusing the earlier lookup.
            message = CRMManager.Instance.GetMessages().First(m => m.Id == id);
            return pager;
        }

        /// <summary>
        /// Returns null once the message is gone from the server, which is how deletion is checked.
        /// </summary>
        private JToken ServerMessage(int id) => Call(token, HttpMethod.Get, "/crm/messages").FirstOrDefault(m => (int)m["id"] == id);

        /// <summary>Taps OPTIONS on the shown message and picks the choice with the given id.</summary>
        private static void Choose(PagerController pager, int choiceId)
        {
            // On a message with choices the accept button shows them; each choice is a GameObject
            // named ChoiceRow_ with its id, and GameObject.Find sees only active objects, so the
            // row must be showing.
            Click(Field<Button>(pager, "acceptButton"));
            var row = GameObject.Find($"ChoiceRow_{choiceId}");
            Assert.NotNull(row);
            Click(row.GetComponent<Button>());
        }

        [Fact]
        public void AcceptingATaskMessageStartsCountingItsHands()
        {
            SignInToHub();
            var pager = OpenPagerOn(3, out var task);   // "Warm up at the tables": 3 hands of blackjack
            Assert.Equal("ACCEPT", Field<TextMeshProUGUI>(pager, "acceptButtonLabel").text);
            // Before acceptance the button reads ACCEPT; afterwards the server records
            // message_state.accepted without completed, and the button becomes a 0/3 hand counter
            // that cannot be pressed.
            Click(Field<Button>(pager, "acceptButton"));

            Assert.True(RunUntil(() => ServerMessage(task.Id)["message_state"] is JObject state && (bool)state["accepted"]), "task not accepted on the server");
            Assert.False((bool)ServerMessage(task.Id)["completed"]);
            Assert.True(RunUntil(() => Field<TextMeshProUGUI>(pager, "acceptButtonLabel").text == "0/3"), Field<TextMeshProUGUI>(pager, "acceptButtonLabel").text);
            Assert.False(Field<Button>(pager, "acceptButton").interactable);
        }

        [Fact]
        public void ReadingAMessageMarksItReadAndDismissingDeletesIt()
        {
            SignInToHub();
            var pager = OpenPagerOn(1, out var welcome);
            // Opening the message is enough to mark it read on the server.
            Assert.True(RunUntil(() => (bool)ServerMessage(welcome.Id)["read"]), "not marked read on the server");

            Click(Field<Button>(pager, "ignoreButton"));
            // Ignore removes the message from CRMManager and deletes it on the server.
            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().All(m => m.Id != welcome.Id)), "still on the pager");
            Assert.Null(ServerMessage(welcome.Id));
        }

        [Fact]
        public void AChoiceOnTheBartendersMessageBringsHisAnswer()
        {
            SignInToHub();
            var pager = OpenPagerOn(4, out var drink);
            Choose(pager, 1);   // "Whisky, neat"

            // The answer arrives as a new message matched by its title, and the server stores the
            // choice id.
            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().Any(m => m.Title == "Good choice")), "no answer");
            Assert.Equal(1, (int)ServerMessage(drink.Id)["choice_made"]);
            Assert.Equal("You chose: Whisky, neat", Field<TextMeshProUGUI>(pager, "actionText").text);
        }

        [Fact]
        public void HigherOrLowerDrawsTheSecondCardAndSettlesTheBet()
        {
            SignInToHub();
            var pager = OpenPagerOn(20, out var game);
            long before = PlayerDataManager.Instance.GetBalance();
            Choose(pager, 1);   // "Higher (500)"

            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().First(m => m.Id == game.Id).IsHigherLowerResolved), "not resolved");
            var hl = CRMManager.Instance.GetMessages().First(m => m.Id == game.Id).MessageState.HigherLower;
            // The win depends only on the second card being strictly higher than the first.
            Assert.Equal(hl.SecondCard.Value > hl.InitialCard.Value, hl.Won);
            // The 500 stake is taken and a win returns 1000: from a balance of 5000 a win ends at
            // 5500 and a loss at 4500.
            long after = before - 500 + (hl.Won ? 1000 : 0);
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetBalance() == after), PlayerDataManager.Instance.GetBalance().ToString());
            Assert.Equal(after, (long)Call(token, HttpMethod.Get, "/auth/user")["balance"]);
            Assert.StartsWith(hl.Won ? "You guessed higher and won" : "You guessed higher and lost 500 chips", Field<TextMeshProUGUI>(pager, "actionText").text);
        }

        [Fact]
        public void RollingTheDiceShowsTheRollAndSendsTheOutcomeMessage()
        {
            SignInToHub();
            var pager = OpenPagerOn(40, out var dice);
            long before = PlayerDataManager.Instance.GetBalance();
            Choose(pager, 3);   // "Over 7 (1,000)"

            // The roll resolves the message and names an outcome message; the win is read from its
            // condition and checked against that message's title.
            Assert.True(RunUntil(() => CRMManager.Instance.GetMessages().First(m => m.Id == dice.Id).IsRngResolved), "no roll");
            var rolled = CRMManager.Instance.GetMessages().First(m => m.Id == dice.Id).MessageState;
            bool won = rolled.Outcome.Condition == "win";
            Assert.Equal(won ? "Winner!" : "House wins", CRMManager.Instance.GetMessages().First(m => m.MessageId == rolled.Outcome.OutcomeMessageId).Title);
            // Over 7 stakes 1000 and a win returns 2000, a net gain of 1000; a loss leaves 1000
            // less.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetBalance() == before - 1000 + (won ? 2000 : 0)), PlayerDataManager.Instance.GetBalance().ToString());
            Assert.NotNull(Find<DiceRollDisplay>());
        }

        [Fact]
        public void TheSurveyFromAMessageIsAnsweredAndSent()
        {
            SignInToHub();
            var pager = OpenPagerOn(50, out _);
            Choose(pager, 1);   // "Take the survey"

            var survey = Find<LorlaVo.Survey.SurveyPanelController>();
            Assert.NotNull(survey);
            // The first question is a rating, and Next stays disabled until a rating is picked.
            Assert.True(RunUntil(() => Find<LorlaVo.Survey.SurveyRatingQuestionView>() is { } v && v.isActiveAndEnabled && !Field<Button>(survey, "nextButton").interactable), "no first question");
            var rating = Find<LorlaVo.Survey.SurveyRatingQuestionView>();
            Click(Field<Transform>(rating, "buttonContainer").GetChild(3).GetComponent<Button>());   // 4 of 5
            Click(Field<Button>(survey, "nextButton"));
            // The second question takes free text.
            Field<TMP_InputField>(Find<LorlaVo.Survey.SurveyTextQuestionView>(), "inputField").text = "More poker tables";
            Click(Field<Button>(survey, "nextButton"));

            Assert.True(RunUntil(() => Field<TMP_Text>(survey, "statusText").text == "Thank you for your feedback!"), Field<TMP_Text>(survey, "statusText").text);
            // A second fetch of the survey is refused as already answered, which shows the answers
            // were stored.
            Assert.Contains("already answered", (string)Call(token, HttpMethod.Get, "/surveys/player-feedback")["message"]);
        }

        [Fact]
        public void TheHubTutorialTourOpensOnTheFirstVisit()
        {
            SignInToHub();
            var tutorial = Find<LorlaVo.Tutorial.TutorialManager>();
            // The tour starts by itself on the first hub visit, and its overlay controller is
            // present.
            Assert.True(RunUntil(() => tutorial.IsTutorialActive), "no tutorial overlay");
            Assert.NotNull(Find<LorlaVo.Tutorial.TutorialOverlayController>());
        }
    }
}
