/*
 * Drives the ankle program through full analyzer runs on the two-bone case that AnalysedCase
 * marks, and checks what the user sees afterwards. The tests cover the result table and log popup,
 * a stop followed by a second run, a projection saved as PNG, the osteotomy tab under its licence,
 * and a run that fails. Each test marks a new case and starts the analyzer from its button and the
 * laterality popup. The tests share the "Player" collection, so they run one at a time in a single
 * player.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Oblevan.UI;
using Xunit;

namespace Oblevan.Tests
{
    [Collection("Player")]
    public class AnalysisTests
    {
        /// <summary>
        /// Prefix of every result table row in the console's listing; if it is absent from a
        /// listing, no results are shown.
        /// </summary>
        const string Table = "Canvas/resultsView/resultTablesParent/ResultTable/";

        [Fact]
        public void AnalyzerResultsFillTheResultsTabAndTheLogPopupListsItsWarnings()
        {
            AnalysedCase.Marked();
            AnalysedCase.Run();

            string listed = Play.Run("list Canvas/resultsView", "list Canvas/Popups/SolverLogPopup");
            // The tibia (22 voxels of 1 mm) stands upright on the talus; its surface lies at the threshold of 300 HU.
            Assert.Contains(Table + "Tibiotalar angle/Cell/Text  text \"90.00°\"", listed);
            Assert.Contains(Table + "Tibia length/Cell/Text  text \"21.70 mm\"", listed);
            Assert.Contains("Canvas/resultsView/Analyzed Meshes Slot/talus", listed);
            Assert.Contains("Canvas/resultsView/Analyzed Axes Slot/tibia_axis_0", listed);
            // One of the two warnings is the tibiofibular angle, which cannot be measured because
            // the case has only a tibia and a talus.
            Assert.Contains("descriptionText  text \"Analyzer finished with 2 warnings\"", listed);
            Assert.Contains("text \"WARNING: Tibiofibular angle not measured: the bones it needs are not segmented\"", listed);
        }

        [Fact]
        public void StoppedAnalyzerEndsWithoutFailureAndRunsAgain()
        {
            AnalysedCase.Marked();
            // Starts the run without framing until it ends, so the stop button can be clicked
            // while the analyzer is still running.
            Play.Run(AnalysedCase.RunButton, AnalysedCase.Confirm);
            // The stop button is uncovered once the analyzer runs.
            for (int i = 0; i < 500 && Play.Run("click Canvas/mainView/stopSolverButton").Contains("covered"); i++)
                Thread.Sleep(10);
            // "frames 1" replaces the default run-and-confirm commands, so Run only frames until
            // the status line stops showing the analyzer's progress.
            AnalysedCase.Run("frames 1");

            string stopped = Play.Run("list Canvas");
            // A stop must clear the status line and show neither the failure message nor a result
            // table, and the same marked case must still produce results when run again.
            Assert.Empty(StatusDisplay.GetStatus(0));
            Assert.DoesNotContain("THE ANALYSIS FAILED", stopped);
            Assert.DoesNotContain(Table, stopped);
            AnalysedCase.Run();
            Assert.Contains(Table + "Tibia length", Play.Run("list Canvas/resultsView"));
        }

        /// <summary>
        /// The save dialog (Windows Forms under Xvfb) offers the preset's name; xdotool puts the folder before it.
        /// The projection is drawn by the GPU stand-in (blank), the PNG is encoded for real.
        /// </summary>
        [Fact]
        public void ChosenProjectionPresetSavesAsPng()
        {
            AnalysedCase.Marked();
            AnalysedCase.Run();
            // The header click opens the projections panel, the selective toggle and two frames
            // let the dropdown settle, and the listing shows which preset its label holds.
            string chosen = Play.Run("click Canvas/resultsView/projectionsPanel/header", "pick Canvas/resultsView/projectionsDropdown AP",
                "click Canvas/resultsView/projectionsProjectionTypeToggles/projectionsSelectiveToggle", "frames 2", "list Canvas/resultsView/projectionsDropdown");
            Assert.Contains("Canvas/resultsView/projectionsDropdown/Label/Text  text \"AP\"", chosen);

            // A new folder for each run, so the file check cannot find an image left by an earlier
            // run.
            string folder = Path.Combine(Path.GetTempPath(), "oblevan-projection-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Home moves the cursor to the start of the offered name "AP", so the typed folder and
            // slash go before it and the image is saved as folder/AP.png.
            Dialog.Answer("Save Image", "xdotool windowfocus $W key Home type '" + folder + "/'; xdotool key Return", "click Canvas/resultsView/saveProjectionImageButton");
            byte[] png = File.ReadAllBytes(Path.Combine(folder, "AP.png"));
            // Any PNG file starts with the signature bytes 0x89 'P' 'N' 'G'.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        }

        [Fact]
        public void WithTheOsteotomyLicenceTheOsteotomyTabGetsTheBones()
        {
            AnalysedCase.Marked(ProductName.Osteotomy);
            AnalysedCase.Run();

            // Opens the osteotomy tab before listing its mesh parent, where each analysed bone
            // should appear with its axis objects and click emitter.
            string listed = Play.Run("click Canvas/Tabs/osteotomyViewTab", "list Canvas/osteotomyView/meshParent");
            Assert.Contains("Canvas/osteotomyView/meshParent/tibia/Orthonormalized Objects/tibia_axis_0", listed);
            Assert.Contains("Canvas/osteotomyView/meshParent/talus/Orthonormalized Objects/Bone Click Emitter", listed);
        }

        /// <summary>The analyzer's installation lacks the product's analysis template: it ends with an error.</summary>
        [Fact]
        public void FailingAnalyzerShowsTheAnalysisFailedMessage()
        {
            AnalysedCase.Marked();
            // The template folder for the OrthoAnkle product, inside the solver's installation
            // under the player's data path.
            string templates = Path.Combine(UnityEngine.Application.dataPath, "Solver/templates/OrthoAnkle");
            // Moving the folder aside takes the template away from the analyzer, and the finally
            // block puts it back even if Run throws, so later tests in the collection still find
            // it.
            Directory.Move(templates, templates + ".away");
            try
            {
                AnalysedCase.Run();
            }
            finally
            {
                Directory.Move(templates + ".away", templates);
            }
            string listed = Play.Run("list Canvas");
            Assert.Contains("text \"THE ANALYSIS FAILED\"", listed);
            Assert.DoesNotContain(Table, listed);
        }
    }
}
