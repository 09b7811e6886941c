/*
 * Drives the game against a test server through a new player's welcome flow: it registers and
 * signs in, then steps through the welcome choice, typed caption, newspaper, video, name form and
 * avatar scenes before reaching the hub. Both tests share ViewIntroUpToNameEntry and EnterName,
 * which read scene objects' fields by name and mostly wait with RunUntil instead of fixed delays.
 * The first test reads the saved profile back through the game's own API client. The second test
 * first has another account claim the same name over plain HTTP, so the name form must refuse it.
 */
using System.Net.Http.Headers;
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Storage;
using LorlaVo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>
    /// The shared xUnit collection keeps these tests from running in parallel with the others in
    /// it, since they all drive the same engine loop and loaded scenes.
    /// </summary>
    [Collection("game")]
    public class WelcomeIntroTests : GameTest
    {
        public WelcomeIntroTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// FindObjectOfType returns the first active object of that type, so this assumes each
        /// scene holds one controller of the requested kind.
        /// </summary>
        private static T Scene<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        /// <summary>A new player signs in with email and lands on the welcome choice, then views the intro up to the name form.</summary>
        private void ViewIntroUpToNameEntry()
        {
            var email = Server.Register();
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);

            var choice = Scene<WelcomeChoiceController>();
            Assert.True(RunUntil(() => !Field<Image>(choice, "blackOverlay").raycastTarget)); // the fade-in no longer covers the buttons
            Click(Field<Button>(choice, "viewIntroButton"));
            Assert.True(RunUntil(() => ActiveScene == "WelcomeScene1"), ActiveScene);
            // The typed caption runs its course and the scene fades on by itself.
            Assert.True(RunUntil(() => ActiveScene == "NewspaperIntro"), ActiveScene);
            Click(Field<Button>(Scene<NewspaperIntroController>(), "confirmButton"));
            Assert.True(RunUntil(() => ActiveScene == "VideoIntro"), ActiveScene);
            var video = Scene<VideoIntroController>();
            Assert.True(RunUntil(() => Field<VideoPlayer>(video, "videoPlayer").isPlaying));
            Click(Field<Button>(video, "confirmButton"));
            Assert.True(RunUntil(() => ActiveScene == "WelcomeScene2"), ActiveScene);
        }

        /// <summary>Fills the driver's licence once Betty has finished speaking and presses Continue when it shows.</summary>
        private static void EnterName(string first, string nickname, string surname)
        {
            var scene2 = Scene<WelcomeScene2Controller>();
            var speech1 = Field<TextMeshProUGUI>(scene2, "avatarSpeechText1");
            // Waits until the typed speech shows the full configured text, so the inputs are
            // filled only after Betty has finished speaking.
            Assert.True(RunUntil(() => speech1.text == Field<string>(scene2, "speechText1")), speech1.text);
            Field<TMP_InputField>(scene2, "firstNameInput").text = first;
            Field<TMP_InputField>(scene2, "nicknameInput").text = nickname;
            Field<TMP_InputField>(scene2, "surnameInput").text = surname;
            var continueButton = Field<Button>(scene2, "continueButton");
            Assert.True(RunUntil(() => continueButton.gameObject.activeInHierarchy));
            Click(continueButton);
        }

        [Fact]
        public void ViewingTheIntroSavesNameAvatarAndWelcomeAndOpensTheHub()
        {
            ViewIntroUpToNameEntry();
            // A six-hex-digit suffix such as "Ada3f9a1c" keeps the name unique across runs, so
            // names saved on the server by earlier runs cannot collide with it.
            var first = "Ada" + Guid.NewGuid().ToString("N").Substring(0, 6);
            EnterName(first, "Ace", "Lovelace");
            Assert.True(RunUntil(() => ActiveScene == "WelcomeAvatarSelection"), ActiveScene);

            // Pick the second character from the grid, wear it, and go on.
            var avatar = Scene<WelcomeSceneAvatarSelectionController>();
            var grid = Field<Transform>(avatar, "itemGridContainer");
            Assert.True(RunUntil(() => grid.childCount > 0));
            // First throws if no grid cell carries the id "S1char3", which fails the test right
            // here.
            var cell = grid.GetComponentsInChildren<ItemCardGridCell>().First(c => Field<AvatarPartsDatabase.AvatarPartData>(c, "currentItemData").id == "S1char3");
            Click(cell.GetComponent<Button>());
            // The card is looked up only after the cell click, because it is found under the
            // overlay parent and not in the grid.
            var card = Field<Transform>(avatar, "overlayCardParent").GetComponentInChildren<ItemCard>();
            Click(Field<Button>(card, "addButton"));
            Click(Field<Button>(avatar, "nextButton"));
            Assert.True(RunUntil(() => ActiveScene == "WelcomeScene3"), ActiveScene);

            // The ATM counts the starting money in, Betty speaks again, and Continue appears.
            var scene3 = Scene<WelcomeScene3Controller>();
            var atm = Field<ATMDisplayController>(scene3, "atmDisplay");
            var continueButton = Field<Button>(scene3, "continueButton");
            // A longer wait is allowed here because the ATM count and the speech both run before
            // Continue becomes active.
            Assert.True(RunUntil(() => continueButton.gameObject.activeInHierarchy, 30f));
            Assert.Equal(UtilitiesManager.FormatNumber(10000), Field<TextMeshProUGUI>(atm, "chipBalanceText").text); // a new account's starting chips
            Click(continueButton);
            Assert.True(RunUntil(() => ActiveScene == "MainHub"), ActiveScene);

            // What the server now holds for this player, read back as the game reads it.
            bool refreshed = false;
            // A fresh client authenticates with the first item of the stored token pair, so the
            // profile comes from the server and not from the game's cached state.
            var auth = new AuthAPIClient(Resources.Load<APIConfig>("APIConfig")) { UserToken = SecureStorage.LoadAuthTokens().Item1 };
            // The flag is set only after PlayerDataManager has taken in the reply, so the asserts
            // below read the refreshed data.
            auth.OnUserDataReceived.AddListener(d => { PlayerDataManager.Instance.UpdatePlayerData(d); refreshed = true; });
            auth.GetUserData();
            Assert.True(RunUntil(() => refreshed));
            // The display name quotes the nickname between the other two names, e.g. Ada3f9a1c
            // "Ace" Lovelace.
            Assert.Equal($"{first} \"Ace\" Lovelace", PlayerDataManager.Instance.DisplayName);
            Assert.Equal("S1char3", PlayerDataManager.Instance.GetAvatarData()["character"]);
            Assert.True(PlayerDataManager.Instance.WelcomeCompleted);
        }

        [Fact]
        public void ANameAnotherPlayerHoldsIsRefusedAndThePlayerStaysOnNameEntry()
        {
            var first = "Bo" + Guid.NewGuid().ToString("N").Substring(0, 6);
            TakeName(first, "Ace", "Lovelace");
            ViewIntroUpToNameEntry();

            EnterName(first, "Ace", "Lovelace");
            var scene2 = Scene<WelcomeScene2Controller>();
            var message = Field<TextMeshProUGUI>(scene2, "avatarSpeechText2");
            Assert.True(RunUntil(() => message.text == "That name is already taken. Please choose another."), message.text);
            // Runs the engine for one more second so that a late scene change would show up before
            // the scene is checked.
            EngineLoop.Run(1f);
            Assert.Equal("WelcomeScene2", ActiveScene);
        }

        /// <summary>Another player, straight on the server, takes the name first.</summary>
        private void TakeName(string first, string nickname, string surname)
        {
            var email = Server.Register();
            using var http = new HttpClient();
            var login = http.PostAsync($"{Server.BaseUrl}/auth/login", Json(new { email, password = "password123" })).Result;
            // Reads the token field from the login reply, which the update request then sends as a
            // Bearer header.
            var token = System.Text.Json.JsonDocument.Parse(login.Content.ReadAsStringAsync().Result).RootElement.GetProperty("token").GetString();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Builds display_name in the same quoted form that the first test expects the game to
            // save.
            var body = new { first_name = first, nickname, surname, display_name = $"{first} \"{nickname}\" {surname}" };
            // EnsureSuccessStatusCode throws if the server refuses the update, so the test fails
            // before the game's own attempt to take the name.
            http.PutAsync($"{Server.BaseUrl}/auth/update-profile", Json(body)).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Anonymous objects are serialized with the default System.Text.Json settings, so property
        /// names such as first_name are sent exactly as written.
        /// </summary>
        private static StringContent Json(object body) =>
            new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
    }
}
