/*
 * Drives the launcher's login window: each test loads the launcher scene, types and clicks through
 * Play.Run commands, and polls the listing until the reply from the server fixture arrives. The
 * last test skips the server and calls the licence callback on AppController directly. Once the
 * licence is refused, both product buttons that are checked are listed with a Disabler child, and
 * clicks on them do not get through.
 */
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The launcher's login window against the cloud server stand-in, which always refuses the licence.</summary>
    [Collection("Player")]
    public class LoginTests : IClassFixture<SshServer>
    {
        internal const string login = "Canvas/LoginWindow/";
        internal const string refusal = "text \"NO VALID LICENCE WAS FOUND FOR THIS ACCOUNT\"";

        /// <summary>
        /// Taking the fixture makes xUnit start the SshServer once for the class; the instance
        /// itself is not used here.
        /// </summary>
        public LoginTests(SshServer server) { }

        static string Start()
        {
            // The product's scenes are registered before the launcher scene is loaded by its name.
            Program.RegisterScenes(Launcher.CustomerProduct());
            UnityEngine.SceneManagement.SceneManager.LoadScene(Launcher.SceneName);
            return Play.Run();
        }

        /// <summary>Runs the commands, then frames until the listing shows the text (the server answers on its own thread).</summary>
        internal static string Until(string text, params string[] commands)
        {
            string listed = Play.Run(commands);
            // At most 300 rounds of three frames each; if the text never shows, the
            // Assert.Contains below fails and reports the last listing.
            for (int i = 0; i < 300 && !listed.Contains(text); i++)
                listed = Play.Run("frames 3", "list");
            Assert.Contains(text, listed);
            return listed;
        }

        [Fact]
        public void WrongThenRightCredentialsEndInTheRefusedLicence()
        {
            Start();
            Until("text \"Incorrect e-mail or password\"", "type " + login + "emailInput doctor@clinic.example",
                "type " + login + "passwordInput wrong", "click " + login + "loginButton");

            string refused = Until(refusal, "type " + login + "passwordInput right", "click " + login + "loginButton");
            Assert.Contains(Play.Button("footAndAnkle") + "/Disabler", refused);
            Assert.Contains(Play.Button("handAndWrist") + "/Disabler", refused);
            // A click on a disabled product is reported as covered by its Disabler rather than
            // reaching the button.
            Assert.Contains("covered by Disabler", Play.Run("click " + Play.Button("footAndAnkle")));
        }

        [Fact]
        public void ForcedPasswordChangeThenTheLicenceIsRefused()
        {
            Start();
            Until(login + "PasswordUpdatePanel", "type " + login + "emailInput new@clinic.example",
                "type " + login + "passwordInput first", "click " + login + "loginButton");

            Until(refusal, "type " + login + "PasswordUpdatePanel/newPasswordInput second", "click " + login + "PasswordUpdatePanel/updatePasswordButton");
            // The password typed into the update panel ends up in LoginController's static
            // password field.
            Assert.Equal("second", LoginController.password);
        }

        /// <summary>A granted licence with an update offers the download and opens the licensed product only; a refusal without a message shows nothing.</summary>
        [Fact]
        public void GrantedLicenceOffersTheUpdateAndASilentRefusalShowsNothing()
        {
            Start();
            // Only the wrist licence is passed, so the foot-and-ankle button keeps its Disabler
            // and the hand-and-wrist button loses it.
            UnityEngine.Object.FindObjectOfType<AppController>().OnLicenseCheckReady(true, "ok", new[] { ProductName.OrthoWrist }, true, "https://update.invalid/", false);
            string granted = Play.Run("frames 2", "list");
            Assert.Contains("displayText  text \"A NEW VERSION IS AVAILABLE\"", granted);
            Assert.Contains("actionButton/Text  text \"DOWNLOAD\"", granted);
            Assert.Contains(Play.Button("footAndAnkle") + "/Disabler", granted);
            Assert.DoesNotContain(Play.Button("handAndWrist") + "/Disabler", granted);

            // Start reloads the launcher scene, so the second callback runs on a fresh scene
            // rather than on top of the granted one.
            Start();
            UnityEngine.Object.FindObjectOfType<AppController>().OnLicenseCheckReady(false, "", new ProductName[0], false, "", false);
            Assert.DoesNotContain("Banner", Play.Run("frames 2", "list Canvas/Notifications"));
        }
    }
}
