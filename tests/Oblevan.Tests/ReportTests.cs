using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Dicom;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// The report, PACS, DICOM receiver and STL jobs of an analysed case, through the program; the folder dialog is
    /// driven as in ProgramTests (the home folder), the DICOM peer is Debian's dcmtk.
    /// </summary>
    [Collection("Player")]
    public class ReportTests
    {
        /// <summary>dcmtk's connection, association and message timeouts, so that a hanging peer fails the test.</summary>
        const string Timeouts = "-to 30 -ta 30 -td 30";

        static string Home => Environment.GetEnvironmentVariable("HOME");
        static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OblevanAnalytics", "Bonelogic", "settings.ini");

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitForListener(int port)
        {
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(100))
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (clock.ElapsedMilliseconds < 30000) { }
        }

        /// <summary>Types the networking settings into the Settings tab of a freshly set up program; they count from the next start.</summary>
        static void Configure(params string[] fields)
        {
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            Play.Run(fields.Select(field => "type Canvas/settingsView/" + field).Prepend("click Canvas/Tabs/settingsViewTab").ToArray());
        }

        /// <summary>Runs frames until the console's listing under the path holds the text; returns the listing.</summary>
        static string WaitFor(string path, string text)
        {
            string listed = string.Empty;
            for (int i = 0; i < 500 && !listed.Contains(text); i++)
            {
                Thread.Sleep(20);
                listed = Play.Run("frames 1", "list " + path);
            }
            return listed;
        }

        [Fact]
        public void SavedReportHoldsThePdfTheStlModelsAndTheManifest()
        {
            AnalysedCase.Marked(true, false);
            AnalysedCase.Run();
            ProgramTests.PickHomeFolder("click Canvas/ExitPanel/saveReportButton");
            Assert.Contains("title  text \"Analysis saved successfully\"", WaitFor("Canvas/Popups/ExitPopup", "saved"));

            string report = Directory.GetDirectories(Home, "Report *").OrderBy(d => d).Last();
            string text = DicomSeries.Run("pdftotext", $"-layout \"{report}/Report_DoeJane_A1.pdf\" -").output;
            Assert.Contains("CASE REPORT", text);
            Assert.Contains("Patient Name: Doe^Jane", text);
            // The analyses table's row, and the caption of the measurement's image; besides the logo on each page,
            // one image per measurement.
            Assert.Matches(@"Tibia length +21\.70 mm", text);
            Assert.Matches(@"Tibia length 21\.70 mm", text);
            Assert.Equal(4, Regex.Matches(DicomSeries.Run("pdfimages", $"-list \"{report}/Report_DoeJane_A1.pdf\"").output, @" image +1032 ").Count);
            // The cover's title is white on the navy bar: its row, 3.4cm to 5.1cm from the top (67 to 100 pixels at 50 dpi),
            // holds light pixels in its middle half (a gray map: "P5\n<width> <height>\n255\n", then a byte a pixel).
            DicomSeries.Run("pdftoppm", $"-gray -r 50 -f 1 -l 1 -singlefile \"{report}/Report_DoeJane_A1.pdf\" \"{report}/cover\"");
            byte[] cover = File.ReadAllBytes(Path.Combine(report, "cover.pgm"));
            string[] head = System.Text.Encoding.ASCII.GetString(cover, 0, 20).Split('\n');
            int width = int.Parse(head[1].Split(' ')[0]), start = head[0].Length + head[1].Length + head[2].Length + 3;
            Assert.True(Enumerable.Range(67, 33).Sum(y => Enumerable.Range(width / 4, width / 2).Count(x => cover[start + y * width + x] > 200)) > 100);

            JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(report, "manifest.json")));
            Assert.Equal("Report_DoeJane_A1.pdf", (string)manifest["reportFilePath"]);
            Assert.All(manifest["imagePaths"].SelectMany(paths => paths).Select(path => (string)path), path => Assert.True(File.Exists(path), path));

            Mesh tibia = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Select(filter => filter.sharedMesh).First(mesh => mesh != null && mesh.name == "tibia");
            Mesh read = STLStream.Read(Path.Combine(report, "meshModels", "tibia.stl"));
            Assert.Equal(tibia.triangles.Length, read.triangles.Length);
            Assert.Equal(tibia.bounds.ToString(), read.bounds.ToString());
        }

        [Fact]
        public void ReportSentToPacsReachesStorescpAsEncapsulatedPdfAndFailsWithTheReceiverDown()
        {
            int port = FreePort();
            string received = DicomSeries.NewFolder();
            Configure("outIPInputField 127.0.0.1", $"outPortInputField {port}", "outLocalAEInputField OBLEVAN", "outRemoteAEInputField PACS");
            try
            {
                AnalysedCase.Marked(false, true);
                AnalysedCase.Run();
                var storescp = Process.Start(new ProcessStartInfo("storescp", $"-od {received} -aet PACS {port}") { UseShellExecute = false });
                try
                {
                    WaitForListener(port);
                    Play.Run("click Canvas/ExitPanel/saveReportButton", "frames 2", "click Canvas/Popups/ExportPopup/pacsButton");
                    Assert.Contains("THE REPORT WAS SENT TO PACS", WaitFor("Canvas/Notifications", "PACS"));
                }
                finally
                {
                    storescp.Kill();
                    storescp.WaitForExit();
                }

                // The Encapsulated PDF of the report, in the loaded series' study.
                DicomDataset stored = DicomFile.Open(Directory.GetFiles(received).Single()).Dataset;
                Assert.Equal(DicomUID.EncapsulatedPDFStorage.UID, stored.Get<string>(DicomTag.SOPClassUID));
                Assert.Equal(new[] { "1.2.3", "N/A", "P1" }, new[] { DicomTag.StudyInstanceUID, DicomTag.StudyID, DicomTag.PatientID }.Select(t => stored.Get<string>(t)));
                string pdf = Directory.GetFiles(PathUtility.GetLocalWorkingDirectory(), "Report_DoeJane_*.pdf").Single();
                // DICOM pads a value of odd length with a zero byte.
                byte[] document = File.ReadAllBytes(pdf);
                Assert.Equal(document.Concat(new byte[document.Length % 2]), stored.Get<byte[]>(DicomTag.EncapsulatedDocument));
                Assert.Matches(@"Tibia length +\d+\.\d\d mm", DicomSeries.Run("pdftotext", $"-layout \"{pdf}\" -").output);

                Play.Run("click Canvas/ExitPanel/saveReportButton", "frames 2", "click Canvas/Popups/ExportPopup/pacsButton");
                Assert.Contains("THE REPORT COULD NOT BE SENT TO PACS", WaitFor("Canvas/Notifications", "COULD NOT"));
            }
            finally
            {
                File.Delete(SettingsFile);
            }
        }

        [Fact]
        public void ReceiverStartedWithTheProgramOpensTheBrowserOnAReceivedSeriesRejectsOtherAEsAndReportsAnUnsavedImage()
        {
            int port = FreePort();
            Configure("inPortInputField " + port, "inLocalAEInputField OBLEVAN");
            Play.Run("click Canvas/settingsView/runDicomServerOnStartup");
            string storage = Path.Combine(PathUtility.GetLocalWorkingDirectoryRoot(), "RECEIVED_DICOM");
            if (Directory.Exists(storage)) Directory.Delete(storage, true);
            try
            {
                // The program starts from the launcher. A program's process opens one program scene: the receiver's stop
                // flag, which the earlier program scenes of this test process set as they closed, is as a process starts it.
                Try.Try.Open(Launcher.SceneName, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
                typeof(DicomServer).GetField("stop", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Play.Run("click " + Play.Button("footAndAnkle"), "frames 2");
                WaitForListener(port);
                // A series with an image that can't be saved is reported as failed.
                Directory.CreateDirectory(Path.Combine(storage, "1.2.3.1.2.dcm"));
                DicomSeries.Run("storescu", $"{Timeouts} -aec OBLEVAN +sd 127.0.0.1 {port} {DicomSeries.WriteSeries(3)}");
                Assert.True(Case.Notified("RECEIVING DICOM IMAGES FAILED"));
                Directory.Delete(storage, true);

                var (exitCode, output) = DicomSeries.Run("storescu", $"{Timeouts} -aec OBLEVAN +sd 127.0.0.1 {port} {DicomSeries.WriteSeries(3)}");
                Assert.True(exitCode == 0, output);

                string listed = WaitFor("Canvas/MedicalDataBrowser", "seriesEntryTable/Row");
                Assert.Contains("patientEntryTable/Row/Cell/Text  text \"Doe^Jane\"", listed);
                Assert.Contains("seriesEntryTable/Row/Cell/Text  text \"CT\"", listed);
                Assert.Equal(new[] { "1.2.3.1.1.dcm", "1.2.3.1.2.dcm", "1.2.3.1.3.dcm" }, Directory.GetFiles(storage).Select(Path.GetFileName).OrderBy(n => n));
                // The called AE title is compared exactly.
                Assert.Contains("Called AE Title Not Recognized", DicomSeries.Run("echoscu", $"{Timeouts} -aec oblevan 127.0.0.1 {port}").output);
                Assert.Equal(0, DicomSeries.Run("echoscu", $"{Timeouts} -aec OBLEVAN 127.0.0.1 {port}").exitCode);
            }
            finally
            {
                File.Delete(SettingsFile);
            }
        }

        /// <summary>The program, in its own process as a user starts it, runs on when its receiver's port is taken.</summary>
        [Fact]
        public void ReceiverThatCannotListenLeavesTheProgramRunning()
        {
            int port = FreePort();
            Configure("inPortInputField " + port);
            Play.Run("click Canvas/settingsView/runDicomServerOnStartup");
            // Another program listens on the receiver's port.
            var holder = Process.Start(new ProcessStartInfo("storescp", $"-od {DicomSeries.NewFolder()} {port}") { UseShellExecute = false });
            try
            {
                WaitForListener(port);
                string output = Case.Program("AnkleProgram OrthoAnkle", "Started DICOM Server on port: " + port, "frames 30", "click Canvas/Tabs/helpViewTab", "list Canvas/helpView", "quit");
                Assert.Contains("helpView/saveLogsButton", output);
            }
            finally
            {
                holder.Kill();
                holder.WaitForExit();
                File.Delete(SettingsFile);
            }
        }

        /// <summary>
        /// The STL button waits for the corrected models: the correction tab's update builds them (none edited here).
        /// The notification's "open folder" runs explorer.exe, which Mono does not find here (logged).
        /// </summary>
        [Fact]
        public void SegmentedStlModelsAreSavedToTheChosenFolder()
        {
            AnalysedCase.Marked(ProductName.Osteotomy);
            AnalysedCase.Run();
            foreach (string file in Directory.GetFiles(Home, "*.stl")) File.Delete(file);
            Play.Run("click Canvas/Tabs/manualCorrectionViewTab", "click Canvas/manualCorrectionView/updateMeshesButton", "frames 2");
            ProgramTests.PickHomeFolder("click Canvas/manualCorrectionView/saveStlsButton");

            Assert.Equal(new[] { "talus.stl", "tibia.stl" }, Directory.GetFiles(Home, "*.stl").Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(STLStream.Read(Path.Combine(Home, "tibia.stl")).triangles.Length > 0);
            Assert.Contains("THE 3D MODELS WERE SAVED", WaitFor("Canvas/Notifications", "SAVED"));
        }

        [Fact]
        public void StlIsReadBackMirroredAcrossXEqualsYAndATruncatedFileIsRefused()
        {
            string path = Path.Combine(DicomSeries.NewFolder(), "triangle.stl");
            STLStream.Write(new Mesh { vertices = new[] { new Vector3(1, 2, 3), new Vector3(4, 5, 6), new Vector3(7, 9, 8) }, triangles = new[] { 0, 1, 2 } }, path);

            Mesh read = STLStream.Read(path);
            Assert.Equal(new[] { new Vector3(5, 4, 6), new Vector3(2, 1, 3), new Vector3(9, 7, 8) }, read.triangles.Select(t => read.vertices[t]));
            File.WriteAllBytes(path, File.ReadAllBytes(path).Take(100).ToArray());
            Assert.Throws<InvalidDataException>(() => STLStream.Read(path));
        }
    }
}
