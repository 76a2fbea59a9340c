// Part of the stand-in for the maker's analyzer (see Program.cs): one segmented bone, cut out of the
// target mesh by its region, with its principal axes and points fitted to its vertices. Coordinates
// stay in the exchange files' frame (x and y swapped against patient space).
using System;
using System.Collections.Generic;
using System.Linq;
using Oblevan;
using Oblevan.DMesh;
using UnityEngine;
using Axis = Oblevan.DMesh.Axis;
using Point = Oblevan.DMesh.Point;

namespace Solver
{
    class Bone
    {
        public string name;
        public int region;
        public Vector3[] vertices;
        public int[] triangles;
        public float[] huValues;
        public Vector3 centre, min, max;
        public List<Axis> axes = new List<Axis>();
        public List<Point> points = new List<Point>();

        /// <summary>The triangles of one region with the vertices they use; null when the region has none.</summary>
        public static Bone FromRegion(Oblevan.DMesh.Mesh mesh, int region, string name, MedicalImage<short> image, Matrix4x4 toVoxel)
        {
            var indexOf = new Dictionary<int, int>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int t = 0; t < mesh.regions.Length; t++)
            {
                if (mesh.regions[t] != region)
                    continue;
                for (int k = 0; k < 3; k++)
                {
                    int v = mesh.triangles[t * 3 + k];
                    if (!indexOf.TryGetValue(v, out int index))
                    {
                        indexOf.Add(v, index = vertices.Count);
                        vertices.Add(mesh.vertices[v]);
                    }
                    triangles.Add(index);
                }
            }
            if (triangles.Count == 0)
                return null;

            var bone = new Bone { name = name, region = region, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            bone.min = vertices.Aggregate(Vector3.Min);
            bone.max = vertices.Aggregate(Vector3.Max);
            bone.FitAxes();
            // The HU value of the voxel nearest to each vertex.
            Vector3Int d = image.voxelDimensions;
            bone.huValues = vertices.Select(v =>
            {
                Vector3 voxel = toVoxel.MultiplyPoint3x4(ToPatient(v));
                int x = Mathf.Clamp(Mathf.RoundToInt(voxel.x), 0, d.x - 1), y = Mathf.Clamp(Mathf.RoundToInt(voxel.y), 0, d.y - 1), z = Mathf.Clamp(Mathf.RoundToInt(voxel.z), 0, d.z - 1);
                return (float)image.data[(z * d.x + x) * d.y + y];
            }).ToArray();
            return bone;
        }

        public static Vector3 ToPatient(Vector3 v) => new Vector3(v.y, v.x, v.z);

        /// <summary>
        /// Axes "_axis_0" (longest) to "_axis_2" along the principal directions of the vertices, each spanning
        /// the bone through its centre; points at the centre and at both ends of the main axis.
        /// </summary>
        void FitAxes()
        {
            double[] mean = new double[3];
            foreach (Vector3 v in vertices)
                for (int i = 0; i < 3; i++)
                    mean[i] += v[i] / vertices.Length;
            var covariance = new double[3, 3];
            foreach (Vector3 v in vertices)
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        covariance[i, j] += (v[i] - mean[i]) * (v[j] - mean[j]) / vertices.Length;
            Eigen(covariance, out double[] values, out double[,] vectors);

            centre = new Vector3((float)mean[0], (float)mean[1], (float)mean[2]);
            foreach (int k in Enumerable.Range(0, 3).OrderByDescending(k => values[k]))
            {
                var direction = new Vector3((float)vectors[0, k], (float)vectors[1, k], (float)vectors[2, k]).normalized;
                // Eigenvectors have no sign: the largest component is made positive.
                int largest = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(direction[i])).First();
                if (direction[largest] < 0)
                    direction = -direction;
                float low = vertices.Min(v => Vector3.Dot(v - centre, direction));
                float high = vertices.Max(v => Vector3.Dot(v - centre, direction));
                axes.Add(new Axis
                {
                    name = $"{name}_axis_{axes.Count}",
                    parent = name,
                    start = centre + low * direction,
                    end = centre + high * direction,
                    valid = true,
                    visible = true,
                    modelParams = new[] { (float)Math.Sqrt(Math.Max(0, values[k])) }
                });
            }
            points.Add(NewPoint("centre", centre));
            points.Add(NewPoint("start", axes[0].start));
            points.Add(NewPoint("end", axes[0].end));
        }

        Point NewPoint(string suffix, Vector3 at) => new Point
        {
            name = $"{name}_{suffix}",
            parent = name,
            point = at,
            valid = true,
            visible = true,
            modelParams = new[] { (at - centre).magnitude }
        };

        /// <summary>Cyclic Jacobi rotations of a symmetric 3x3 matrix: eigenvalues and eigenvectors (as columns).</summary>
        static void Eigen(double[,] a, out double[] values, out double[,] vectors)
        {
            vectors = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                if (off < 1e-20)
                    break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = vectors[k, p], vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq;
                            vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }

        public DMeshObject ToDMeshObject() => new DMeshObject("mesh",
            DMeshField.NameField(name),
            DMeshField.Vector3ArrayField("vertices", vertices),
            DMeshField.ArrayField("elements", triangles),
            DMeshField.ArrayField("regions", Enumerable.Repeat(region, triangles.Length / 3).ToArray()),
            DMeshField.ValueField("labelIndex", region),
            DMeshField.ArrayField("huValues", huValues));

        /// <summary>A plain volume mesh: one tetrahedron from each surface triangle to the bone's centre.</summary>
        public VolumeMesh ToVolumeMesh() => new VolumeMesh
        {
            name = name,
            vertices = vertices.Append(centre).ToArray(),
            elements = Enumerable.Range(0, triangles.Length / 3).SelectMany(t => new[] { triangles[t * 3], triangles[t * 3 + 1], triangles[t * 3 + 2], vertices.Length }).ToArray(),
            regions = Enumerable.Repeat(region, triangles.Length / 3).ToArray()
        };
    }
}
