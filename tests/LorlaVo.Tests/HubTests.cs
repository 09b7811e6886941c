using System.Net.Http.Headers;
using System.Text;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class HubTests : GameTest
    {
        public HubTests(ServerFixture server) : base(server) => at = server;


        private string token;

        /// <summary>The server the game and Call talk to.</summary>
        private ServerFixture at;

        /// <summary>A server of its own whose days last the given seconds, the game pointed at it.</summary>
        private ServerFixture ServerWithDaysOf(int seconds)
        {
            at = new ServerFixture($"--day-seconds {seconds}");
            var config = Resources.Load<LorlaVo.API.APIConfig>("APIConfig");
            config.baseURL = at.BaseUrl;
            config.webSocketURL = $"ws://127.0.0.1:{at.Port}";
            return at;
        }

        /// <summary>A player who finished the welcome flow signs in and lands on the hub.</summary>
        private void SignInToHub(string nickname = null)
        {
            var email = at.Register();
            token = (string)Call(HttpMethod.Post, "/auth/login", $"{{\"email\":\"{email}\",\"password\":\"password123\"}}")["token"];
            Call(HttpMethod.Put, "/auth/mark-welcome-completed", "{}");
            if (nickname != null) SetName(nickname);
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "MainHub" && !Field<bool>(SceneTransitionManager.Instance, "isTransitioning")), ActiveScene);
        }

        /// <summary>Names the player (display names are unique, so the surname is made unique).</summary>
        private void SetName(string nickname) => Call(HttpMethod.Put, "/auth/update-profile",
            $"{{\"first_name\":\"Rosa\",\"nickname\":\"{nickname}\",\"surname\":\"N{Guid.NewGuid().ToString("N")[..10]}\"}}");

        /// <summary>A call straight to the server as the signed-in player (another device of theirs).</summary>
        private JObject Call(HttpMethod method, string path, string body = null)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, at.BaseUrl + path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return JObject.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        }

        private static bool InScene(string scene) => ActiveScene == scene && !Field<bool>(SceneTransitionManager.Instance, "isTransitioning");

        [Fact]
        public void TheHubsButtonsOpenTheStoreOverlayAndEachScreenTheBurgerMenuLeadsBack()
        {
            SignInToHub();
            Touch("tap PurchaseOverlayButton");
            Assert.True(RunUntil(() => Find<LorlaVo.UI.Overlays.PurchaseOverlayController>() is { } store
                                        && Field<TMP_Text>(store, "chipBalanceLabel").text == "10,000"), "no store overlay");
            Touch("tap PurchaseOverlayPrefab(Clone)/closeButton");
            Touch("tap GoToSeasonPass");
            Assert.True(RunUntil(() => InScene("SeasonPass")), ActiveScene);
            Touch("tap GoToMainHub");
            Assert.True(RunUntil(() => InScene("MainHub")), ActiveScene);
            Touch("tap GoToPoker");
            Assert.True(RunUntil(() => InScene("PokerScene")), ActiveScene);
            Touch("tap burgerMenuButton");
            Assert.NotNull(Find<BurgerMenuController>());
            Touch("tap GoToMainHub");
            Assert.True(RunUntil(() => InScene("MainHub")), ActiveScene);
        }

        [Fact]
        public void ThePromotionsTabListsEachPromotionAndItsButtonLeadsToItsScreen()
        {
            SignInToHub();
            Touch("tap promotionsButton");
            Assert.Equal(8, Field<List<GameObject>>(Find<MainHubGamePanelsController>(), "promotionPanelInstances").Count);
            Touch("tap PromoPanel_season-pass/goButton");
            Assert.True(RunUntil(() => InScene("SeasonPass")), ActiveScene);
        }

        [Fact]
        public void OpeningTheHubRefreshesThePlayerShowsTheSeasonIntroAndFindsNoSitAndGoToResume()
        {
            SignInToHub();
            SetName("Ace");
            string sngStatus = null;
            WebSocketManager.Instance.data_received.AddListener(m => { if (m.Contains("sng_active_status")) sngStatus = m; });
            SceneTransitionManager.Instance.ReturnToMainHub();

            Assert.True(RunUntil(() => Find<MainHubController>() is { } h && !Field<bool>(SceneTransitionManager.Instance, "isTransitioning")));
            var hub = Find<MainHubController>();
            Assert.True(RunUntil(() => PlayerDataManager.Instance.CurrentPlayerData.nickname == "Ace"), "auth/user not refreshed");
            Assert.True(RunUntil(() => sngStatus != null), "no sng_active_status");
            Assert.False((bool)JObject.Parse(sngStatus)["data"]["hasActiveSNG"]);
            Assert.False(Field<Button>(hub, "resumeSNGButton").gameObject.activeSelf);
            Assert.True(RunUntil(() => Field<GeneralNotificationController>(SeasonIntroPopupManager.Instance, "currentPopup") is { } intro
                                        && intro.gameObject.activeInHierarchy), "no season intro popup");
        }

        /// <summary>Sends one socket message from the player's other device and waits for the server's answer of the given type.</summary>
        private void FromOtherDevice(string type, string data, string answer)
        {
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{at.Port}/"), CancellationToken.None).Wait();
            ws.SendAsync(Encoding.UTF8.GetBytes($"{{\"type\":\"{type}\",\"data\":{data}}}"), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[256 * 1024];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (!Encoding.UTF8.GetString(buffer, 0, ws.ReceiveAsync(buffer, timeout.Token).Result.Count).Contains($"\"{answer}\"")) { }
        }

        [Fact]
        public void ASitAndGoLeftUnfinishedIsResumedFromTheHub()
        {
            SignInToHub();
            FromOtherDevice("sng_join", "{\"entryFee\":10000}", "sng_joined");   // the player sat down at a Sit-and-Go and left it running
            long afterEntry = ServerBalance();
            SceneTransitionManager.Instance.ReturnToMainHub();

            Assert.True(RunUntil(() => Find<MainHubController>() is { } h && Field<Button>(h, "resumeSNGButton").gameObject.activeInHierarchy
                                        && !Field<bool>(SceneTransitionManager.Instance, "isTransitioning")), "no resume offered");
            Click(Field<Button>(Find<MainHubController>(), "resumeSNGButton"));
            Assert.True(RunUntil(() => ActiveScene == "SNGScene"), ActiveScene);
            Assert.Equal(1, PlayerPrefs.GetInt("SNG_SelectedEntryFee", -1));   // the 10,000 tier
            Assert.True(RunUntil(() => Field<string>(Find<LorlaVo.Poker.SNG.SNGSceneController>(), "currentTableId") != null), "not back at the tournament");
            Assert.Equal(afterEntry, ServerBalance());   // rejoined, not entered a second time
        }

        [Fact]
        public void PickingBlackjackAndTheFirstStakeOpensTheBlackjackTable()
        {
            SignInToHub();
            var panels = Find<MainHubGamePanelsController>();
            Click(Field<Button>(panels, "tableGamesButton"));
            var blackjack = UnityEngine.GameObject.Find("GamePanel_blackjack").GetComponent<GamePanelController>();
            Click(Field<Button>(blackjack, "playButton"));

            var stakes = Find<GameStakeSelectionController>();
            Assert.NotNull(stakes);
            var firstCard = Field<List<UnityEngine.GameObject>>(stakes, "spawnedCards")[0].GetComponent<StakeCardController>();
            Click(Field<Button>(firstCard, "playButton"));
            Assert.True(RunUntil(() => ActiveScene == "BlackjackScene"), ActiveScene);
            Assert.Equal(0, UnityEngine.PlayerPrefs.GetInt("Blackjack_SelectedTableId", -1));
        }

        private static MapLocationButton MapButton(string locationId) =>
            Field<List<MapLocationButton>>(Find<MapController>(), "locationButtons").Single(b => Field<LorlaVo.Data.MapLocationData>(b, "locationData").locationId == locationId);

        [Fact]
        public void OpeningAMapLocationListsItsGamesAndPlayGoesToTheTable()
        {
            SignInToHub();
            Assert.Equal(4, Field<List<MapLocationButton>>(Find<MapController>(), "locationButtons").Count);
            Click(Field<Button>(MapButton("corner_card_room"), "button"));

            var panel = Find<LocationInfoPanel>();
            var rows = Field<List<GameOptionRow>>(panel, "spawnedGameRows");
            Assert.Equal(new[] { "Blackjack", "Texas Hold'em" }, rows.Select(r => r.GetGameOption().displayName));
            Click(Field<Button>(rows[0], "playButton"));
            Assert.True(RunUntil(() => ActiveScene == "BlackjackScene"), ActiveScene);
            Assert.Equal("low_stakes", GameDataManager.Instance.GetData<string>("selected_table_id"));
        }

        [Fact]
        public void ALocationWhoseEntryRulesAreUnmetRefusesEntry()
        {
            SignInToHub();
            Click(Field<Button>(MapButton("velvet_lounge"), "button"));

            var panel = Find<LocationInfoPanel>();
            Assert.Equal("Requires 50,000 chips\nDress code: wear 1 Rare item or better", Field<TextMeshProUGUI>(panel, "entryRequirementsText").text);
            Click(Field<Button>(Field<List<GameOptionRow>>(panel, "spawnedGameRows")[0], "playButton"));
            EngineLoop.Run(1f);
            Assert.Equal("MainHub", ActiveScene);
        }

        [Fact]
        public void ASingleGameLocationOpenedFromItsMarkerPlaysItsOwnTableOnceItsEntryRulesAreMet()
        {
            SignInToHub();
            var room = ScriptableObject.CreateInstance<LorlaVo.Data.MapLocationData>();
            room.displayName = "The Back Room";
            room.gameType = LorlaVo.Data.GameType.Blackjack;
            room.tableId = "high_stakes";
            room.entryRules = new LorlaVo.Data.LocationEntryRules { minBalance = 50000 };
            var map = Find<MapController>();

            map.ShowInfoPanel(room);   // as a tap on its map marker does
            Click(Field<Button>(Find<LocationInfoPanel>(), "playButton"));
            EngineLoop.Run(1f);
            Assert.Equal("MainHub", ActiveScene);   // 10,000 chips of the 50,000 it asks

            room.entryRules = default;
            map.ShowInfoPanel(room);
            Click(Field<Button>(Find<LocationInfoPanel>(), "playButton"));
            Assert.True(RunUntil(() => ActiveScene == "BlackjackScene"), ActiveScene);
            Assert.Equal("high_stakes", GameDataManager.Instance.GetData<string>("selected_table_id"));
        }

        private static List<DailyActionTaskController> TaskCards() =>
            Field<List<GameObject>>(Find<DailyActionController>(), "taskInstances").Select(c => c.GetComponent<DailyActionTaskController>()).ToList();

        private long ServerBalance() => (long)Call(HttpMethod.Get, "/auth/user")["balance"];

        [Fact]
        public void DailyTasksProgressFromPlayShowTheLevelPopupAndCollectTheReward()
        {
            SignInToHub();
            Open("DailyAction");
            var daily = DailyActionManager.Instance;
            Assert.True(RunUntil(() => TaskCards().Count == 4), "daily tasks not shown");
            string levelPush = null;
            WebSocketManager.Instance.data_received.AddListener(m => { if (m.Contains("daily_task_level_completed")) levelPush = m; });
            var levels = new List<int>();
            daily.OnLevelCompleted += (task, level) => { if (task == "spin_roulette") levels.Add(level); };

            daily.TrackGameEvent("roulette_spin", 5);   // as five roulette spins report it
            Assert.True(RunUntil(() => levelPush != null), "no daily_task_level_completed");
            Assert.True(daily.TaskProgress["spin_roulette"].reward_pending);
            Assert.True(RunUntil(() => Field<bool>(TaskProgressPopupManager.Instance, "isShowingPopup")), "no progress popup");
            RunUntil(() => levels.Count > 1, 2f);
            Assert.Equal(new[] { 1 }, levels);            // one level popup, not one per report

            long before = ServerBalance();
            TextMeshProUGUI Count() => Field<TextMeshProUGUI>(TaskCards().Single(c => Field<string>(c, "taskId") == "spin_roulette"), "taskDescription");
            Click(Field<Button>(TaskCards().Single(c => Field<string>(c, "taskId") == "spin_roulette"), "collectButton"));
            Assert.True(RunUntil(() => daily.TaskProgress["spin_roulette"].current_level == 2), "reward not collected");
            Assert.Equal(before + 1000, ServerBalance());
            Assert.Equal(before + 1000, PlayerDataManager.Instance.GetBalance());

            // The count goes on towards the next level, as the card shows it and the server keeps it.
            Assert.EndsWith("(5/15)", Count().text);
            Open("DailyAction");   // the cached cards, then the server's
            Assert.True(RunUntil(() => !Field<bool>(daily, "isLoading") && TaskCards().Count == 4), "daily tasks not fetched");
            Assert.EndsWith("(5/15)", Count().text);
        }

        /// <summary>Earns action points as daily-task rewards, from another device: 350 points.</summary>
        private void EarnActionPoints()
        {
            foreach (var (task, first, second) in new[] { ("spin_roulette", 5, 15), ("play_blackjack", 5, 15), ("play_poker_hand", 10, 25) })
            {
                Call(HttpMethod.Put, "/daily-tasks/progress", $"{{\"task_id\":\"{task}\",\"increment\":{first}}}");
                Call(HttpMethod.Post, "/daily-tasks/collect", $"{{\"task_id\":\"{task}\"}}");
                Call(HttpMethod.Put, "/daily-tasks/progress", $"{{\"task_id\":\"{task}\",\"increment\":{second}}}");
                Call(HttpMethod.Post, "/daily-tasks/collect", $"{{\"task_id\":\"{task}\"}}");
            }
        }

        private bool[] ClaimedMilestones() =>
            Call(HttpMethod.Get, "/season-pass/milestones")["milestones"].Select(m => (bool)m["is_claimed"]).ToArray();

        [Fact]
        public void ClaimAllOnTheSeasonPassClaimsEveryReachedBasicMilestone()
        {
            SignInToHub();
            EarnActionPoints();
            Open("SeasonPass");
            var pass = Find<LorlaVo.SeasonPass.SeasonPassController>();
            Assert.True(RunUntil(() => Field<List<LorlaVo.SeasonPass.MilestoneData>>(pass, "milestoneDataList").Count == 10), "season pass not shown");
            Assert.Equal("350 AP", Field<TextMeshProUGUI>(pass, "playerPointsText").text);

            Click(Field<Button>(pass, "claimAllButton"));
            Assert.True(RunUntil(() => ClaimedMilestones().Count(c => c) == 2), "milestones not claimed");
            Assert.Equal(new[] { true, true, false }, ClaimedMilestones().Take(3));   // the third is on the Inside Track
        }

        [Fact]
        public void ClaimingOneSeasonPassMilestoneClaimsOnlyThatOne()
        {
            SignInToHub();
            EarnActionPoints();
            Open("SeasonPass");
            var pass = Find<LorlaVo.SeasonPass.SeasonPassController>();
            var views = Field<List<LorlaVo.SeasonPass.CarouselMilestoneView>>(Field<LorlaVo.SeasonPass.SeasonPassCarouselManager>(pass, "carouselManager"), "milestoneViews");
            Assert.True(RunUntil(() => views.Count == 10), "milestones not shown");

            Click(Field<Button>(views[1], "claimButton"));   // the second milestone
            Assert.True(RunUntil(() => ClaimedMilestones().Any(c => c)), "milestone not claimed");
            Assert.Equal(new[] { false, true, false }, ClaimedMilestones().Take(3));
        }

        [Fact]
        public void BuyingInsideTrackIsNotPaidSoNothingIsGranted()
        {
            SignInToHub();
            Open("SeasonPass");
            var pass = Find<LorlaVo.SeasonPass.SeasonPassController>();
            Click(Field<Button>(pass, "insideTrackButton"));
            var popup = Field<GameObject>(pass, "insideTrackPopup");
            Assert.True(popup.activeInHierarchy);
            bool granted = false;
            EventBus.Instance.OnInsideTrackPurchased += () => granted = true;

            var view = popup.GetComponent<InsideTrackViewPurchaseController>();
            var opened = Application.LastOpenedURL;
            Click(Field<Button>(view, "purchaseButton"));
            Assert.True(RunUntil(() => Application.LastOpenedURL != opened), "no checkout opened");
            EngineLoop.Run(2f);
            Assert.False(granted);
            Assert.Equal(0, (int)Call(HttpMethod.Get, "/season-pass/current")["user_progress"]["has_inside_track"]);
        }

        [Fact]
        public void TheStatsPanelShowsThePlayersStatsFromTheServer()
        {
            SignInToHub();
            var stats = Find<LorlaVo.UI.Stats.StatsPanelController>();
            Click(Field<Button>(stats, "overallTabButton"));

            Assert.True(RunUntil(() => Field<GameObject>(stats, "loadingRoot") is { } l && !l.activeSelf), "stats/me not received");
            Assert.Equal("YOUR OVERALL STATS", Field<TextMeshProUGUI>(stats, "titleLabel").text);
            var slots = Field<LorlaVo.UI.Stats.StatsSlot[]>(stats, "slots");
            Assert.Equal(("Games Played", "Collecting data…"), (Field<TextMeshProUGUI>(slots[0], "labelText").text, Field<TextMeshProUGUI>(slots[0], "valueText").text));
            Assert.Equal(("Days in Paradise City", "0"), (Field<TextMeshProUGUI>(slots[5], "labelText").text, Field<TextMeshProUGUI>(slots[5], "valueText").text));
        }

        [Fact]
        public void InvitingFromTheFriendsSearchCountsTheFriendsWhoJoinedWithTheCode()
        {
            SignInToHub();
            var code = (string)Call(HttpMethod.Get, "/referral/my-code")["referral_code"];
            using (var http = new HttpClient())
                http.PostAsync($"{Server.BaseUrl}/auth/register", new StringContent(
                    $"{{\"email\":\"p{Guid.NewGuid():N}@example.test\",\"password\":\"password123\",\"referral_code\":\"{code}\"}}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            long before = ServerBalance();

            var search = Find<LorlaVo.UI.Social.SearchPanelController>();
            Click(Field<Button>(search, "referButton"));
            Assert.True(RunUntil(() => ServerBalance() == before + 5000), "no referral reward");   // paid when the invite's stats are read
            Assert.Equal(1, (int)Call(HttpMethod.Get, "/referral/stats")["total_referred"]);
            Assert.False(Field<TextMeshProUGUI>(search, "feedbackLabel").gameObject.activeSelf);
        }

        [Fact]
        public void ANewPlayerSigningUpFromAReferrersInviteEarnsTheReferrerTheReward()
        {
            token = (string)Call(HttpMethod.Post, "/auth/login", $"{{\"email\":\"{at.Register()}\",\"password\":\"password123\"}}")["token"];
            var code = (string)Call(HttpMethod.Get, "/referral/my-code")["referral_code"];
            long before = ServerBalance();
            Environment.SetEnvironmentVariable("LORLAVO_REFERRAL_CODE", code);   // the game was installed from the referrer's link
            try
            {
                Open("LoginScene");
                var login = Find<LoginSceneController>();
                Field<TMP_InputField>(login, "signupEmailInput").text = $"new{Guid.NewGuid():N}@example.test";
                Field<TMP_InputField>(login, "signupPasswordInput").text = "password123";
                Field<TMP_InputField>(login, "signupConfirmPasswordInput").text = "password123";
                Click(Field<Button>(login, "signupButton"));
                Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            }
            finally { Environment.SetEnvironmentVariable("LORLAVO_REFERRAL_CODE", null); }

            Assert.Equal(1, (int)Call(HttpMethod.Get, "/referral/stats")["total_referred"]);   // reading the stats pays the reward
            Assert.Equal(before + 5000, ServerBalance());
        }

        [Fact]
        public void ANewPagerMessageSlidesInAsAPopup()
        {
            SignInToHub();
            // The hub starts the pager's manager and its first load; an event reported before then is not sent.
            Assert.True(RunUntil(() => Find<LorlaVo.CRM.CRMManager>() is { } crm && !Field<bool>(crm, "_isFirstLoad")), "pager messages not loaded");
            Open("DailyAction");
            LorlaVo.CRM.CRMManager.Instance.TriggerEvent("game_completed");   // as a finished Plinko game reports it

            LorlaVo.CRM.CRMMessagePopupController Popup() => Field<LorlaVo.CRM.CRMMessagePopupController>(LorlaVo.CRM.CRMMessagePopupManager.Instance, "currentPopup");
            Assert.True(RunUntil(() => Popup() is { } p && p.gameObject.activeInHierarchy), "no new-message popup");
            Assert.Equal(("Rosa", "Nice game"), (Field<TextMeshProUGUI>(Popup(), "fromInfo").text, Field<TextMeshProUGUI>(Popup(), "subjectInfo").text));
        }

        [Fact]
        public void AfterATappedPagerPopupSwipingTheNextAwayLeavesTheMessageAfterItShowing()
        {
            SignInToHub();
            Assert.True(RunUntil(() => Find<LorlaVo.CRM.CRMManager>() is { } crm && !Field<bool>(crm, "_isFirstLoad")), "pager messages not loaded");
            Open("DailyAction");
            var popups = LorlaVo.CRM.CRMMessagePopupManager.Instance;
            foreach (var title in new[] { "First", "Second", "Third" })
                popups.ShowMessage(new LorlaVo.CRM.CRMMessage { SenderName = "Rosa", Title = title });

            LorlaVo.CRM.CRMMessagePopupController Popup() => Field<LorlaVo.CRM.CRMMessagePopupController>(popups, "currentPopup");
            string Shown() => Popup() is { } p && p.gameObject.activeInHierarchy ? Field<TextMeshProUGUI>(p, "subjectInfo").text : null;
            var events = UnityEngine.EventSystems.EventSystem.current;
            Assert.True(RunUntil(() => Shown() == "First"), "no first popup");
            RunUntil(() => false, 0.5f);                     // slid in and held
            Popup().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(events));   // tapped: it goes and the pager opens
            Assert.Equal("Second", Shown());
            RunUntil(() => false, 0.5f);

            var swipe = Popup().GetComponent<SwipeToDismiss>();
            swipe.OnBeginDrag(new UnityEngine.EventSystems.PointerEventData(events) { position = new Vector2(0, 0) });
            swipe.OnDrag(new UnityEngine.EventSystems.PointerEventData(events) { position = new Vector2(0, 150) });
            swipe.OnEndDrag(new UnityEngine.EventSystems.PointerEventData(events) { position = new Vector2(0, 150) });
            Assert.True(RunUntil(() => Shown() != "Second"), "not swiped away");
            RunUntil(() => false, 0.5f);
            Assert.Equal("Third", Shown());
        }

        [Fact]
        public void TheInfoButtonOpensTheGameRulesOnTheScenesTab()
        {
            SignInToHub();
            Open("LeaderBoardScene");
            Click(Find<InfoOverlayButtonController>().GetComponent<Button>());

            var overlay = Find<InfoOverlayController>();
            Assert.NotNull(overlay);
            var panels = Field<GameObject[]>(overlay, "contentPanels");
            Assert.Equal(new[] { 9 }, Enumerable.Range(0, panels.Length).Where(i => panels[i].activeSelf));   // the Leaderboard rules
        }

        [Fact]
        public void CollectingActionPointsPastAMilestoneShowsTheMilestoneUnlockedPopup()
        {
            SignInToHub();
            Call(HttpMethod.Put, "/daily-tasks/progress", "{\"task_id\":\"spin_roulette\",\"increment\":5}");
            Call(HttpMethod.Post, "/daily-tasks/collect", "{\"task_id\":\"spin_roulette\"}");
            Call(HttpMethod.Put, "/daily-tasks/progress", "{\"task_id\":\"spin_roulette\",\"increment\":15}");   // level 2: 100 AP to collect
            Open("SeasonPass");
            Assert.True(RunUntil(() => Field<List<LorlaVo.SeasonPass.MilestoneData>>(Find<LorlaVo.SeasonPass.SeasonPassController>(), "milestoneDataList").Count == 10), "season pass not shown");

            Open("DailyAction");
            Assert.True(RunUntil(() => TaskCards().Count == 4), "daily tasks not shown");
            Click(Field<Button>(TaskCards().Single(c => Field<string>(c, "taskId") == "spin_roulette"), "collectButton"));

            SeasonPassMilestonePopupController Popup() => Field<SeasonPassMilestonePopupController>(SeasonPassMilestonePopupManager.Instance, "currentPopup");
            Assert.True(RunUntil(() => Popup() is { } p && p.gameObject.activeInHierarchy), "no milestone popup");
            Assert.Contains("1", Field<TextMeshProUGUI>(Popup(), "milestoneNumberText").text);
        }

        [Fact]
        public void AfterADayInWhichThePlayerRankedTheHubShowsThePrizeAndDismissingItAcknowledgesIt()
        {
            using var days = ServerWithDaysOf(2);
            SignInToHub();
            EarnActionPoints();   // the only player on the day's action-points leaderboard
            Thread.Sleep(2500);   // the day ends
            SceneTransitionManager.Instance.ReturnToMainHub();

            LeaderboardRewardPopupController Popup() => Field<LeaderboardRewardPopupController>(LeaderboardRewardPopupManager.Instance, "currentPopup");
            Assert.True(RunUntil(() => Popup() is { } p && p.gameObject.activeInHierarchy), "no prize popup");
            var prize = Popup().CurrentReward;
            Assert.Equal(("daily", "action_points", 1, "chips", 25000), (prize.period, prize.leaderboardType, prize.finalRank, prize.rewardType, prize.rewardAmount));
            Click(Field<Button>(Popup(), "dismissButton"));
            Assert.True(RunUntil(() => Call(HttpMethod.Get, "/leaderboard/pending-rewards")["rewards"].All(r => (int)r["id"] != prize.id)), "prize still pending");
        }

        [Fact]
        public void SigningInOnSevenDaysInARowShowsTheLoginStreakPopupOnTheHub()
        {
            using var days = ServerWithDaysOf(2);
            SignInToHub();
            LoginStreakPopupController Popup() => Field<LoginStreakPopupController>(LoginStreakPopupManager.Instance, "currentPopup");
            Assert.Null(Popup());   // not on the first day

            // Signs in from another device through the days that follow, until the seventh day in a row.
            for (int i = 0; i < 60 && !(bool)Call(HttpMethod.Get, "/auth/user")["login_streak_completed"]; i++) Thread.Sleep(500);
            SceneTransitionManager.Instance.ReturnToMainHub();
            Assert.True(RunUntil(() => Popup() is { } p && p.gameObject.activeInHierarchy), "no login streak popup");
        }

        [Fact]
        public void AWeeksPackPrizeComesToThePlayersPacksAndIsOpened()
        {
            using var days = ServerWithDaysOf(1);   // a week of at most seven seconds
            SignInToHub();
            EarnActionPoints();   // the only player on the week's action-points leaderboard
            Assert.True(SpinWait.SpinUntil(() => Call(HttpMethod.Get, "/inventory")["items"].Any(), 10000), "no pack prize");

            Open("PlayerPersonalisationScene");
            Assert.True(RunUntil(() => InventoryManager.Instance.GetPackCount("briefcase") == 1), "the prize is not among the packs");
            Click(Field<Button>(Find<PlayerPersonalisationSceneController>(), "briefcasePackButton"));
            Assert.True(RunUntil(() => Find<PackRevealPopupController>() != null && InventoryManager.Instance.GetPackCount("briefcase") == 0), "pack not opened");
        }

        [Fact]
        public void TheStockTickerScrollsThePlayersFeed()
        {
            SignInToHub("Ace");
            var ticker = Find<StockTickerController>();
            var queue = Field<List<TickerMessage>>(ticker, "messageQueue");
            Assert.True(RunUntil(() => queue.Any(m => m.content == "Welcome back to Paradise City, Ace!")), "no feed");
            Assert.Contains(Field<TextMeshProUGUI>(ticker, "scrollingText").text, queue.Select(m => m.content));
        }
    }
}

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class HubRulesTests : GameTest
    {
        public HubRulesTests(ServerFixture server) : base(server) { }

        [Theory]
        [InlineData(60000, "S1char4", true, "You meet the entry requirements")]
        [InlineData(40000, "S1char4", false, "Requires 50,000 chips")]
        [InlineData(60000, "S1hair2", false, "Dress code: wear 1 Rare item or better")]
        [InlineData(60000, "S1hat3", true, "You meet the entry requirements")]
        [InlineData(100, "S1char1", false, "Requires 50,000 chips\nDress code: wear 1 Rare item or better")]
        public void EntryRulesNeedTheBalanceAndTheDressCode(long balance, string wornItem, bool meets, string message)
        {
            PlayerDataManager.Instance.UpdatePlayerData(new LorlaVo.API.UserData { id = 1, balance = balance, avatar_data = $"{{\"character\":\"{wornItem}\"}}" });
            var rules = new LorlaVo.Data.LocationEntryRules { minBalance = 50000, minItemRarity = LorlaVo.Data.RarityLevel.Rare, requiredItemCount = 1 };

            var result = LorlaVo.Utilities.EntryRulesValidator.Validate(rules, Resources.Load<LorlaVo.Data.AvatarPartsDatabase>("AvatarPartsDatabase"));
            Assert.Equal((meets, message), result);
        }

        [Theory]
        [InlineData("levels", 1, 1, false, false)]
        [InlineData("levels", 3, 3, true, false)]     // the level is reached: its reward waits to be collected
        [InlineData("levels", 7, 3, true, false)]     // progress stops at the level's requirement
        [InlineData("flat", 2, 2, false, false)]
        [InlineData("flat", 9, 4, false, true)]       // a task without levels is simply done
        public void DailyTaskProgressIsCappedAtTheCurrentLevel(string taskId, int increment, int reps, bool pending, bool completed)
        {
            PlayerPrefs.SetString("DailyTasks_Cache", "{\"tasks\":{" +
                "\"levels\":{\"required_repetitions\":3,\"reward_type\":\"chips\",\"reward_amount\":100,\"action\":{\"tracking_event\":\"spin\"}," +
                "\"levels\":[{\"level\":1,\"required_repetitions\":3},{\"level\":2,\"required_repetitions\":5}]}," +
                "\"flat\":{\"required_repetitions\":4,\"reward_type\":\"gems\",\"reward_amount\":1,\"action\":{\"tracking_event\":\"drop\"}}}}");
            PlayerPrefs.SetString("DailyProgress_Cache", "{\"progress\":{\"levels\":{\"current_level\":1},\"flat\":{}}}");
            var daily = DailyActionManager.Instance;
            EngineLoop.Step();

            daily.TrackGameEventLocalOnly(taskId == "levels" ? "spin" : "drop", increment);
            var p = daily.TaskProgress[taskId];
            Assert.Equal((reps, pending, completed), (p.current_repetitions, p.reward_pending, p.completed));
        }

        [Theory]
        [InlineData(false, 99, 100, LorlaVo.SeasonPass.ClaimState.Locked)]
        [InlineData(false, 100, 100, LorlaVo.SeasonPass.ClaimState.Available)]
        [InlineData(true, 100, 100, LorlaVo.SeasonPass.ClaimState.Claimed)]
        [InlineData(true, 0, 100, LorlaVo.SeasonPass.ClaimState.Claimed)]   // a claim stays claimed whatever the points
        public void MilestoneClaimStateFollowsClaimsAndPoints(bool claimed, int points, int required, LorlaVo.SeasonPass.ClaimState expected)
        {
            var client = new LorlaVo.API.SeasonPassAPIClient(Resources.Load<LorlaVo.API.APIConfig>("APIConfig"));
            typeof(LorlaVo.API.SeasonPassAPIClient).GetField("playerActionPoints", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(client, points);
            var data = JObject.Parse($"{{\"milestones\":[{{\"milestone_number\":1,\"required_points\":{required},\"is_claimed\":{claimed.ToString().ToLowerInvariant()}}}]}}");

            var parsed = (List<LorlaVo.SeasonPass.MilestoneData>)typeof(LorlaVo.API.SeasonPassAPIClient)
                .GetMethod("ParseMilestones", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(client, new object[] { data });
            Assert.Equal(expected, parsed[0].claimState);
        }
    }
}
