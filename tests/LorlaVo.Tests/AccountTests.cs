/*
 * End-to-end account tests that drive the running game through its real UI against the shared
 * server fixture. Each test registers a fresh email on the server and signs in with it, waits for
 * the WelcomeChoice scene, then clicks buttons it reaches by private field name. Because every
 * reply from the server arrives later, the tests poll with RunUntil until the local player data, a
 * label or the active scene shows the result. Player state is read from the static
 * PlayerDataManager.Instance singleton.
 */
using LorlaVo.Authentication;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Storage;
using LorlaVo.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>
    /// Tests in the "game" collection run one at a time, as xUnit runs a collection serially,
    /// because they all share static singletons such as PlayerDataManager.Instance.
    /// </summary>
    [Collection("game")]
    public class AccountTests : GameTest
    {
        public AccountTests(ServerFixture server) : base(server) { }


        /// <summary>
        /// Each test passes an email just returned by Server.Register, so it starts as a brand-new
        /// account.
        /// </summary>
        private static void SignIn(string email)
        {
            SignInWithEmail(email);
        }

        [Fact]
        public void WearingAnOwnedPartSavesTheAvatarOnTheServer()
        {
            SignIn(Server.Register());
            // RunUntil returns false on timeout, and passing ActiveScene as the message reports
            // which scene the game stayed in.
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);

            var card = OpenItemCard("S1hair1");
            Click(Field<Button>(card, "addButton"));

            // Wearing the part completes asynchronously, so the test polls until the local avatar
            // data holds the part in its hair slot.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetAvatarData().GetValueOrDefault("hair") == "S1hair1"));
            Assert.Equal("REMOVE", Field<TextMeshProUGUI>(card, "addButtonLabel").text);
        }

        [Fact]
        public void RandomizeKeepsTheWornCharacter()
        {
            SignIn(Server.Register());
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);

            var card = OpenItemCard("S1char3");
            Click(Field<Button>(card, "addButton"));
            // The character must be worn before randomizing, otherwise the check below would prove
            // nothing.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetAvatarData().GetValueOrDefault("character") == "S1char3"));

            Click(Field<Button>(Find<AvatarCustomizerController>(), "randomizeButton"));
            // The randomize is taken as finished once a hair entry exists, and the worn character
            // must come through it unchanged.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.GetAvatarData().ContainsKey("hair")));
            Assert.Equal("S1char3", PlayerDataManager.Instance.GetAvatarData().GetValueOrDefault("character"));
        }

        [Fact]
        public void AStarterItemCannotBeTradedIn()
        {
            SignIn(Server.Register());
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            // The gem count is captured first so the test can show that a refused trade-in neither
            // charges nor pays anything.
            long gems = PlayerDataManager.Instance.Gems;

            var card = OpenItemCard("S1sunglasses5");
            var trade = Field<Button>(card, "tradeButton");
            Click(trade);
            // A condition that is never true simply lets the game run for one second, which gives
            // any trade request time to return.
            RunUntil(() => false, 1f);

            Assert.False(trade.gameObject.activeSelf);
            Assert.Equal(1, PlayerDataManager.Instance.GetOwnedAvatarParts()["S1sunglasses5"]);
            Assert.Equal(gems, PlayerDataManager.Instance.Gems);
        }

        [Fact]
        public void DeletingTheAccountSignsOutAndItsCredentialsNoLongerWork()
        {
            var email = Server.Register();
            SignIn(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);

            Open("MainHub");
            var deletion = Find<AccountDeletionController>();
            Click(Field<Button>(deletion, "deleteAccountButton"));
            var reason = Field<TMP_Dropdown>(deletion, "reasonDropdown");
            // The dropdown gets options here so that index 1 exists when a reason is picked.
            reason.AddOptions(new List<string> { "Prefer not to say", "I don't play any more" });
            reason.value = 1;
            Field<Toggle>(deletion, "understandToggle").isOn = true;
            Click(Field<Button>(deletion, "warningDeleteButton"));
            // Deletion needs the warning step and then the final confirmation, in that order.
            Click(Field<Button>(deletion, "finalYesButton"));

            Assert.True(RunUntil(() => ActiveScene == "LoginScene"), ActiveScene);
            // After deletion no user token remains in local storage.
            Assert.Null(SecureStorage.LoadAuthTokens().userToken);

            // Signing in again with the deleted email must fail and leave the game on the login
            // scene.
            SignIn(email);
            var label = Field<TextMeshProUGUI>(Find<LoginSceneController>(), "loginErrorLabel");
            Assert.True(RunUntil(() => label.text.StartsWith("Login failed")), label.text);
            Assert.Equal("LoginScene", ActiveScene);
        }
    }
}
