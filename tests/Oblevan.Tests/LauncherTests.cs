/*
 * Holds the shared console helper and the launcher's tests. Play joins typed commands into one
 * input, and the player runs them and writes its answers to a captured string. Line picks a listed
 * object's line from that output, and Log reads the player's log file, which the player keeps
 * open. Every class in the Player collection runs one test at a time, because the player's scenes
 * and objects belong to the process. The launcher tests cover the login window, product buttons
 * under a licence, a failed login's notification and the popup queue.
 */
using System.IO;
using System.Linq;
using Oblevan.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The player's state is the process's: its tests run one at a time.</summary>
    [CollectionDefinition("Player", DisableParallelization = true)]
    public class PlayerCollection { }

    /// <summary>
    /// Helper that every test in the collection uses to drive the player and read its console and
    /// log.
    /// </summary>
    static class Play
    {
        const string window = "Canvas/ProductSelection/ProgramSelectionWindow/";

        /// <summary>Typed console commands, one a line; returns what the console wrote.</summary>
        public static string Run(params string[] commands)
        {
            // The commands are joined with newlines and read as one stream, so a single Run may
            // span several frames.
            var output = new StringWriter();
            Player.Run(new StringReader(string.Join("\n", commands)), output);
            return output.ToString();
        }

        /// <summary>
        /// The list command writes a path, two spaces, then the object's kind, so a path must be
        /// followed by two spaces to match, and a longer path with the same start is not taken.
        /// Trailing whitespace is trimmed, and a missing line gives an empty string rather than
        /// null.
        /// </summary>
        public static string Line(string output, string path) =>
            output.Split('\n').Select(l => l.TrimEnd()).FirstOrDefault(l => l.StartsWith(path + "  ")) ?? string.Empty;

        /// <summary>
        /// For example, Button("footAndAnkle") gives the selection window's path followed by
        /// footAndAnkleButton.
        /// </summary>
        public static string Button(string product) => window + product + "Button";

        public static string LogFile => Path.Combine(Application.persistentDataPath, "Player.log");

        /// <summary>What the player has logged since the position (it keeps the file open).</summary>
        public static string Log(long from = 0)
        {
            // FileShare.ReadWrite lets the file be opened while the player still holds it open for
            // writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A caller can pass the earlier file length to read only what was logged after it.
                stream.Position = from;
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    [Collection("Player")]
    public class LauncherTests
    {
        [Fact]
        public void StartShowsTheLoginWindowAndLogsTheProduct()
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            SceneManager.LoadScene(Launcher.SceneName);
            string listed = Play.Run("list Canvas/LoginWindow");

            Assert.Equal("Canvas/LoginWindow  [LoginController]", Play.Line(listed, "Canvas/LoginWindow"));
            Assert.Equal("Canvas/LoginWindow/loginButton  button", Play.Line(listed, "Canvas/LoginWindow/loginButton"));
            string log = Play.Log();
            Assert.Contains("Product: Bonelogic", log);
            Assert.Contains("Version: 2.1.0", log);
            // The customer ID is logged as 32 lowercase hex digits.
            Assert.Matches("Customer ID: [0-9a-f]{32}", log);
        }

        [Fact]
        public void ProductButtonsOpenOnlyTheLicencedProgram()
        {
            // The licence covers only OrthoAnkle, so the wrist button must be refused.
            Try.Try.Open(Launcher.SceneName, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            // Stub scenes create a marker object, so a load shows up in the listing.
            Player.RegisterScene("AnkleProgram", () => new GameObject("AnkleProgramLoaded"));
            Player.RegisterScene("WristProgram", () => new GameObject("WristProgramLoaded"));

            string refused = Play.Run("click " + Play.Button("handAndWrist"), "list");
            Assert.Contains("covered by Disabler", refused);
            Assert.Equal(Play.Button("footAndAnkle") + "  button", Play.Line(refused, Play.Button("footAndAnkle")));
            Assert.DoesNotContain("WristProgramLoaded", refused);

            string loaded = Play.Run("click " + Play.Button("footAndAnkle"), "list");
            // After the ankle button, the listing holds only the ankle marker.
            Assert.Equal("AnkleProgramLoaded", loaded.Trim());
        }

        [Fact]
        public void FailedLoginShowsTheNotificationText()
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            SceneManager.LoadScene(Launcher.SceneName);
            const string shown = "text \"THE SERVER COULD NOT BE REACHED; PLEASE CHECK THE INTERNET CONNECTION\"";
            string listed = Play.Run("type Canvas/LoginWindow/emailInput user@example.org", "type Canvas/LoginWindow/passwordInput secret",
                "click Canvas/LoginWindow/loginButton");
            // The connection answers on its own thread; the answer is shown in a later frame.
            for (int i = 0; i < 200 && !listed.Contains(shown); i++)
                listed = Play.Run("frames 3", "list Canvas/Notifications");

            Assert.Contains(shown, listed);
        }

        [Fact]
        public void PopupOpensFromTheQueueAndCloses()
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            SceneManager.LoadScene(Launcher.SceneName);
            Play.Run();
            bool? confirmed = null, confirmedNext = null;
            // Two popups asked for in one frame open one after the other, each with its own callback.
            PopupUtility.OpenExitPopup(exit => confirmed = exit, new[] { true, false }, new[] { "Exit?" });
            PopupUtility.OpenExitPopup(exit => confirmedNext = exit, new[] { true, false }, new[] { "Exit now?", "Unsaved data is lost." });

            // One frame opens the first queued popup, with its single-line title.
            string open = Play.Run("frames 1", "list Canvas/Popups");
            Assert.Contains("Canvas/Popups/PopupBackground", open);
            Assert.Equal("Canvas/Popups/ExitPopup/title  text \"Exit?\"", Play.Line(open, "Canvas/Popups/ExitPopup/title"));

            // Cancelling the first popup calls only its own callback with false. The next popup
            // then opens and shows its second string as the description.
            string next = Play.Run("click Canvas/Popups/ExitPopup/cancelButton", "frames 1", "list Canvas/Popups");
            Assert.Equal(false, confirmed);
            Assert.Null(confirmedNext);
            Assert.Equal("Canvas/Popups/ExitPopup/description  text \"Unsaved data is lost.\"", Play.Line(next, "Canvas/Popups/ExitPopup/description"));

            // Cancelling the last popup leaves only the Popups root in the listing.
            string closed = Play.Run("click Canvas/Popups/ExitPopup/cancelButton", "list Canvas/Popups");
            Assert.Equal(false, confirmedNext);
            Assert.Equal("Canvas/Popups  [PopupUtility]", closed.Trim());
        }
    }
}
