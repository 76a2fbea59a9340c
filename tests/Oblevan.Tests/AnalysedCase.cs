using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Oblevan.UI;
using UnityEngine;

namespace Oblevan.Tests
{
    /// <summary>
    /// A case analysed through the program as a user runs it: the ankle program of the local build (analyzer on
    /// this computer), a tibia standing on a talus loaded through the flow controller's own path, both marked by
    /// clicks, then the analyzer run from its button with the laterality confirmed. Use:
    /// <c>AnalysedCase.Marked(); AnalysedCase.Run();</c> (licences beside OrthoAnkle: <c>AnalysedCase.Marked(ProductName.Osteotomy)</c>).
    /// </summary>
    static class AnalysedCase
    {
        public const string RunButton = "click Canvas/mainView/runSolverButton", Confirm = "click Canvas/Popups/LateralityPopup/confirmButton";

        /// <summary>The ankle program with the licences and a marked two-bone model in the 3D tab.</summary>
        public static Marking Marked(params ProductName[] licences) => Marked(false, false, licences);

        /// <summary>The same in the internal build or not.</summary>
        public static Marking Marked(bool internalBuild, params ProductName[] licences) => Marked(internalBuild, false, licences);

        /// <summary>
        /// The same in the internal build, or (fromDicom) with the image written as a CT series and read back by
        /// MedicalDataReader as AutomaticPatientLoader reads it: the image carries its DICOM dataset.
        /// </summary>
        public static Marking Marked(bool internalBuild, bool fromDicom, params ProductName[] licences) => Marked(internalBuild, fromDicom, 14, licences);

        /// <summary>
        /// The same with the tibia from the slice tibiaFrom up (from 10 it stands right on the talus: one surface, whose
        /// tibia is open where it meets the talus).
        /// </summary>
        public static Marking Marked(bool internalBuild, bool fromDicom, int tibiaFrom, params ProductName[] licences)
        {
            ProductInformation product = Launcher.CustomerProduct();
            product.cloudBuild = false;
            product.internalBuild = internalBuild;
            // In a 24 x 24 x 40 image, a tibia (voxels x 8..13, y 7..16, z 14..35: longest along z, then y) stands on
            // a talus (x 6..15, y 2..21, z 4..9: longest along y).
            var data = new short[24 * 24 * 40];
            for (int i = 0; i < data.Length; i++)
            {
                int y = i % 24, x = i / 24 % 24, z = i / 576;
                bool tibia = x >= 8 && x <= 13 && y >= 7 && y <= 16 && z >= tibiaFrom && z <= 35;
                bool talus = x >= 6 && x <= 15 && y >= 2 && y <= 21 && z >= 4 && z <= 9;
                data[i] = (short)(tibia || talus ? 1000 : -1000);
            }
            licences = licences.Append(ProductName.OrthoAnkle).ToArray();
            var marking = new Marking(fromDicom ? PatientIn3D.Load(product, licences, ReadAsDicom(data)) : PatientIn3D.Load(product, licences, data, new Vector3Int(24, 24, 40)));
            // Seeds flood along the triangle adjacency, which is built on a worker thread.
            FieldInfo adjacency = typeof(MeshSegmentation).GetField("triangleNeighbors", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < 500 && adjacency.GetValue(marking.segmentation) == null; i++)
                Thread.Sleep(10);
            Play.Run(marking.Click(1), "pick Canvas/mainView/segmentationDropdown talus", marking.Click(-1));
            return marking;
        }

        /// <summary>
        /// The slices as a CT series of 0.5 x 0.7 mm pixels 1 mm apart (a copy of the first slice before them, which
        /// the reader drops: the lowest instance number), read by MedicalDataReader.
        /// </summary>
        static MedicalImage<short> ReadAsDicom(short[] data)
        {
            string folder = DicomSeries.NewFolder();
            for (int z = 0; z <= 40; z++)
                DicomSeries.Write(folder, DicomSeries.Slice(z, position: z, pixels: data.Skip(576 * Math.Max(z - 1, 0)).Take(576).Select(hu => (short)(hu + 1024)).ToArray()), $"IM{z:D4}");
            MedicalImage<short> image = null;
            var loaded = new ManualResetEventSlim();
            MedicalDataReader.LoadDicomImagesFromPathInThread(folder, read => { image = read; loaded.Set(); }, 0, 0, 0);
            loaded.Wait(30000);
            return image;
        }

        /// <summary>Runs the commands (by default: run, confirm the laterality) and frames until the analyzer's run has ended; returns the console's output.</summary>
        public static string Run(params string[] commands)
        {
            string output = Play.Run(commands.Length > 0 ? commands : new[] { RunButton, Confirm });
            for (int i = 0; i < 3000 && Running(); i++)
            {
                Thread.Sleep(10);
                output += Play.Run();
            }
            return output;
        }

        static bool Running() => new[] { "Running analyzer", "Starting analyzer", "Segmenting 3D model" }.Any((StatusDisplay.GetStatus(0) ?? string.Empty).StartsWith);
    }
}
