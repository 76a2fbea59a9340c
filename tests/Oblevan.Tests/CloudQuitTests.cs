using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Oblevan.Tests
{
    [Collection("Player")]
    public class CloudQuitTests : IClassFixture<SshServer>
    {
        readonly SshServer server;

        public CloudQuitTests(SshServer server) => this.server = server;

        /// <summary>
        /// The cloud build quits in its own process (its quit handler ends it): the try program stands for the
        /// customer's login; the case opened through the load-case button holds the patient and two seeds (saved
        /// here as the program saves one before an analysis); the analysis runs on the server, then the exit
        /// deletes the case folder there.
        /// </summary>
        [Fact]
        public void QuitAfterAnAnalysisDeletesTheCaseFolderOnTheServer()
        {
            var marking = new Marking();
            Play.Run(marking.Click(1), marking.Click(-1));
            string folder = Path.Combine(Path.GetTempPath(), "oblevan-quit-" + Guid.NewGuid().ToString("N")), casePath = Path.Combine(folder, "P1.ankle");
            Directory.CreateDirectory(folder);
            var image = (MedicalImage<short>)typeof(FlowController).GetField("currentImage", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UnityEngine.Object.FindObjectOfType<FlowController>());
            CaseUtility.Save(casePath, ".ankle", image, marking.segmentation.GetSeedCoords(), (success, message) => Assert.True(success));

            var start = new ProcessStartInfo("mono", "Oblevan.Try.exe AnkleProgram OrthoAnkle doctor@clinic.example")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["OBLEVAN_PERSISTENT_PATH"] = Path.Combine(folder, "persistent");
            var output = new StringBuilder();
            string userFolder = Path.Combine(server.Root, "home/data", LicenseCheck.CreateHashedUsername("doctor@clinic.example"));
            using (Process program = Process.Start(start))
            {
                program.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                program.BeginOutputReadLine();
                // Input to a program that has just ended goes nowhere.
                void Send(string command)
                {
                    try { program.StandardInput.WriteLine(command); }
                    catch (IOException) when (program.HasExited) { }
                }
                // Frames run while the test waits for the text in the program's log.
                void Until(string text, params string[] commands)
                {
                    foreach (string command in commands) Send(command);
                    for (int i = 0; i < 600 && !program.HasExited && !output.ToString().Contains(text); i++)
                    {
                        Send("frames 6");
                        Thread.Sleep(100);
                    }
                    Assert.Contains(text, output.ToString());
                }
                // The load-case dialog (Windows Forms under Xvfb) gets the case's path typed by xdotool.
                Dialog.Answer("Load case", "xdotool windowfocus $W type '" + casePath + "'; xdotool key Return", () => Until("Loading analyzed case", "frames 5", "click Canvas/mainView/loadCaseButton"));
                // The seeds are set once the model's triangle adjacency is built.
                Until("Finished downloading analysis", "frames 60", "click Canvas/mainView/runSolverButton", "click Canvas/Popups/LateralityPopup/confirmButton");
                Assert.Single(Directory.GetDirectories(userFolder));

                Until("Deleting remote data", "click Canvas/ExitPanel/exitProgramButton", "frames 2", "click Canvas/Popups/ExitPopup/confirmButton");
                for (int i = 0; i < 100 && !program.HasExited; i++)
                {
                    Send("frames 6");
                    Thread.Sleep(100);
                }
                bool exited = program.HasExited;
                if (!exited) program.Kill();
                Assert.True(exited);
            }
            Assert.Empty(Directory.GetDirectories(userFolder));
            Directory.Delete(folder, true);
        }
    }
}
