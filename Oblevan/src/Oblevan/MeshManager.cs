using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Keeps the Unity meshes of one kind (patient, analyzed, corrected) by name, in the order they were
    /// added; GetAllMeshes returns them in that order, as a new array.
    /// </summary>
    public class MeshManager
    {
        private readonly List<Mesh> meshes = new List<Mesh>();

        public Mesh CreateMesh(MeshData data)
        {
            var mesh = new Mesh
            {
                name = data.name,
                indexFormat = data.indexFormat,
                vertices = data.vertices,
                triangles = data.triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            SetMesh(mesh);
            return mesh;
        }

        public Mesh GetMesh(string name) => meshes.FirstOrDefault(m => m.name == name);

        /// <summary>A mesh of a name already kept takes that mesh's place.</summary>
        public void SetMesh(Mesh mesh)
        {
            int index = meshes.FindIndex(m => m.name == mesh.name);
            if (index < 0)
                meshes.Add(mesh);
            else
                meshes[index] = mesh;
        }

        public void DestroyMesh(string name)
        {
            Mesh mesh = GetMesh(name);
            if (mesh == null)
                return;
            meshes.Remove(mesh);
            Object.Destroy(mesh);
        }

        public void DestroyAllMeshes()
        {
            foreach (Mesh mesh in meshes)
                Object.Destroy(mesh);
            meshes.Clear();
        }

        public Mesh[] GetAllMeshes() => meshes.ToArray();
    }
}
