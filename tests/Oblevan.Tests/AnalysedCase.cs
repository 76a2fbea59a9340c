using System.Linq;
using System.Reflection;
using System.Threading;
using Oblevan.UI;
using UnityEngine;

namespace Oblevan.Tests
{
    /// <summary>
    /// A case analysed through the program: the ankle program of the local build (analyzer on this computer),
    /// a two-bone image loaded through the flow controller's own path, tibia and talus seeded through the
    /// program's own seeding path (MeshSegmentation.SetMeshRegionSeeds, Main3DView.OnMeshRegionSeedsSet), then
    /// the analyzer run from the real buttons. Use: <c>AnalysedCase.Seeded(); AnalysedCase.Run();</c>
    /// (or <c>AnalysedCase.Analysed(ProductName.Osteotomy)</c>).
    /// </summary>
    static class AnalysedCase
    {
        public const string RunButton = "click Canvas/mainView/runSolverButton", Confirm = "click Canvas/Popups/LateralityPopup/confirmButton";

        /// <summary>The ankle program (with OrthoAnkle and the licences) with a seeded two-bone model in the 3D tab.</summary>
        public static FlowController Seeded(params ProductName[] licences)
        {
            ProductInformation product = Launcher.CustomerProduct();
            product.cloudBuild = false;
            Try.Try.Open(ProgramScene.Ankle, product, licences.Append(ProductName.OrthoAnkle).ToArray());
            Play.Run();
            // A tibia (x, y 8..13, z 14..35) above a talus (x 4..17, y 6..13, z 4..9) in a 24 x 24 x 40 image.
            var dimensions = new Vector3Int(24, 24, 40);
            var data = new short[24 * 24 * 40];
            for (int i = 0; i < data.Length; i++)
            {
                int x = i % 24, y = i / 24 % 24, z = i / 576;
                bool tibia = x >= 8 && x <= 13 && y >= 8 && y <= 13 && z >= 14 && z <= 35;
                bool talus = x >= 4 && x <= 17 && y >= 6 && y <= 13 && z >= 4 && z <= 9;
                data[i] = (short)(tibia || talus ? 1000 : -1000);
            }
            var image = new MedicalImage<short>(data, dimensions, new Vector3(0.5f, 0.5f, 1f), Matrix4x4.identity, "A1", "Doe^Jane", "P1", "ANKLE", "R", "1", false, null);
            FlowController flow = Object.FindObjectOfType<FlowController>();
            typeof(FlowController).GetMethod("OnReceiveImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(flow, new object[] { image });

            Main3DView view = Object.FindObjectOfType<Main3DView>();
            MeshSegmentation segmentation = null;
            FieldInfo centroids = typeof(MeshSegmentation).GetField("triangleCentroids", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < 200 && (segmentation == null || centroids.GetValue(segmentation) == null); i++)
            {
                Thread.Sleep(10);
                Play.Run();
                segmentation = view.GetPatientSegmentation();
            }
            // A seed on the tibia's top face and one on the talus's bottom face.
            UnityEngine.Mesh mesh = segmentation.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] triangleCentroids = Enumerable.Range(0, mesh.triangles.Length / 3)
                .Select(t => (mesh.vertices[mesh.triangles[3 * t]] + mesh.vertices[mesh.triangles[3 * t + 1]] + mesh.vertices[mesh.triangles[3 * t + 2]]) / 3).ToArray();
            Bounds bounds = mesh.bounds;
            segmentation.SetMeshRegionSeeds(new System.Collections.Generic.List<SeedPoint> {
                new SeedPoint { regionIndex = 1, coords = triangleCentroids.OrderByDescending(c => c.z).First() },
                new SeedPoint { regionIndex = 3, coords = triangleCentroids.OrderBy(c => c.z).First() } });
            view.OnMeshRegionSeedsSet();
            Play.Run();
            return flow;
        }

        /// <summary>Presses run, confirms the laterality and runs frames until the analyzer's run has ended; returns the console's output.</summary>
        public static string Run(params string[] commands)
        {
            string output = Play.Run(commands.Length > 0 ? commands : new[] { RunButton, Confirm });
            for (int i = 0; i < 3000 && !Ended(); i++)
            {
                Thread.Sleep(10);
                output += Play.Run();
            }
            return output;
        }

        static bool Ended() => !(StatusDisplay.GetStatus(0) ?? string.Empty).StartsWith("Running analyzer") && StatusDisplay.GetStatus(0) != "Starting analyzer" && StatusDisplay.GetStatus(0) != "Segmenting 3D model";
    }
}
