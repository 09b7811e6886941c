/*
 * Checks sign-in and sign-up on the login scene. An email sign-in loads the player, connects the
 * socket and saves tokens, and a saved token signs a returning player in after a restart. Wrong
 * passwords, new accounts and short passwords each show their outcome on the scene, with fields
 * and buttons reached by their names on LoginSceneController.
 */
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Storage;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class SignInTests : GameTest
    {
        public SignInTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Found again on each call, since scenes are loaded and restarted between steps.
        /// </summary>
        private static LoginSceneController Login() => UnityEngine.Object.FindObjectOfType<LoginSceneController>();

        /// <summary>
        /// Setting text directly fills the field without keystrokes.
        /// </summary>
        private static void Type(string field, string text) => Field<TMP_InputField>(Login(), field).text = text;

        [Fact]
        public void EmailSignInLoadsThePlayerAndOpensTheWelcomeFlow()
        {
            var email = Server.Register();
            SignInWithEmail(email);

            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Assert.Equal(email, PlayerDataManager.Instance.CurrentPlayerData.email);
            // A successful sign-in also opens the socket and saves the tokens with the email.
            Assert.True(WebSocketManager.Instance.IsConnected);
            Assert.Equal(email, SecureStorage.LoadAuthTokens().email);
        }

        [Fact]
        public void ReturningPlayerIsSignedInAutomaticallyFromTheSavedToken()
        {
            var email = Server.Register();
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"));

            // The test relies on the saved tokens outliving Restart, so opening the login scene
            // signs the player in with nothing typed.
            Restart();
            Open("LoginScene");
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Assert.Equal(email, PlayerDataManager.Instance.CurrentPlayerData.email);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndStaysOnLogin()
        {
            var email = Server.Register();
            OpenLoginTab();
            Type("loginEmailInput", email);
            Type("loginPasswordInput", "not-the-password");
            Click(Field<Button>(Login(), "loginButton"));

            var label = Field<TextMeshProUGUI>(Login(), "loginErrorLabel");
            // The refusal comes back from the server, so the label is waited for while the scene
            // stays on login.
            Assert.True(RunUntil(() => label.text.StartsWith("Login failed")), label.text);
            Assert.Equal("LoginScene", ActiveScene);
        }

        [Fact]
        public void CreatingAnAccountRegistersAndSignsIn()
        {
            Open("LoginScene");
            // A new Guid in the address keeps each run's account unused.
            var email = $"new{Guid.NewGuid():N}@example.test";
            Type("signupEmailInput", email);
            Type("signupPasswordInput", "password123");
            Type("signupConfirmPasswordInput", "password123");
            Click(Field<Button>(Login(), "signupButton"));

            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Assert.Equal(email, PlayerDataManager.Instance.CurrentPlayerData.email);
        }

        [Fact]
        public void ShortPasswordIsRefusedByTheClient()
        {
            Open("LoginScene");
            Type("signupEmailInput", "short@example.test");
            Type("signupPasswordInput", "short");
            Type("signupConfirmPasswordInput", "short");
            Click(Field<Button>(Login(), "signupButton"));

            // Checked without waiting, so the length rule is applied during the click itself,
            // before any request is made.
            Assert.Equal("Password must be at least 8 characters.", Field<TextMeshProUGUI>(Login(), "signupErrorLabel").text);
        }
    }
}
