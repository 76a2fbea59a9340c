/*
 * Writes analysis results to a folder: Write exports meshes as STL files, builds a PDF report,
 * then either writes a JSON manifest or deletes the images folder depending on the build type,
 * while WriteAnalyses and WriteReport each do one of those steps alone. OutputData is the JSON
 * shape, with folder paths stored relative to the output folder.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using PdfSharpCore.Pdf;
using System.Text.RegularExpressions;
using Oblevan.UI;

namespace Oblevan
{
    /// <summary>
    /// The constructor fills both lists so analyses can be added right away; Write later replaces
    /// imagePaths with the caller's list.
    /// </summary>
    [System.Serializable]
    public class OutputData
    {
        public string meshFolderPath;
        public string imageFolderPath;
        public string reportFilePath;
        public string imageID;
        public List<SerializableAnalysis> analyses;
        public List<List<string>> imagePaths;

        public OutputData()
        {
            analyses = new List<SerializableAnalysis>();
            imagePaths = new List<List<string>>();
        }
    }

    public static class OutputWriter
    {
        /// <summary>
        /// Leading slashes let these be appended straight onto a folder path with no separator in
        /// between.
        /// </summary>
        private const string MESH_FOLDER_NAME = "/meshModels/";
        private const string IMAGE_FOLDER_NAME = "/images/";
        private const string JSON_FILE_NAME = "/manifest.json";

        public static void Write(string folderPath, Mesh[] meshes, List<Analysis> analyses,
                                 List<List<string>> imagePaths, MedicalImage<short>.Metadata imageMetadata)
        {
            // output meshes as stl files
            if (meshes != null)
            {
                Mesh[] stlMeshes = new Mesh[meshes.Length];
                for (int i = 0; i < meshes.Length; i++)
                {
                    // Only name, index format, vertices and triangles are copied, so the flips
                    // below act on new meshes and the caller's meshes keep their data; indexFormat
                    // is set before triangles so meshes above 65535 vertices keep 32-bit indices.
                    stlMeshes[i] = new Mesh
                    {
                        name = meshes[i].name,
                        indexFormat = meshes[i].indexFormat,
                        vertices = meshes[i].vertices,
                        triangles = meshes[i].triangles
                    };
                    MeshUtility.FlipHandednessXY(stlMeshes[i]);
                    MeshUtility.FlipElementOrder(stlMeshes[i]);
                }

                if (stlMeshes != null)
                {
                    string productName = ProductManager.productName == ProductName.OrthoWrist
                        ? "Oblevan Analytics Bonelogic Ortho Hand & Wrist" : "Oblevan Analytics Bonelogic Ortho Foot & Ankle";
                    DirectoryInfo meshFolder = Directory.CreateDirectory(folderPath + MESH_FOLDER_NAME);
                    for (int i = 0; i < stlMeshes.Length; i++)
                    {
                        string filePath = meshFolder.FullName + stlMeshes[i].name + ".stl";
                        STLStream.Write(stlMeshes[i], filePath, productName);
                    }
                }
            }

            OutputData toJSON = new OutputData();
            // serialize analyses for the json file
            foreach (Analysis analysis in analyses)
            {
                toJSON.analyses.Add(analysis.JsonConvertibleAnalysis());
            }

            if (toJSON != null)
            {
                // Output PDF report
                PdfDocument pdfDocument = PdfCreator.CreatePDF(new PdfData(imageMetadata, analyses, imagePaths));
                // Characters other than letters, digits, underscore and dot are stripped, so a
                // name such as Report_X Y_12-3.pdf becomes Report_XY_123.pdf.
                string reportFileName = $"Report_{imageMetadata.patientName}_{imageMetadata.accessionNumber}.pdf";
                reportFileName = Regex.Replace(reportFileName, @"[^a-zA-Z0-9_.]+", "");
                pdfDocument.Save(Path.Combine(folderPath, reportFileName));

                if (ProductManager.isInternalBuild)
                {
                    // Output connected json file
                    toJSON.imageFolderPath = IMAGE_FOLDER_NAME;
                    // The manifest stores the relative folder constants and a bare file name
                    // rather than full paths, so it stays valid if the output folder moves.
                    toJSON.meshFolderPath = MESH_FOLDER_NAME;
                    toJSON.reportFilePath = reportFileName;
                    toJSON.imageID = imageMetadata.imageID;
                    toJSON.imagePaths = imagePaths;

                    string json = JsonConvert.SerializeObject(toJSON);
                    File.WriteAllText(folderPath + JSON_FILE_NAME, json);
                }
                else
                {
                    // Deletes the images folder and everything in it; Directory.Delete throws if
                    // that folder does not exist.
                    Directory.Delete(folderPath + IMAGE_FOLDER_NAME, true);
                }
            }

            // Reached only when every step above completed without throwing.
            StatusDisplay.SetStatus (null, 0, true);
        }

        public static void WriteAnalyses(string folderPath, string imageID, OutputData toJSON)
        {
            // With null data nothing is written; otherwise imageID is overwritten on the passed
            // object before serializing.
            if (toJSON != null)
            {
                toJSON.imageID = imageID;
                string json = JsonConvert.SerializeObject(toJSON);
                File.WriteAllText(folderPath + JSON_FILE_NAME, json);
            }
        }

        public static string WriteReport(string folderPath, MedicalImage<short>.Metadata metadata, 
                                       List<Analysis> analyses, List<List<string>> imagePaths)
        {
            // Returns the full path of the saved PDF, or null without writing anything when
            // folderPath is null.
            if (folderPath != null)
            {
                // Output PDF report
                PdfDocument pdfDocument = PdfCreator.CreatePDF(new PdfData(metadata, analyses, imagePaths));
                string reportFileName = $"Report_{metadata.patientName}_{metadata.accessionNumber}.pdf";
                reportFileName = Regex.Replace(reportFileName, @"[^a-zA-Z0-9_.]+", "");
                pdfDocument.Save(Path.Combine(folderPath, reportFileName));
                return Path.Combine(folderPath, reportFileName);
            }
            return null;
        }
    }
}
