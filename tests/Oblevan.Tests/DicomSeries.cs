/*
 * Builds small synthetic DICOM CT datasets with fo-dicom, saves them into new temporary folders,
 * and runs external programs for the tests. Slice and EnhancedSlices fill in the headers, both
 * hand their pixel frames to AddPixels, and Write saves a dataset under a given name. WriteSeries
 * chains these for a whole series. Pixel values come from Raw, so a test can recompute every
 * stored value from the slice and pixel index. ReadOnly exposes a folder through a read-only bind
 * mount, and Run starts a process and returns its exit code with its combined output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;

namespace Oblevan.Tests
{
    /// <summary>Small CT series written with the fo-dicom stand-in, and the tools the tests run.</summary>
    static class DicomSeries
    {
        /// <summary>
        /// SOP class written into each Slice dataset and accepted by the decoder.
        /// </summary>
        public const string CT = "1.2.840.10008.5.1.4.1.1.2";
        /// <summary>
        /// SOP class of the multi-frame dataset built by EnhancedSlices.
        /// </summary>
        public const string EnhancedCT = "1.2.840.10008.5.1.4.1.1.2.1";
        /// <summary>
        /// Rows and columns of every generated frame; 8 gives 64 pixels per slice.
        /// </summary>
        public const int Size = 8;

        public static string NewFolder()
        {
            // A GUID in N format makes each folder name unique; nothing here removes the folders.
            string folder = Path.Combine(Path.GetTempPath(), "oblevan-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The stored value of pixel i of slice z.</summary>
        public static short Raw(int z, int i) => (short)(100 * z + i);

        /// <summary>Slice z of the series: 8x8 pixels (or the square of raw pixels given) at 2 mm steps, 0.5 x 0.7 mm pixels, HU = slope * raw - 1024.</summary>
        public static DicomDataset Slice(int z, double position = double.NaN, double spacing = 0.5, double slope = 1, bool withPosition = true, short[] pixels = null)
        {
            // Matches Decode's default series, so these slices are found without naming the
            // series.
            const string series = "1.2.3.1";
            var dataset = new DicomDataset();
            dataset.Add(DicomTag.SOPClassUID, CT);
            // Slice z gets instance UID 1.2.3.1.(z+1) and instance number z + 1, so slice 0 is
            // 1.2.3.1.1.
            dataset.Add(DicomTag.SOPInstanceUID, $"{series}.{z + 1}");
            dataset.Add(DicomTag.PatientID, "P1");
            dataset.Add(DicomTag.PatientName, "Doe^Jane");
            dataset.Add(DicomTag.StudyInstanceUID, "1.2.3");
            dataset.Add(DicomTag.SeriesInstanceUID, series);
            dataset.Add(DicomTag.Modality, "CT");
            dataset.Add(DicomTag.InstanceNumber, z + 1);
            // With no position given, slice z is placed at 2 * z mm on the third axis;
            // withPosition false leaves the attribute out entirely.
            if (withPosition) dataset.Add(DicomTag.ImagePositionPatient, 0, 0, double.IsNaN(position) ? 2 * z : position);
            dataset.Add(DicomTag.ImageOrientationPatient, 1, 0, 0, 0, 1, 0);
            // The first spacing value can be varied, so a slice with odd spacing can be built; the
            // second is fixed at 0.7.
            dataset.Add(DicomTag.PixelSpacing, spacing, 0.7);
            dataset.Add(DicomTag.SliceThickness, 2);
            dataset.Add(DicomTag.RescaleIntercept, -1024);
            dataset.Add(DicomTag.RescaleSlope, slope);
            // Pixels that are passed in replace the Raw values, and their count sets the frame
            // size in AddPixels.
            AddPixels(dataset, pixels ?? Enumerable.Range(0, Size * Size).Select(i => Raw(z, i)).ToArray());
            return dataset;
        }

        /// <summary>An enhanced CT file holding the given number of slices as frames, with functional groups.</summary>
        public static DicomDataset EnhancedSlices(int frames)
        {
            var dataset = new DicomDataset();
            dataset.Add(DicomTag.SOPClassUID, EnhancedCT);
            dataset.Add(DicomTag.SOPInstanceUID, "1.2.3.1.1");
            dataset.Add(DicomTag.PatientID, "P1");
            dataset.Add(DicomTag.StudyInstanceUID, "1.2.3");
            dataset.Add(DicomTag.SeriesInstanceUID, "1.2.3.1");
            // Spacing, orientation and rescale values are shared by all frames, while each frame
            // carries only its own position, at 2 * z mm as in Slice.
            dataset.Add(DicomTag.SharedFunctionalGroupsSequence, new DicomDataset()
                .Add(DicomTag.PixelMeasuresSequence, new DicomDataset().Add(DicomTag.PixelSpacing, 0.5, 0.7).Add(DicomTag.SliceThickness, 2))
                .Add(DicomTag.PlaneOrientationSequence, new DicomDataset().Add(DicomTag.ImageOrientationPatient, 1, 0, 0, 0, 1, 0))
                .Add(DicomTag.PixelValueTransformationSequence, new DicomDataset().Add(DicomTag.RescaleIntercept, -1024).Add(DicomTag.RescaleSlope, 1)));
            dataset.Add(DicomTag.PerFrameFunctionalGroupsSequence, Enumerable.Range(0, frames).Select(z =>
                new DicomDataset().Add(DicomTag.PlanePositionSequence, new DicomDataset().Add(DicomTag.ImagePositionPatient, 0, 0, 2 * z))).ToArray());
            // One frame of Raw(z, i) values per slice, so frame z holds the same pixels as
            // Slice(z).
            AddPixels(dataset, Enumerable.Range(0, frames).Select(z => Enumerable.Range(0, Size * Size).Select(i => Raw(z, i)).ToArray()).ToArray());
            return dataset;
        }

        public static void AddPixels(DicomDataset dataset, params short[][] frames)
        {
            // The side is the truncated square root of the first frame's length, so all frames are
            // treated as squares of that size; 64 values give 8.
            var size = (ushort)Math.Sqrt(frames[0].Length);
            dataset.Add(DicomTag.Rows, size);
            dataset.Add(DicomTag.Columns, size);
            dataset.Add(DicomTag.BitsAllocated, (ushort)16);
            dataset.Add(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            DicomPixelData pixelData = DicomPixelData.Create(dataset, true);
            pixelData.BitsStored = 16;
            pixelData.HighBit = 15;
            pixelData.SamplesPerPixel = 1;
            pixelData.PixelRepresentation = PixelRepresentation.Signed;
            foreach (short[] frame in frames)
            {
                var bytes = new byte[frame.Length * 2];
                // Each frame's shorts are copied as bytes in the machine's byte order and appended
                // as a separate frame, so several arrays produce a multi-frame dataset.
                Buffer.BlockCopy(frame, 0, bytes, 0, bytes.Length);
                pixelData.AddFrame(new MemoryByteBuffer(bytes));
            }
        }

        public static string Write(string folder, DicomDataset dataset, string name)
        {
            string path = Path.Combine(folder, name);
            // Returns the full path of the saved file.
            new DicomFile(dataset).Save(path);
            return path;
        }

        /// <summary>Writes slices 0..count-1 of a series, with the rescale slope given, into the folder.</summary>
        public static string WriteSeries(int count, double slope = 1)
        {
            string folder = NewFolder();
            // Names are zero-padded to four digits (IM0000, IM0001, ...), so their alphabetical
            // order matches slice order.
            for (int z = 0; z < count; z++) Write(folder, Slice(z, slope: slope), $"IM{z:D4}");
            return folder;
        }

        /// <summary>Runs the action on the folder bound read-only at a new folder, as files on a CD.</summary>
        public static void ReadOnly(string folder, Action<string> action)
        {
            string mount = NewFolder();
            // Needs the rights to call mount; if the mount fails, the method throws with the
            // tool's output.
            var (exitCode, log) = Run("mount", $"-o bind,ro \"{folder}\" \"{mount}\"");
            if (exitCode != 0) throw new InvalidOperationException(log);
            // The finally block unmounts even when the action's assertions throw; -l detaches
            // lazily, so a mount still in use does not block the unmount.
            try { action(mount); }
            finally { Run("umount", $"-l \"{mount}\""); }
        }

        public static (int exitCode, string output) Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before standard error, so the two are
                // concatenated rather than interleaved; the exit code is returned unchecked.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>The tests' dataPath, where the build places the decoder.</summary>
        public static string DataPath => UnityEngine.Application.dataPath;

        /// <summary>
        /// The decoder executable is expected under Plugins/Decoder in DataPath, and Decode runs it
        /// through mono.
        /// </summary>
        public static string Decoder => Path.Combine(DataPath, "Plugins", "Decoder", "Decoder.exe");
    }
}
