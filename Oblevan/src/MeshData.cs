/*
 * Plain container for mesh vertices, triangle indices, index format and name.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class MeshData
{
    public string name;
    public Vector3[] vertices;
    public int[] triangles;
    public IndexFormat indexFormat;
}
