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

            MedicalImage<short> image = MedicalImageDecoder.Run(folder, output, "P1", "1.2.3", "1.2.3.1", new[] { new ImageType { SOPClassUID = DicomSeries.CT } }, false);

            Assert.NotNull(image);
            Assert.Equal(new Vector3Int(8, 8, 3), image.voxelDimensions);
            Assert.Equal(new Vector3(0.5f, 0.7f, 2f), image.voxelSize);
            Assert.Equal(new Vector4(0.7f, 0.5f, 2f, 1f), new Vector4(image.dicomToPatient[0], image.dicomToPatient[5], image.dicomToPatient[10], image.dicomToPatient[15]));
            Assert.Equal(DicomSeries.Raw(1, 5) - 1024, image.data[64 + 5]);
            Assert.Equal("P1", image.metadata.patientID);
        }
    }
}
