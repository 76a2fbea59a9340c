/*
 * Parses .dmesh binary files into meshes, volume meshes, axes, points, measurements, landmarks,
 * label maps, name maps, JSON texts and medical images. Each path-based reader loads the file
 * through AssertFileIsGood, which checks the ID sequence, the version range and the header
 * checksum, then asks GetObjects for every header-table entry with a given label. GetObjects
 * returns each object's field headers and the offset of its first field. The reader walks those
 * fields in order, with a running byte offset that steps over each field header plus its data, and
 * copies only the labels it knows. ReadSeedCoords and ReadImage take an already loaded buffer and
 * skip the file check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using static Oblevan.FileIOUtility;
using Object = System.Object;

namespace Oblevan.DMesh
{
    /// <summary>
    /// A static class providing methods to read binary .dmesh files and construct various mesh objects.
    /// </summary>
    public static class Reader
    {
        /// <summary>
        /// Reads an array of Mesh objects from a .dmesh binary file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Mesh[] ReadMeshes(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            // A null buffer means the file is missing, has the wrong ID sequence or version, or
            // fails the checksum; the caller then gets null rather than an empty array, so callers
            // must tell the two apart.
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            // Get the meshes from the header table
            ObjectInfo[] tryObjects = GetObjects(buffer, "mesh");
            // Only objects that pass the checks after the field loop are added, so the result can
            // be shorter than the number of mesh entries in the header table, and it is an empty
            // array when the file holds no mesh objects.
            List<Mesh> meshList = new List<Mesh>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                string name = "DMesh Mesh";
                Vector3[] vertices = null;
                int[] triangles = null;
                int[] regions = null;
                int[] landmarks = null;
                Vector3[] rimLocations = null;
                int[] rimRegions = null;
                string patientID = null;
                string imageID = null;
                // -1 stays in maxRegionNumber and labelIndex when the object has no such field, so
                // a reader of the Mesh can tell an absent value from a stored zero.
                int maxRegionNumber = -1;
                int labelIndex = -1;
                ModelState modelState = ModelState.None;
                // Both flags default to true, so a mesh object that stores neither flag is kept by
                // the filter after the loop.
                bool valid = true;
                bool visible = true;
                // Per-vertex float arrays keyed by their field label; only huValues and normal
                // distance are gathered, every other per-vertex label is skipped.
                var vertexFields = new Dictionary<string, float[]>();

                // Read contents
                var byteShift = tryObjects[i].offset;
                // Fields are visited in file order and byteShift always points at the current
                // field's header, so its data starts FIELD_INFO_LENGTH bytes later; unknown labels
                // are passed over only because the advance at the end of the loop still runs for
                // them.
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    // Here field.count is passed as the string's byte length, whereas most other
                    // readers in this class pass field.bufferLength.
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.count);
                    else if (field.label == "vertices")
                    {
                        // Size 4 means flat floats, three per vertex; size 12 means one Vector3
                        // per count. For example count 300 with size 4 gives 100 vertices, count
                        // 100 with size 12 also gives 100, and any other size gives -1.
                        int vertexCount = field.size == 4 ? field.count / 3 : (field.size == 12 ? field.count : -1);
                        // With a non-positive count vertices stays null, so the mesh is dropped by
                        // the check after the loop; this also keeps CopyVectors from pinning
                        // element 0 of an empty array.
                        if (vertexCount > 0)
                        {
                            vertices = new Vector3[vertexCount];
                            // The raw field bytes go straight into the Vector3 array; CopyVectors
                            // throws if bufferLength is larger than the array's byte size.
                            CopyVectors(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, vertices, field.bufferLength);
                        }
                    }
                    else if (field.label == "elements")
                    {
                        // Buffer.BlockCopy moves field.bufferLength raw bytes into the int array
                        // and throws if they do not fit in count ints.
                        triangles = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, triangles, 0, field.bufferLength);
                    }
                    else if (field.label == "regions")
                    {
                        regions = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, regions, 0, field.bufferLength);
                    }
                    else if (field.label == "landmarks")
                    {
                        landmarks = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, landmarks, 0, field.bufferLength);
                    }
                    else if (field.label == "rimlocations" && field.count > 0)
                    {
                        // The count > 0 guard keeps CopyVectors from being handed an empty array,
                        // whose element 0 it could not pin.
                        rimLocations = new Vector3[field.size == 4 ? field.count / 3 : (field.size == 12 ? field.count : -1)];
                        CopyVectors(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, rimLocations, field.bufferLength);
                    }
                    else if (field.label == "rimregions")
                    {
                        rimRegions = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, rimRegions, 0, field.bufferLength);
                    }
                    else if (field.label == "patientID")
                        patientID = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.count);
                    else if (field.label == "imageID")
                        imageID = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.count);
                    else if (field.label == "maxRegionNumber")
                        maxRegionNumber = GetInt(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "labelIndex")
                        labelIndex = GetInt(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "model state")
                        modelState = (ModelState)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "valid")
                        valid = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "visible")
                        visible = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));

                    else if (field.label == "huValues")
                    {
                        float[] huValues = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, huValues, 0, field.bufferLength);
                        // Dictionary.Add throws if one object carries the huValues field twice;
                        // the same holds for normal distance below.
                        vertexFields.Add("huValues", huValues);
                    }
                    else if (field.label == "normal distance")
                    {
                        float[] normalDistance = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, normalDistance, 0, field.bufferLength);
                        vertexFields.Add("normal distance", normalDistance);
                    }
                    // Steps past this field's header and data to the next field's header; every
                    // branch above relies on this, so it must also run for labels that were not
                    // recognised.
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // A mesh is built only when both vertices and elements were read; a mesh with
                // exactly three vertices is also left out.
                if (vertices != null && triangles != null && vertices.Length != 3)
                {
                    // Invalid or hidden meshes are not returned at all, so every Mesh this method
                    // creates has valid and visible set to true.
                    if (valid && visible)
                    {
                        var mesh = new Mesh
                        {
                            name = name,
                            vertices = vertices,
                            triangles = triangles,
                            regions = regions,
                            landmarks = landmarks,
                            rimLocations = rimLocations,
                            rimRegions = rimRegions,
                            patientID = patientID,
                            imageID = imageID,
                            maxRegionNumber = maxRegionNumber,
                            labelIndex = labelIndex,
                            modelState = modelState,
                            valid = valid,
                            visible = visible,
                            vertexFields = vertexFields
                        };
                        meshList.Add(mesh);
                    }
                }
            }
            return meshList.ToArray();
        }

        /// <summary>
        /// Reads every volume mesh object into a VolumeMesh holding vertices, element indices and
        /// optional regions. Unlike ReadMeshes it logs when the file check fails, and it keeps any
        /// object that has both vertices and elements, whatever its vertex count.
        /// </summary>
        public static VolumeMesh[] ReadVolumeMeshes(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null)
            {
                Debug.Log("File is not good");
                return null;
            }

            // Get the meshes from the header table
            ObjectInfo[] tryObjects = GetObjects(buffer, "volume mesh");
            List<VolumeMesh> meshList = new List<VolumeMesh>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                string name = "DMesh Volume Mesh";
                Vector3[] vertices = null;
                int[] elements = null;
                int[] regions = null;

                // Read contents
                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.count);
                    else if (field.label == "vertices")
                    {
                        // Same vector rule as in ReadMeshes: size 4 gives count / 3 vectors, size
                        // 12 gives count vectors, any other size leaves vertices null.
                        int vertexCount = field.size == 4 ? field.count / 3 : (field.size == 12 ? field.count : -1);
                        if (vertexCount > 0)
                        {
                            vertices = new Vector3[vertexCount];
                            CopyVectors(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, vertices, field.bufferLength);
                        }
                    }
                    else if (field.label == "elements")
                    {
                        // Elements are copied as a flat int array; how many indices make up one
                        // element is not read here.
                        elements = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, elements, 0, field.bufferLength);
                    }
                    else if (field.label == "regions")
                    {
                        regions = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, regions, 0, field.bufferLength);
                    }

                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // regions may still be null in the result when the object has no regions field.
                if (vertices != null && elements != null)
                {
                    var volumeMesh = new VolumeMesh
                    {
                        name = name,
                        vertices = vertices,
                        elements = elements,
                        regions = regions
                    };
                    meshList.Add(volumeMesh);
                }
            }
            return meshList.ToArray();
        }

        /// <summary>
        /// Reads an array of Axis objects from a .dmesh binary file and constructs Axis structures from
        /// it.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Axis[] ReadAxes(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            ObjectInfo[] tryObjects = GetObjects(buffer, "axis");

            List<Axis> axisList = new List<Axis>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                string name = "DMesh axis";
                string parent = null;
                Vector3[] verts = null;
                // valid starts false and visible copies it, so an axis without these fields is
                // invalid and hidden, the reverse of the mesh defaults.
                bool valid = false;
                bool visible = valid;
                Axis.FitType fitType = Axis.FitType.None;
                Axis.TrimMode trimMode = Axis.TrimMode.None;
                ModelState modelState = ModelState.None;
                // Union type falls back to Combined rather than to a None value.
                Axis.UnionType unionType = Axis.UnionType.Combined;
                float[] modelParams = null;

                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    // Axis strings use field.bufferLength as the byte length, where ReadMeshes
                    // uses field.count.
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "parent")
                        parent = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "valid")
                        valid = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "vertices")
                    {
                        // Same rule as for meshes: size 4 gives count / 3 vectors and size 12
                        // gives count vectors.
                        int vertexCount = field.size == 4 ? field.count / 3 : (field.size == 12 ? field.count : -1);
                        verts = new Vector3[vertexCount];
                        CopyVectors(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, verts, field.bufferLength);
                    }
                    else if (field.label == "visible")
                        visible = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "fit type")
                        fitType = (Axis.FitType)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "trim mode")
                        trimMode = (Axis.TrimMode)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "model state")
                        modelState = (ModelState)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "union type")
                        unionType = (Axis.UnionType)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "model param")
                    {
                        modelParams = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, modelParams, 0, field.bufferLength);
                    }
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // Only objects with exactly two vertices become an Axis, the first as start and
                // the second as end; all others are dropped.
                if (verts != null && verts.Length == 2)
                {
                    var axis = new Axis
                    {
                        name = name,
                        parent = parent,
                        start = verts[0],
                        end = verts[1],
                        valid = valid,
                        visible = visible,
                        fitType = fitType,
                        trimMode = trimMode,
                        modelState = modelState,
                        unionType = unionType,
                        modelParams = modelParams
                    };
                    axisList.Add(axis);
                }
            }
            return axisList.ToArray();
        }

        /// <summary>
        /// Reads a DMesh map of <string, int> from a file that encodes a mesh surface
        /// landmark map signature.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Dictionary<string, int[]> ReadLandmarks(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            // Landmarks are taken from mesh objects, not from their own label, and each set is
            // keyed by the mesh's name.
            ObjectInfo[] tryObjects = GetObjects(buffer, "mesh");

            var landmarkIndices = new Dictionary<string, int[]>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                string name = "DMesh landmark";

                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    // The name is used only if its field comes before the landmarks field;
                    // otherwise the default name becomes the key.
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "landmarks" && field.count > 0)
                    {
                        // Objects whose landmarks field is empty are left out of the map.
                        var landmarks = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, landmarks, 0, field.bufferLength);
                        // Two meshes with the same name make Dictionary.Add throw, including two
                        // meshes that both fall back to the default name.
                        landmarkIndices.Add(name, landmarks);
                    }
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
            }
            return landmarkIndices;
        }

        /// <summary>
        /// Returns a list of Point structs which are internally serializable.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Point[] ReadPoints(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            ObjectInfo[] tryObjects = GetObjects(buffer, "point");

            List<Point> points = new List<Point>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                string name = "DMesh point";
                string parent = null;
                // A point object without a point field is returned at the origin.
                Vector3 point = new Vector3();
                Point.FitType fitType = Point.FitType.None;
                ModelState modelState = ModelState.None;
                bool visible = false;
                bool valid = false;
                float[] modelParams = null;
                
                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "parent")
                        parent = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "point")
                    {
                        // At least three floats are needed for the Vector3; any floats beyond the
                        // third are ignored.
                        float[] xyz = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, xyz, 0, field.bufferLength);
                        point = new Vector3(xyz[0], xyz[1], xyz[2]);
                    }
                    else if (field.label == "fit type")
                        fitType = (Point.FitType)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "model state")
                        modelState = (ModelState)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "visible")
                        visible = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "valid")
                        valid = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "model param")
                    {
                        modelParams = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, modelParams, 0, field.bufferLength);
                    }
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // Every point object is returned, with no validity or visibility filter, unlike
                // meshes and axes.
                points.Add(new Point
                {
                    name = name,
                    parent = parent,
                    point = point,
                    fitType = fitType,
                    modelState = modelState,
                    visible = visible,
                    valid = valid,
                    modelParams = modelParams
                });
            }
            return points.ToArray();
        }

        /// <summary>
        /// Reads measurements of type DMap of string key and float value from a file that encodes a measurements map signature.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, float> ReadMeasurements(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            ObjectInfo[] tryObjects = GetObjects(buffer, "measurement");

            Dictionary<string, float> measurements = new Dictionary<string, float>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                var byteShift = tryObjects[i].offset;
                // Declare local working variables
                string name = null;
                // val stays 0 when the object has no value field.
                float val = 0;

                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "name")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "value")
                        val = GetFloat(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // Each measurement must carry a name that no earlier measurement used;
                // Dictionary.Add throws on a null or repeated key.
                measurements.Add(name, val);
            }
            return measurements;
        }

        /// <summary>
        /// Reads the bounding box, an array containing six values, from a DMesh file.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="boundingBox"></param>
        /// <returns>True if a bounding box is found, false otherwise.</returns>
        public static bool ReadBoundingBox(string path, out (Vector3 vertex0, Vector3 vertex1) boundingBox)
        {
            // The out value is set first so that it holds two zero vectors on every false return.
            boundingBox = (new Vector3(), new Vector3());
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return false;

            // Get the bounding box object header table entry i.e. its byte shift and parse its values
            var tryObjects = GetObjects(buffer, "bounding box");
            // Only the first bounding box object is read; any later ones are ignored.
            if (tryObjects.Length > 0)
            {
                var byteShift = tryObjects[0].offset;
                foreach (FieldInfo field in tryObjects[0].fields)
                {
                    if (field.label == "values")
                    {
                        var values = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, values, 0, field.bufferLength);
                        // Elements 0 to 2 form vertex0 and 3 to 5 form vertex1; a values field
                        // with fewer than six floats throws here.
                        boundingBox = (new Vector3(values[0], values[1], values[2]), new Vector3(values[3], values[4],
                            values[5]));
                        return true;
                    }
                    // Reached only for fields before values, since the method returns from inside
                    // the loop once values is found.
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
            }
            return false;
        }

        public static short[] ReadLabelMap(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            // Only the first image 3D object is used for the label map.
            var tryObjects = GetObjects(buffer, "image 3D");
            int[] dim = null;
            // compressed is set in field order, so it affects only a voxels field that comes after
            // the compressed field.
            bool compressed = false;
            short[] shortArray = null;
            if (tryObjects.Length != 0)
            {
                var byteShift = tryObjects[0].offset;
                foreach (FieldInfo field in tryObjects[0].fields)
                {
                    if (field.label == "dimensions")
                    {
                        dim = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, dim, 0, field.bufferLength);
                    }
                    else if (field.label == "compressed")
                        compressed = Convert.ToBoolean(GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH));
                    else if (field.label == "voxels")
                    {
                        // The compressed path sizes its output from dim, so the dimensions field
                        // has to come before voxels.
                        if (compressed)
                        {
                            byte[] zippedBytes = new byte[field.count];
                            Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, zippedBytes, 0, field.bufferLength);
                            // The voxel count is the product of the three dimensions and the
                            // decompressed size is two bytes per short; for 4 x 3 x 2 that is 24
                            // shorts and 48 bytes.
                            shortArray = new short[dim[0] * dim[1] * dim[2]];
                            var bytes = DecompressBytes(zippedBytes, dim[0] * dim[1] * dim[2] * 2);
                            Buffer.BlockCopy(bytes, 0, shortArray, 0, bytes.Length);
                        }
                        else
                        {
                            // Uncompressed voxels are copied as stored, with the array length
                            // taken from field.count rather than from the dimensions.
                            shortArray = new short[field.count];
                            Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, shortArray, 0, field.bufferLength);
                        }
                    }
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
            }
            // null when the file has no image object or no voxels field.
            return shortArray;
        }

        public static Dictionary<int, string> ReadIndexNameMap(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            ObjectInfo[] tryObjects = GetObjects(buffer, "map int str");

            var map = new Dictionary<int, string>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                // Declare local working variables
                int index = -1;
                string name = null;

                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "labelIndex")
                        index = GetInt(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "labelName")
                        name = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // A pair is kept only with a non-negative index and a name; a repeated index makes
                // Dictionary.Add throw.
                if (index > -1 && name != null)
                    map.Add(index, name);
            }
            return map;
        }

        /// <summary>
        /// Reads the three-valued float array containing a point in voxel space that was last
        /// clicked on by a user pointing cursor. Returns null if no seed array is found.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static float[] ReadSeedCoords(byte[] buffer)
        {
            // Takes a loaded buffer rather than a path, so no file or checksum check runs here.
            if (buffer == null) return null;

            // Get the image object header table entry i.e. its byte shift and parse its contents.
            var tryObjects = GetObjects(buffer, "image 3D");
            float[] floatArr = null;
            // All image objects are scanned and a later seed coords field overwrites an earlier
            // one.
            for (int i = 0; i < tryObjects.Length; i++)
            {
                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "seed coords")
                    {
                        floatArr = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, floatArr, 0, field.bufferLength);
                    }
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
            }
            return floatArr;
        }

        public static Dictionary<string, string> ReadJsonFiles(string path)
        {
            // Check the file is "good" i.e. not corrupted
            byte[] buffer;
            if ((buffer = AssertFileIsGood(path)) == null) return null;

            ObjectInfo[] tryObjects = GetObjects(buffer, "json");

            Dictionary<string, string> jsons = new Dictionary<string, string>();
            for (int i = 0; i < tryObjects.Length; i++)
            {
                var byteShift = tryObjects[i].offset;
                // Declare local working variables
                string key = null;
                string content = null;

                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "name")
                        key = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "content")
                        content = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
                // An entry is added only when both name and content are non-empty; a repeated name
                // makes Dictionary.Add throw.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(content))
                    jsons.Add(key, content);
            }
            return jsons;
        }

        /// <summary>
        /// This method fails if the .dmesh binary file is corrupted i.e. if the checksum
        /// of the header table in the file on write doesn't match the checksum of the header table
        /// when opening the same file.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static byte[] AssertFileIsGood(string path)
        {
            if (!File.Exists(path))
            {
                Debug.Log("File does not exist: " + path);
                return null;
            }

            // The whole file is read into memory, and every later read indexes into this one
            // buffer.
            var buffer = File.ReadAllBytes(path);
            // The first long must equal the DMesh ID sequence, or the file is rejected without a
            // log message.
            if (buffer.GetLong(0) == DMesh.DMESH_ID_SEQUENCE)
            {
                // At this time our files can be only one of the following
                var version = buffer.GetLong(DMesh.INT_SIZE);
                // A version is accepted when LOWEST_SUPPORTED_VERSION <= version <=
                // CURRENT_VERSION, both ends included.
                if ((DMesh.LOWEST_SUPPORTED_VERSION > version || version > DMesh.CURRENT_VERSION) == false)
                {
                    // The object count is the long at byte 16, and the header table begins at byte
                    // 24.
                    var headerCount = buffer.GetLong(16);
                    // The checksum sits straight after the last header-table entry.
                    long checksumShift = 24 + headerCount * DMesh.OBJECT_INFO_LENGTH;
                    // The stored value is read as an unsigned 16-bit number from the CHECKSUM_SIZE
                    // bytes at that offset.
                    var storedChecksum = BitConverter.ToUInt16(buffer.Slice(checksumShift, checksumShift + DMesh.CHECKSUM_SIZE), 0);
                    var computedChecksum = DMesh.ComputeChecksum(buffer, checksumShift);
                    // A mismatch returns null, the same result as a missing or unrecognised file.
                    return storedChecksum == computedChecksum ? buffer : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds every header-table entry whose label matches and reads that object's field
        /// headers. ObjectInfo.offset is the position of the first field header, just past the
        /// object's field count, which is where each reader starts its own walk over the fields.
        /// </summary>
        private static ObjectInfo[] GetObjects(this byte[] buffer, string labelToLookFor)
        {
            // The wanted label is passed through DMesh.Labelize and then compared with the stored
            // label exactly; the header label is not trimmed, unlike field labels.
            labelToLookFor = DMesh.Labelize(labelToLookFor);
            // Number of header-table entries, stored as a long and cast to int.
            int count = (int)buffer.GetLong(16);
            List<ObjectInfo> objects = new List<ObjectInfo>();
            for (int i = 0; i < count; i++)
            {
                // Each object header entry is 24 bytes
                var offset = 24 + i * DMesh.OBJECT_INFO_LENGTH;

                // Each entry has a 16-byte string label followed by an 8-byte long offset
                var label = buffer.GetString(offset, DMesh.LABEL_LENGTH);
                if (label != labelToLookFor)
                    continue;
                // The entry's long value is the byte position of the object, whose first long is
                // its field count.
                var byteShift = (int)buffer.GetLong(offset + DMesh.LABEL_LENGTH);

                int fieldCount = (int)buffer.GetLong(byteShift);
                byteShift += DMesh.INT_SIZE;
                var fields = new FieldInfo[fieldCount];
                // Each field header is read, then skipped together with its data to reach the next
                // header.
                for (int j = 0; j < fieldCount; j++)
                {
                    fields[j] = buffer.GetFieldInfo(byteShift);
                    byteShift += DMesh.FIELD_INFO_LENGTH + fields[j].bufferLength;
                }
                // offset is the object position plus INT_SIZE so that it skips the field count;
                // for an object at byte 1000 the first field header is at 1000 + INT_SIZE.
                var obj = new ObjectInfo
                {
                    label = label,
                    offset = DMesh.INT_SIZE + (int)buffer.GetLong(offset + DMesh.LABEL_LENGTH),
                    fields = fields
                };
                objects.Add(obj);
            }
            return objects.ToArray();
        }

        #region - Helper Functions -

        /// <summary>
        /// Reads a 32-bit int from the four bytes at offset, in the machine's byte order as
        /// BitConverter uses.
        /// </summary>
        private static int GetInt(this byte[] buffer, long offset)
        {
            return BitConverter.ToInt32(buffer.Slice(offset, offset + 4), 0);
        }

        /// <summary>
        /// Reads a 64-bit long from the eight bytes at offset; flags, enum values and counts in the
        /// format are all stored this way.
        /// </summary>
        private static long GetLong(this byte[] buffer, long offset)
        {
            return BitConverter.ToInt64(buffer.Slice(offset, offset + 8), 0);
        }

        private static string GetString(this byte[] buffer, int offset, int length)
        {
            var temp = new byte[length];
            Array.Copy(buffer, offset, temp, 0, length);
            // The bytes are decoded with Encoding.Default and returned untrimmed; only field
            // labels get Trim, in GetFieldInfo.
            return System.Text.Encoding.Default.GetString(temp);
        }

        /// <summary>
        /// Reads a 32-bit float from the four bytes at offset.
        /// </summary>
        private static float GetFloat(this byte[] buffer, int offset)
        {
            return BitConverter.ToSingle(buffer.Slice(offset, offset + 4), 0);
        }

        /// <summary>
        /// Copies raw bytes straight into a Vector3 array by pinning it, so each Vector3 is filled
        /// from three consecutive floats; the destination must have at least one element.
        /// </summary>
        private static unsafe void CopyVectors(byte[] buffer, int offset, Vector3[] destination, int length)
        {
            // length is checked against the array's byte size so the copy cannot run past its end;
            // for 100 vertices the limit is 100 * sizeof(Vector3).
            if (length < 0 || length > (long)destination.Length * sizeof(Vector3))
                throw new ArgumentOutOfRangeException(nameof(length));
            fixed (void* x = &destination[0]) Marshal.Copy(buffer, offset, new IntPtr(x), length);
        }

        /// <summary>
        /// A field header is a label of LABEL_LENGTH bytes followed by count and size as longs; the
        /// data length used for stepping is bufferLength from FieldInfo.
        /// </summary>
        private static FieldInfo GetFieldInfo(this byte[] buffer, int offset)
        {
            return new FieldInfo
            {
                label = buffer.GetString(offset, DMesh.LABEL_LENGTH).Trim(),
                count = (int)buffer.GetLong(offset + DMesh.LABEL_LENGTH),
                size = (int)buffer.GetLong(offset + DMesh.LABEL_LENGTH + DMesh.INT_SIZE)
            };
        }
        #endregion
        /// <summary>
        /// Builds a MedicalImage from the image 3D objects in a loaded buffer, using caseData for
        /// values the file does not hold. Returns null only for a null buffer; a buffer with no
        /// image object still yields an image with null voxels, zero dimensions and an all-zero
        /// matrix.
        /// </summary>
        public static MedicalImage<short> ReadImage(byte[] buffer, CaseDataJsonTemplate.Data caseData = null)
        {
            if (buffer == null)
                return null;

            // Get the image object header table entry i.e. its byte shift and parse its contents.
            var tryObjects = GetObjects(buffer, "image 3D");
            short[] shortArr = null;
            Vector3Int dimensions = new Vector3Int();
            Vector3 voxelSize = new Vector3();
            Matrix4x4 dicomToPatient = new Matrix4x4();
            // 300 is used as meshHU unless the file has an hu threshold field, which is stored as
            // a long and cast to short.
            short meshHU = 300;
            string patientID = string.Empty;
            string imageID = string.Empty;
            // laterality is read as a string when the field's size is 1, otherwise as an int index
            // into "", "L", "R", so a stored 2 gives "R"; null means the file had none and
            // caseData supplies it.
            string laterality = null;
            // Later image objects overwrite the values read from earlier ones.
            for (int i = 0; i < tryObjects.Length; i++)
            {
                var byteShift = tryObjects[i].offset;
                foreach (FieldInfo field in tryObjects[i].fields)
                {
                    if (field.label == "voxels")
                    {
                        shortArr = new short[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, shortArr, 0, field.bufferLength);
                    }
                    else if (field.label == "dimensions")
                    {
                        int[] intArray = new int[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, intArray, 0, field.bufferLength);
                        // Only the first three ints are used as the x, y and z dimensions.
                        dimensions = new Vector3Int(intArray[0], intArray[1], intArray[2]);
                    }
                    else if (field.label == "voxel size")
                    {
                        float[] floatArray = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, floatArray, 0, field.bufferLength);
                        voxelSize = new Vector3(floatArray[0], floatArray[1], floatArray[2]);
                    }
                    else if (field.label == "dicom to patient")
                    {
                        float[] floatArray = new float[field.count];
                        Buffer.BlockCopy(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, floatArray, 0, field.bufferLength);
                        // Unity's Matrix4x4 constructor takes columns, so the 16 floats are read
                        // column by column: 0 to 3 form the first column and 12 to 15 the last.
                        dicomToPatient = new Matrix4x4(new Vector4(floatArray[0], floatArray[1], floatArray[2], floatArray[3]),
                            new Vector4(floatArray[4], floatArray[5], floatArray[6], floatArray[7]),
                            new Vector4(floatArray[8], floatArray[9], floatArray[10], floatArray[11]),
                            new Vector4(floatArray[12], floatArray[13], floatArray[14], floatArray[15])
                        );
                    }
                    else if (field.label == "hu threshold")
                        meshHU = (short)GetLong(buffer, byteShift + DMesh.FIELD_INFO_LENGTH);
                    else if (field.label == "patientID")
                        patientID = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "imageID")
                        imageID = GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength);
                    else if (field.label == "laterality")
                        laterality = field.size == 1 ? GetString(buffer, byteShift + DMesh.FIELD_INFO_LENGTH, field.bufferLength) : new[] { "", "L", "R" }[BitConverter.ToInt32(buffer, byteShift + DMesh.FIELD_INFO_LENGTH)];
                    byteShift += DMesh.FIELD_INFO_LENGTH + field.bufferLength;
                }
            }
            // Accession number, patient name and body part come only from caseData and are empty
            // strings without it.
            string accessionString = caseData != null ? caseData.accessionNumber : string.Empty;
            string patientString = caseData != null ? caseData.patientName : string.Empty;
            string bodyPart = caseData != null ? caseData.bodyPart : string.Empty;
            if (laterality == null)
                laterality = caseData != null ? caseData.laterality : string.Empty;
            // meshHU is set through the object initializer after the constructor runs.
            return new MedicalImage<short>(shortArr, dimensions, voxelSize, dicomToPatient, accessionString, 
                patientString, patientID, bodyPart, laterality, imageID, false, null) { meshHU = meshHU };
        }
    }
}
