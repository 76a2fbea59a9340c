/*
 * Calls a native TriangleAdjacency library to compute per-triangle neighbors, normals and
 * centroids for an indexed triangle mesh. Vertices are flattened to x,y,z floats. Each builder
 * returns a native buffer and reports its length through a ref argument. The three buffers are
 * copied into managed arrays and released with one FreeMemory call; only then does the callback
 * receive the arrays, synchronously, before BuildTriangleAdjacency returns.
 */
using System.Runtime.InteropServices;
using UnityEngine;

public static class TriangleAdjacencyRunner
{
    [DllImport("TriangleAdjacency", CallingConvention = CallingConvention.Cdecl)]
    static extern System.IntPtr BuildTriangleNeighbors(int[] triangles, int trianglesLength, float[] vertices, int verticesLength, ref int neighborsArrayLength);
    [DllImport("TriangleAdjacency", CallingConvention = CallingConvention.Cdecl)]
    static extern System.IntPtr BuildTriangleNormals(int[] triangles, int trianglesLength, float[] vertices, int verticesLength, ref int normalsArrayLength);
    [DllImport("TriangleAdjacency", CallingConvention = CallingConvention.Cdecl)]
    static extern System.IntPtr BuildTriangleCentroids(int[] triangles, int trianglesLength, float[] vertices, int verticesLength, ref int centroidsArrayLength);
    [DllImport("TriangleAdjacency", CallingConvention = CallingConvention.Cdecl)]
    static extern int FreeMemory(System.IntPtr neighborsPtr, System.IntPtr normalsPtr, System.IntPtr centroidsPtr);

    public delegate void TriangleAdjacencyCallback(int[] triangleNeighbors, float[] triangleNormals, float[] triangleCentroids);

    public static void BuildTriangleAdjacency(int[] triangles, Vector3[] vertices, TriangleAdjacencyCallback callback)
    {
        int neighborLength = 0, normalLength = 0, centroidLength = 0;
        int vertLength = vertices.Length;
        float[] fVertices = new float[vertLength * 3];
        // Vertex i fills slots 3i to 3i+2, so a vertex at index 1 occupies fVertices[3..5].
        for (int i = 0; i < vertLength; i++)
        {
            fVertices[i * 3] = vertices[i].x;
            fVertices[i * 3 + 1] = vertices[i].y;
            fVertices[i * 3 + 2] = vertices[i].z;
        }

        // Each builder writes its buffer's element count into the ref variable, and that count
        // sizes the managed array below.
        var neighborPtr = BuildTriangleNeighbors(triangles, triangles.Length, fVertices, fVertices.Length, ref neighborLength);
        var normalsPtr = BuildTriangleNormals(triangles, triangles.Length, fVertices, fVertices.Length, ref normalLength);
        var centroidsPtr = BuildTriangleCentroids(triangles, triangles.Length, fVertices, fVertices.Length, ref centroidLength);

        int[] neighbors = new int[neighborLength];
        float[] normals = new float[normalLength];
        float[] centroids = new float[centroidLength];

        // The counts are in elements, not bytes, as Marshal.Copy expects.
        Marshal.Copy(neighborPtr, neighbors, 0, neighborLength);
        Marshal.Copy(normalsPtr, normals, 0, normalLength);
        Marshal.Copy(centroidsPtr, centroids, 0, centroidLength);

        // After this call the native pointers must not be read again. That is why the data is
        // copied into managed arrays first.
        FreeMemory(neighborPtr, normalsPtr, centroidsPtr);

        callback(neighbors, normals, centroids);
    }
}
