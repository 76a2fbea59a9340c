using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The case files: saved and opened through the exit panel's and the 3D tab's buttons and their file dialogs.</summary>
    static class Case
    {
        /// <summary>
        /// Runs the console commands while xdotool answers the Windows Forms file dialog (under Xvfb) titled
        /// title: the path typed into its file-name box, then Return.
        /// </summary>
        public static string WithFileDialog(string title, string path, params string[] commands)
        {
            string script = Path.Combine(Path.GetTempPath(), "answer-file-dialog.sh");
            File.WriteAllText(script, $"for i in $(seq 150); do W=$(xdotool search --onlyvisible --name '^{title}$' | head -1); [ -n \"$W\" ] && break; sleep 0.2; done; "
                + $"sleep 1; xdotool windowfocus --sync $W; xdotool type --delay 20 '{path}'; xdotool key Return; exit 0");
            using (Process driver = Process.Start(new ProcessStartInfo("bash", script) { UseShellExecute = false }))
            {
                string output = Play.Run(commands);
                driver.WaitForExit();
                return output;
            }
        }

        /// <summary>Runs frames until the notification area shows the text (upper case, as the banner writes it).</summary>
        public static bool Notified(string text)
        {
            for (int i = 0; i < 300; i++)
                if (Play.Run("frames 1", "list Canvas/Notifications").Contains($"text \"{text}\"")) return true;
            return false;
        }

        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public static string NewPath() => Path.Combine(Path.GetTempPath(), "case-" + Guid.NewGuid().ToString("N"));
    }

    [Collection("Player")]
    public class CaseTests
    {
        [Fact]
        public void AnUnanalysedCaseOpensWithItsImageAndSeeds()
        {
            var marking = new Marking();
            Play.Run(marking.Click(1), marking.Click(-1));
            float[] seeds = marking.segmentation.GetSeedCoords();
            FlowController flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            short[] voxels = Case.Field<MedicalImage<short>>(flow, "currentImage").data;
            string path = Case.NewPath();
            Case.WithFileDialog("Save Case", path, "click Canvas/ExitPanel/saveCaseButton");
            Assert.True(Case.Notified("THE CASE WAS SAVED"));
            Assert.True(File.Exists(path + ".ankle"));

            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("frames 2");
            Case.WithFileDialog("Load case", path + ".ankle", "click Canvas/mainView/loadCaseButton");
            flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            MeshSegmentation segmentation = UnityEngine.Object.FindObjectOfType<Main3DView>().GetPatientSegmentation();
            for (int i = 0; i < 300 && (Case.Field<MedicalImage<short>>(flow, "currentImage") == null || segmentation.GetSeedCoords().Length == 0); i++) Play.Run();
            Assert.Equal(seeds, segmentation.GetSeedCoords());
            Assert.Equal(voxels, Case.Field<MedicalImage<short>>(flow, "currentImage").data);
        }

        [Fact]
        public void AFileThatIsNotACaseIsReportedCorrupted()
        {
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("frames 2");
            string path = Case.NewPath() + ".ankle";
            File.WriteAllText(path, "not a case");
            Case.WithFileDialog("Load case", path, "click Canvas/mainView/loadCaseButton");
            Assert.True(Case.Notified("THE CASE FILE COULD NOT BE OPENED; IT MAY BE DAMAGED"));
        }
    }
}
