/*
 * Runs the solver executable end to end on a case built in code and checks that every output reads
 * back through the program's readers. WriteCase puts the image, the segmented patient mesh, the
 * solver input and the job file into one folder. RunSolver starts Solver.exe on the job and
 * returns its exit code. The test then reads result meshes, axes, points, the analysis JSON, the
 * label image and the log from that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Oblevan.DMesh;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class SolverTests
    {
        /// <summary>
        /// A case folder as FlowController.RunSolver writes it: a 20x20x40 image (1 mm voxels) with two bright
        /// boxes, the patient mesh of both boxes segmented as tibia (region 1) and talus (region 3), the solver
        /// input and the job file at jobPath.
        /// </summary>
        internal static void WriteCase(string jobPath, string product = "OrthoAnkle")
        {
            string folder = Path.GetDirectoryName(jobPath);
            Directory.CreateDirectory(folder);
            var tibia = (min: new Vector3(5, 5, 10), max: new Vector3(11, 9, 35));
            var talus = (min: new Vector3(3, 4, 3), max: new Vector3(16, 9, 8));
            var dimensions = new Vector3Int(20, 20, 40);
            // Voxels are laid out with y fastest, then x, then z, at index (z * 20 + x) * 20 + y.
            // Box bounds are inclusive, so the tibia spans 7 by 5 by 26 voxels at 1000, and
            // everything outside both boxes is -1000.
            var voxels = new short[20 * 20 * 40];
            for (int z = 0; z < 40; z++)
                for (int x = 0; x < 20; x++)
                    for (int y = 0; y < 20; y++)
                        voxels[(z * 20 + x) * 20 + y] = (short)(new[] { tibia, talus }.Any(b => x >= b.min.x && x <= b.max.x && y >= b.min.y && y <= b.max.y && z >= b.min.z && z <= b.max.z) ? 1000 : -1000);
            // meshHU of 300 lies between the two voxel values used above.
            var image = new MedicalImage<short>(voxels, dimensions, Vector3.one, Matrix4x4.identity, "", "", "", "", "", "", false, null) { meshHU = 300 };
            File.WriteAllBytes(Path.Combine(folder, "image.dimage"), DMeshConvert.ToByteArray(image.ToDMeshObject(new float[] { 1, 7, 7, 20 }, 1)));

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var box in new[] { tibia, talus })
            {
                int first = vertices.Count;
                // Bits 0, 1 and 2 of the corner number pick the box's min or max for x, y and z,
                // so corner 0 is min and corner 7 is max.
                for (int i = 0; i < 8; i++)
                    vertices.Add(new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z));
                // Each of the six faces is a quad split along its first diagonal into two
                // triangles, giving 12 per box. Adding first keeps the talus indices pointing at
                // its own eight corners.
                foreach (int[] face in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } })
                    triangles.AddRange(new[] { face[0], face[1], face[2], face[0], face[2], face[3] }.Select(i => first + i));
            }
            var patientMesh = new UnityEngine.Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            // All tibia triangles come before all talus ones, so 12 ones are followed by 12
            // threes.
            int[] regions = Enumerable.Repeat(1, 12).Concat(Enumerable.Repeat(3, 12)).ToArray();
            MeshUtility.WritePatientMeshToDMesh(patientMesh, regions, Path.Combine(folder, "targetMeshes.dmesh"), 1);

            File.WriteAllText(Path.Combine(folder, "solverInput.json"), SolverInput.ToJsonFormat(new SolverInput { imagePath = "scan", targetMeshes = "targetMeshes.dmesh", bodyPart = "Ankle", uncompressedImageSize = -1 }));
            File.WriteAllText(jobPath, JobFile.ToJsonFormat(new JobFile { product = product, pathToSolverInfo = "solverInput.json", pathToImage = "image.lz4", hwId = "1", additionalArgs = new List<string>() }));
        }

        internal static int RunSolver(string jobPath)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Solver.exe"), "\"" + jobPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var solver = Process.Start(start))
            {
                // Output is drained before waiting so the solver can't block on a full pipe; its
                // content is not used.
                solver.StandardOutput.ReadToEnd();
                solver.WaitForExit();
                return solver.ExitCode;
            }
        }

        [Fact]
        public void AnalyzerResultsReadBackAsTheProgramReadsThem()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string jobPath = Path.Combine(folder, "job_1.json");
            WriteCase(jobPath);
            Assert.Equal(0, RunSolver(jobPath));

            string results = Path.Combine(folder, "resultMeshes/resultMeshes.dmesh");
            Assert.Equal(new[] { "tibia", "talus" }, Reader.ReadMeshes(results).Select(m => m.name));
            Oblevan.Axis[] axes = Reader.ReadAxes(results).Select(a => a.ToAxis()).ToArray();
            Oblevan.Point[] points = Reader.ReadPoints(results).Select(p => p.ToPoint()).ToArray();
            Assert.Contains(Reader.ReadAxes(results), a => a.name == "talus_axis_0" && a.parent == "talus" && a.modelParams.Length == 1);
            Assert.True(Reader.ReadBoundingBox(results, out var bounds));
            // The talus min corner (3, 4, 3) is the smallest of both boxes; with its first two
            // coordinates swapped it reads back as (4, 3, 3).
            Assert.Equal(new Vector3(4, 3, 3), bounds.vertex0);

            Dictionary<string, string> jsonFiles = Reader.ReadJsonFiles(Path.Combine(folder, "jsonFiles.dmesh"));
            Assert.Contains("options.json", jsonFiles.Keys);
            var analysis = Analysis.FromTemplate(AnalysisTemplate.Deserialize(jsonFiles["AnkleAnalysis.json"]), Reader.ReadMeasurements(results), axes, points);
            Assert.Equal(90f, analysis.sections["Alignment"]["Tibiotalar angle"].value, 3);
            // The tibia box runs from z = 10 to 35 in 1 mm voxels, giving the expected length of
            // 25.
            Assert.Equal(25f, analysis.sections["Distances"]["Tibia length"].value, 3);
            // No fibula was segmented, so this angle has no value; the log below carries a warning
            // about it.
            Assert.True(float.IsNaN(analysis.sections["Alignment"]["Tibiofibular angle"].value));

            string labels = Path.Combine(folder, "labels.dimage");
            // Sorted by label index, the names come out as soft tissue, tibia and talus.
            Assert.Equal(new[] { "softTissue", "tibia", "talus" }, Reader.ReadIndexNameMap(labels).OrderBy(e => e.Key).Select(e => e.Value));
            short[] labelMap = Reader.ReadLabelMap(labels);
            // Indices follow the voxel layout above. z = 20, x = 7, y = 7 lies inside the tibia
            // box; z = 5, x = 14, y = 6 inside the talus box; and index 0 outside both.
            Assert.Equal(1, labelMap[(20 * 20 + 7) * 20 + 7]);
            Assert.Equal(3, labelMap[(5 * 20 + 14) * 20 + 6]);
            Assert.Equal(0, labelMap[0]);
            Assert.Equal(2, Reader.ReadVolumeMeshes(Path.Combine(folder, "resultMeshes/volumeMeshes.dmesh")).Length);
            Assert.Equal(2, ResultParser.ParseSolverOutputs(Path.Combine(folder, "solverOutput.json")).meshes.Count);

            var log = SolverLogParser.CreateParsedLog(Path.Combine(folder, "solver_log.txt"));
            Assert.Contains(log, e => e.MessageType == MessageType.Warning && e.Message.StartsWith("Tibiofibular angle"));
            Assert.DoesNotContain(log, e => e.MessageType == MessageType.Error);
            Assert.Equal("100", log.Last(e => e.MessageType == MessageType.Status).Message);
        }
    }
}
