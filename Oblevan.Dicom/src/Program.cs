/*
 * Reads the command line, loads one DICOM series through DicomReader and writes its voxels and
 * metadata as two files. Arguments are read two at a time into a dictionary. The exception is
 * +sop: its values collect into a list, and that list replaces the reader's static list of
 * accepted types before anything loads. The exit code is 0 only once both files are written. It is
 * 1 for missing +in or +out, a null image or any exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Oblevan.Dicom
{
    /// <summary>
    /// The decoder program: Decoder.exe +in "folder" +out "folder" +patient "PatientID" +study "StudyInstanceUID"
    /// +series "SeriesInstanceUID" [+sop "SOPClassUID" ...] +remove 0|1. Loads the series, writes
    /// image.bin (int16 voxels, machine byte order) and image.json to the output folder, and exits
    /// with 0; on failure it exits with 1 and a message.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var sopClassUIDs = new List<string>();
            // Pairs are read from even positions, so an unpaired last argument is dropped: with 7
            // arguments the loop stops before i = 6. A repeated option keeps its last value; only
            // +sop collects every value.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "+sop")
                    sopClassUIDs.Add(args[i + 1]);
                else
                    options[args[i]] = args[i + 1];
            }

            if (!options.TryGetValue("+in", out string input) || !options.TryGetValue("+out", out string output))
            {
                Console.Error.WriteLine("Usage: Decoder.exe +in <folder> +out <folder> [+patient <id> +study <uid> +series <uid>] [+sop <uid> ...] [+remove 0|1]");
                return 1;
            }

            // Without any +sop, DicomReader keeps whatever list of types it already holds.
            if (sopClassUIDs.Count > 0)
                DicomReader.supportedImageTypes = sopClassUIDs.ToArray();

            // Any value other than exactly "1", or no +remove at all, leaves removeFirstFile
            // false.
            bool removeFirstFile = options.TryGetValue("+remove", out string remove) && remove == "1";

            try
            {
                // without a series UID the first series found is decoded
                DicomImage<short> image = options.TryGetValue("+series", out string seriesUID)
                    ? DicomReader.LoadDicomImagesFromPath(input, options.TryGetValue("+patient", out string patientID) ? patientID : null,
                        options.TryGetValue("+study", out string studyUID) ? studyUID : null, seriesUID, removeFirstFile)
                    : DicomReader.LoadDicomImagesFromPath(input, removeFirstFile);

                if (image == null)
                {
                    Console.Error.WriteLine("Decoding failed: no image was loaded from " + input);
                    return 1;
                }

                // CreateDirectory does nothing when the folder exists, and WriteAllBytes and
                // WriteAllText overwrite files already there.
                Directory.CreateDirectory(output);

                // Two bytes per voxel: a 512 × 512 × 100 volume of 26,214,400 shorts gives
                // 52,428,800 bytes, copied in array order.
                byte[] bytes = new byte[image.data.Length * sizeof(short)];
                Buffer.BlockCopy(image.data, 0, bytes, 0, bytes.Length);
                File.WriteAllBytes(Path.Combine(output, "image.bin"), bytes);

                System.Numerics.Matrix4x4 m = image.dicomToPatient;
                var json = new
                {
                    voxelDimensions = new[] { image.voxelDimensions.x, image.voxelDimensions.y, image.voxelDimensions.z },
                    voxelSize = new[] { image.voxelSize.X, image.voxelSize.Y, image.voxelSize.Z },
                    // column-major, as MedicalImageDecoder fills its Matrix4x4
                    dicomToPatient = new[] { m.M11, m.M21, m.M31, m.M41, m.M12, m.M22, m.M32, m.M42, m.M13, m.M23, m.M33, m.M43, m.M14, m.M24, m.M34, m.M44 },
                    accessionNumber = image.accessionNumber,
                    patientName = image.patientName,
                    patientId = image.patientID,
                    bodyPart = image.bodyPart,
                    laterality = image.laterality,
                    imageId = image.imageID,
                    isDistorted = false,
                    isResampled = false
                };
                // The JSON takes the anonymous object's property names, so patientId and imageId
                // differ in case from the image's fields.
                File.WriteAllText(Path.Combine(output, "image.json"), JsonConvert.SerializeObject(json));
                return 0;
            }
            catch (Exception e)
            {
                // An exception's ToString includes its type, message and stack trace, all of which
                // go to standard error.
                Console.Error.WriteLine("Decoding failed: " + e);
                return 1;
            }
        }
    }
}
