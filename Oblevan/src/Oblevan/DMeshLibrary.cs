using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

namespace Oblevan
{
    public static class DMeshLibrary
    {

#if UNITY_IOS && !UNITY_EDITOR
    private const string DllName = "__Internal";
#else
        private const string DllName = "DSolverLibrary";
#endif

        #region Tools

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void D_Init([MarshalAs(UnmanagedType.LPStr)] string namePtr);


        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_newOptionsFromString([MarshalAs(UnmanagedType.LPStr)] string str);

        #endregion

        #region Mesh

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_newTriangleMesh(int[] elements, long elementsLength, float[] vertices, long verticesLength, int[] elementRegions, long elementRegionsLength);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void D_deleteTriangleMesh(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_copyTriangleMesh(IntPtr source, IntPtr target);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_newTetraMesh(int[] elements, long trianglesLength, float[] vertices, long verticesLength, int[] regions, long regionsLength);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void D_deleteTetraMesh(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_setMeshName(IntPtr p, [MarshalAs(UnmanagedType.LPStr)] string namePtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_setMeshBodyPart(IntPtr p, long bodyPart);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_setMeshLaterality(IntPtr p, long laterality);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_setMeshModelState(IntPtr p, long modelState);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_setMeshLabelIndex(IntPtr p, long labelIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_volumeMeshing(IntPtr surf, IntPtr vol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_newAxisMap();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void D_deleteAxisMap(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_addToMapAxis(IntPtr axisMapPtr, IntPtr axisPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_getMapAxisFromMapByName(IntPtr axisMapPtr, [MarshalAs(UnmanagedType.LPStr)] string namePtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_getAxisFromMapByIndex(IntPtr axisMapPtr, long index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfAxisMapElements(IntPtr axisMapPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfMeshElements(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfMeshVertices(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfMeshLandmarks(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfMeshAxes(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_numberOfMeshPoints(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_addMeshLandmark(IntPtr p, int landmark);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int D_getMeshLandmark(IntPtr p, long index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_addMeshPoint(
            IntPtr p, float* pointCoords,
            [MarshalAs(UnmanagedType.LPStr)] string namePtr,
            long valid, long visible, long modelState,
            long fitType, [MarshalAs(UnmanagedType.LPStr)] string parent,
            float* parameters, long parametersLength);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_getMeshPoint(IntPtr p, long index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getPointCoordinates(IntPtr p, float* coordinates);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getPointName(IntPtr p, char* name);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getPointParent(IntPtr p, char* parent);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_getPointValidity(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_getPointVisibility(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_getPointState(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_addMeshAxis(
            IntPtr p, float* pointCoords,
            [MarshalAs(UnmanagedType.LPStr)] string namePtr,
            long valid, long visible, long modelState,
            long fitType, long unionType,
            [MarshalAs(UnmanagedType.LPStr)] string parentPtr,
            float* parameters, long parametersLength);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr D_getMeshAxis(IntPtr p, long index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getAxisCoordinates(IntPtr p, float* coordinates);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getAxisName(IntPtr p, char* name);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getAxisParent(IntPtr p, char* parent);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_getAxisValidity(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_getAxisVisibility(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_getAxisState(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long D_getAxisUnionType(IntPtr p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getMeshVertices(IntPtr p, long* size, float* data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getMeshElements(IntPtr p, long* size, int* data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getMeshElementRegions(IntPtr p, long* size, int* data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getMeshElementNormals(IntPtr p, long* size, float* data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getMeshVertexNormals(IntPtr p, long* size, float* data);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void D_deleteIntegerArray(int* p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void D_deleteFloatArray(float* p);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void D_transformMeshWithAffine(IntPtr p, float* transform);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe IntPtr D_TriangleMeshMapData(IntPtr sourcePtr, IntPtr targetPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_triangleMeshUnion(IntPtr belowPtr, IntPtr abovePtr, IntPtr result);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_remeshing(IntPtr meshPtr, IntPtr optionsPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool D_refineModel(IntPtr volumePtr, IntPtr surfacePtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void D_RedefineTriangleMeshData(IntPtr* meshesPtr, IntPtr axesPtr, IntPtr optionsPtr, long* maskPtr, long size);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_meshPlaneCut(float* planePointPtr, float* planeNormalPtr, float planeThickness, IntPtr surfacePtr, IntPtr volumePtr, IntPtr surfaceBelowPtr, IntPtr surfaceAbovePtr, IntPtr volumeBelowPtr, IntPtr volumeAbovePtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_meshPlaneCutWidth(IntPtr surfaceBelowPtr, IntPtr surfaceAbovePtr, float* planeNormalPtr, float* resultPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_totalAngleBetweenAxes(IntPtr axis1ptr, IntPtr axis2ptr, float* resultPtr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe void D_RecomputeTriangleMeshDistances(IntPtr* meshes, IntPtr options, long* mask, long size);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern unsafe bool D_getVertexField(IntPtr meshPtr, [MarshalAs(UnmanagedType.LPStr)] string fieldNamePtr, float* fieldDataPtr);

        #endregion

        #region Method

        public static void InitializeLogger(string logPath)
        {
            D_Init(logPath);
        }


        public static IntPtr NewOptionsFromString(string optionsJson)
        {
            return D_newOptionsFromString(optionsJson);
        }

        public static IntPtr NewTriangleMesh(Vector3[] vertices, int[] elements, int[] regions)
        {
            long nElements = Convert.ToInt64(elements.Length);
            long nVertices = Convert.ToInt64(vertices.Length * 3);
            long nRegions = Convert.ToInt64(regions.Length);

            float[] verticesArr = new float[nVertices];
            Parallel.For(0, vertices.Length, i =>
            {
                verticesArr[i * 3 + 0] = vertices[i].x;
                verticesArr[i * 3 + 1] = vertices[i].y;
                verticesArr[i * 3 + 2] = vertices[i].z;
            });

            return D_newTriangleMesh(elements, nElements, verticesArr, nVertices, regions, nRegions);
        }

        public static IntPtr NewTriangleMesh()
        {
            float[] vertices = new float[] { };
            int[] elements = new int[] { };
            int[] regions = new int[] { };

            return D_newTriangleMesh(elements, 0, vertices, 0, regions, 0);
        }

        public static IntPtr NewTriangleMesh(Vector3[] vertices, int[] elements)
        {
            long nElements = Convert.ToInt64(elements.Length);
            long nVertices = Convert.ToInt64(vertices.Length * 3);
            long nRegions = Convert.ToInt64(nElements / 3);

            float[] verticesArr = new float[nVertices];
            int[] regions = new int[nRegions];

            Parallel.For(0, vertices.Length, i =>
            {
                verticesArr[i * 3 + 0] = vertices[i].x;
                verticesArr[i * 3 + 1] = vertices[i].y;
                verticesArr[i * 3 + 2] = vertices[i].z;
            });

            Parallel.For(0, nRegions, i =>
            {
                regions[i] = 0;
            });

            return D_newTriangleMesh(elements, nElements, verticesArr, nVertices, regions, nRegions);
        }

        public static void DeleteTriangleMesh(ref IntPtr meshPtr)
        {
            if (meshPtr != IntPtr.Zero)
            {
                D_deleteTriangleMesh(meshPtr);
                meshPtr = IntPtr.Zero;
            }
        }

        public static bool CopyTriangleMesh(IntPtr sourcePtr, IntPtr targetPtr)
        {
            return D_copyTriangleMesh(sourcePtr, targetPtr);
        }

        public static IntPtr NewTetraMesh(Vector3[] vertices, int[] elements, int[] regions)
        {
            long nElements = Convert.ToInt64(elements.Length);
            long nVertices = Convert.ToInt64(vertices.Length * 3);
            long nRegions = Convert.ToInt64(regions.Length);

            float[] verticesArr = new float[nVertices];
            Parallel.For(0, vertices.Length, i =>
            {
                verticesArr[i * 3 + 0] = vertices[i].x;
                verticesArr[i * 3 + 1] = vertices[i].y;
                verticesArr[i * 3 + 2] = vertices[i].z;
            });

            return D_newTetraMesh(elements, nElements, verticesArr, nVertices, regions, nRegions);
        }

        public static IntPtr NewTetraMesh()
        {
            float[] vertices = new float[] { };
            int[] elements = new int[] { };
            int[] regions = new int[] { };

            return D_newTetraMesh(elements, 0, vertices, 0, regions, 0);
        }

        public static void DeleteTetraMesh(ref IntPtr tetraMeshPtr)
        {
            if (tetraMeshPtr != IntPtr.Zero)
            {
                D_deleteTetraMesh(tetraMeshPtr);
                tetraMeshPtr = IntPtr.Zero;
            }
        }

        public static bool SetMeshName(IntPtr meshPtr, string name)
        {
            return D_setMeshName(meshPtr, name);
        }

        public static bool SetMeshBodyPart(IntPtr meshPtr, string bodyPart)
        {
            long longBodyPart = Convert.ToInt64((DMesh.BodyPart)Enum.Parse(typeof(DMesh.BodyPart), bodyPart));
            return D_setMeshBodyPart(meshPtr, longBodyPart);
        }

        public static bool SetMeshLaterality(IntPtr meshPtr, LeftOrRight laterality)
        {
            long longLaterality = Convert.ToInt64(laterality);
            return D_setMeshLaterality(meshPtr, longLaterality);
        }

        public static bool SetMeshModelState(IntPtr meshPtr, ModelState modelState)
        {
            long longModelState = Convert.ToInt64(modelState);
            return D_setMeshModelState(meshPtr, longModelState);
        }

        public static bool SetMeshLabelIndex(IntPtr meshPtr, long labelIndex)
        {
            return D_setMeshLabelIndex(meshPtr, labelIndex);
        }

        public static bool VolumeMeshing(IntPtr meshPtr, IntPtr tetraMeshPtr)
        {
            if (D_volumeMeshing(meshPtr, tetraMeshPtr) != 0)
            {
                return false;
            }

            return true;
        }

        public static IntPtr NewAxisMap()
        {
            return D_newAxisMap();
        }

        public static void DeleteAxisMap(ref IntPtr axisMapPtr)
        {
            if (axisMapPtr != IntPtr.Zero)
            {
                D_deleteAxisMap(axisMapPtr);
                axisMapPtr = IntPtr.Zero;
            }
        }

        public static bool AddAxisToMap(IntPtr axisMapPtr, IntPtr axisPtr)
        {
            return D_addToMapAxis(axisMapPtr, axisPtr);
        }

        public static IntPtr GetAxisFromMap(IntPtr axisMapPtr, string name)
        {
            return D_getMapAxisFromMapByName(axisMapPtr, name);
        }

        public static IntPtr GetAxisFromMap(IntPtr axisMapPtr, long index)
        {
            return D_getAxisFromMapByIndex(axisMapPtr, index);
        }

        public static long NumberOfAxisMapElements(IntPtr axisMapPtr)
        {
            return D_numberOfAxisMapElements(axisMapPtr);
        }

        public static long NumberOfElements(IntPtr meshPtr)
        {
            return D_numberOfMeshElements(meshPtr);
        }

        public static long NumberOfVertices(IntPtr meshPtr)
        {
            return D_numberOfMeshVertices(meshPtr);
        }

        public static long NumberOfLandmarks(IntPtr meshPtr)
        {
            return D_numberOfMeshLandmarks(meshPtr);
        }

        public static long NumberOfAxes(IntPtr meshPtr)
        {
            return D_numberOfMeshAxes(meshPtr);
        }

        public static long NumberOfPoints(IntPtr meshPtr)
        {
            return D_numberOfMeshPoints(meshPtr);
        }

        public static bool AddMeshLandmark(IntPtr meshPtr, int vertexIndex)
        {
            return D_addMeshLandmark(meshPtr, vertexIndex);
        }

        public static int GetMeshLandmark(IntPtr meshPtr, int landmarkIndex)
        {
            long longLandmarkIndex = Convert.ToInt64(landmarkIndex);
            return D_getMeshLandmark(meshPtr, longLandmarkIndex);
        }

        public static unsafe bool AddMeshPoint(IntPtr meshPtr, DMesh.Point point)
        {
            float[] pointCoords = new float[3] { point.point.x, point.point.y, point.point.z };
            string name = point.name;
            string parent = point.parent;


            long valid = Convert.ToInt64(point.valid);
            long visible = Convert.ToInt64(point.visible);
            long modelState = Convert.ToInt64(point.modelState);
            long fitType = Convert.ToInt64(point.fitType);
            long modelParamsLength = point.modelParams.Length;

            if (modelParamsLength > 0)
            {
                fixed (float* pointCoordsPtr = &pointCoords[0])
                fixed (float* modelParamsPtr = &point.modelParams[0])
                {
                    return D_addMeshPoint(meshPtr, pointCoordsPtr, name, valid, visible, modelState, fitType, parent, modelParamsPtr, modelParamsLength);
                }
            }
            else
            {
                fixed (float* pointCoordsPtr = &pointCoords[0])
                {
                    return D_addMeshPoint(meshPtr, pointCoordsPtr, name, valid, visible, modelState, fitType, parent, null, modelParamsLength);
                }
            }
        }

        public static IntPtr GetMeshPoint(IntPtr meshPtr, long index)
        {
            return D_getMeshPoint(meshPtr, index);
        }

        public static unsafe bool GetPointCoordinates(IntPtr pointPtr, out Vector3 coordinates)
        {
            float[] pointCoords = new float[3];

            fixed (float* pointCoordsPtr = &pointCoords[0])
            {
                bool success = D_getPointCoordinates(pointPtr, pointCoordsPtr);

                if (success)
                {
                    coordinates = new Vector3(pointCoords[0], pointCoords[1], pointCoords[2]);
                    return success;
                }
                else
                {
                    coordinates = Vector3.zero;
                    return success;
                }
            }
        }

        public static unsafe string GetPointName(IntPtr pointPtr)
        {
            char[] name = new char[1024];

            fixed (char* namePtr = &name[0])
            {
                if (D_getPointName(pointPtr, namePtr))
                {
                    return Marshal.PtrToStringAnsi((IntPtr)namePtr).TrimEnd();
                }
                else
                {
                    return null;
                }
            }
        }

        public static unsafe string GetPointParentName(IntPtr pointPtr)
        {
            char[] name = new char[1024];

            fixed (char* namePtr = &name[0])
            {
                if (D_getPointParent(pointPtr, namePtr))
                {
                    return Marshal.PtrToStringAnsi((IntPtr)namePtr).TrimEnd();
                }
                else
                {
                    return null;
                }
            }
        }

        public static bool GetPointValidity(IntPtr pointPtr)
        {
            return D_getPointValidity(pointPtr);
        }

        public static bool GetPointVisibility(IntPtr pointPtr)
        {
            return D_getPointVisibility(pointPtr);
        }

        public static ModelState GetPointState(IntPtr pointPtr)
        {
            return (ModelState)D_getPointState(pointPtr);
        }

        public static unsafe bool AddMeshAxis(IntPtr meshPtr, DMesh.Axis axis)
        {
            float[] pointCoords = new float[6] { axis.start.x, axis.start.y, axis.start.z, axis.end.x, axis.end.y, axis.end.z };
            string name = axis.name;
            string parent = axis.parent;
            long valid = Convert.ToInt64(axis.valid);
            long visible = Convert.ToInt64(axis.visible);
            long modelState = Convert.ToInt64(axis.modelState);
            long fitType = Convert.ToInt64(axis.fitType);
            long unionType = Convert.ToInt64(axis.unionType);
            float[] modelParams = axis.modelParams;
            long modelParamsLength = axis.modelParams.Length;

            if (modelParamsLength > 0)
            {
                fixed (float* pointCoordsPtr = &pointCoords[0])
                fixed (float* modelParamsPtr = &modelParams[0])
                {
                    return D_addMeshAxis(meshPtr, pointCoordsPtr, name, valid, visible, modelState, fitType, unionType, parent, modelParamsPtr, modelParamsLength);
                }
            }
            else
            {
                fixed (float* pointCoordsPtr = &pointCoords[0])
                {
                    return D_addMeshAxis(meshPtr, pointCoordsPtr, name, valid, visible, modelState, fitType, unionType, parent, null, modelParamsLength);
                }
            }
        }

        public static IntPtr GetMeshAxis(IntPtr meshPtr, long index)
        {
            return D_getMeshAxis(meshPtr, index);
        }

        public static unsafe bool GetAxisCoordinates(IntPtr axisPtr, out (Vector3, Vector3) coordinates)
        {
            float[] axisCoords = new float[6];

            fixed (float* axisPtr2 = &axisCoords[0])
            {
                bool success = D_getAxisCoordinates(axisPtr, axisPtr2);

                if (success)
                {
                    coordinates = (new Vector3(axisCoords[0], axisCoords[1], axisCoords[2]), new Vector3(axisCoords[3], axisCoords[4], axisCoords[5]));
                    return success;
                }
                else
                {
                    coordinates = (Vector3.zero, Vector3.zero);
                    return success;
                }
            }
        }

        public static unsafe string GetAxisName(IntPtr axisPtr)
        {
            char[] name = new char[1024];

            fixed (char* namePtr = &name[0])
            {
                if (D_getAxisName(axisPtr, namePtr))
                {
                    return Marshal.PtrToStringAnsi((IntPtr)namePtr).TrimEnd();
                }
                else
                {
                    return null;
                }
            }
        }

        public static unsafe string GetAxisParentName(IntPtr axisPtr)
        {
            char[] name = new char[1024];

            fixed (char* namePtr = &name[0])
            {
                if (D_getAxisParent(axisPtr, namePtr))
                {
                    return Marshal.PtrToStringAnsi((IntPtr)namePtr).TrimEnd();
                }
                else
                {
                    return null;
                }
            }
        }

        public static bool GetAxisValidity(IntPtr axisPtr)
        {
            return D_getAxisValidity(axisPtr);
        }

        public static bool GetAxisVisibility(IntPtr axisPtr)
        {
            return D_getAxisVisibility(axisPtr);
        }

        public static ModelState GetAxisState(IntPtr axisPtr)
        {
            return (ModelState)D_getAxisState(axisPtr);
        }

        public static DMesh.Axis.UnionType GetAxisUnionType(IntPtr axisPtr)
        {
            return (DMesh.Axis.UnionType)D_getAxisUnionType(axisPtr);
        }

        public static unsafe Vector3[] GetVertices(IntPtr meshPtr)
        {
            Vector3[] vertices = null;
            long length = D_numberOfMeshVertices(meshPtr);
            float[] v = new float[length * 3];

            fixed (float* p = &v[0])
            {
                if (D_getMeshVertices(meshPtr, &length, p))
                {
                    vertices = new Vector3[length / 3];

                    Parallel.For(0, vertices.Length, i =>
                    {
                        vertices[i] = new Vector3(v[i * 3 + 0], v[i * 3 + 1], v[i * 3 + 2]);
                    });
                }
            }

            return vertices;
        }

        public static unsafe int[] GetElements(IntPtr meshPtr)
        {
            int[] elements = null;
            long length = D_numberOfMeshElements(meshPtr);
            elements = new int[length * 3];

            fixed (int* p = &elements[0])
            {
                if (!D_getMeshElements(meshPtr, &length, p))
                {
                    return null;
                }
            }

            return elements;
        }

        public static unsafe int[] GetTetraElements(IntPtr tetraMeshPtr)
        {
            long length = D_numberOfMeshElements(tetraMeshPtr);
            int[] elements = new int[length * 4];

            fixed (int* p = &elements[0])
            {
                if (!D_getMeshElements(tetraMeshPtr, &length, p))
                {
                    return null;
                }
            }

            return elements;
        }

        public static unsafe int[] GetElementRegions(IntPtr meshPtr)
        {
            long length = D_numberOfMeshElements(meshPtr);
            int[] regions = new int[length];

            fixed (int* p = &regions[0])
            {
                if (!D_getMeshElementRegions(meshPtr, &length, p))
                {
                    return null;
                }
            }

            return regions;
        }

        public static unsafe Vector3[] GetElementNormals(IntPtr meshPtr)
        {
            long length = D_numberOfMeshElements(meshPtr);
            float[] normals = new float[length * 3];

            bool success;

            fixed (float* p = &normals[0])
            {
                success = D_getMeshElementNormals(meshPtr, &length, p);
            }

            if (success)
            {
                Vector3[] elementNormals = new Vector3[length];
                for (int i = 0, j = 0; i < length; i++, j += 3)
                {
                    elementNormals[i] = new Vector3(normals[j + 0], normals[j + 1], normals[j + 2]);
                }

                return elementNormals;
            }

            return null;
        }

        public static unsafe Vector3[] GetVertexNormals(IntPtr meshPtr)
        {
            long length = D_numberOfMeshVertices(meshPtr);
            float[] normals = new float[length * 3];

            bool success;

            fixed (float* p = &normals[0])
            {
                success = D_getMeshVertexNormals(meshPtr, &length, p);
            }

            if (success)
            {
                Vector3[] vertexNormals = new Vector3[length];
                for (int i = 0, j = 0; i < length; i++, j += 3)
                {
                    vertexNormals[i] = new Vector3(normals[j + 0], normals[j + 1], normals[j + 2]);
                }

                return vertexNormals;
            }

            return null;
        }

        public static unsafe void DeleteIntegerArray(int[] array)
        {
            // Managed arrays are owned by the garbage collector; there is no native memory to release.
        }

        public static unsafe void DeleteIntegerArray(int* arrayPtr)
        {
            D_deleteIntegerArray(arrayPtr);
        }

        public static unsafe void DeleteFloatArray(float[] array)
        {
            // Managed arrays are owned by the garbage collector; there is no native memory to release.
        }

        public static unsafe void DeleteFloatArray(float* arrayPtr)
        {
            D_deleteFloatArray(arrayPtr);
        }

        public static unsafe void TransformTriangleMeshWithAffine(IntPtr meshPtr, Matrix4x4 transform)
        {
            float[] trans = ConversionUtility.ToFloatArray(transform);

            fixed (float* p = &trans[0])
            {
                D_transformMeshWithAffine(meshPtr, p);
            }
        }

        public static IntPtr MapTriangleMeshData(IntPtr sourceMeshPtr, IntPtr targetMeshPtr)
        {
            return D_TriangleMeshMapData(sourceMeshPtr, targetMeshPtr);
        }

        public static bool TriangleMeshUnion(IntPtr belowMeshPtr, IntPtr aboveMeshPtr, IntPtr resultMeshPtr)
        {
            return D_triangleMeshUnion(belowMeshPtr, aboveMeshPtr, resultMeshPtr);
        }

        public static bool Remesh(IntPtr meshPtr, IntPtr optionsPtr)
        {
            return D_remeshing(meshPtr, optionsPtr);
        }

        public static bool RefineMesh(IntPtr surfacePtr, IntPtr volumePtr)
        {
            return D_refineModel(volumePtr, surfacePtr);
        }

        public static unsafe void RedefineTriangleMeshData(IntPtr[] meshPtrs, IntPtr axisMapPtr, IntPtr optionsPtr)
        {
            long maskLength;
            long[] mask = new long[meshPtrs.Length];
            for (int i = 0; i < mask.Length; i++) mask[i] = 1;
            maskLength = meshPtrs.Length;

            fixed (IntPtr* meshesPtr = &meshPtrs[0])
            fixed (long* maskPtr = &mask[0])
            {
                D_RedefineTriangleMeshData(meshesPtr, axisMapPtr, optionsPtr, maskPtr, maskLength);
            }
        }

        public static unsafe bool MeshPlaneCut(Vector3 planePoint, Vector3 planeNormal, float planeThickness, IntPtr surfacePtr, IntPtr volumePtr, IntPtr surfaceBelowPtr, IntPtr surfaceAbovePtr, IntPtr volumeBelowPtr, IntPtr volumeAbovePtr)
        {
            float[] _planePoint = new float[3] { planePoint.x, planePoint.y, planePoint.z };
            float[] _planeNormal = new float[3] { planeNormal.x, planeNormal.y, planeNormal.z };
            bool success;

            fixed (float* planePointPtr = &_planePoint[0])
            fixed (float* planeNormalPtr = &_planeNormal[0])
            {
                success = D_meshPlaneCut(planePointPtr, planeNormalPtr, planeThickness, surfacePtr, volumePtr, surfaceBelowPtr, surfaceAbovePtr, volumeBelowPtr, volumeAbovePtr);
            }

            return success;
        }

        public static unsafe bool MeshPlaneCutWidth(IntPtr surfaceBelowPtr, IntPtr surfaceAbovePtr, Vector3 planeNormal, out float width)
        {
            float[] normal = new float[3] { planeNormal.x, planeNormal.y, planeNormal.z };
            bool success = false;
            float _width;

            fixed (float* normalPtr = &normal[0])
            {
                success = D_meshPlaneCutWidth(surfaceBelowPtr, surfaceAbovePtr, normalPtr, &_width);
            }

            width = success ? _width : float.NaN;
            return success;
        }

        public static unsafe bool TotalAngleBetweenAxes(IntPtr axis1ptr, IntPtr axis2ptr, out float angle)
        {
            bool success = false;
            float _angle;

            success = D_totalAngleBetweenAxes(axis1ptr, axis2ptr, &_angle);

            angle = success ? _angle : float.NaN;

            return success;
        }

        public static unsafe void RecomputeTriangleMeshDistances(IntPtr[] meshesPtr, IntPtr optionsPtr)
        {
            long maskLength;
            long[] mask = new long[meshesPtr.Length];
            for (int i = 0; i < mask.Length; i++) mask[i] = 1;
            maskLength = meshesPtr.Length;

            fixed (IntPtr* meshPtr = &meshesPtr[0])
            fixed (long* maskPtr = &mask[0])
            {
                D_RecomputeTriangleMeshDistances(meshPtr, optionsPtr, maskPtr, maskLength);
            }
        }

        public static unsafe bool GetVertexField(IntPtr meshPtr, string fieldName, float[] fieldData)
        {
            bool success;

            fixed (float* fieldDataPtr = &fieldData[0])
            {
                success = D_getVertexField(meshPtr, fieldName, fieldDataPtr);
            }

            return success;
        }

        #endregion
    }
}
