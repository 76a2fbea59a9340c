/*
 * Saves and loads case archives through the shared local working directory. A save turns the
 * medical image into a mesh object, serializes it, LZ4-compresses it into image.lz4 and has the
 * image record its case data. An archive step then copies image.lz4, caseData.json and any result
 * files into a temp folder and zips that folder to the output path. Loading unzips into the same
 * directory and reads caseData.json first, because its uncompressedImageSize is needed to
 * decompress image.lz4. Each save and load overwrites the files other operations read from there.
 */
using UnityEngine;
using Ionic.Zip;
using System.IO;
using Oblevan.DMesh;
using Oblevan.UI;
using System.Collections.Generic;
using System;
using K4os.Compression.LZ4;
using LZ4;

namespace Oblevan
{
    public static class CaseUtility
    {
        /// <summary>
        /// Receives the loaded image, its case data, and the analysis messages and osteotomy states
        /// taken from that case data.
        /// </summary>
        public delegate void LoadCaseCallback(MedicalImage<short> image, CaseDataJsonTemplate.Data caseData, List<ParsedLogEntry> analysisMessages, OsteotomyData[] osteotomyData);

        /// <summary>
        /// success is true only when zipping finished; otherwise message is the key "CaseSaveFail"
        /// or "InvalidCaseLocation", and it is empty on success.
        /// </summary>
        public delegate void SaveCaseCallback(bool success, string message);

        /// <summary>
        /// Full save that keeps analysis results; ArchiveFiles also adds the mesh, label and JSON
        /// result files found in the working directory.
        /// </summary>
        public static void Save(string outputPath, string caseFileExtension, MedicalImage<short> image, int analyzedLaterality, float[] seedCoordinates, List<ParsedLogEntry> analysisMessages, OsteotomyData[] osteotomyData, int[] editedIndexes, SaveCaseCallback callback)
        {
            // Enforce case file extension
            outputPath = Path.Combine(Path.GetDirectoryName(outputPath), PathUtility.GetFilenameWithExtension(outputPath, caseFileExtension));
            // The seed coordinates are stored in the mesh object together with the image.
            DMeshObject image3D = image.ToDMeshObject(seedCoordinates);
            byte[] imageBytes = DMeshConvert.ToByteArray(new DMeshObject[] { image3D });

            byte[] compressedImageBytes = FileIOUtility.CompressBytes(imageBytes);

            File.WriteAllBytes(PathUtility.GetLocalWorkingDirectory() + "/image.lz4", compressedImageBytes);
            // Set before CreateCaseData; Load later reads uncompressedImageSize from the case data
            // as the exact LZ4 output length.
            image.uncompressedImageSize = imageBytes.Length;
            image.CreateCaseData(analysisMessages, analyzedLaterality, osteotomyData, editedIndexes);
            // ArchiveFiles copies resultMeshes.dmesh only when it exists, like the other result files.
            ArchiveFiles(outputPath, callback);
        }

        /// <summary>
        /// Image-only save with seed coordinates. It writes empty analysis messages, laterality 0
        /// and no osteotomy or edit data, and archives only image.lz4 and caseData.json.
        /// </summary>
        public static void Save(string outputPath, string caseFileExtension, MedicalImage<short> image, float[] seedCoordinates, SaveCaseCallback callback)
        {
            // Enforce case file extension
            outputPath = Path.Combine(Path.GetDirectoryName(outputPath), PathUtility.GetFilenameWithExtension(outputPath, caseFileExtension));
            DMeshObject image3D = image.ToDMeshObject(seedCoordinates);
            byte[] imageBytes = DMeshConvert.ToByteArray(new DMeshObject[] { image3D });

            byte[] compressedImageBytes = FileIOUtility.CompressBytes(imageBytes);

            File.WriteAllBytes(PathUtility.GetLocalWorkingDirectory() + "/image.lz4", compressedImageBytes);
            image.uncompressedImageSize = imageBytes.Length;
            image.CreateCaseData(new List<ParsedLogEntry>(), 0, null, null);
            ArchiveImage(outputPath, callback);
        }

        /// <summary>
        /// Same steps as the seed overload but without seed coordinates, and the case data comes
        /// from CreateAnonymizedCaseData.
        /// </summary>
        public static void Save(string outputPath, string caseFileExtension, MedicalImage<short> image, SaveCaseCallback callback)
        {
            // Enforce case file extension
            outputPath = Path.Combine(Path.GetDirectoryName(outputPath), PathUtility.GetFilenameWithExtension(outputPath, caseFileExtension));

            DMeshObject image3D = image.ToDMeshObject();
            byte[] imageBytes = DMeshConvert.ToByteArray(new DMeshObject[] { image3D });

            byte[] compressedImageBytes = FileIOUtility.CompressBytes(imageBytes);

            File.WriteAllBytes(PathUtility.GetLocalWorkingDirectory() + "/image.lz4", compressedImageBytes);
            image.uncompressedImageSize = imageBytes.Length;
            image.CreateAnonymizedCaseData(new List<ParsedLogEntry>(), 0, null, null);
            ArchiveImage(outputPath, callback);
        }

