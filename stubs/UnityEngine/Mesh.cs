// Stand-in for the Unity engine (the host program, which is not rebuilt): a mesh that holds its data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Color[] m_Colors = new Color[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] int[] m_Triangles = new int[0];
        [SerializeField] IndexFormat m_IndexFormat = IndexFormat.UInt16;
        [SerializeField] Bounds m_Bounds;
        [SerializeField] int m_SubMeshCount = 1;

        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get => m_SubMeshCount; set => m_SubMeshCount = value; }
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (indexFormat == IndexFormat.UInt16 && m_Vertices.Length > 65535)
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                RecalculateBounds();
            }
        }
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                // Only the index range is checked here; Unity also rejects a triangle list whose
                // length is not a multiple of three.
                int[] t = value ?? new int[0];
                foreach (int i in t)
                    if (i < 0 || i >= m_Vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                m_Triangles = (int[])t.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32
        {
            get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { var c = new Color[value?.Length ?? 0]; for (int i = 0; i < c.Length; i++) c[i] = value[i]; m_Colors = c; }
        }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced, whereas Unity
        /// sets only that submesh.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Topology and submesh are ignored here, whereas Unity stores the indices with the given
        /// topology for that submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;
        public int[] GetTriangles(int submesh) => triangles;
        public int[] GetIndices(int submesh) => triangles;
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void Clear() { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0]; m_UV = new Vector2[0]; m_Triangles = new int[0]; bounds = default; }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        /// <summary>
        /// Empty here, so tangents are never computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateUVDistributionMetrics(float tolerance = 1e-9f) { }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            Bounds b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        /// <summary>Area-weighted vertex normals of the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }
}
