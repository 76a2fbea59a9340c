/*
 * Passes a triangle mesh, an input region array and a domain mask to a native solver and hands the
 * solver's output to a callback. Run flattens vertices into x, y, z floats, turns the bool domain
 * into 0 and 1 ints, copies regions.Length ints from the returned native buffer and frees it, then
 * invokes the callback synchronously before returning.
 */
using System.Runtime.InteropServices;
using UnityEngine;
public static class RandomWalks
{
    public delegate void RandomWalksCallback(int[] regions);

    [DllImport("RandomWalks", CallingConvention = CallingConvention.Cdecl)]
    private static extern System.IntPtr SolveTriangleMeshRegions(int[] triangles, int trianglesLength, float[] vertices, int verticesLength, int[] regions, int regionsLength, int[] domain, int domainLength);
    [DllImport("RandomWalks", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FreeMemory(System.IntPtr regionsPtr);

    public static void Run(int[] triangles, Vector3[] vertices, int[] regions, bool[] _domain, RandomWalksCallback callback)
    {
        var verticesLength = vertices.Length;
        var regionsLength = regions.Length;
        var domainLength = _domain.Length;

        // Three floats per vertex, e.g. 2 vertices become 6 floats.
        var vert = new float[verticesLength * 3];
        for (int i = 0; i < verticesLength; ++i)
        {
            vert[i * 3] = vertices[i].x;
            vert[i * 3 + 1] = vertices[i].y;
            vert[i * 3 + 2] = vertices[i].z;
        }

        var domain = new int[domainLength];

        for (int i = 0; i < domainLength; ++i)
        {
            domain[i] = System.Convert.ToInt32(_domain[i]);
        }

        var reg = new int[regionsLength];

        System.IntPtr ptr = SolveTriangleMeshRegions(triangles, triangles.Length, vert, vert.Length, regions, regionsLength, domain, domainLength);
        Marshal.Copy(ptr, reg, 0, regionsLength);
        FreeMemory(ptr);

        callback(reg);
    }
}
