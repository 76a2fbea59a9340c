using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using Oblevan.UI;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>
    /// Loading a DICOM series in the ankle program: the 3D tab's load button opens the data browser, the folder
    /// dialog is below the tests (they hand the chosen folder to the browser), the rows are clicked and the series
    /// loaded, and the flow controller builds the patient mesh.
    /// </summary>
    [Collection("Player")]
    public class LoadTests
    {
        const string browser = "Canvas/MedicalDataBrowser/";

        /// <summary>
        /// A CT series of 8x8 pixels of 0.5 mm and slices 1 mm apart, in air: a block of bone (1000 HU) at columns 1-4,
        /// rows 1-3, slices 2-5, and beside it a block of spongy bone (500 HU) at rows 5-6.
        /// </summary>
        static string WriteSeries(int slices)
        {
            string folder = DicomSeries.NewFolder();
            for (int z = 0; z < slices; z++)
            {
                var dataset = new DicomDataset(DicomSeries.Slice(z, position: z).Where(item => item.Tag != DicomTag.PixelSpacing));
                dataset.Add(DicomTag.PixelSpacing, 0.5, 0.5).Add(DicomTag.ImageType, "ORIGINAL", "PRIMARY", "AXIAL");
                var pixels = Enumerable.Range(0, 64).Select(i => (short)(1024 + (z < 2 || z > 5 || i % 8 < 1 || i % 8 > 4 ? -1000
                    : i / 8 >= 1 && i / 8 <= 3 ? 1000 : i / 8 >= 5 && i / 8 <= 6 ? 500 : -1000))).ToArray();
                var bytes = new byte[128];
                Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
                DicomPixelData.Create(dataset, true).AddFrame(new MemoryByteBuffer(bytes));
                DicomSeries.Write(folder, dataset, $"IM{z:D4}");
            }
            return folder;
        }

        static FlowController Flow => UnityEngine.Object.FindObjectOfType<FlowController>();

        static Mesh PatientMesh => ((MeshManager)typeof(FlowController).GetField("meshManager", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(Flow)).GetMesh("Patient Mesh");

        /// <summary>Opens the browser from the 3D tab and hands it the folder that the dialog would return; returns what the console lists.</summary>
        static string Browse(string folder)
        {
            Play.Run("click Canvas/Tabs/mainViewTab", "click Canvas/mainView/loadDicomButton");
            MedicalDataBrowser dataBrowser = UnityEngine.Object.FindObjectOfType<MedicalDataBrowser>();
            typeof(MedicalDataBrowser).GetMethod("DicomFolderSelected", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dataBrowser, new object[] { folder });
            string listed = string.Empty;
            for (int i = 0; i < 100 && !listed.Contains("seriesEntryTable/Row ") && !listed.Contains("displayText"); i++)
            {
                System.Threading.Thread.Sleep(20);
                listed = Play.Run("frames 1", "list " + browser.TrimEnd('/'), "list Canvas/Notifications");
            }
            return listed;
        }

        /// <summary>Clicks the series row and the load button; returns the patient mesh once it is shown.</summary>
        static Mesh Load(string folder)
        {
            Browse(folder);
            Play.Run("click " + browser + "seriesEntryTable/Row", "click " + browser + "loadButton");
            return WaitForMesh(null);
        }

        static Mesh WaitForMesh(Mesh previous)
        {
            for (int i = 0; i < 500 && (PatientMesh == null || PatientMesh == previous || StatusDisplay.GetStatus() != string.Empty); i++)
            {
                System.Threading.Thread.Sleep(20);
                Play.Run("frames 1");
            }
            return PatientMesh;
        }

        /// <summary>
        /// The mesh encloses the centres of the voxels above its threshold, at rows 1 to lastRow, within half a voxel; the
        /// image's x runs along the rows, y along the columns.
        /// </summary>
        static void AssertEncloses(Mesh mesh, int lastRow)
        {
            Assert.True(mesh.triangles.Length > 0);
            Vector3 min = new Vector3(0.5f, 0.5f, 2f), max = new Vector3(lastRow * 0.5f, 2f, 5f), halfVoxel = new Vector3(0.25f, 0.25f, 0.5f);
            Assert.True(Vector3.Max(mesh.bounds.min, min) == min && Vector3.Min(mesh.bounds.min, min - halfVoxel) == min - halfVoxel
                && Vector3.Min(mesh.bounds.max, max) == max && Vector3.Max(mesh.bounds.max, max + halfVoxel) == max + halfVoxel, mesh.bounds.ToString());
        }

        /// <summary>The ankle program; returns the length of the log so far.</summary>
        static long Open()
        {
            Try.Try.Open(ProgramScene.Ankle, Launcher.CustomerProduct(), new[] { ProductName.OrthoAnkle });
            return new FileInfo(Play.LogFile).Length;
        }

        [Fact]
        public void UncompressedSeriesChosenInTheBrowserFromReadOnlyMediaBecomesThePatientMesh()
        {
            long start = Open();
            Mesh mesh = null;
            DicomSeries.ReadOnly(WriteSeries(8), folder => mesh = Load(folder));

            AssertEncloses(mesh, 6);
            string log = Play.Log(start);
            Assert.Contains("Loading DICOM images\n", log);
            Assert.Contains("Generating 3D model\n", log);
            Assert.DoesNotContain("Exception", log);
        }

        [Fact]
        public void CompressedSeriesGoesThroughTheDecoderToTheSameMesh()
        {
            string folder = WriteSeries(8), compressed = DicomSeries.NewFolder();
            foreach (string file in Directory.GetFiles(folder))
                DicomSeries.Run("dcmcjpeg", $"\"{file}\" \"{Path.Combine(compressed, Path.GetFileName(file))}\"");
            Open();
            Vector3[] uncompressed = Load(folder).vertices;

            long start = Open();
            Browse(compressed);
            // A cancelled folder dialog leaves the browsed folder to load.
            Dialog.Answer("Browse For Folder", "xdotool windowfocus $W key Escape", "click " + browser + "browseButton");
            Play.Run("click " + browser + "seriesEntryTable/Row", "click " + browser + "loadButton");
            Mesh mesh = WaitForMesh(null);
            string log = Play.Log(start);
            Assert.Contains("Decompressing DICOM images\n", log);
            Assert.Contains("Decoding and loading DICOM images took", log);
            Assert.Equal(uncompressed, mesh.vertices);
        }

        [Fact]
        public void FolderWithoutDicomAndSingleSliceShowTheBrowsersMessages()
        {
            string folder = DicomSeries.NewFolder();
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no images here");
            long start = Open();
            Assert.Contains("displayText  text \"NO PATIENTS WERE FOUND\"", Browse(folder));

            Open();
            Browse(WriteSeries(1));
            string listed = Play.Run("click " + browser + "seriesEntryTable/Row", "click " + browser + "loadButton", "list Canvas");
            Assert.Contains("displayText  text \"THE DICOM IMAGES ARE NOT SUITABLE FOR ANALYSIS\"", listed);
            Assert.Contains("displayText  text \"THE SERIES HOLDS A SINGLE SLICE AND CANNOT BE ANALYSED\"", listed);
            Assert.Contains(browser + "loadButton  button", listed);
            Assert.DoesNotContain("Exception", Play.Log(start));
        }

        [Fact]
        public void RecreatingTheMeshAtAHigherThresholdMakesItSmaller()
        {
            Open();
            Mesh first = Load(WriteSeries(8));
            // The spongy bone lies below 700 HU.
            Play.Run("type Canvas/mainView/boneThresholdSlider 700", "click Canvas/mainView/recreateMeshButton");
            Mesh mesh = WaitForMesh(first);

            AssertEncloses(mesh, 3);
            Assert.True(mesh.triangles.Length < first.triangles.Length);
        }
    }
}
