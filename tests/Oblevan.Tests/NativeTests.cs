/*
 * Checks the mesh algorithms on small synthetic inputs: marching cubes after noise removal on a
 * voxel block, random-walk labelling of a folded triangle strip, and the native plane cut of a
 * unit cube. IsClosed and Area are shared checks; the cube test creates native mesh handles and
 * deletes each one at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Oblevan.Tests
{
    public class NativeTests
    {
        // Every directed edge of a closed, consistently wound surface meets its reverse exactly once.
        static bool IsClosed(int[] triangles)
        {
            var edges = new Dictionary<(int, int), int>();
            for (int i = 0; i < triangles.Length; i++)
            {
                var e = (triangles[i], triangles[i % 3 == 2 ? i - 2 : i + 1]);
                edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
            }
            return edges.All(e => e.Value == 1 && edges.TryGetValue((e.Key.Item2, e.Key.Item1), out int r) && r == 1);
        }

        static float Area(Vector3[] v, int[] t)
        {
            float area = 0;
            // Each triangle adds half the length of the cross product of two of its edges.
            for (int i = 0; i < t.Length; i += 3)
                area += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2;
            return area;
        }

        [Fact]
        public void BoneBlockInAirGivesClosedOutwardSurfaceAndSpeckIsRemoved()
        {
            // x = 8, y = 10, z = 7 voxels, y fastest in memory; bone at x 2..5, y 3..7, z 2..4 and a one-voxel speck.
            var dims = new Vector3Int(8, 10, 7);
            var data = new short[8 * 10 * 7];
            for (int z = 0, i = 0; z < 7; z++)
                for (int x = 0; x < 8; x++)
                    for (int y = 0; y < 10; y++, i++)
                        data[i] = (short)((x >= 2 && x <= 5 && y >= 3 && y <= 7 && z >= 2 && z <= 4) || (x == 6 && y == 1 && z == 5) ? 1000 : -1000);
            var toPatient = Matrix4x4.TRS(new Vector3(10, 20, 30), Quaternion.identity, new Vector3(0.5f, 0.5f, 1f));
            var image = new MedicalImage<short>(data, dims, new Vector3(0.5f, 0.5f, 1f), toPatient, "", "", "", "", "", "", false, null);

            // Without removing the speck at voxel (6, 1, 5), the bounds below would reach x 6.35,
            // y 0.65 and z 5.35 in voxel units.
            CommonAlgorithms.RemoveNoise(image, 300, 5f);
            MeshData mesh = CommonAlgorithms.MarchingCubes(image, 300);

            Assert.True(IsClosed(mesh.triangles));
            // The iso level 300 lies 0.65 voxel from the bone voxel towards the air.
            Vector3 min = new Vector3(10 + 0.5f * 1.65f, 20 + 0.5f * 2.65f, 30 + 1.65f), max = new Vector3(10 + 0.5f * 5.35f, 20 + 0.5f * 7.35f, 30 + 4.35f);
            for (int k = 0; k < 3; k++)
            {
                // Min x is the air voxel at 1 plus 1300 / 2000 of the step to the bone voxel at 2,
                // which gives 1.65; times 0.5 mm plus 10 this is 10.825, checked to three
                // decimals.
                Assert.Equal(min[k], mesh.vertices.Min(v => v[k]), 3);
                Assert.Equal(max[k], mesh.vertices.Max(v => v[k]), 3);
            }
            float volume = 0;
            // Each triangle adds the signed volume of the tetrahedron it spans with the origin;
            // over a closed surface the sum is the enclosed volume, and it is positive only when
            // the triangles wind outward.
            for (int i = 0; i < mesh.triangles.Length; i += 3)
                volume += Vector3.Dot(mesh.vertices[mesh.triangles[i]], Vector3.Cross(mesh.vertices[mesh.triangles[i + 1]], mesh.vertices[mesh.triangles[i + 2]])) / 6;
            Assert.True(volume > 0.9f * (max - min).Volume(), $"volume {volume}");
        }

        [Fact]
        public void RandomWalksSplitsFoldedStripBetweenTwoSeeds()
        {
            // A strip of 20 quads, flat for 10 and bent up by 90 degrees for the other 10.
            const int n = 20;
            // Vertices come in pairs across the strip (j = 0, 1); from i = 11 on they rise along z
            // at x = 10, so quads 10 to 19 stand upright.
            var vertices = new Vector3[2 * (n + 1)];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j < 2; j++)
                    vertices[2 * i + j] = i <= n / 2 ? new Vector3(i, j, 0) : new Vector3(n / 2, j, i - n / 2);
            var triangles = new int[6 * n];
            for (int i = 0; i < n; i++)
            {
                int a = 2 * i;
                Array.Copy(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 }, 0, triangles, 6 * i, 6);
            }
            // Seeds hold one label per triangle: the first triangle gets 3 and the last gets 7.
            // The 20 flat triangles are expected to be labelled 3 and the 20 upright ones 7.
            var seeds = new int[2 * n];
            seeds[0] = 3;
            seeds[2 * n - 1] = 7;
            int[] regions = null;

            RandomWalks.Run(triangles, vertices, seeds, Enumerable.Repeat(true, 2 * n).ToArray(), r => regions = r);

            Assert.Equal(Enumerable.Repeat(3, n).Concat(Enumerable.Repeat(7, n)), regions);
        }

        [Fact]
        public void PlaneCutOfClosedCubeGivesTwoClosedPiecesWhoseAreasAddUp()
        {
            // Corner i takes x, y and z from its bits 0, 1 and 2; the twelve triangles close the
            // cube.
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++) vertices[i] = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
            int[] triangles = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            IntPtr cube = DMeshLibrary.NewTriangleMesh(vertices, triangles), below = DMeshLibrary.NewTriangleMesh(), above = DMeshLibrary.NewTriangleMesh();

            Assert.True(DMeshLibrary.MeshPlaneCut(new Vector3(0.5f, 0.5f, 0.3f), Vector3.forward, 0f, cube, IntPtr.Zero, below, above, IntPtr.Zero, IntPtr.Zero));

            int[] t0 = DMeshLibrary.GetElements(below), t1 = DMeshLibrary.GetElements(above);
            Vector3[] v0 = DMeshLibrary.GetVertices(below), v1 = DMeshLibrary.GetVertices(above);
            Assert.True(IsClosed(t0) && IsClosed(t1));
            Assert.Equal(0.3f, v0.Max(v => v.z), 4);
            // Below z 0.3: floor 1 + four walls of 0.3 + cap 1 = 3.2. Above: 1 + 4 × 0.7 + 1 =
            // 4.8. So both pieces must be capped.
            Assert.Equal(3.2f, Area(v0, t0), 3);
            Assert.Equal(4.8f, Area(v1, t1), 3);
            DMeshLibrary.DeleteTriangleMesh(ref cube);
            DMeshLibrary.DeleteTriangleMesh(ref below);
            DMeshLibrary.DeleteTriangleMesh(ref above);
        }
    }
}
