/*
 * Surface mesh data from DMesh. ToUnityMesh builds a Unity mesh whose vertex colours come from the
 * optional "huValues" vertex field or, if that is absent, from one flat tint. The mesh then goes
 * through MeshUtility's handedness and element-order flips before its bounds are recomputed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Oblevan.DMesh
{
    public class Mesh
    {
        public string name;
        public Vector3[] vertices;
        public int[] triangles;
        public int[] regions;
        public int[] landmarks;
        public Vector3[] rimLocations;
        public int[] rimRegions;
        public string patientID;
        public string imageID;
        public int maxRegionNumber;
        public int labelIndex;
        public ModelState modelState;
        public bool valid;
        public bool visible;
        public Dictionary<string, float[]> vertexFields = new Dictionary<string, float[]>();

        public UnityEngine.Mesh ToUnityMesh()
        {
            UnityEngine.Color[] colors;
            // The colour array takes its length from huValues, so that field needs exactly one
            // value per vertex.
            if (vertexFields.TryGetValue("huValues", out var huValues))
            {                
                colors = new UnityEngine.Color[huValues.Length];
                float min = -1000f;
                float max = 1000f;
                for (int i = 0; i < colors.Length; i++)
                {
                    // Maps [-1000, 1000] linearly onto [0, 1] and clamps, then scales the tint by
                    // 1.4 with alpha 0.5. A value of 0 gives 0.5 and red 0.5 * 0.890 * 1.4 ≈
                    // 0.623, while anything at or below -1000 gives black at half alpha.
                    float color = (huValues[i] - min) / (max - min);
                    color = (color < 0.0f)
                        ? 0.0f
                        : (color > 1.0f
                            ? 1.0f
                            : color);
                    colors[i] = new UnityEngine.Color(color * 0.890f * 1.4f, color * 0.855f * 1.4f, color * 0.788f * 1.4f, 0.5f);
                }
            }
            else
            {
                colors = new UnityEngine.Color[vertices.Length];
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = new UnityEngine.Color(0.89f, 0.855f, 0.788f, 0.5f);
            }

            // UInt32 indices allow more than 65535 vertices. Vertices are assigned before
            // triangles because Unity checks triangle indices against the current vertex count.
            var mesh = new UnityEngine.Mesh
            {
                indexFormat = IndexFormat.UInt32,
                name = this.name,
                vertices = this.vertices,
                triangles = this.triangles,
                colors = colors
            };

            MeshUtility.FlipHandednessXY(mesh);
            MeshUtility.FlipElementOrder(mesh);

            // Runs last so the bounds match the vertices as they stand after the two MeshUtility
            // calls.
            mesh.RecalculateBounds();

            return mesh;
        }
    }
}
