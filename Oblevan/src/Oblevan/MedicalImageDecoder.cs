/*
 * Runs an external decoder program on an image path and loads the volume it writes out. Run builds
 * the command line, quoting each value with Quote, and passes the patient, study and series IDs,
 * one "+sop" entry per supported image type, and a remove flag. It starts the decoder hidden,
 * sends its stdout and stderr to the Unity log, and blocks until the decoder exits. On exit code 0
 * it reads image.bin as 16-bit voxels and image.json as Output, then builds a MedicalImage<short>.
 * Any other exit code gives null.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Oblevan
{
    public class MedicalImageDecoder
    {
        public static MedicalImage<short> Run(string imagePath, string outputPath, string patientID, string studyInstanceUID, string seriesInstanceUID, ImageType[] supportedImageTypes, bool removeFirstFile)
        {
            // Types are joined by single spaces. An empty array leaves this empty, which puts an
            // extra blank into the command line.
            var supportedImageTypesArgument = string.Empty;
            foreach (var imageType in supportedImageTypes)
            {
                if (!string.IsNullOrEmpty(supportedImageTypesArgument))
                    supportedImageTypesArgument += " ";
                supportedImageTypesArgument += $"+sop {Quote(imageType.SOPClassUID)}";
            }

            // removeFirstFile goes after "+remove" as 1 or 0.
            var decoderStartInfo = new ProcessStartInfo
            {
                FileName = PathUtility.StandaloneDecoderPath,
                Arguments = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11} {12}",
                    "+in", Quote(imagePath),
                    "+out", Quote(outputPath),
                    "+patient", Quote(patientID),
                    "+study", Quote(studyInstanceUID),
                    "+series", Quote(seriesInstanceUID),
                    supportedImageTypesArgument, "+remove", Convert.ToInt32(removeFirstFile)),
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Debug.Log("Decoder command: " + decoderStartInfo.Arguments);

            var decoderProcess = new Process { StartInfo = decoderStartInfo, EnableRaisingEvents = true };
            decoderProcess.OutputDataReceived += (object sender, DataReceivedEventArgs e) => { if (!string.IsNullOrEmpty(e.Data)) Debug.Log(e.Data); };
            decoderProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs e) => { if (!string.IsNullOrEmpty(e.Data)) Debug.LogError(e.Data); };

            decoderProcess.Start();
            // Both streams are read asynchronously, so neither pipe fills up and stalls the
            // decoder while WaitForExit blocks.
            decoderProcess.BeginOutputReadLine();
            decoderProcess.BeginErrorReadLine();

            // There is no timeout, so the calling thread waits for as long as the decoder runs.
            decoderProcess.WaitForExit();

            decoderProcess.CancelOutputRead();
            decoderProcess.CancelErrorRead();

            Debug.Log("Decoder exited with the code: " + decoderProcess.ExitCode);
            if (decoderProcess.ExitCode == 0)
            {
                var bytes = File.ReadAllBytes(Path.Combine(outputPath, "image.bin"));
                // Each voxel is two bytes, so 1,048,576 bytes give 524,288 shorts.
                // Buffer.BlockCopy uses the machine's byte order. With an odd byte count the copy
                // runs past the array and throws.
                var voxels = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, voxels, 0, bytes.Length);
                var output = JsonConvert.DeserializeObject<Output>(File.ReadAllText(Path.Combine(outputPath, "image.json")));

                var voxelDimensions = new Vector3Int(output.voxelDimensions[0], output.voxelDimensions[1], output.voxelDimensions[2]);
                var voxelSize = new Vector3(output.voxelSize[0], output.voxelSize[1], output.voxelSize[2]);
                var dicomToPatient = new Matrix4x4();

                // Matrix4x4's single-index setter is column-major: index i sets row i % 4 of
                // column i / 4. Entries missing from a short array stay zero. More than 16 entries
                // throw.
                for (var i = 0; i < output.dicomToPatient.Length; i++)
                {
                    dicomToPatient[i] = output.dicomToPatient[i];
                }

                return new MedicalImage<short>(voxels, voxelDimensions, voxelSize, dicomToPatient, output.accessionNumber, output.patientName, output.patientId, output.bodyPart, output.laterality, output.imageId, output.isDistorted, null)
                {
                    isResampled = output.isResampled
                };
            }

            return null;
        }

        /// <summary>
        /// Wraps the value in double quotes using backslash escaping. A run of backslashes before a
        /// quote is doubled, plus one more to escape the quote. A trailing run is doubled so the
        /// closing quote stays a quote. For example, C:\dir\ becomes "C:\dir\\". Null gives "".
        /// </summary>
        static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            if (value != null)
            {
                var backslashes = 0;
                foreach (var character in value)
                {
                    if (character == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    if (character == '"')
                        builder.Append('\\', backslashes * 2 + 1);
                    else
                        builder.Append('\\', backslashes);
                    builder.Append(character);
                    backslashes = 0;
                }
                builder.Append('\\', backslashes * 2);
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Json.NET matches image.json keys to these field names.
        /// </summary>
        class Output
        {
            public int[] voxelDimensions;
            public float[] voxelSize;
            public float[] dicomToPatient;
            public string accessionNumber;
            public string patientName;
            public string patientId;
            public string bodyPart;
            public string laterality;
            public string imageId;
            public bool isDistorted;
            public bool isResampled;
        }
    }
}
