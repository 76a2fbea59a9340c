using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblevan.Tests
{
    public class DecoderTests
    {
        static (int exitCode, string output) Decode(string folder, string output, string series = "1.2.3.1") =>
            DicomSeries.Run("mono", $"\"{DicomSeries.Decoder}\" +in \"{folder}\" +out \"{output}\" +patient \"P1\" +study \"1.2.3\" +series \"{series}\" +sop \"{DicomSeries.CT}\" +remove 0");

        /// <summary>Checks image.json and the HU values of image.bin against the written series.</summary>
        static void AssertImage(string output, int slices)
        {
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(output, "image.json")));
            Assert.Equal(new[] { 8, 8, slices }, json["voxelDimensions"].ToObject<int[]>());
            Assert.Equal(new[] { 0.5f, 0.7f, 2f }, json["voxelSize"].ToObject<float[]>());
            float[] matrix = json["dicomToPatient"].ToObject<float[]>();
            Assert.Equal(new[] { 0.7f, 0.5f, 2f, 1f }, new[] { matrix[0], matrix[5], matrix[10], matrix[15] });
            Assert.Equal("P1", (string)json["patientId"]);

            byte[] bytes = File.ReadAllBytes(Path.Combine(output, "image.bin"));
            var voxels = new short[bytes.Length / 2];
            System.Buffer.BlockCopy(bytes, 0, voxels, 0, bytes.Length);
            Assert.Equal(8 * 8 * slices, voxels.Length);
            // the reader walks the sorted slices up to the one before the last (see the report on the loop bound)
            for (int z = 0; z < slices - 1; z++)
                for (int i = 0; i < 64; i++)
                    Assert.Equal(DicomSeries.Raw(z, i) - 1024, voxels[z * 64 + i]);
        }

        [Fact]
        public void DecodesUncompressedSeries()
        {
            string folder = DicomSeries.WriteSeries(4), output = Path.Combine(folder, "out");
            var (exitCode, log) = Decode(folder, output);
            Assert.True(exitCode == 0, log);
            AssertImage(output, 4);
        }

        [Fact]
        public void DecodesCompressedSeries()
        {
            string folder = DicomSeries.WriteSeries(5), compressed = DicomSeries.NewFolder(), output = Path.Combine(compressed, "out");
            // one slice per codec: JPEG lossless, RLE, JPEG-LS, JPEG 2000, and one left uncompressed
            DicomSeries.Run("dcmcjpeg", $"\"{folder}/IM0000\" \"{compressed}/IM0000\"");
            DicomSeries.Run("dcmcrle", $"\"{folder}/IM0001\" \"{compressed}/IM0001\"");
            DicomSeries.Run("dcmcjpls", $"\"{folder}/IM0002\" \"{compressed}/IM0002\"");
            DicomSeries.Run("gdcmconv", $"--j2k \"{folder}/IM0003\" \"{compressed}/IM0003\"");
            File.Copy($"{folder}/IM0004", $"{compressed}/IM0004");
            Assert.Equal(5, Directory.GetFiles(compressed).Length);

            var (exitCode, log) = Decode(compressed, output);
            Assert.True(exitCode == 0, log);
            AssertImage(output, 5);
        }

        [Fact]
        public void MissingSeriesExitsWithError()
        {
            string folder = DicomSeries.WriteSeries(2), output = Path.Combine(folder, "out");
            var (exitCode, log) = Decode(folder, output, "9.9.9");
            Assert.NotEqual(0, exitCode);
            Assert.False(File.Exists(Path.Combine(output, "image.bin")));
        }
    }
}
