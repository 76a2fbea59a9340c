/*
 * Calls the decoder wrapper and the DICOM reader directly on series from DicomSeries, without
 * going through the user interface. The first test runs PathUtility's Awake and then decodes a
 * folder through MedicalImageDecoder. The second lists the series from the folder and from a
 * DICOMDIR built by dcmmkdir, then loads it on a worker thread and waits for the callback.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class MedicalDataReaderTests
    {
        /// <summary>Wakes PathUtility as the player would.</summary>
        static void WakePathUtility() => typeof(PathUtility).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new PathUtility(), null);

        [Fact]
        public void MedicalImageDecoderReturnsTheDecodedSeries()
        {
            string folder = DicomSeries.WriteSeries(3), output = Path.Combine(folder, "out");
            WakePathUtility();

            // Only the plain CT SOP class is accepted here; the patient, study and series match
            // those that DicomSeries writes.
            MedicalImage<short> image = MedicalImageDecoder.Run(folder, output, "P1", "1.2.3", "1.2.3.1", new[] { new ImageType { SOPClassUID = DicomSeries.CT } }, false);

            Assert.NotNull(image);
            Assert.Equal(new Vector3Int(8, 8, 3), image.voxelDimensions);
            Assert.Equal(new Vector3(0.5f, 0.7f, 2f), image.voxelSize);
            Assert.Equal(new Vector4(0.7f, 0.5f, 2f, 1f), new Vector4(image.dicomToPatient[0], image.dicomToPatient[5], image.dicomToPatient[10], image.dicomToPatient[15]));
            // Index 64 + 5 is pixel 5 of slice 1: Raw(1, 5) = 105, which gives 105 - 1024 = -919.
            Assert.Equal(DicomSeries.Raw(1, 5) - 1024, image.data[64 + 5]);
            Assert.Equal("P1", image.metadata.patientID);
        }

        [Fact]
        public void FolderAndDicomDirGiveTheSeriesAndItLoadsInHounsfieldUnitsWithAFractionalSlope()
        {
            string folder = DicomSeries.WriteSeries(4, slope: 0.5);
            Series series = MedicalDataReader.ParseDicomFilesInFolder(folder).patientList[0].studyList[0].seriesList[0];
            Assert.Equal("1.2.3.1", series.seriesInstanceID);
            Assert.Equal(4, series.files.Count);

            string dicomDir = Path.Combine(folder, "DICOMDIR");
            // Builds a DICOMDIR listing the four files, so ParseDicomDirInfo must find the same
            // four.
            var (exitCode, log) = DicomSeries.Run("dcmmkdir", $"--invent +id \"{folder}\" +D \"{dicomDir}\" IM0000 IM0001 IM0002 IM0003");
            Assert.True(exitCode == 0, log);
            Patient patient = Assert.Single(MedicalDataReader.ParseDicomDirInfo(dicomDir).patientList);
            Assert.Equal(4, patient.studyList[0].seriesList[0].files.Count);

            MedicalImage<short> image = null;
            var loaded = new System.Threading.ManualResetEventSlim();
            // The callback runs when loading finishes; the event lets the test wait up to 30
            // seconds for it.
            MedicalDataReader.LoadDicomImagesFromPathInThread(dicomDir, result => { image = result; loaded.Set(); }, 0, 0, 0);
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
            // The first slice (lowest instance number) is dropped when a series is loaded.
            Assert.Equal(new Vector3Int(8, 8, 3), image.voxelDimensions);
            // Image slice z matches file slice z + 1: for z = 0, 0.5 * 109 - 1024 = -969.5,
            // truncated to -969.
            for (int z = 0; z < 3; z++)
                Assert.Equal((short)(0.5 * DicomSeries.Raw(z + 1, 9) - 1024), image.data[z * 64 + 9]);
        }
    }
}
