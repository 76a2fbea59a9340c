/*
 * Drives the 3D tab's bone marking through console commands and checks the mesh segmentation's
 * state directly. Marking loads a patient, enters marking mode and turns a chosen triangle into a
 * screen click. The first three tests feed those clicks to Play.Run and read labels, guide text
 * and regions back. Strip builds a small flat mesh in code and waits for its adjacency, so the
 * last two tests can call the seeding and clearing methods with hand-made hits and exact triangle
 * counts. Sharing the Player collection makes xUnit run these tests one at a time with the others
 * in it.
 */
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
        public readonly Main3DView view;
        public readonly MeshSegmentation segmentation;
        public readonly Mesh mesh;

        public Marking() : this(PatientIn3D.Load()) { }

        public Marking(Main3DView view)
        {
            this.view = view;
            // The segmentation is looked up only after the start click and two frames. The mesh
            // kept is its shared mesh, so the vertex colors the tests read are the ones written on
            // that mesh.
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
            // This camera serves twice: its forward direction drives the facing test, and it
            // projects centroids to screen pixels.
            Camera camera = view.GetComponent<CameraController>()._camera;
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            // Each triangle's normal is the cross product of its two edges from the first vertex,
            // moved to world space. A dot with the camera's forward below -0.9 keeps only
            // triangles turned within about 26 degrees of straight at the camera. The remaining
            // centroids are projected to the screen, and ordering by -up * y puts the largest y
            // first for up = 1 and the smallest for up = -1. First throws when no triangle passes
            // the filter.
            Vector3 point = Enumerable.Range(0, t.Length / 3)
                .Where(i => Vector3.Dot(segmentation.transform.TransformDirection(Vector3.Cross(v[t[3 * i + 1]] - v[t[3 * i]], v[t[3 * i + 2]] - v[t[3 * i]])).normalized, camera.transform.forward) < -0.9f)
                .Select(i => camera.WorldToScreenPoint(segmentation.transform.TransformPoint((v[t[3 * i]] + v[t[3 * i + 1]] + v[t[3 * i + 2]]) / 3)))
                .OrderBy(p => -up * p.y).First();
            // Screen coordinates are rounded to whole pixels for the console's mouse command.
            return $"mouse left {Mathf.RoundToInt(point.x)} {Mathf.RoundToInt(point.y)}";
        }

        /// <summary>The view's region at its index (bones from 1 in the helper's order: 1 tibia, 2 fibula).</summary>
        public MeshRegion Region(int index) => ((MeshRegion[])typeof(Main3DView).GetField("meshRegions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view))[index];

        /// <summary>
        /// Transform.Find returns null for a missing path, so a wrong path fails here with a null
        /// reference rather than an assertion.
        /// </summary>
        public string Text(string path) => view.transform.Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// GetComponentsInChildren without includeInactive returns only active labels, in hierarchy
        /// order. So the tests' sequence checks also test where a label sits among its siblings.
        /// </summary>
        public IEnumerable<string> Labels => view.transform.Find("SegmentationLabels").GetComponentsInChildren<TMP_Text>().Select(label => label.text);
    }

    [Collection("Player")]
    public class SegmentationTests
    {
        [Fact]
        public void ClicksSeedTwoBonesAndTheSegmentationGivesEveryTriangleARegionConnectedToItsSeed()
        {
            var marking = new Marking();
            // The top-most facing triangle is clicked first and the bottom-most second. The first
            // click seeds region 1 and the second region 2, as the guide text and the TIB, FIB
            // labels then show.
            Play.Run(marking.Click(1), marking.Click(-1));
            Assert.Equal("MARK TALUS (2/14)", marking.Text("guideText"));
            Assert.Equal(new[] { "TIB", "FIB" }, marking.Labels);
            // The ?? true makes a missing Disabler fail this check too, so it asserts that the
            // object exists and is inactive.
            Assert.False(Object.FindObjectOfType<FlowController>().transform.parent.Find("ExitPanel/saveCaseButton/Disabler")?.gameObject.activeSelf ?? true);

            Play.Run("click Canvas/mainView/doSegmentButton");
            MeshRegion tibia = marking.Region(1), fibula = marking.Region(2);
            // Segmentation is polled: at most 100 runs of Play.Run with no commands, stopping once
            // the tibia reports IsSegmented.
            for (int i = 0; i < 100 && !tibia.IsSegmented; i++) Play.Run();
            int[] regions = marking.segmentation.GetRegions();
            // The regions array has one entry per triangle, so equal counts mean every triangle
            // went to the tibia or the fibula, provided the two areas don't overlap.
            Assert.Equal(regions.Length, tibia.Area.Count + fibula.Area.Count);
            int[] neighbors = null;
            // neighbors holds three entries per triangle, with negative values where an edge has
            // no neighbor. It is read right after the call, so the callback must have run by the
            // time BuildTriangleAdjacency returns.
            TriangleAdjacencyRunner.BuildTriangleAdjacency(marking.mesh.triangles, marking.mesh.vertices, (n, normals, centroids) => neighbors = n);
            foreach (MeshRegion region in new[] { tibia, fibula })
            {
                // A breadth-first search from the first seed triangle crosses only into neighbors
                // with the same region index. Reaching as many triangles as the region's Area
                // shows the region is one connected piece containing its seed.
                var reached = new HashSet<int> { region.Seed[0] };
                for (var queue = new Queue<int>(reached); queue.Count > 0;)
                    foreach (int n in neighbors.Skip(3 * queue.Dequeue()).Take(3))
                        if (n >= 0 && regions[n] == region.Index && reached.Add(n)) queue.Enqueue(n);
                Assert.Equal(region.Area.Count, reached.Count);
            }
            // Every vertex color must be one of the two region colors, so no triangle is left
            // uncolored.
            Assert.All(marking.mesh.colors32, c => Assert.Contains(c, new[] { tibia.Color, fibula.Color }));
            Assert.Equal("2 OF 14 BONES MARKED", marking.Text("guideText"));
        }

        [Fact]
        public void AClearedRegionIsSeededAgain()
        {
            var marking = new Marking();
            // The click string is kept so the same screen point can be clicked again after
            // clearing.
            string tibiaClick = marking.Click(1);
            Play.Run(tibiaClick, marking.Click(-1));
            MeshRegion tibia = marking.Region(1);

            // The tibia is picked in the dropdown first so clearRegionButton acts on that region
            // alone; the fibula keeps its seed and label.
            Play.Run("pick Canvas/mainView/segmentationDropdown tibia", "click Canvas/mainView/clearRegionButton");
            Assert.False(tibia.IsSeedSet);
            Assert.DoesNotContain(1, marking.segmentation.GetRegions());
            Assert.Equal(new[] { "FIB" }, marking.Labels);
            Assert.Equal("MARK TIBIA (1/14)", marking.Text("guideText"));

            // With the camera unchanged, the replayed click hits the same triangle and seeds the
            // tibia again; its label now comes after FIB.
            Play.Run(tibiaClick);
            Assert.True(tibia.IsSeedSet);
            Assert.Contains(1, marking.segmentation.GetRegions());
            Assert.Equal(new[] { "FIB", "TIB" }, marking.Labels);
        }

        [Fact]
        public void AClickBesideTheModelSeedsNothing()
        {
            var marking = new Marking();
            // Screen y counts up from the bottom, so this point is five pixels in from the
            // top-left corner, where the test expects no part of the model.
            Play.Run($"mouse left 5 {Screen.height - 5}");
            Assert.False(marking.Region(1).IsSeedSet);
            Assert.All(marking.segmentation.GetRegions(), r => Assert.Equal(0, r));
            Assert.Empty(marking.Labels);
            Assert.Equal("MARK TIBIA (0/14)", marking.Text("guideText"));
        }
    

        /// <summary>A flat strip of 20 quads 0.8 wide and 1 high along x (triangles 2i and 2i + 1 in quad i), split by regions 1 and 2 and "Other".</summary>
        static (MeshSegmentation, MeshRegion[]) Strip()
        {
            const int n = 20;
            // Vertex i sits at x = (i / 2) * 0.8 with integer division and y = i % 2. Even
            // vertices form the bottom edge and odd ones the top, giving 42 vertices for 20 quads.
            var mesh = new Mesh { vertices = Enumerable.Range(0, 2 * (n + 1)).Select(i => new Vector3(i / 2 * 0.8f, i % 2, 0)).ToArray() };
            // Quad i gives triangles (2i, 2i + 2, 2i + 1) and (2i + 1, 2i + 2, 2i + 3), 40 in all.
            // Triangle 2i has two corners on the bottom edge and 2i + 1 two on the top.
            mesh.triangles = Enumerable.Range(0, n).SelectMany(i => new[] { 2 * i, 2 * i + 2, 2 * i + 1, 2 * i + 1, 2 * i + 2, 2 * i + 3 }).ToArray();
            var strip = new GameObject("Strip");
            strip.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshSegmentation segmentation = strip.AddComponent<MeshSegmentation>();
            // Slot 0 is null and the last region has index 100, so array positions match region
            // indices only for 1 and 2.
            var regions = new[] { null, new MeshRegion(1, "tibia", "TIB", Color.red, null), new MeshRegion(2, "fibula", "FIB", Color.green, null), new MeshRegion(100, "Other", "Other", Color.gray, null) };
            // The adjacency built by Initialize is awaited through the TriangleAdjacencyBuilt
            // event. After 10 seconds Wait returns false and the test fails instead of seeding a
            // mesh without neighbors.
            using (var built = new System.Threading.ManualResetEventSlim())
            {
                segmentation.TriangleAdjacencyBuilt += built.Set;
                segmentation.Initialize(regions);
                Assert.True(built.Wait(10000));
            }
            return (segmentation, regions);
        }

        static RaycastHit Hit(int triangle) => new RaycastHit { triangleIndex = triangle };

        [Fact]
        public void AFloodFillTakesTheTrianglesWithin3OfTheSeedThatNoOtherRegionHolds()
        {
            var (segmentation, regions) = Strip();
            // Centroids of triangle 2i at x = 0.8 (i + 1/3), y = 1/3; of 2i + 1 at x = 0.8 (i + 2/3), y = 2/3.
            segmentation.SetMeshRegionSeed(Hit(0), regions[1]);
            // From triangle 0's centroid (0.27, 0.33), triangle 7 at (2.93, 0.67) lies about 2.69
            // away and triangle 8 at (3.47, 0.33) lies 3.2 away. So triangles 0 to 7 become region
            // 1.
            Assert.Equal(Enumerable.Repeat(1, 8).Concat(Enumerable.Repeat(0, 32)), segmentation.GetRegions());
            // From triangle 9 at (3.73, 0.67), the range reaches from triangle 2 (about 2.69 away)
            // to triangle 16 (about 2.95 away), with 17 out at 3.2. Triangles 2 to 7 already
            // belong to region 1, leaving 8 to 16, nine triangles.
            segmentation.SetMeshRegionSeed(Hit(9), regions[2]);
            Assert.Equal(Enumerable.Repeat(1, 8).Concat(Enumerable.Repeat(2, 9)).Concat(Enumerable.Repeat(0, 23)), segmentation.GetRegions());
            // The seed holds the flood-filled triangles, compared after removing duplicates and
            // sorting.
            Assert.Equal(Enumerable.Range(8, 9), regions[2].Seed.Distinct().OrderBy(t => t));
        }

        [Fact]
        public void ClearingASegmentedRegionLeavesItsSeedClearingAgainTheSeedAndTheResetAll()
        {
            var (segmentation, regions) = Strip();
            segmentation.SetMeshRegionSeed(Hit(0), regions[1]);
            segmentation.SetMeshRegionSeed(Hit(39), regions[2]);
            // Segmented results are written directly: triangles 0 to 19 become region 1 and 20 to
            // 39 region 2.
            segmentation.SetSegmentedRegions(Enumerable.Repeat(1, 20).Concat(Enumerable.Repeat(2, 20)).ToArray());
            regions[1].SetSegmented();
            regions[2].SetSegmented();
            // GetDomain is all false once every triangle belongs to a segmented region, and
            // becomes true again for triangles freed below.
            Assert.All(segmentation.GetDomain(), inDomain => Assert.False(inDomain));

            // A first clear on a segmented region drops its segmentation but keeps its seed.
            // Triangles 0 to 7 stay region 1, 8 to 19 return to 0, and all of 0 to 19 rejoin the
            // domain, while the fibula's half stays out.
            segmentation.OnClearMeshRegion(regions[1]);
            Assert.Equal(Enumerable.Repeat(1, 8).Concat(Enumerable.Repeat(0, 12)).Concat(Enumerable.Repeat(2, 20)), segmentation.GetRegions());
            Assert.Equal(Enumerable.Repeat(true, 20).Concat(Enumerable.Repeat(false, 20)), segmentation.GetDomain());
            Assert.True(regions[1].IsSeedSet && !regions[1].IsSegmented && regions[1].Area.Count == 0);

            // A second clear on the same region, now only seeded, removes the seed too and resets
            // those triangles' colors to the all-zero default Color32.
            segmentation.OnClearMeshRegion(regions[1]);
            Assert.Equal(Enumerable.Repeat(0, 20).Concat(Enumerable.Repeat(2, 20)), segmentation.GetRegions());
            Assert.False(regions[1].IsSeedSet || regions[1].Seed.Any() || regions[1].SeedCoordinates.Any());
            Assert.All(segmentation.GetComponent<MeshFilter>().sharedMesh.colors32.Take(20), color => Assert.Equal(new Color32(), color));

            // ClearAllMeshRegionsAndSeeds resets both regions at once: seeds, segmentation, domain
            // and colors alike.
            segmentation.ClearAllMeshRegionsAndSeeds();
            Assert.All(segmentation.GetRegions(), region => Assert.Equal(0, region));
            Assert.All(segmentation.GetDomain(), Assert.True);
            Assert.False(regions[2].IsSeedSet || regions[2].IsSegmented || regions[2].Area.Any());
            Assert.All(segmentation.GetComponent<MeshFilter>().sharedMesh.colors32, color => Assert.Equal(new Color32(), color));
        }
    }
}
