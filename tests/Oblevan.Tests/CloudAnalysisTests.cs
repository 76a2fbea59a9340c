using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Oblevan.UI;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The cloud build (the customer product) against the server stand-in: the customer logs in through the
    /// launcher, which sets the hashed user name of the remote paths (the server refuses the licence), then
    /// the program scene opens behind the licence check through the try program.
    /// </summary>
    [Collection("Player")]
    public class CloudAnalysisTests : IClassFixture<SshServer>
    {
        readonly SshServer server;

        public CloudAnalysisTests(SshServer server) => this.server = server;

        internal static void LogIn()
        {
            Program.RegisterScenes(Launcher.CustomerProduct());
            UnityEngine.SceneManagement.SceneManager.LoadScene(Launcher.SceneName);
            LoginTests.Until(LoginTests.refusal, "type " + LoginTests.login + "emailInput doctor@clinic.example",
                "type " + LoginTests.login + "passwordInput right", "click " + LoginTests.login + "loginButton");
        }

        /// <summary>The case folder on the server.</summary>
        string CaseFolder => Path.Combine(server.Root, PathUtility.GetCustomerLinuxCaseFolder());

        /// <summary>A logged-in customer's two bones seeded by clicks and segmented, then the analyzer started through the laterality popup.</summary>
        static Marking Start(out long logged)
        {
            LogIn();
            logged = new FileInfo(Play.LogFile).Length;
            var marking = new Marking();
            Play.Run(marking.Click(1), marking.Click(-1), "click Canvas/mainView/doSegmentButton");
            for (int i = 0; i < 100 && !marking.Region(1).IsSegmented; i++) Play.Run();
            // A user takes more than a second: the run's new working folder (named to the second) is not the loaded
            // case's, whose remote folder the run deletes while it uploads.
            while (System.DateTime.Now.ToString("yy-MM-dd-HH-mm-ss") == PathUtility.Timestamp) System.Threading.Thread.Sleep(50);
            Play.Run("click Canvas/mainView/runSolverButton", "click Canvas/Popups/LateralityPopup/confirmButton");
            return marking;
        }

        /// <summary>
        /// Frames until the server's progress log has ended, the program has taken the run's end (its run button is
        /// uncovered) and the status line is empty again; returns the log.
        /// </summary>
        string Finish()
        {
            string progress = Path.Combine(CaseFolder, "progressLog.txt");
            for (int i = 0; i < 1500 && !(File.Exists(progress) && Regex.IsMatch(File.ReadAllText(progress), "(DONE|FAILED|TERMINATED)\n$")
                && !Play.Run("list Canvas/mainView/runSolverButton").Contains("covered") && string.IsNullOrEmpty(StatusDisplay.GetStatus(0))); i++)
                Play.Run();
            return File.ReadAllText(progress);
        }

        /// <summary>The login's user names the remote folders; there are none until a case has its working folder.</summary>
        [Fact]
        public void RemotePathsNameTheLoggedInUserAndExistOnlyForACase()
        {
            LogIn();
            Assert.Null(PathUtility.GetCustomerLinuxCaseFolder());
            Assert.Null(PathUtility.GetCurrentCaseRemoteLogFile());

            PathUtility.CreateWorkingDirectory("24-01-02-03-04-05");
            string user = LicenseCheck.CreateHashedUsername("doctor@clinic.example");
            Assert.Equal("home/data/" + user + "/24-01-02-03-04-05", PathUtility.GetCustomerLinuxCaseFolder());
            Assert.Equal(@"\\LINUXSERVER\data\" + user + @"\24-01-02-03-04-05", PathUtility.GetCustomerLinuxCaseNetworkFolder());
            Assert.Equal("/home/data/" + user + "/24-01-02-03-04-05/progressLog.txt", PathUtility.GetCurrentCaseRemoteLogFile());
        }

        [Fact]
        public void TheAnalyzerRunsOnTheServerAndItsResultsComeBack()
        {
            Start(out long logged);
            Assert.EndsWith("DONE\n", Finish());

            // The status line showed the upload's and the analyzer's progress.
            string log = Play.Log(logged);
            Assert.Matches(new Regex(@"Upload progress \d+%"), log);
            Assert.Matches(new Regex(@"Running analyzer \d+%\n(.*\n)*Downloading results"), log);
            // The server ran the analyzer that the job file names (else FAILED) on the uploaded image and its seeds.
            Assert.Subset(Directory.GetFiles(CaseFolder).Select(Path.GetFileName).ToHashSet(),
                new[] { "image.lz4", "solverInput.json", "job_" + PathUtility.Timestamp + ".json" }.ToHashSet());
            // Its results came down into the working folder.
            Assert.Equal(new[] { "tibia", "fibula" }, DMesh.Reader.ReadMeshes(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes/resultMeshes.dmesh")).Select(m => m.name));
            // The results tab shows them as after a local run.
            string listed = Play.Run("list Canvas/resultsView");
            Assert.Matches("Tibiofibular angle/Cell/Text  text \"[0-9.]+°\"", listed);
            Assert.Contains("Canvas/resultsView/Analyzed Meshes Slot/fibula", listed);
        }

        [Fact]
        public void StopEndsTheRunOnTheServer()
        {
            Start(out _);
            // The case is on the server and its job on the way.
            for (int i = 0; i < 500 && StatusDisplay.GetStatus(0) != "Running analyzer"; i++) Play.Run();
            Play.Run("click Canvas/mainView/stopSolverButton");
            Assert.EndsWith("TERMINATED\n", Finish());
            Assert.DoesNotContain("THE ANALYSIS FAILED", Play.Run("list Canvas"));
            Assert.False(File.Exists(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "resultMeshes/resultMeshes.dmesh")));
        }
    }
}
