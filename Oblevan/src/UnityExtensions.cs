/*
 * Small Vector3 helpers, and a converter that turns a Unity Mesh into a DMeshObject holding the
 * mesh's name, its vertices with X and Y swapped, triangle indices reordered to match, and
 * caller-supplied regions.
 */
using Oblevan.DMesh;
using UnityEngine;

public static class UnityExtensions
{
    public static float Volume(this Vector3 v)
    {
        // Multiplies the components, so (2,3,4) gives 24. Any single negative component makes the
        // result negative.
        return v.x * v.y * v.z;
    }

    /// <summary>
    /// The ref receiver means the caller's vector is changed in place.
    /// </summary>
    public static void FlipHandednessXY(this ref Vector3 v)
    {
        v = new Vector3(v.y, v.x, v.z);
    }

    public static DMeshObject ToDMeshObject(this UnityEngine.Mesh mesh, int[] regions)
    {
        int vertexCount         = mesh.vertices.Length;
        // This counts indices, three per triangle, not triangles.
        int triangleCount       = mesh.triangles.Length;

        var meshVertices        = mesh.vertices;
        var meshTriangles       = mesh.triangles;

        Vector3[] vertices      = new Vector3[vertexCount];
        for(int i = 0; i < vertexCount; i++)
        {
            // This is the same X/Y swap as FlipHandednessXY. It mirrors the mesh, so the loop
            // below swaps each triangle's first two indices to keep the winding.
            vertices[i] = new Vector3(meshVertices[i].y, meshVertices[i].x, meshVertices[i].z);
        }

        int[] triangles         = new int[triangleCount];

        for (int i = 0; i < triangleCount; i+=3)
        {
            triangles[i]            = meshTriangles[i+1];
            triangles[i + 1]        = meshTriangles[i];
            triangles[i + 2]        = meshTriangles[i + 2];
        }

        return new DMeshObject("mesh", 

            DMeshField.StringField("name", mesh.name),
            DMeshField.Vector3ArrayField("vertices", vertices),
            DMeshField.ArrayField("elements", triangles),
            DMeshField.ArrayField("regions", regions)
        );
    }
}
