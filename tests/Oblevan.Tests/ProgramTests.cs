using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>A Windows Forms dialog (under Xvfb) answered by xdotool.</summary>
    static class Dialog
    {
        /// <summary>Runs the console commands while the dialog with the title is answered.</summary>
        public static string Answer(string title, string actions, params string[] commands)
        {
            string output = null;
            Answer(title, actions, () => output = Play.Run(commands));
            return output;
        }

        /// <summary>
        /// Once the dialog is up, the actions (xdotool commands on its window $W) are taken, again while open (which
        /// returns when the dialog has closed) waits, as a first click may come before the dialog's contents; at last
        /// Escape closes it, so that a missed answer fails the test instead of stalling it.
        /// </summary>
        public static void Answer(string title, string actions, Action open)
        {
            string script = Path.Combine(Path.GetTempPath(), "answer-dialog-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "exec 2>/dev/null; for i in $(seq 100); do W=$(xdotool search --onlyvisible --name '^" + title + "$' | head -1); "
                + "[ -n \"$W\" ] && break; sleep 0.2; done; for i in 1 2 3; do sleep 1; " + actions + "; sleep 2; done; xdotool windowfocus $W key Escape");
            using (Process driver = Process.Start(new ProcessStartInfo("bash", script) { UseShellExecute = false }))
            {
                open();
                if (!driver.HasExited) driver.Kill();
            }
            File.Delete(script);
        }
    }

    /// <summary>The jobs of the program scenes, opened as the start builds them, behind the licence check.</summary>
    [Collection("Player")]
    public class ProgramTests
    {
        static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OblevanAnalytics", "Bonelogic", "settings.ini");
        static string Home => Environment.GetEnvironmentVariable("HOME");

        /// <summary>The ankle program with the default settings (no DICOM server at start).</summary>
        static void OpenAnkle()
        {
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("frames 2");
        }

        [Fact]
        public void AnkleProgramOpensFromTheLauncherWithItsStartupTabs()
        {
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            Try.Try.Open(Launcher.SceneName, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            long start = new FileInfo(Play.LogFile).Length;

            string listed = Play.Run("click " + Play.Button("footAndAnkle"), "frames 3", "list Canvas/Tabs");
            Assert.Equal("Canvas/Tabs/mainViewTab  button", Play.Line(listed, "Canvas/Tabs/mainViewTab"));
            Assert.Equal("Canvas/Tabs/helpViewTab  button", Play.Line(listed, "Canvas/Tabs/helpViewTab"));
            Assert.Equal("Canvas/Tabs/settingsViewTab  button", Play.Line(listed, "Canvas/Tabs/settingsViewTab"));
            Assert.DoesNotContain("resultsViewTab", listed);
            Assert.Equal(ProductName.OrthoAnkle, ProductManager.productName);
            Assert.DoesNotContain("Exception", Play.Log(start));
        }

        [Fact]
        public void NetworkingFieldsAreSavedAndReadBackAtTheNextStart()
        {
            OpenAnkle();
            Play.Run("click Canvas/Tabs/settingsViewTab", "type Canvas/settingsView/outIPInputField 127.0.0.1",
                "type Canvas/settingsView/outPortInputField 4242");
            Assert.Contains("OutIP=127.0.0.1", File.ReadAllLines(SettingsFile));

            Try.Try.Open(ProgramScene.Wrist, Launcher.CustomerProduct(), new[] { ProductName.OrthoWrist });
            string listed = Play.Run("click Canvas/Tabs/settingsViewTab", "list Canvas/settingsView");
            Assert.Equal("Canvas/settingsView/outPortInputField  input \"4242\"", Play.Line(listed, "Canvas/settingsView/outPortInputField"));
        }

        /// <summary>
        /// Runs the command that opens the folder dialog while xdotool drives it with the mouse: the third entry of
        /// its tree is the home folder, then OK.
        /// </summary>
        internal static string PickHomeFolder(string command)
            => Dialog.Answer("Browse For Folder", "xdotool mousemove --window $W 65 106 click 1 sleep 1 mousemove --window $W 175 296 click 1", command);

        [Fact]
        public void SaveLogsCopiesThePlayerAndAnalyzerLogsToTheChosenFolder()
        {
            OpenAnkle();
            foreach (string file in new[] { "Player.log", "solver_log.txt" })
                File.Delete(Path.Combine(Home, file));
            PathUtility.CreateWorkingDirectoryRoot();
            File.WriteAllText(PathUtility.GetSolverLogPath(), "INFO: Bones: tibia\n");
            Play.Run("click Canvas/Tabs/helpViewTab");
            PickHomeFolder("click Canvas/helpView/saveLogsButton");
            Assert.Contains("Customer ID", File.ReadAllText(Path.Combine(Home, "Player.log")));
            Assert.Equal("INFO: Bones: tibia\n", File.ReadAllText(Path.Combine(Home, "solver_log.txt")));
        }

        /// <summary>The program quits in its own process: the cloud build's quit handler ends it after cleaning up.</summary>
        [Fact]
        public void ExitConfirmedQuitsAndEmptiesTheReceivedFolder()
        {
            string persistent = Path.Combine(Path.GetTempPath(), "oblevan-exit-" + Guid.NewGuid().ToString("N"));
            string received = Path.Combine(persistent, "WORKING_DIRECTORY", "RECEIVED_DICOM");
            Directory.CreateDirectory(Path.Combine(received, "series"));
            File.WriteAllText(Path.Combine(received, "series", "image.dcm"), string.Empty);
            var start = new ProcessStartInfo("mono", "Oblevan.Try.exe WristProgram OrthoWrist")
            {
                UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["OBLEVAN_PERSISTENT_PATH"] = persistent;
            using (Process program = Process.Start(start))
            {
                // Input stays open: the program ends by the exit button, not by the end of input.
                program.StandardInput.WriteLine("click Canvas/ExitPanel/exitProgramButton\nframes 2\nclick Canvas/Popups/ExitPopup/confirmButton\nframes 2");
                program.StandardInput.Flush();
                bool exited = program.WaitForExit(30000);
                if (!exited) program.Kill();
                Assert.True(exited);
            }
            Assert.Empty(Directory.GetFileSystemEntries(received));
            Directory.Delete(persistent, true);
        }
    }
}
