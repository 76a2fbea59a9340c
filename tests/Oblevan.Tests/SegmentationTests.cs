using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    /// <summary>The 3D tab in marking mode: a loaded patient, the start of the segmentation pressed.</summary>
    class Marking
    {
        public readonly Main3DView view = PatientIn3D.Load();
        public readonly MeshSegmentation segmentation;
        public readonly Mesh mesh;

        public Marking()
        {
            Play.Run("click Canvas/mainView/startSegmentationButton", "frames 2");
            segmentation = view.GetPatientSegmentation();
            mesh = segmentation.GetComponent<MeshFilter>().sharedMesh;
        }

        /// <summary>
        /// The console's click at the screen point of the centroid of the triangle, facing the camera, that is
        /// highest (up = 1) or lowest (up = -1) on the screen.
        /// </summary>
        public string Click(int up)
        {
            Camera camera = view.GetComponent<CameraController>()._camera;
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            Vector3 point = Enumerable.Range(0, t.Length / 3)
                .Where(i => Vector3.Dot(segmentation.transform.TransformDirection(Vector3.Cross(v[t[3 * i + 1]] - v[t[3 * i]], v[t[3 * i + 2]] - v[t[3 * i]])).normalized, camera.transform.forward) < -0.9f)
                .Select(i => camera.WorldToScreenPoint(segmentation.transform.TransformPoint((v[t[3 * i]] + v[t[3 * i + 1]] + v[t[3 * i + 2]]) / 3)))
                .OrderBy(p => up * p.y).First();
            return $"mouse left {Mathf.RoundToInt(point.x)} {Mathf.RoundToInt(point.y)}";
        }

        /// <summary>The view's region at its index (bones from 1 in the helper's order: 1 tibia, 2 fibula).</summary>
        public MeshRegion Region(int index) => ((MeshRegion[])typeof(Main3DView).GetField("meshRegions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view))[index];

        public string Text(string path) => view.transform.Find(path).GetComponent<TMP_Text>().text;

        public IEnumerable<string> Labels => view.transform.Find("SegmentationLabels").GetComponentsInChildren<TMP_Text>().Select(label => label.text);
    }

    [Collection("Player")]
    public class SegmentationTests
    {
        [Fact]
        public void ClicksSeedTwoBonesAndTheSegmentationGivesEveryTriangleARegionConnectedToItsSeed()
        {
            var marking = new Marking();
            Play.Run(marking.Click(1), marking.Click(-1));
            Assert.Equal("MARK TALUS (2/14)", marking.Text("guideText"));
            Assert.Equal(new[] { "TIB", "FIB" }, marking.Labels);
            Assert.False(Object.FindObjectOfType<FlowController>().transform.parent.Find("ExitPanel/saveCaseButton/Disabler")?.gameObject.activeSelf ?? true);

            Play.Run("click Canvas/mainView/doSegmentButton");
            MeshRegion tibia = marking.Region(1), fibula = marking.Region(2);
            for (int i = 0; i < 100 && !tibia.IsSegmented; i++) Play.Run();
            int[] regions = marking.segmentation.GetRegions();
            Assert.Equal(regions.Length, tibia.Area.Count + fibula.Area.Count);
            int[] neighbors = null;
            TriangleAdjacencyRunner.BuildTriangleAdjacency(marking.mesh.triangles, marking.mesh.vertices, (n, normals, centroids) => neighbors = n);
            foreach (MeshRegion region in new[] { tibia, fibula })
            {
                var reached = new HashSet<int> { region.Seed[0] };
                for (var queue = new Queue<int>(reached); queue.Count > 0;)
                    foreach (int n in neighbors.Skip(3 * queue.Dequeue()).Take(3))
                        if (n >= 0 && regions[n] == region.Index && reached.Add(n)) queue.Enqueue(n);
                Assert.Equal(region.Area.Count, reached.Count);
            }
            Assert.All(marking.mesh.colors32, c => Assert.Contains(c, new[] { tibia.Color, fibula.Color }));
            Assert.Equal("2 OF 14 BONES MARKED", marking.Text("guideText"));
        }

        [Fact]
        public void AClearedRegionIsSeededAgain()
        {
            var marking = new Marking();
            string tibiaClick = marking.Click(1);
            Play.Run(tibiaClick, marking.Click(-1));
            MeshRegion tibia = marking.Region(1);

            Play.Run("pick Canvas/mainView/segmentationDropdown tibia", "click Canvas/mainView/clearRegionButton");
            Assert.False(tibia.IsSeedSet);
            Assert.DoesNotContain(1, marking.segmentation.GetRegions());
            Assert.Equal(new[] { "FIB" }, marking.Labels);
            Assert.Equal("MARK TIBIA (1/14)", marking.Text("guideText"));

            Play.Run(tibiaClick);
            Assert.True(tibia.IsSeedSet);
            Assert.Contains(1, marking.segmentation.GetRegions());
            Assert.Equal(new[] { "FIB", "TIB" }, marking.Labels);
        }

        [Fact]
        public void AClickBesideTheModelSeedsNothing()
        {
            var marking = new Marking();
            Play.Run($"mouse left 5 {Screen.height - 5}");
            Assert.False(marking.Region(1).IsSeedSet);
            Assert.All(marking.segmentation.GetRegions(), r => Assert.Equal(0, r));
            Assert.Empty(marking.Labels);
            Assert.Equal("MARK TIBIA (0/14)", marking.Text("guideText"));
        }
    }
}