        /// <summary>
        /// Any failure, whether in extraction, a missing file, bad JSON or decompression, ends in a
        /// log entry and a "CaseCorrupted" notification; the callback is then not called.
        /// </summary>
        public static void Load(string inputPath, LoadCaseCallback callback)
        {
            try
            {
                var extractionPath = PathUtility.GetLocalWorkingDirectory();
                try
                {
                    // Extraction errors are logged and rethrown, so stale files in the working
                    // directory are never read.
                    ZipUtility.Decompress(inputPath, extractionPath, true);
                }
                catch (Exception e)
                {
                    Debug.LogError("Error extracting case archive: " + e);
                    throw;
                }

                var caseData = CaseDataJsonTemplate.Deserialize(File.ReadAllText(extractionPath + "/caseData.json"));
                // The target length comes from caseData.json, so image.lz4 must come from the same
                // archive or decompression fails.
                MedicalImage<short> image = Oblevan.DMesh.Reader.ReadImage(LZ4Decoder.Decompress(File.ReadAllBytes(extractionPath + "/image.lz4"), 0, 0, (int)caseData.uncompressedImageSize), caseData);
                // Copied onto the image so it carries the size it was stored with.
                image.uncompressedImageSize = caseData.uncompressedImageSize;

                callback(image, caseData, caseData.analysisMessages, caseData.osteotomyStates);
            }
            catch (Exception e)
            {
                Debug.LogError("Error opening case file: " + e.ToString());
                NotificationUtility.IssueInformation("CaseCorrupted", (string[])null, null);
            }
        }

        /// <summary>
        /// Stages files in a fresh temp folder, zips that folder to outputPath, then deletes it.
        /// image.lz4 and caseData.json are required, and File.Copy throws if either is missing. The
        /// other files are copied only when present; resultMeshes and volumeMeshes go into a
        /// resultMeshes subfolder.
        /// </summary>
        public static void ArchiveFiles(string outputPath, SaveCaseCallback callback)
        {
            string extractionPath = PathUtility.GetLocalWorkingDirectory();
            // File.Copy does not overwrite, so a temp folder left behind by an earlier failed run
            // is removed first.
            if (Directory.Exists(extractionPath + "/temp")) Directory.Delete(extractionPath + "/temp", true);
            DirectoryInfo temp = Directory.CreateDirectory(extractionPath + "/temp");
            // The subfolder is created even when neither mesh file exists.
            DirectoryInfo tempResultMeshes = Directory.CreateDirectory(extractionPath + "/temp/resultMeshes");
            File.Copy(extractionPath + "/image.lz4", temp.FullName + "/image.lz4");
            File.Copy(extractionPath + "/caseData.json", temp.FullName + "/caseData.json");
            if (File.Exists(extractionPath + "/resultMeshes/resultMeshes.dmesh")) File.Copy(extractionPath + "/resultMeshes/resultMeshes.dmesh", tempResultMeshes.FullName + "/resultMeshes.dmesh");
            if (File.Exists(extractionPath + "/jsonFiles.dmesh")) File.Copy(extractionPath + "/jsonFiles.dmesh", temp.FullName + "/jsonFiles.dmesh");
            if (File.Exists(extractionPath + "/correctedMeshes.dmesh")) File.Copy(extractionPath + "/correctedMeshes.dmesh", temp.FullName + "/correctedMeshes.dmesh");
            if (File.Exists(extractionPath + "/labels.dimage")) File.Copy(extractionPath + "/labels.dimage", temp.FullName + "/labels.dimage");
            if (File.Exists(extractionPath + "/correctedLabels.dimage")) File.Copy(extractionPath + "/correctedLabels.dimage", temp.FullName + "/correctedLabels.dimage");
            if (File.Exists(extractionPath + "/resultMeshes/volumeMeshes.dmesh")) File.Copy(extractionPath + "/resultMeshes/volumeMeshes.dmesh", tempResultMeshes.FullName + "/volumeMeshes.dmesh");
            if (File.Exists(extractionPath + "/correctedVolumeMeshes.dmesh")) File.Copy(extractionPath + "/correctedVolumeMeshes.dmesh", temp.FullName + "/correctedVolumeMeshes.dmesh");

            // Checked before zipping, so a missing destination folder reports
            // "InvalidCaseLocation" through the callback instead of throwing.
            if (Directory.GetParent(outputPath).Exists)
            {
                try
                {
                    ZipUtility.Compress(temp.FullName, outputPath);
                    callback(true, "");
                }
                catch (Exception e)
                {
                    Debug.LogError("Saving the case failed: " + e);
                    callback(false, "CaseSaveFail");
                }
            }
            else callback(false, "InvalidCaseLocation");

            // Runs after both success and failure of the zip step, so the staging folder does not
            // remain after a completed save attempt.
            Directory.Delete(temp.FullName, true);


        }

        /// <summary>
        /// Same staging, zipping and cleanup as ArchiveFiles, but only image.lz4 and caseData.json
        /// are archived.
        /// </summary>
        public static void ArchiveImage(string outputPath, SaveCaseCallback callback)
        {
            string extractionPath = PathUtility.GetLocalWorkingDirectory();
            if (Directory.Exists(extractionPath + "/temp")) Directory.Delete(extractionPath + "/temp", true);
            DirectoryInfo temp = Directory.CreateDirectory(extractionPath + "/temp");
            
            File.Copy(extractionPath + "/image.lz4", temp.FullName + "/image.lz4");
            File.Copy(extractionPath + "/caseData.json", temp.FullName + "/caseData.json");

            if (Directory.GetParent(outputPath).Exists)
            {
                try
                {
                    ZipUtility.Compress(temp.FullName, outputPath);
                    callback(true, "");
                }
                catch (Exception e)
                {
                    Debug.LogError("Saving the case failed: " + e);
                    callback(false, "CaseSaveFail");
                }
            }
            else callback(false, "InvalidCaseLocation");

            Directory.Delete(temp.FullName, true);


        }
    }
}
