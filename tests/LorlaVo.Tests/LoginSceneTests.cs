/*
 * Drives the login scene through its UI against a test server. Each test reaches the controller's
 * buttons, inputs and labels by member name and polls with RunUntil until asynchronous results
 * appear.
 */
using LorlaVo.Authentication;
using LorlaVo.Managers;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    [Collection("game")]
    public class LoginSceneTests : GameTest
    {
        public LoginSceneTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Looked up on every call rather than cached, so it returns the controller of whichever
        /// scene is loaded at the time.
        /// </summary>
        private static LoginSceneController Login() => UnityEngine.Object.FindObjectOfType<LoginSceneController>();

        [Fact]
        public void ForgotPasswordSendsTheResetRequestAndShowsTheAnswer()
        {
            var email = Server.Register();
            OpenLoginTab();
            Click(Field<Button>(Login(), "forgotPasswordButton"));
            Field<TMP_InputField>(Login(), "forgotPasswordEmailInput").text = email;
            Click(Field<Button>(Login(), "forgotPasswordSendButton"));

            var status = Field<TextMeshProUGUI>(Login(), "forgotPasswordStatusLabel");
            // The status text is the failure message, so an unexpected answer is shown when
            // polling gives up.
            Assert.True(RunUntil(() => status.text.StartsWith("If an account")), status.text);
            Assert.False(Field<Button>(Login(), "forgotPasswordSendButton").interactable);
        }

        [Fact]
        public void GoogleSignInThroughTheBrowserFlowSignsInANewPlayer()
        {
            var account = $"g{Guid.NewGuid():N}@gmail.test";
            // The signed-in email is later checked against this generated address, so each run
            // signs in a new player.
            Environment.SetEnvironmentVariable("LORLAVO_GOOGLE_ACCOUNT", account);
            Open("LoginScene");
            // Waits for the manager to report ready before the click starts sign-in.
            Assert.True(RunUntil(() => GoogleAuthManager.Instance.IsReady));
            Click(Field<Button>(Login(), "signupGoogleButton"));

            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Assert.Equal(account, PlayerDataManager.Instance.CurrentPlayerData.email);
            Assert.Equal("google", PlayerDataManager.Instance.CurrentPlayerData.auth_provider);
        }

        [Fact]
        public void AppleSignInIsReportedUnsupported()
        {
            Open("LoginScene");
            Assert.False(Field<Button>(Login(), "loginAppleButton").gameObject.activeSelf);
            Assert.False(Field<Button>(Login(), "signupAppleButton").gameObject.activeSelf);

            // Both Apple buttons are hidden, so sign-in is called directly on the manager to reach
            // the error.
            AppleAuthManager.Instance.SignIn();
            Assert.Contains("not supported", Field<TextMeshProUGUI>(Login(), "signupErrorLabel").text);
            Assert.Equal("LoginScene", ActiveScene);
        }
    }
}
