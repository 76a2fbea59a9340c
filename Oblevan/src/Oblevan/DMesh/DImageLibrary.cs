using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Oblevan.DMeshLibrary;
using UnityEngine;
using UnityEngine.Rendering;

namespace Oblevan.DMesh
{
    public static class DImageLibrary
    {
        [DllImport("DSolverLibrary", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe IntPtr D_newImageInt16(short* dataPtr, long* sizesPtr, long sizesLength);

        [DllImport("DSolverLibrary", CallingConvention = CallingConvention.Cdecl)]
        private static extern void D_deleteImageInt16(IntPtr image);

        [DllImport("DSolverLibrary", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_interpolateImageInt16(IntPtr image, float* points, long pointsLength, float* values);

        [DllImport("DSolverLibrary", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_triangulateLabelImage(IntPtr image, long labelIndex);
        /// <summary>
        /// Creates a 16-bit image in the DSolverLibrary from voxel data and its dimensions and returns a pointer
        /// to the underlying C++ class instance.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="dimensions"></param>
        /// <returns></returns>
        public static IntPtr NewImage(short[] data, Vector3Int dimensions)
        {
            long[] size = new long[] { dimensions[0], dimensions[1], dimensions[2] };
            unsafe
            {
                fixed (short* dataPtr = &data[0])
                fixed (long* sizePtr = &size[0])
                    return D_newImageInt16(dataPtr, sizePtr, 3);
            }
        }
        /// <summary>
        /// Deletes a MedicalImage in the DSolverLibrary referenced via a ManagedImagePtr pointer
        /// </summary>
        /// <param name="imagePtr"></param>
        public static void DeleteImage(IntPtr imagePtr)
        {
            D_deleteImageInt16(imagePtr);
        }
        /// <summary>
        /// Referencing a MedicalImage object instance in the DSolverLibrary via a ManagedImagePtr pointer,
        /// and a float array of points as an array of 3D coordinates corresponding to DICOM patient locations,
        /// a set of intensity values of that image is returned.
        /// NOTE: returns null if D_interpolateImageInt16 in DSolverLibrary.dll returns false.
        /// </summary>
        /// <param name="imagePtr"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        public static float[] InterpolateImage(IntPtr imagePtr, Vector3[] points)
        {
            // The interpolation method a takes a flatten medical image-coordinate array.
            var length = Convert.ToInt64(points.Length * 3);
            var pointsArr = new float[length];

            // The values array is are of the same length as the points array, no need to flatte
            var values = new float[points.Length];

            System.Threading.Tasks.Parallel.For(0, points.Length, i =>
            {
                pointsArr[i * 3] = points[i].x;
                pointsArr[i * 3 + 1] = points[i].y;
                pointsArr[i * 3 + 2] = points[i].z;
            });
            unsafe
            {
                fixed (float* pointPtr = &pointsArr[0])
                fixed (float* valuesPtr = &values[0])
                {
                    bool result = D_interpolateImageInt16(imagePtr, pointPtr, length, valuesPtr);
                    if (!result)
                        return null;
                }
            }
            return values;
        }

        public static MeshData TriangulateLabelImage(IntPtr labelImagePtr, MedicalImage<short> image, int labelIndex)
        {
            var index = Convert.ToInt64(labelIndex);
            var meshPtr = D_triangulateLabelImage(labelImagePtr, index);
            if (meshPtr != IntPtr.Zero)
            {
                var vertices = GetVertices(meshPtr);
                var triangles = GetElements(meshPtr);

                var dicomToPatient = image.dicomToPatient;
                for (int k = 0; k < vertices.Length; k++)
                {
                    var s = new Vector3(vertices[k].y, vertices[k].x, vertices[k].z);
                    vertices[k] = dicomToPatient.MultiplyPoint3x4(s);
                }
                MeshUtility.FlipElementOrderInPlace(triangles);
                return new MeshData
                {
                    indexFormat = IndexFormat.UInt32,
                    vertices = vertices,
                    triangles = triangles
                };
            }
            return null;
        }
    }
}
