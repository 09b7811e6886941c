using LorlaVo.Authentication;
using LorlaVo.Blackjack;
using LorlaVo.Blackjack.Core;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.UI;
using LorlaVo.Managers;
using LorlaVo.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class BlackjackTests : GameTest
    {
        public BlackjackTests(ServerFixture server) : base(server) { }


        /// <summary>A new player signs in and takes "skip intro and play blackjack" on the welcome choice.</summary>
        private void SkipIntroToBlackjack()
        {
            var email = Server.Register();
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);

            Click(Field<Button>(Find<WelcomeChoiceController>(), "skipAndPlayBlackjackButton"));
            Assert.True(RunUntil(() => ActiveScene == "BlackjackScene"), ActiveScene);
        }

        [Fact]
        public void SkippingTheIntroSeatsThePlayerAtBlackjack()
        {
            SkipIntroToBlackjack();

            var game = BlackjackGameManager.Instance;
            Assert.True(RunUntil(() => game.CurrentGameId != null), "no blackjack_game_started");
            Assert.Equal(GamePhase.Betting, game.CurrentPhase);
            var balance = PlayerDataManager.Instance.GetBalance();
            Assert.True(balance > 0);
            Assert.Equal(balance, game.PlayerBalance);
            var label = Field<TextMeshProUGUI>(Field<BlackjackUIController>(Find<BlackjackSceneController>(), "uiController"), "balanceLabel");
            Assert.Equal(UtilitiesManager.FormatNumber(balance), label.text);
        }

        [Fact]
        public void ARoundIsDealtPlayedByTheDealerAndSettledIntoTheBalance()
        {
            SkipIntroToBlackjack();
            var game = BlackjackGameManager.Instance;
            Assert.True(RunUntil(() => game.CurrentPhase == GamePhase.Betting));
            var scene = Find<BlackjackSceneController>();
            var ui = Field<BlackjackUIController>(scene, "uiController");
            var betting = Field<BlackjackBettingController>(scene, "bettingController");
            var stand = Field<Button>(ui, "standButton");
            var before = PlayerDataManager.Instance.GetBalance();
            BlackjackRoundCompleteEvent? round = null;
            EventBus.Instance.OnBlackjackRoundComplete += e => round = e;

            betting.ActivateHandAndPlaceBet(0, 0);   // the low table's smallest chip, 100, on the first hand
            Click(Field<Button>(betting, "dealButton"));
            Assert.True(RunUntil(() => stand.gameObject.activeInHierarchy || round != null), "no player_turn");
            if (round == null) Click(stand);       // a natural blackjack ends the hand by itself

            Assert.True(RunUntil(() => round != null), "no round_complete");
            Assert.Equal(100, round!.Value.totalBet);
            Assert.Equal(before + round.Value.netChange, round.Value.finalBalance);
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetBalance() == round.Value.finalBalance));
            Assert.Equal(round.Value.finalBalance, ServerBalance());
            Assert.True(RunUntil(() => Field<TextMeshProUGUI>(ui, "balanceLabel").text == UtilitiesManager.FormatNumber(round.Value.finalBalance)));
        }

        [Fact]
        public void HitOnOneHandAndDoubleOnAnotherSettleWithTheDoubledBetAndEachHandsStreak()
        {
            SkipIntroToBlackjack();
            var game = BlackjackGameManager.Instance;
            Assert.True(RunUntil(() => game.CurrentPhase == GamePhase.Betting));
            var scene = Find<BlackjackSceneController>();
            var ui = Field<BlackjackUIController>(scene, "uiController");
            var betting = Field<BlackjackBettingController>(scene, "bettingController");
            Button hit = Field<Button>(ui, "hitButton"), stand = Field<Button>(ui, "standButton"), dbl = Field<Button>(ui, "doubleButton");
            BlackjackRoundCompleteEvent? round = null;
            var results = new Dictionary<int, HandOutcome>();
            EventBus.Instance.OnBlackjackRoundComplete += e => round = e;
            EventBus.Instance.OnBlackjackHandResult += e => results[e.handIndex] = e.outcome;

            betting.ActivateHandAndPlaceBet(0, 0);
            betting.ActivateHandAndPlaceBet(1, 0);
            Click(Field<Button>(betting, "dealButton"));
            bool hitFirst = false, doubledSecond = false;
            for (int turn = 0; turn < 12 && round == null; turn++)
            {
                Assert.True(RunUntil(() => round != null || stand.gameObject.activeInHierarchy && stand.interactable && game.CurrentHandIndex >= 0, 60), "no player_turn");
                if (round != null) break;
                int hand = game.CurrentHandIndex, cards = game.GetHand(hand).Count;
                RunUntil(() => false, 0.4f);             // a player's pause between taps (the buttons debounce taps 0.3 s apart)
                if (hand == 0 && !hitFirst) { hitFirst = true; Click(hit); }
                else if (hand == 1 && !doubledSecond && dbl.gameObject.activeInHierarchy && dbl.interactable) { doubledSecond = true; Click(dbl); }
                else Click(stand);
                Assert.True(RunUntil(() => round != null || game.CurrentHandIndex != hand || game.GetHand(hand).Count != cards || !stand.gameObject.activeInHierarchy, 60), "no answer to the action");
            }

            Assert.True(RunUntil(() => round != null, 60), "no round_complete");
            Assert.True(doubledSecond || results[1] == HandOutcome.Blackjack, $"hand 1: {results.GetValueOrDefault(1)}");   // only a natural takes no turn
            Assert.Equal(100 + (doubledSecond ? 200 : 100), round!.Value.totalBet);
            Assert.Equal(round.Value.finalBalance, ServerBalance());
            foreach (var (hand, outcome) in results)
                Assert.True(RunUntil(() => game.StreakCounts[hand] == (outcome is HandOutcome.Win or HandOutcome.Blackjack ? 1 : 0)), $"hand {hand} {outcome}: streak {game.StreakCounts[hand]}");
        }

        [Fact]
        public void AHandLeftWhenTheAppWentToTheBackgroundIsPlayedOnWhenItReturns()
        {
            SkipIntroToBlackjack();
            var game = BlackjackGameManager.Instance;
            Assert.True(RunUntil(() => game.CurrentPhase == GamePhase.Betting));
            var scene = Find<BlackjackSceneController>();
            var stand = Field<Button>(Field<BlackjackUIController>(scene, "uiController"), "standButton");
            var betting = Field<BlackjackBettingController>(scene, "bettingController");
            bool paused = false, resumed = false;
            BlackjackRoundCompleteEvent? round = null;
            EventBus.Instance.OnAppPaused += () => paused = true;
            EventBus.Instance.OnAppResumed += _ => resumed = true;
            EventBus.Instance.OnBlackjackRoundComplete += e => round = e;
            betting.ActivateHandAndPlaceBet(0, 0);
            Click(Field<Button>(betting, "dealButton"));
            Assert.True(RunUntil(() => stand.gameObject.activeInHierarchy || round != null), "no player_turn");

            Touch("pause");
            RunUntil(() => false, 6f);           // long enough away for the device to drop the connection
            Touch("resume");
            Assert.True(paused && resumed);
            Assert.NotNull(Field<GeneralNotificationController>(scene, "activeNotification"));   // "Reconnecting..."
            Assert.True(RunUntil(() => Field<GeneralNotificationController>(scene, "activeNotification") == null, 30), "not reconnected");
            Assert.Equal("BlackjackScene", ActiveScene);
            if (round == null) Click(stand);
            Assert.True(RunUntil(() => round != null), "the hand was not played on");
            Assert.Equal(round!.Value.finalBalance, ServerBalance());
        }

        [Fact]
        public void ADealTappedAsTheWelcomeLineFadesKeepsTheDealersNewLineUp()
        {
            SkipIntroToBlackjack();
            Assert.True(RunUntil(() => BlackjackGameManager.Instance.CurrentPhase == GamePhase.Betting));
            var scene = Find<BlackjackSceneController>();
            var betting = Field<BlackjackBettingController>(scene, "bettingController");
            var speech = Field<BlackjackDealerSpeech>(scene, "dealerSpeech");
            var bubble = Field<UnityEngine.GameObject>(speech, "speechBubbleContainer");
            var line = Field<TextMeshProUGUI>(speech, "speechText");
            Assert.True(RunUntil(() => bubble.activeSelf && bubble.transform.localScale.x >= 1f), "no welcome line");
            Assert.True(RunUntil(() => bubble.transform.localScale.x < 1f), "the welcome line does not fade");

            betting.ActivateHandAndPlaceBet(0, 0);
            Click(Field<Button>(betting, "dealButton"));
            RunUntil(() => false, 1f);
            Assert.True(bubble.activeSelf, "the dealing line was hidden");
            Assert.Contains(line.text, Field<string[]>(speech, "dealingMessages"));
            Assert.Equal(1f, bubble.transform.localScale.x);
        }

        [Fact]
        public void LeavingTheTableEndsTheGameAndReturnsToTheHub()
        {
            SkipIntroToBlackjack();
            var game = BlackjackGameManager.Instance;
            Assert.True(RunUntil(() => game.CurrentGameId != null));
            var ui = Field<BlackjackUIController>(Find<BlackjackSceneController>(), "uiController");

            Click(Field<Button>(ui, "exitButton"));
            bool ended = false;
            WebSocketManager.Instance.data_received.AddListener(m => ended |= m.Contains("\"blackjack_game_ended\""));
            var seen = new List<string>();
            Assert.True(RunUntil(() => { if (seen.Count == 0 || seen[^1] != ActiveScene) seen.Add(ActiveScene); return ended && ActiveScene == "MainHub"; }), $"{ended} {string.Join(">", seen)} {Field<bool>(SceneTransitionManager.Instance, "isTransitioning")}");
        }

        [Fact]
        public void ABetOverTheTableLimitIsRefusedByTheClient()
        {
            SkipIntroToBlackjack();
            Assert.True(RunUntil(() => BlackjackGameManager.Instance.CurrentPhase == GamePhase.Betting));
            var betting = Field<BlackjackBettingController>(Find<BlackjackSceneController>(), "bettingController");
            var chips = Field<int[]>(betting, "betAmounts");
            int largest = chips.Length - 1;                 // the low table takes at most 500 a hand

            for (int i = 0; i < 6; i++) betting.ActivateHandAndPlaceBet(0, largest);
            Assert.Equal(500, betting.GetHandBet(0));
            Assert.Equal(500, betting.GetTotalBet());
        }

        [Theory]
        [InlineData("A,6", 17, false, false)]           // an ace counts 11 while the hand stays under 22 (soft)...
        [InlineData("A,6,10", 17, false, false)]        // ...and 1 once it would bust
        [InlineData("A,A,9", 21, false, false)]         // only as many aces drop to 1 as needed
        [InlineData("A,K", 21, true, false)]
        [InlineData("7,7,7", 21, false, false)]
        [InlineData("K,Q,2", 22, false, true)]
        public void HandValuesCountAcesSoftUntilTheyWouldBust(string ranks, int value, bool blackjack, bool bust)
        {
            var hand = ranks.Split(',').Select(r => new Card { rank = r, suit = "spades", id = r }).ToList();
            Assert.Equal(value, BlackjackHandEvaluator.CalculateHandValue(hand));
            Assert.Equal(blackjack, BlackjackHandEvaluator.IsBlackjack(hand));
            Assert.Equal(bust, BlackjackHandEvaluator.IsBust(hand));
        }

        [Theory]
        [InlineData(new[] { GamePhase.Betting, GamePhase.Dealing, GamePhase.Playing, GamePhase.Dealer, GamePhase.Resolving, GamePhase.Finished, GamePhase.Betting }, GamePhase.Betting)]
        [InlineData(new[] { GamePhase.Betting, GamePhase.Dealing, GamePhase.Resolving, GamePhase.Finished }, GamePhase.Finished)]
        [InlineData(new[] { GamePhase.Betting, GamePhase.Playing }, GamePhase.Betting)]       // no play before the deal
        [InlineData(new[] { GamePhase.Dealing }, GamePhase.Waiting)]                           // nothing is dealt before the bets
        [InlineData(new[] { GamePhase.Betting, GamePhase.Dealing, GamePhase.Playing, GamePhase.Finished }, GamePhase.Playing)] // no end before the dealer
        public void TheBlackjackStateMachineTakesOnlyTheRoundsOwnTransitions(GamePhase[] steps, GamePhase end)
        {
            var machine = new BlackjackStateMachine();
            Assert.Equal(GamePhase.Waiting, machine.CurrentPhase);
            foreach (var step in steps) machine.TransitionTo(step);
            Assert.Equal(end, machine.CurrentPhase);
        }

        /// <summary>The balance the server holds for the signed-in player (GET auth/user).</summary>
        private long ServerBalance()
        {
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LorlaVo.Storage.SecureStorage.LoadAuthTokens().userToken);
            var user = Newtonsoft.Json.Linq.JObject.Parse(http.GetStringAsync($"{Server.BaseUrl}/auth/user").Result);
            return (long)user["balance"]!;
        }
    }
}
