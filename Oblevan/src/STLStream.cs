/*
 * Reads and writes binary STL meshes. Read parses an 80-byte header, a uint32 triangle count and
 * 50-byte records (a normal, three vertices and a uint16 attribute). It swaps X and Y on every
 * vector and gives each triangle three unshared vertices carrying its flat normal. Write takes a
 * flat list of triangle corners, or expands a Mesh's index buffer into one. It computes face
 * normals by cross product and builds the whole file in a MemoryStream before writing it out in
 * one call. Vectors are serialized through a shared 12-byte buffer as little-endian float bits.
 */
using System.IO;
using UnityEngine;
using System.Text;
using System;
using System.Runtime.CompilerServices;

public static class STLStream
{
    const int STLHeaderLength = 80;
    const string stlMeshName  = "STLMesh";

    private static readonly byte[] _vector3Buffer = new byte[12];

    public static Mesh Read(string path)
    {
        FileStream  fs   = new FileStream(path, FileMode.Open);
        BinaryReader bReader = new BinaryReader(fs);

        byte[] readBuffer = bReader.ReadBytes(STLHeaderLength);

        uint storedTriangleCnt = bReader.ReadUInt32();
        const int triangleRecordLength = 50; // normal, 3 vertices, attribute
        long availableTriangles = (fs.Length - fs.Position) / triangleRecordLength;
        // Rejects counts larger than the remaining bytes can hold, or whose times-three would
        // overflow int. For example, 1000 bytes after the count allow at most 20 records.
        if (storedTriangleCnt > availableTriangles || storedTriangleCnt > int.MaxValue / 3)
        {
            bReader.Close();
            fs.Close();
            throw new InvalidDataException("STL triangle count " + storedTriangleCnt + " does not match the file size.");
        }

        int triangleCnt   = (int)storedTriangleCnt;

        Vector3[] vertices = new Vector3[triangleCnt * 3];
        Vector3[] normals  = new Vector3[triangleCnt * 3];
        int[] triangles    = new int[triangleCnt * 3];
        ushort[] specAttribs = new ushort[triangleCnt];

        for (int i = 0, vertCnt = 0; i < triangleCnt; i++)
        {
            // The first stored float goes to Y and the second to X, so the file's X and Y are
            // swapped on the way in.
            float norY = bReader.ReadSingle(), norX = bReader.ReadSingle(), norZ = bReader.ReadSingle();
            Vector3 nor = new Vector3(norX, norY, norZ);
            for (int j = 0; j < 3; j++)
            {
                float vertY = bReader.ReadSingle(), vertX = bReader.ReadSingle(), vertZ = bReader.ReadSingle();
                Vector3 vert = new Vector3(vertX, vertY, vertZ);
                vertices[vertCnt] = vert;
                normals[vertCnt] = nor;
                vertCnt++;
            }
            // Swapping two axes mirrors the mesh, so the first two indices are swapped to keep the
            // winding. Triangle k gets the indices 3k+1, 3k, 3k+2.
            triangles[vertCnt - 3] = vertCnt - 2;
            triangles[vertCnt - 2] = vertCnt - 3;
            triangles[vertCnt - 1] = vertCnt - 1;

            // The attribute word has to be consumed so that the reader lands on the next 50-byte
            // record.
            specAttribs[i] = bReader.ReadUInt16();
        }

        fs.Close();
        bReader.Close();

        return new Mesh()
        {
            name = stlMeshName,
            indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            vertices = vertices,
            normals = normals,
            triangles = triangles
        };
    }


    public static void Write(Vector3[] vertices, string path, 
        string header = "")
    {
        // The header is padded with spaces or cut to 80 characters. Encoding.ASCII gives one byte
        // per character, non-ASCII ones becoming '?', so exactly 80 bytes are written.
        header  = header.Length <= STLHeaderLength ?
            header.PadRight(STLHeaderLength) :
            header.Substring(0, STLHeaderLength);

        byte[] headerBytes    = Encoding.ASCII.GetBytes(header);
        byte[] specAttribBytes = new byte[2] { 0, 0 }; // unused

        // Integer division drops leftover corners: 10 vertices write 3 triangles.
        int triangleCnt = vertices.Length / 3;
        byte[] triCntBytes    = BitConverter.GetBytes((UInt32)triangleCnt); // stl specifies uint

        // The capacity is only a starting size, and MemoryStream grows if more is written.
        using (MemoryStream memory = new MemoryStream(112 + 50 * triangleCnt))
        {
            memory.Write(headerBytes, 0, STLHeaderLength);
            memory.Write(triCntBytes, 0, 4);

            for (int i = 0, vertIdx = 0; i < triangleCnt; i++, vertIdx += 3)
            {
                Vector3 v0 = vertices[vertIdx];
                Vector3 v1 = vertices[vertIdx + 1];
                Vector3 v2 = vertices[vertIdx + 2];

                // The normal is not normalized: its length is twice the triangle's area, and its
                // direction follows the v0, v1, v2 order.
                Vector3 normal = Vector3.Cross(v1 - v0, v2 - v0);

                memory.Write(normal);
                memory.Write(v0);
                memory.Write(v1);
                memory.Write(v2);
                memory.Write(specAttribBytes, 0, 2);
            }

            // The target is opened only after the whole buffer is built. FileMode.Create replaces
            // an existing file.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                memory.WriteTo(fs);
            }
        }
    }

    public static void Write(Mesh mesh, string path, string header = "")
    {
        int[] triangles = mesh.triangles;
        int length      = triangles.Length;

        Vector3[] vertices = new Vector3[length];
        Vector3[] refVertices = mesh.vertices;
        // Each index becomes its own copy of the vertex, giving the corner list that the array
        // overload expects.
        for (int i = 0; i < length; i++)
        {
            vertices[i] = refVertices[triangles[i]];
        }
        Write(vertices, path, header);
    }

    static unsafe void Write(this MemoryStream memory, Vector3 vec)
    {
        // Reinterprets the float's bits as a uint. The shifts emit the least significant byte
        // first whatever the platform's byte order.
        uint temp = *(uint*)&vec.x;
        _vector3Buffer[0] = (byte)temp;
        _vector3Buffer[1] = (byte)(temp >> 8);
        _vector3Buffer[2] = (byte)(temp >> 16);
        _vector3Buffer[3] = (byte)(temp >> 24);

        temp = *(uint*)&vec.y;
        _vector3Buffer[4] = (byte)temp;
        _vector3Buffer[5] = (byte)(temp >> 8);
        _vector3Buffer[6] = (byte)(temp >> 16);
        _vector3Buffer[7] = (byte)(temp >> 24);

        temp = *(uint*)&vec.z;
        _vector3Buffer[8] = (byte)temp;
        _vector3Buffer[9] = (byte)(temp >> 8);
        _vector3Buffer[10] = (byte)(temp >> 16);
        _vector3Buffer[11] = (byte)(temp >> 24);

        memory.Write(_vector3Buffer, 0, 12);
    }
}
