/*
 * Runs the external decoder on DICOM series built by DicomSeries and checks the image.json and
 * image.bin it writes. Each test writes slices into a fresh temporary folder and calls Decode.
 * AssertImage then checks the geometry and reads the voxels, and AssertSlices compares every voxel
 * with its expected Hounsfield value. The cases cover read-only input, mixed compression codecs, a
 * series that is not present, slice sorting and filtering, a fractional rescale slope, a
 * multi-frame file and a slice lacking its position.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblevan.Tests
{
    public class DecoderTests
    {
        /// <summary>
        /// Runs the decoder under mono for patient P1, study 1.2.3 and the given series, accepting
        /// both SOP classes that DicomSeries writes. The default series matches the one Slice
        /// writes. Returns the exit code and the captured output, which the tests pass as the
        /// assertion message.
        /// </summary>
        static (int exitCode, string output) Decode(string folder, string output, string series = "1.2.3.1") =>
            DicomSeries.Run("mono", $"\"{DicomSeries.Decoder}\" +in \"{folder}\" +out \"{output}\" +patient \"P1\" +study \"1.2.3\" +series \"{series}\" +sop \"{DicomSeries.CT}\" +sop \"{DicomSeries.EnhancedCT}\" +remove 0");

        /// <summary>Checks image.json and the HU values of image.bin against the written series.</summary>
        static short[] AssertImage(string output, int slices)
        {
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(output, "image.json")));
            Assert.Equal(new[] { 8, 8, slices }, json["voxelDimensions"].ToObject<int[]>());
            // The expected sizes follow from Slice: 0.5 x 0.7 mm pixel spacing and positions 2 mm
            // apart.
            Assert.Equal(new[] { 0.5f, 0.7f, 2f }, json["voxelSize"].ToObject<float[]>());
            float[] matrix = json["dicomToPatient"].ToObject<float[]>();
            // Only the diagonal of the flattened 4x4 matrix is checked, at indices 0, 5, 10 and
            // 15; its first two entries are expected in the opposite order to voxelSize.
            Assert.Equal(new[] { 0.7f, 0.5f, 2f, 1f }, new[] { matrix[0], matrix[5], matrix[10], matrix[15] });
            Assert.Equal("P1", (string)json["patientId"]);

            byte[] bytes = File.ReadAllBytes(Path.Combine(output, "image.bin"));
            var voxels = new short[bytes.Length / 2];
            // The raw bytes are reinterpreted as 16-bit values in the machine's byte order, so
            // each 8x8 slice takes 128 bytes.
            System.Buffer.BlockCopy(bytes, 0, voxels, 0, bytes.Length);
            Assert.Equal(8 * 8 * slices, voxels.Length);
            return voxels;
        }

        /// <summary>HU of the slices in position order.</summary>
        static void AssertSlices(short[] voxels, int slices, double slope = 1)
        {
            // Voxel i of slice z sits at z * 64 + i. The expected value applies the slope and the
            // -1024 intercept that Slice writes, and the cast truncates toward zero, so slope 0.5,
            // z 2, i 9 gives 0.5 * 209 - 1024 = -919.5, stored as -919.
            for (int z = 0; z < slices; z++)
                for (int i = 0; i < 64; i++)
                    Assert.Equal((short)(slope * DicomSeries.Raw(z, i) - 1024), voxels[z * 64 + i]);
        }

        [Fact]
        public void DecodesUncompressedSeriesFromReadOnlyMedia()
        {
            // The output lies outside the bind mount, which is read-only, and the image is checked
            // after the mount is released.
            string output = Path.Combine(DicomSeries.NewFolder(), "out");
            DicomSeries.ReadOnly(DicomSeries.WriteSeries(4), folder =>
            {
                var (exitCode, log) = Decode(folder, output);
                Assert.True(exitCode == 0, log);
            });
            AssertSlices(AssertImage(output, 4), 4);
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
            // Run does not check exit codes, so counting the files is what shows that each tool
            // wrote its slice.
            Assert.Equal(5, Directory.GetFiles(compressed).Length);

            var (exitCode, log) = Decode(compressed, output);
            Assert.True(exitCode == 0, log);
            AssertSlices(AssertImage(output, 5), 5);
        }

        [Fact]
        public void MissingSeriesExitsWithError()
        {
            string folder = DicomSeries.WriteSeries(2), output = Path.Combine(folder, "out");
            // No written slice carries series 9.9.9, so the decoder must fail without writing
            // image.bin.
            var (exitCode, log) = Decode(folder, output, "9.9.9");
            Assert.NotEqual(0, exitCode);
            Assert.False(File.Exists(Path.Combine(output, "image.bin")));
        }
    
        [Fact]
        public void SortsSlicesByPositionDropsOddPixelSpacingAndKeepsOneSliceAPosition()
        {
            string folder = DicomSeries.NewFolder(), output = Path.Combine(folder, "out");
            // Slices 0 to 3 lie at 0, 2, 4 and 6 mm but are named IM3 to IM0, so file-name order
            // is the reverse of position order.
            for (int z = 0; z < 4; z++) DicomSeries.Write(folder, DicomSeries.Slice(z), $"IM{3 - z}");
            // An extra slice at 3 mm with 0.9 mm pixel spacing must be dropped rather than placed
            // between slices 1 and 2.
            DicomSeries.Write(folder, DicomSeries.Slice(9, position: 3, spacing: 0.9), "IM9");
            // A second slice at 2 mm carries slice 1's pixels, so the values match whichever of
            // the two is kept, but the slice count must stay 4.
            DicomSeries.Write(folder, DicomSeries.Slice(8, position: 2, pixels: Enumerable.Range(0, 64).Select(i => DicomSeries.Raw(1, i)).ToArray()), "IM8");
            var (exitCode, log) = Decode(folder, output);
            Assert.True(exitCode == 0, log);
            AssertSlices(AssertImage(output, 4), 4);
        }

        [Fact]
        public void AppliesFractionalRescaleSlopeAndIntercept()
        {
            string folder = DicomSeries.WriteSeries(3, slope: 0.5), output = Path.Combine(folder, "out");
            var (exitCode, log) = Decode(folder, output);
            Assert.True(exitCode == 0, log);
            AssertSlices(AssertImage(output, 3), 3, slope: 0.5);
        }

        [Fact]
        public void DecodesEnhancedMultiFrameFile()
        {
            string folder = DicomSeries.NewFolder(), output = Path.Combine(folder, "out");
            DicomSeries.Write(folder, DicomSeries.EnhancedSlices(3), "IM0");
            var (exitCode, log) = Decode(folder, output);
            Assert.True(exitCode == 0, log);
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(output, "image.json")));
            Assert.Equal(new[] { 8, 8, 3 }, json["voxelDimensions"].ToObject<int[]>());
            // For the multi-frame file the test expects 2 mm on every axis.
            Assert.Equal(new[] { 2f, 2f, 2f }, json["voxelSize"].ToObject<float[]>());
            // Voxel i is read as a 16-bit value at byte offset 2 * i.
            short[] voxels = System.Linq.Enumerable.Range(0, 3 * 64).Select(i => System.BitConverter.ToInt16(File.ReadAllBytes(Path.Combine(output, "image.bin")), 2 * i)).ToArray();
            // the frames of the file are taken from the last to the first
            for (int frame = 0; frame < 3; frame++)
                for (int i = 0; i < 64; i++)
                    Assert.Equal(DicomSeries.Raw(frame, i) - 1024, voxels[(2 - frame) * 64 + i]);
        }

        [Fact]
        public void SliceWithoutPositionFailsTheDecoding()
        {
            string folder = DicomSeries.WriteSeries(2), output = Path.Combine(folder, "out");
            // A third file is added without ImagePositionPatient; the log must then name that
            // attribute's tag, (0020,0032).
            DicomSeries.Write(folder, DicomSeries.Slice(2, withPosition: false), "IM0002");
            var (exitCode, log) = Decode(folder, output);
            Assert.NotEqual(0, exitCode);
            Assert.Contains("(0020,0032)", log);
        }
    }
}
