/*
 * Saves ankle cases and opens them again through the program's own buttons and file dialogs, and
 * also runs the program from the command line as a separate process. The Case helpers hold the
 * shared steps: WithFileDialog answers a dialog while console commands click the button that opens
 * it, Notified frames until a banner appears, SaveAndOpen saves and then reopens the case in a new
 * ankle program, and Program drives a separate process through its standard input. The tests read
 * private fields by reflection before saving and compare them with the same fields after opening.
 * The command-line test writes a DICOM series by hand and checks the report, meshes and log that a
 * run leaves behind.
 */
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
            => Dialog.Answer(title, $"xdotool windowfocus --sync $W; xdotool type --delay 20 '{path}'; xdotool key Return", commands);

        /// <summary>Runs frames until the notification area shows the text (upper case, as the banner writes it).</summary>
        public static bool Notified(string text)
        {
            // Tries at most 300 single frames. The text is matched inside the quotes of the
            // listing's text field, so a banner that only contains the text as part of a longer
            // message does not count.
            for (int i = 0; i < 300; i++)
                if (Play.Run("frames 1", "list Canvas/Notifications").Contains($"text \"{text}\"")) return true;
            return false;
        }

        /// <summary>
        /// Saves the analysed case to the path through the exit panel, then opens it in a new ankle program (local
        /// build, Osteotomy licence) through the 3D tab; returns the new program's flow controller once the case is in.
        /// </summary>
        public static FlowController SaveAndOpen(string path)
        {
            // The dialog gets the path without an extension and the program adds ".ankle", which
            // is why the load step below appends it.
            WithFileDialog("Save Case", path, "click Canvas/ExitPanel/saveCaseButton");
            Assert.True(Notified("THE CASE WAS SAVED"));
            ProductInformation product = Launcher.CustomerProduct();
            product.cloudBuild = false;
            // Opens a new ankle program in the local build with the Osteotomy licence, and two
            // frames let it start before its load button is clicked.
            Try.Try.Open(ProgramScene.Ankle, product, new[] { ProductName.OrthoAnkle, ProductName.Osteotomy });
            Play.Run("frames 2");
            WithFileDialog("Load case", path + ".ankle", "click Canvas/mainView/loadCaseButton");
            // The flow controller is looked up again because the program opened above has its own.
            FlowController flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            // Frames at most 300 times until the analysed image is set, which shows the case is
            // loaded. If it never gets set, the controller is still returned and the caller's
            // assertions report the failure.
            for (int i = 0; i < 300 && Field<MedicalImage<short>>(flow, "analyzedImage") == null; i++) Play.Run();
            return flow;
        }

        /// <summary>
        /// Reads a private instance field by its exact name; a wrong name makes GetField return
        /// null, so the call throws.
        /// </summary>
        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// A unique temporary path without an extension, used as a case file name and as a
        /// process's persistent path.
        /// </summary>
        public static string NewPath() => Path.Combine(Path.GetTempPath(), "case-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs the try program (in its own process: the program quits) with the arguments; the console commands
        /// go to it once the awaited text is in its output (null: until it exits), asking "frames 5" and "list Canvas/Tabs" meanwhile. Returns the output.
        /// </summary>
        public static string Program(string arguments, string awaited, params string[] commands)
        {
            // Runs the try program under mono from the test assembly's folder, with standard input
            // and output redirected so commands can be written to it and its output collected.
            var start = new ProcessStartInfo("mono", "Oblevan.Try.exe " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            // Each process gets a new persistent path, so runs do not share stored state.
            start.EnvironmentVariables["OBLEVAN_PERSISTENT_PATH"] = NewPath();
            var output = new System.Text.StringBuilder();
            using (Process program = Process.Start(start))
            {
                // Output lines arrive on another thread, so every use of the builder takes the
                // lock; at the end of the stream Data is null, which appends an empty line.
                program.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                program.BeginOutputReadLine();
                // When awaited is null this is never true, so the loop below runs until the
                // process exits or the rounds run out.
                Func<bool> seen = () => { lock (output) return awaited != null && output.ToString().Contains(awaited); };
                try
                {
                    // At most 600 rounds of 100 ms, about a minute; each round sends two console
                    // commands, so the program keeps framing and lists its tabs, whose paths are
                    // what callers await.
                    for (int i = 0; i < 600 && !program.HasExited && !seen(); i++)
                    {
                        program.StandardInput.WriteLine("frames 5\nlist Canvas/Tabs");
                        System.Threading.Thread.Sleep(100);
                    }
                    // The commands are sent only after the awaited text has appeared or the
                    // process has exited; writing to a process that has already quit throws
                    // IOException, which is caught below.
                    foreach (string command in commands) program.StandardInput.WriteLine(command);
                }
                catch (IOException) { } // the program has quit
                // Gives the program a minute to quit on its own and kills it otherwise; the second
                // wait has no timeout and also waits until the redirected output has been fully
                // read, so the returned text is complete.
                if (!program.WaitForExit(60000)) program.Kill();
                program.WaitForExit();
                // The exit code comes last, so callers can check it with EndsWith.
                lock (output) return output.ToString() + "exit code " + program.ExitCode;
            }
        }
    }

    [Collection("Player")]
    public class CaseTests
    {
        [Fact]
        public void AnUnanalysedCaseOpensWithItsImageAndSeeds()
        {
            // A case marked by two clicks but not analysed; its seed coordinates and image voxels
            // are kept so they can be compared after reopening.
            var marking = new Marking();
            Play.Run(marking.Click(1), marking.Click(-1));
            float[] seeds = marking.segmentation.GetSeedCoords();
            FlowController flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            short[] voxels = Case.Field<MedicalImage<short>>(flow, "currentImage").data;
            string path = Case.NewPath();
            Case.WithFileDialog("Save Case", path, "click Canvas/ExitPanel/saveCaseButton");
            Assert.True(Case.Notified("THE CASE WAS SAVED"));
            // The saved file has the .ankle extension that the program added to the typed path.
            Assert.True(File.Exists(path + ".ankle"));

            // Reopens the case in a new ankle program with only the OrthoAnkle licence and the
            // default product settings.
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("frames 2");
            Case.WithFileDialog("Load case", path + ".ankle", "click Canvas/mainView/loadCaseButton");
            flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            MeshSegmentation segmentation = UnityEngine.Object.FindObjectOfType<Main3DView>().GetPatientSegmentation();
            // The case loads over several frames, so this frames at most 300 times until both the
            // image and at least one seed are back.
            for (int i = 0; i < 300 && (Case.Field<MedicalImage<short>>(flow, "currentImage") == null || segmentation.GetSeedCoords().Length == 0); i++) Play.Run();
            Assert.Equal(seeds, segmentation.GetSeedCoords());
            Assert.Equal(voxels, Case.Field<MedicalImage<short>>(flow, "currentImage").data);
        }

        /// <summary>
        /// Keeps only the lines under the result tables, so the comparison ignores the rest of the
        /// results tab.
        /// </summary>
        static string ResultTables(string listed) => string.Join("\n", listed.Split('\n').Where(line => line.StartsWith("Canvas/resultsView/resultTablesParent/")));

        /// <summary>
        /// Writes each analysed mesh as its name followed by all its vertices, so any change in a
        /// bone's shape, name or order shows up as a different string.
        /// </summary>
        static string Bones(FlowController flow) => string.Join("\n", Case.Field<MeshManager>(flow, "analyzedMeshesManager").GetAllMeshes().Select(mesh => mesh.name + string.Join(" ", mesh.vertices)));

        /// <summary>
        /// An analysed case with the Osteotomy licence (the talus's wedge and saw depth set, as the osteotomy tab's
        /// handles set them) saved and opened again through the file dialogs, then opened from the command line.
        /// </summary>
        [Fact]
        public void AnAnalysedCaseOpensWithItsMeasurementsBonesLabelMapAndOsteotomies()
        {
            AnalysedCase.Marked(ProductName.Osteotomy);
            AnalysedCase.Run();
            FlowController flow = UnityEngine.Object.FindObjectOfType<FlowController>();
            OsteotomyView osteotomy = Case.Field<OsteotomyView>(flow, "osteotomyView");
            // The state at index 1 gets a wedge angle of 5 and a saw depth of 3, set on the fields
            // directly rather than by dragging.
            OsteotomyState talus = Case.Field<OsteotomyState[]>(osteotomy, "osteotomyStates")[1];
            talus.wedgeAngle = 5;
            talus.virtualSawDepth = 3;
            // Captured before saving: the result tables, the bones' vertices, the osteotomy data
            // as JSON and the manual correction label map.
            string tables = ResultTables(Play.Run("click Canvas/Tabs/resultsViewTab", "frames 2", "list Canvas/resultsView"));
            string bones = Bones(flow), osteotomies = Newtonsoft.Json.JsonConvert.SerializeObject(osteotomy.GetOsteotomyData());
            short[] labels = Case.Field<ManualCorrectionView>(flow, "manualCorrectionView").annotationLabelMap.DataShort;
            string path = Case.NewPath();
            // flow now refers to the reopened program's controller, so the assertions below read
            // the opened case.
            flow = Case.SaveAndOpen(path);
            Assert.Equal(tables, ResultTables(Play.Run("click Canvas/Tabs/resultsViewTab", "frames 2", "list Canvas/resultsView")));
            Assert.Equal(bones, Bones(flow));
            Assert.Equal(labels, Case.Field<ManualCorrectionView>(flow, "manualCorrectionView").annotationLabelMap.DataShort);
            Assert.Equal(osteotomies, Newtonsoft.Json.JsonConvert.SerializeObject(Case.Field<OsteotomyView>(flow, "osteotomyView").GetOsteotomyData()));
            // The saw depth is also checked on its own, so the value 3 set above must survive the
            // round trip, not just match whatever the JSON held.
            Assert.Equal(3, Case.Field<OsteotomyState[]>(Case.Field<OsteotomyView>(flow, "osteotomyView"), "osteotomyStates")[1].virtualSawDepth);

            // Opens the same saved file from the command line in a separate process; once the
            // listing shows the results tab, the commands list the results view and quit.
            string listed = Case.Program($"AnkleProgram OrthoAnkle Osteotomy --local {path}.ankle", "Canvas/Tabs/resultsViewTab",
                "click Canvas/Tabs/resultsViewTab", "frames 2", "list Canvas/resultsView", "quit");
            // The tables from the separate process must equal those shown in the program where the
            // case was analysed.
            Assert.Equal(tables, ResultTables(listed));
        }

        [Fact]
        public void CaseDataWrittenForAnImageIsReadBackByTheTemplate()
        {
            // PathUtility is added as a scene component before its static working-directory calls
            // are used.
            new GameObject("PathUtility").AddComponent<PathUtility>();
            PathUtility.CreateWorkingDirectory(Guid.NewGuid().ToString("N"));
            // A one-voxel image with the case's identifying fields set; its uncompressed size of
            // 123 must come back as a long.
            var image = new MedicalImage<short>(new short[1], Vector3Int.one, Vector3.one, Matrix4x4.identity, "A1", "Doe^Jane", "P1", "ANKLE", "R", "1", false, null) { uncompressedImageSize = 123 };
            var messages = new System.Collections.Generic.List<ParsedLogEntry> { new ParsedLogEntry { MessageType = MessageType.Warning, VerbosityLevel = VerbosityLevel.Level2, Message = "WARNING: x" } };
            var osteotomies = new[] { new OsteotomyData { name = "tibia", modelType = ModelType.Corrected, virtualSawDepth = 3, virtualSawPosition = new float[] { 1, 2, 3 } } };
            // Writes caseData.json into the local working directory with the messages, analysed
            // laterality 2, the osteotomies and the edited indexes 4 and 5.
            image.CreateCaseData(messages, 2, osteotomies, new[] { 4, 5 });

            CaseDataJsonTemplate.Data data = CaseDataJsonTemplate.Deserialize(File.ReadAllText(Path.Combine(PathUtility.GetLocalWorkingDirectory(), "caseData.json")));
            Assert.Equal(("Doe^Jane", "A1", "ANKLE", "R", 2, 123L), (data.patientName, data.accessionNumber, data.bodyPart, data.laterality, data.analyzedLaterality, data.uncompressedImageSize));
            Assert.Equal(messages, data.analysisMessages);
            // The osteotomies are compared in their JSON form, so every field has to match, not
            // object identity.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(osteotomies), Newtonsoft.Json.JsonConvert.SerializeObject(data.osteotomyStates));
            Assert.Equal(new[] { 4, 5 }, data.editedIndexes);
        }

        [Fact]
        public void AFileThatIsNotACaseIsReportedCorrupted()
        {
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run("frames 2");
            string path = Case.NewPath() + ".ankle";
            // Plain text with the .ankle extension, so the loader accepts the file from the dialog
            // but cannot read it as a case.
            File.WriteAllText(path, "not a case");
            Case.WithFileDialog("Load case", path, "click Canvas/mainView/loadCaseButton");
            Assert.True(Case.Notified("THE CASE FILE COULD NOT BE OPENED; IT MAY BE DAMAGED"));
        }
    }
}
namespace Oblevan.Tests
{
    /// <summary>
    /// Runs the internal build from the command line on a DICOM series, then checks the exit code,
    /// the log, and the report, meshes and solver log it writes.
    /// </summary>
    [Collection("Player")]
    public class CommandLineTests
    {
        /// <summary>
        /// The internal build (with the analyzer on this computer) runs on a DICOM series of a tibia (x, y 8..13,
        /// z 14..35) above a talus (x 4..17, y 6..13, z 4..9), 24 x 24 pixels of 0.5 mm, 40 slices 1 mm apart,
        /// seeded by a file (region, y, x, z in mm: the top of the tibia, the bottom of the talus).
        /// </summary>
        [Fact]
        public void TheCommandLineRunOnADicomSeriesLeavesTheReportAndResultsAndExits()
        {
            // The series folder, the output folder and the seed file are new paths; the seed file
            // sits beside the series folder.
            string dicom = DicomSeries.NewFolder(), output = DicomSeries.NewFolder(), seeds = dicom + ".seeds";
            for (int z = 0; z < 40; z++)
            {
                var dataset = new Dicom.DicomDataset();
                dataset.Add(Dicom.DicomTag.SOPClassUID, DicomSeries.CT);
                dataset.Add(Dicom.DicomTag.SOPInstanceUID, $"1.2.3.1.{z + 1}");
                dataset.Add(Dicom.DicomTag.PatientID, "P1");
                dataset.Add(Dicom.DicomTag.PatientName, "Doe^Jane");
                dataset.Add(Dicom.DicomTag.StudyInstanceUID, "1.2.3");
                dataset.Add(Dicom.DicomTag.SeriesInstanceUID, "1.2.3.1");
                dataset.Add(Dicom.DicomTag.Modality, "CT");
                // Instance numbers 1..40 and positions z = 0..39 mm put the slices in order, 1 mm
                // apart.
                dataset.Add(Dicom.DicomTag.InstanceNumber, z + 1);
                dataset.Add(Dicom.DicomTag.ImagePositionPatient, 0.0, 0.0, (double)z);
                dataset.Add(Dicom.DicomTag.ImageOrientationPatient, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0);
                dataset.Add(Dicom.DicomTag.PixelSpacing, 0.5, 0.5);
                dataset.Add(Dicom.DicomTag.SliceThickness, 1.0);
                // With intercept -1024 and slope 1, a stored 2024 reads as 1000 HU for bone and a
                // stored 24 reads as -1000 HU for background.
                dataset.Add(Dicom.DicomTag.RescaleIntercept, -1024.0);
                dataset.Add(Dicom.DicomTag.RescaleSlope, 1.0);
                dataset.Add(Dicom.DicomTag.Rows, (ushort)24);
                dataset.Add(Dicom.DicomTag.Columns, (ushort)24);
                dataset.Add(Dicom.DicomTag.BitsAllocated, (ushort)16);
                dataset.Add(Dicom.DicomTag.PhotometricInterpretation, "MONOCHROME2");
                var pixelData = Dicom.Imaging.DicomPixelData.Create(dataset, true);
                pixelData.BitsStored = 16;
                pixelData.HighBit = 15;
                pixelData.SamplesPerPixel = 1;
                pixelData.PixelRepresentation = Dicom.Imaging.PixelRepresentation.Signed;
                // For pixel i of a 24 x 24 slice, i % 24 is its column and i / 24 its row.
                short[] pixels = Enumerable.Range(0, 576).Select(i => (short)(
                    (i % 24 >= 8 && i % 24 <= 13 && i / 24 >= 8 && i / 24 <= 13 && z >= 14 && z <= 35) ||
                    (i % 24 >= 4 && i % 24 <= 17 && i / 24 >= 6 && i / 24 <= 13 && z >= 4 && z <= 9) ? 2024 : 24)).ToArray();
                var bytes = new byte[pixels.Length * 2];
                // Copies the shorts as raw bytes in the machine's byte order, two bytes per pixel,
                // into a single frame.
                Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
                pixelData.AddFrame(new Dicom.IO.Buffer.MemoryByteBuffer(bytes));
                new Dicom.DicomFile(dataset).Save(Path.Combine(dicom, $"slice{z}.dcm"));
            }
            // Each line gives a region and then y, x, z in mm. With 0.5 mm pixels, 5.25 mm is
            // pixel 10.5 and 4.75 mm is pixel 9.5, so the first seed lies in the tibia's slice 35
            // and the second in the talus's slice 4.
            File.WriteAllText(seeds, "1 5.25 5.25 35\n3 4.75 5.25 4\n");

            // With awaited null, no commands are sent, so the run has to finish and exit on its
            // own.
            string log = Case.Program($"AnkleProgram OrthoAnkle --internal --local +in {dicom} +out {output} +seeds {seeds}", null);
            Assert.EndsWith("exit code 0", log);
            Assert.Contains("INFO: Bones: tibia, talus", log);
            // Exactly one report folder is expected; Single throws if there are none or several.
            string report = Directory.GetDirectories(output, "Report *").Single();
            Assert.True(File.Exists(Path.Combine(report, "Report_DoeJane_NA.pdf")));
            // The file names are sorted, so the order on disk does not matter.
            Assert.Equal(new[] { "talus.stl", "tibia.stl" }, Directory.GetFiles(Path.Combine(report, "meshModels")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(File.Exists(Path.Combine(output, "resultMeshes", "resultMeshes.dmesh")));
            Assert.Contains("4 measurements of 2 bones written", File.ReadAllText(Path.Combine(output, "solver_log.txt")));
        }
    }
}
