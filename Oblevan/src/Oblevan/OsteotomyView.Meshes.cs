/*
 * Loads bone meshes into the osteotomy view's mesh objects by three routes: precomputed volume
 * meshes go straight through SetupMesh, meshes whose name contains "Metal" get triangle meshes but
 * no volume mesh, and the rest are volume-meshed on worker threads whose results
 * OnVolumeMeshingComplete installs. Each route frees the object's old meshes and recentres the
 * geometry on its vertex centroid. In the two volume routes the geometry is also rotated into the
 * frame of an axis named after the mesh plus "_axis_0", when one exists. The GameObject is then
 * placed back at the centroid so the mesh shows where it was. Native data is kept twice: meshPtr
 * in the normalized frame and transformedMeshPtr in input coordinates, the latter also published
 * in transformedMeshPtrs. SetupVolumeMeshes attaches tetra data to objects that already have a
 * frame, and SetupAnalysisData separately groups template measurements by the axes and points each
 * movable object owns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using TMPro;
using Ionic.Zip;
using UnityEngine.Assertions;
using Dicom;
using PdfSharpCore;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using MigraDocCore.Rendering;

using Oblevan.UI;
using Oblevan.DMesh;

namespace Oblevan
{
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        /// <summary>
        /// Rebuilds one mesh object from a surface mesh and its ready-made volume mesh and marks it
        /// as the analyzed model. index selects the entry in meshObjects, in osteotomyStates and in
        /// dmeshMeshes (for landmarks), so those three arrays must line up.
        /// </summary>
        public void SetupMesh(DMesh.Mesh dmeshMesh, VolumeMesh dmeshVolumeMesh, int index)
        {
            // A placed saw leaves two cut children under the bone's tree item, and they are
            // removed before the state that records the placement is replaced.
            if (osteotomyStates[index].isSawPositioned)
            {
                TreeItem item = boneObjectsTreeView.GetItem(meshObjects[index].name);
                item.DeleteChildItem("Cut Bone 1");
                item.DeleteChildItem("Cut Bone 2");
            }
            // The fresh state drops any saw placement, and the parent object is returned to its
            // own origin and orientation.
            osteotomyStates[index] = new OsteotomyState();
            osteotomyStates[index].modelType = ModelType.Analyzed;
            BoneMeshObject meshObject = meshObjects[index];
            meshObject.parentObject.transform.localPosition = Vector3.zero;
            meshObject.parentObject.transform.localRotation = Quaternion.identity;
            meshObject.useSecondaryAxis = false;
            // The old Unity meshes and the native handles are released before new ones are
            // assigned. splitMesh1 is not destroyed but cleared further down.
            Destroy(meshObject.meshWithNormalizedPosition);
            Destroy(meshObject.splitMesh0);
            DMeshLibrary.DeleteTriangleMesh(ref meshObject.meshPtr);
            DMeshLibrary.DeleteTriangleMesh(ref meshObject.transformedMeshPtr);
            DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh0Ptr);
            DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh1Ptr);
            DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraMeshPtr);
            DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraSplitMesh0Ptr);
            DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraSplitMesh1Ptr);

            // A new VolumeMesh is built from the input and flipped, rather than flipping the
            // caller's instance, and its vertices are normalized in place below.
            UnityEngine.Mesh unityMesh = dmeshMesh.ToUnityMesh();
            VolumeMesh volumeMesh = new VolumeMesh(dmeshVolumeMesh);
            volumeMesh.FlipElementOrder();
            volumeMesh.FlipHandednessXY();
            Vector3[] vertices2 = volumeMesh.vertices;
            int[] elements = volumeMesh.elements;
            int[] regions = volumeMesh.regions;
            // The main axis is found by naming convention: a mesh named "Femur" looks for
            // "Femur_axis_0". If several entries match, the last one wins.
            string mainAxisName = unityMesh.name + "_axis_0";
            Axis mainAxis = null;
            List<DMesh.Axis> measurementAxes = new List<DMesh.Axis>();
            List<DMesh.Axis> measurementAxesClones = new List<DMesh.Axis>();
            List<DMesh.Point> measurementPoints = new List<DMesh.Point>();
            List<DMesh.Point> measurementPointsClones = new List<DMesh.Point>();
            // Axes and points parented to this mesh are kept twice. The originals stay in input
            // coordinates for transformedMeshPtr, while the clones are flipped and normalized for
            // meshPtr, so both lists share indices.
            for (int i = 0; i < dmeshAxes.Length; i++)
            {
                if (string.Equals(dmeshAxes[i].name, mainAxisName))
                    mainAxis = dmeshAxes[i].ToAxis();
                if (string.Equals(dmeshAxes[i].parent, unityMesh.name))
                {
                    measurementAxes.Add(dmeshAxes[i]);
                    measurementAxesClones.Add(new DMesh.Axis(dmeshAxes[i]));
                }
            }
            for (int i = 0; i < dmeshPoints.Length; i++)
            {
                if (string.Equals(dmeshPoints[i].parent, unityMesh.name))
                {
                    measurementPoints.Add(dmeshPoints[i]);
                    measurementPointsClones.Add(new DMesh.Point(dmeshPoints[i]));
                }
            }

            // Set up osteotomy plane visualization
            Quaternion rotation = Quaternion.Euler(0f, 0f, 0f);
            // LookRotation turns +Z toward the main axis direction, so the inverse built below
            // maps that axis onto +Z. Without an axis the rotation stays identity and only the
            // translation is removed.
            if (mainAxis != null)
                rotation = Quaternion.LookRotation(mainAxis.direction, MathUtility.UnityToDicom(Vector3.up));

            // Normalize mesh position - move mesh to (0, 0, 0)
            Vector3[] vertices = unityMesh.vertices;
            // The centre is the plain mean of the vertex positions, not the bounding-box centre:
            // vertices (0,0,0), (2,0,0) and (10,0,0) give (4,0,0).
            Vector3[] normals = unityMesh.normals;
            Vector3 centerPosition = Vector3.zero;
            foreach (Vector3 vertex in vertices)
                centerPosition += vertex;
            centerPosition /= vertices.Length;
            // normalizedTransform maps world to local. With centre (10,0,0) and identity rotation,
            // a vertex at (12,0,0) becomes (2,0,0). MultiplyVector ignores the translation, so
            // normals are only rotated and then renormalized.
            Matrix4x4 normalizedTransform = Matrix4x4.TRS(centerPosition, rotation, Vector3.one).inverse;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = normalizedTransform.MultiplyPoint(vertices[i]);
                normals[i] = normalizedTransform.MultiplyVector(normals[i]).normalized;
            }
            // The vertex and normal getters return copies, so the edited arrays must be written
            // back. RecalculateBounds then fits the bounds to the recentred positions.
            unityMesh.vertices = vertices;
            unityMesh.normals = normals;
            unityMesh.RecalculateBounds();

            // Tetra vertices get the same transform, so the volume mesh stays aligned with the
            // surface held in meshPtr.
            for (int i = 0; i < vertices2.Length; i++)
                vertices2[i] = normalizedTransform.MultiplyPoint(vertices2[i]);
            
            // The main axis moves into the same frame. Because the rotation was built from it, its
            // direction now lies along +Z.
            if (mainAxis != null)
            {
                mainAxis.start = normalizedTransform.MultiplyPoint(mainAxis.start);
                mainAxis.end = normalizedTransform.MultiplyPoint(mainAxis.end);
            }
            
            // Each clone is mirrored first and then normalized, the same order applied to the
            // volume mesh above.
            foreach (DMesh.Axis a in measurementAxesClones)
            {
                a.FlipHandednessXY();
                a.start = normalizedTransform.MultiplyPoint(a.start);
                a.end = normalizedTransform.MultiplyPoint(a.end);
            }
            foreach (DMesh.Point p in measurementPointsClones)
            {
                p.FlipHandednessXY();
                p.point = normalizedTransform.MultiplyPoint(p.point);
            }

            // meshPtr takes the normalized Unity surface. transformedMeshPtr takes dmeshMesh's own
            // vertices and carries the name, body part, laterality and model state, so it
            // describes the bone in its input position.
            meshObject.meshPtr = DMeshLibrary.NewTriangleMesh(unityMesh.vertices, unityMesh.triangles);
            meshObject.transformedMeshPtr = DMeshLibrary.NewTriangleMesh(dmeshMesh.vertices, dmeshMesh.triangles);
            DMeshLibrary.SetMeshName(meshObject.transformedMeshPtr, meshObject.name);
            DMeshLibrary.SetMeshBodyPart(meshObject.transformedMeshPtr, bodyPart);
            DMeshLibrary.SetMeshLaterality(meshObject.transformedMeshPtr, laterality);
            DMeshLibrary.SetMeshModelState(meshObject.transformedMeshPtr, dmeshMesh.modelState);
            // The tetra handle is held in a local and attached to the object only after the split
            // handles are recreated.
            IntPtr tetraMeshPtr = DMeshLibrary.NewTetraMesh(vertices2, elements, regions);
            // Landmarks come from dmeshMeshes[index], not from dmeshMesh, and are added unchanged
            // to both native meshes.
            if (dmeshMeshes[index].landmarks != null)
            {
                for (int i = 0; i < dmeshMeshes[index].landmarks.Length; i++)
                {
                    DMeshLibrary.AddMeshLandmark(meshObject.meshPtr, dmeshMeshes[index].landmarks[i]);
                    DMeshLibrary.AddMeshLandmark(meshObject.transformedMeshPtr, dmeshMeshes[index].landmarks[i]);
                }
            }
            // Clone i is the copy of original i, so one counter feeds both meshes: clones go to
            // meshPtr and originals to transformedMeshPtr.
            for (int i = 0; i < measurementAxes.Count; i++)
            {
                DMeshLibrary.AddMeshAxis(meshObject.meshPtr, measurementAxesClones[i]);
                DMeshLibrary.AddMeshAxis(meshObject.transformedMeshPtr, measurementAxes[i]);
            }
            for (int i = 0; i < measurementPoints.Count; i++)
            {
                DMeshLibrary.AddMeshPoint(meshObject.meshPtr, measurementPointsClones[i]);
                DMeshLibrary.AddMeshPoint(meshObject.transformedMeshPtr, measurementPoints[i]);
            }

            // The normalized mesh serves as the collider and as the source of the split copies.
            // splitMesh0 starts as a full copy marked dynamic for frequent rewrites, and
            // splitMesh1 starts empty. Both take its index format, so large meshes keep 32-bit
            // indices.
            meshObject.meshWithNormalizedPosition = unityMesh;
            meshObject.splitMesh0 = Instantiate(unityMesh);
            meshObject.splitMesh0.MarkDynamic();
            meshObject.splitMesh1.Clear();
            meshObject.splitMesh0.indexFormat = unityMesh.indexFormat;
            meshObject.splitMesh1.indexFormat = unityMesh.indexFormat;
            meshObject.collider.sharedMesh = unityMesh;
            meshObject.centerPosition = centerPosition;
            meshObject.normalizedTransform = normalizedTransform;
            // Only meshObject0's filter is pointed at splitMesh0 here, so until a split the whole
            // bone is drawn through that copy.
            meshObject.meshObject0.GetComponent<MeshFilter>().sharedMesh = meshObject.splitMesh0;

            // Set object position to mesh center
            meshObject.gameObject.transform.rotation = rotation;
            // Placing the object at the centre with the same rotation is the inverse of
            // normalizedTransform, so every normalized vertex renders at its original world
            // position.
            meshObject.gameObject.transform.position = centerPosition;

            // Empty native split meshes replace the ones deleted at the start, to be filled later.
            meshObject.splitMesh0Ptr = DMeshLibrary.NewTriangleMesh();
            meshObject.splitMesh1Ptr = DMeshLibrary.NewTriangleMesh();
            meshObject.tetraMeshPtr = tetraMeshPtr;
            meshObject.tetraSplitMesh0Ptr = DMeshLibrary.NewTetraMesh();
            meshObject.tetraSplitMesh1Ptr = DMeshLibrary.NewTetraMesh();
            // transformedMeshPtrs is indexed by meshObject.index, which need not equal index, and
            // its entry is replaced by the new handle.
            transformedMeshPtrs[meshObject.index] = meshObject.transformedMeshPtr;

            // All three object axes start as the main axis in the normalized frame. The end
            // markers are placed at its ends converted to world space, and every one of these is
            // hidden. Without an axis the object is marked static, while with one isStatic keeps
            // its earlier value.
            if (mainAxis != null)
            {
                meshObject.mainAxis.start = mainAxis.start;
                meshObject.splitAxis0.start = mainAxis.start;
                meshObject.splitAxis1.start = mainAxis.start;
                meshObject.mainAxis.end = mainAxis.end;
                meshObject.splitAxis0.end = mainAxis.end;
                meshObject.splitAxis1.end = mainAxis.end;
                meshObject.distalTip.Move(meshObject.PointToWorldSpace(mainAxis.start));
                meshObject.proximalEnd.Move(meshObject.PointToWorldSpace(mainAxis.end));
                meshObject.mainAxis.SetVisible(false);
                meshObject.splitAxis0.SetVisible(false);
                meshObject.splitAxis1.SetVisible(false);
                meshObject.distalTip.SetVisible(false);
                meshObject.proximalEnd.SetVisible(false);
            }
            else
                meshObject.isStatic = mainAxis == null;
        }

        /// <summary>
        /// Replaces the view's meshes with a new set, pairing each incoming mesh with the mesh
        /// object of the same name and skipping incoming meshes without a match. The status message
        /// and panel disabler stay on until the last volume meshing callback, or are cleared at the
        /// end here if no thread is needed.
        /// </summary>
        public void ChangeMeshes(ModelType modelType, DMesh.Mesh[] meshes, VolumeMesh[] volumeMeshes = null)
        {
            StatusDisplay.SetStatus("Setting up virtual osteotomy");
            SetOsteotomyMode(OsteotomyMode.FreeLook);
            // Clearing the list first means completion callbacks only wait on threads from this
            // call.
            volumeMeshingThreads.Clear();
            osteotomyPanelDisabler.SetActive(true);
            
            // Process triangle meshes on main thread
            for (int i = 0; i < meshes.Length; i++)
            {
                for (int j = 0; j < meshObjects.Length; j++)
                {
                    // Only the first mesh object with a matching name is used, because every path
                    // below ends with break.
                    if (meshes[i].name != meshObjects[j].name) continue;
                    // Allocate native triangle mesh
                    IntPtr meshPtr = DMeshLibrary.NewTriangleMesh(meshes[i].vertices, meshes[i].triangles, meshes[i].regions);
                    DMeshLibrary.SetMeshName(meshPtr, meshes[i].name);
                    DMeshLibrary.SetMeshBodyPart(meshPtr, bodyPart);
                    DMeshLibrary.SetMeshLaterality(meshPtr, laterality);
                    DMeshLibrary.SetMeshModelState(meshPtr, meshes[i].modelState);

                    // Volume meshing
                    int meshIndex = i;
                    // Copies of i and j are needed because a for loop's variables are shared
                    // across iterations, and the thread lambda would otherwise read whatever
                    // values they hold when it runs.
                    int meshObjectIndex = j;
                    
                    // Metal meshes get no volume mesh and no main axis: the rotation stays
                    // identity, no tetra handles are rebuilt, and the model type comes from the
                    // argument rather than a fixed value.
                    if (meshes[i].name.Contains("Metal"))
                    {
                        osteotomyStates[j] = new OsteotomyState();
                        osteotomyStates[j].modelType = modelType;
                        BoneMeshObject meshObject = meshObjects[j];
                        meshObject.parentObject.transform.localPosition = Vector3.zero;
                        meshObject.parentObject.transform.localRotation = Quaternion.identity;
                        meshObject.useSecondaryAxis = false;
                        Destroy(meshObject.meshWithNormalizedPosition);
                        Destroy(meshObject.splitMesh0);
                        DMeshLibrary.DeleteTriangleMesh(ref meshObject.meshPtr);
                        DMeshLibrary.DeleteTriangleMesh(ref meshObject.transformedMeshPtr);
                        DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh0Ptr);
                        DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh1Ptr);

                        // Set up osteotomy plane visualization
                        UnityEngine.Mesh unityMesh = meshes[i].ToUnityMesh();
                        // Unlike SetupMesh, the surface itself is flipped here with MeshUtility,
                        // the same step OnVolumeMeshingComplete applies.
                        MeshUtility.FlipElementOrder(unityMesh);
                        MeshUtility.FlipHandednessXY(unityMesh);
                        Quaternion rotation = Quaternion.Euler(0f, 0f, 0f);

                        // Normalize mesh position - move mesh to (0, 0, 0)
                        Vector3[] vertices = unityMesh.vertices;
                        Vector3[] normals = unityMesh.normals;
                        Vector3 centerPosition = Vector3.zero;
                        foreach (Vector3 vertex in vertices)
                            centerPosition += vertex;
                        centerPosition /= vertices.Length;
                        Matrix4x4 normalizedTransform = Matrix4x4.TRS(centerPosition, rotation, Vector3.one).inverse;
                        for (int x = 0; x < vertices.Length; x++)
                        {
                            vertices[x] = normalizedTransform.MultiplyPoint(vertices[x]);
                            normals[x] = normalizedTransform.MultiplyVector(normals[x]).normalized;
                        }
                        unityMesh.vertices = vertices;
                        unityMesh.normals = normals;
                        unityMesh.RecalculateBounds();

                        meshObject.meshPtr = DMeshLibrary.NewTriangleMesh(unityMesh.vertices, unityMesh.triangles);
                        // transformedMeshPtr is built from the incoming, unflipped vertices, while
                        // meshPtr takes the flipped and recentred Unity copy.
                        meshObject.transformedMeshPtr = DMeshLibrary.NewTriangleMesh(meshes[i].vertices, meshes[i].triangles);
                        DMeshLibrary.SetMeshName(meshObject.transformedMeshPtr, meshObject.name);
                        DMeshLibrary.SetMeshBodyPart(meshObject.transformedMeshPtr, bodyPart);
                        DMeshLibrary.SetMeshLaterality(meshObject.transformedMeshPtr, laterality);
                        DMeshLibrary.SetMeshModelState(meshObject.transformedMeshPtr, meshes[i].modelState);

                        meshObject.meshWithNormalizedPosition = unityMesh;
                        meshObject.splitMesh0 = Instantiate(unityMesh);
                        meshObject.splitMesh0.MarkDynamic();
                        meshObject.splitMesh1.Clear();
                        meshObject.splitMesh0.indexFormat = unityMesh.indexFormat;
                        meshObject.splitMesh1.indexFormat = unityMesh.indexFormat;
                        meshObject.collider.sharedMesh = unityMesh;
                        meshObject.centerPosition = centerPosition;
                        meshObject.normalizedTransform = normalizedTransform;
                        meshObject.meshObject0.GetComponent<MeshFilter>().sharedMesh = meshObject.splitMesh0;

                        // Set object position to mesh center
                        meshObject.gameObject.transform.rotation = rotation;
                        meshObject.gameObject.transform.position = centerPosition;

                        meshObject.splitMesh0Ptr = DMeshLibrary.NewTriangleMesh();
                        meshObject.splitMesh1Ptr = DMeshLibrary.NewTriangleMesh();
                        transformedMeshPtrs[meshObject.index] = meshObject.transformedMeshPtr;
                        // The volume-meshing handle is unused on this path, so it is freed before
                        // leaving the inner loop.
                        DMeshLibrary.DeleteTriangleMesh(ref meshPtr);
                        break;
                    }

                    // If volume meshes are available, no need to create them
                    if (volumeMeshes != null)
                    {
                        // SetupMesh allocates its own native meshes, so the handle made above is
                        // deleted. The same index pairs meshes with volumeMeshes, and modelType is
                        // not passed on because SetupMesh marks the state as analyzed.
                        SetupMesh(meshes[meshIndex], volumeMeshes[meshIndex], meshObjectIndex);
                        DMeshLibrary.DeleteTriangleMesh(ref meshPtr);
                        break;
                    }

                    // The thread is created but not started. Starting every thread only after the
                    // loop ensures volumeMeshingThreads is complete before any callback checks
                    // which threads are alive.
                    Thread volumeMeshingThread = new Thread(() =>
                    {
                        // The flag is set inside the lock by the native call, and the lambda
                        // handed to Synchronize captures it. The lock makes the threads mesh one
                        // after another, in whatever order they acquire it.
                        bool volumeMeshingSuccess = true;
                        
                        // Ensure only one volume meshing operation runs at a time
                        lock (tetraMeshLock)
                        {
                            // Allocate native tetra mesh for volume mesh
                            IntPtr tetraMeshPtr = DMeshLibrary.NewTetraMesh();

                            // Generate volume mesh
                            volumeMeshingSuccess = DMeshLibrary.VolumeMeshing(meshPtr, tetraMeshPtr);
                            
                            // OnVolumeMeshingComplete edits Unity objects, so it is handed to
                            // ThreadSyncUtility.Synchronize instead of being called from this
                            // worker thread. Ownership of both native handles goes with it.
                            ThreadSyncUtility.Synchronize(() =>
                            {
                                OnVolumeMeshingComplete(volumeMeshingSuccess, meshObjectIndex, meshes[meshIndex].modelState, meshPtr, tetraMeshPtr);
                            });
                        }
                    });
                    // The thread is registered so completion callbacks can tell when the whole
                    // batch has finished.
                    volumeMeshingThreads.Add(volumeMeshingThread);
                    break;
                }
            }

            // If volume meshes are available, no need to perform volume meshing
            if (volumeMeshingThreads.Count > 0)
            {
                // If every mesh took the Metal or precomputed path the list is empty, and the
                // status and panel are released at once.
                foreach (Thread thread in volumeMeshingThreads)
                    thread.Start();
            }
            else
            {
                StatusDisplay.SetStatus();
                osteotomyPanelDisabler.SetActive(false);
            }
        }

        /// <summary>
        /// Handles one finished volume mesh. On success it refines the surface against the new
        /// tetra mesh and rebuilds the object as the corrected model, and on failure it only issues
        /// a notification. In both cases the status and panel are released once no thread in
        /// volumeMeshingThreads is alive.
        /// </summary>
        public void OnVolumeMeshingComplete(bool success, int index, ModelState modelState, IntPtr meshPtr, IntPtr tetraMeshPtr)
        {
            // Construct volume meshes
            if (success)
            {
                // As in SetupMesh, the cut items from an earlier saw placement are removed before
                // the state is reset.
                if (osteotomyStates[index].isSawPositioned)
                {
                    TreeItem item = boneObjectsTreeView.GetItem(meshObjects[index].name);
                    item.DeleteChildItem("Cut Bone 1");
                    item.DeleteChildItem("Cut Bone 2");
                }
                osteotomyStates[index] = new OsteotomyState();
                // Successful volume meshing always marks the state as the corrected model,
                // whatever modelType was passed to ChangeMeshes.
                osteotomyStates[index].modelType = ModelType.Corrected;
                BoneMeshObject meshObject = meshObjects[index];
                meshObject.parentObject.transform.localPosition = Vector3.zero;
                meshObject.parentObject.transform.localRotation = Quaternion.identity;
                meshObject.useSecondaryAxis = false;
                Destroy(meshObject.meshWithNormalizedPosition);
                Destroy(meshObject.splitMesh0);
                DMeshLibrary.DeleteTriangleMesh(ref meshObject.meshPtr);
                DMeshLibrary.DeleteTriangleMesh(ref meshObject.transformedMeshPtr);
                DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh0Ptr);
                DMeshLibrary.DeleteTriangleMesh(ref meshObject.splitMesh1Ptr);
                DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraMeshPtr);
                DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraSplitMesh0Ptr);
                DMeshLibrary.DeleteTetraMesh(ref meshObject.tetraSplitMesh1Ptr);
                
                // RefineMesh runs with both handles. The refined surface is then read back from
                // meshPtr, which is not needed after that.
                DMeshLibrary.RefineMesh(meshPtr, tetraMeshPtr);
                Vector3[] vertices = DMeshLibrary.GetVertices(meshPtr);
                int[] elements = DMeshLibrary.GetElements(meshPtr);
                DMeshLibrary.DeleteTriangleMesh(ref meshPtr);
                
                // Every vertex gets the same colour with alpha 0.5. Parallel.For only fills the
                // array, and each index is written once.
                Color[] colors = new Color[vertices.Length];
                Parallel.For(0, vertices.Length, i => colors[i] = new Color(0.89f, 0.855f, 0.788f, 0.5f));

                // Object initializers assign in order, so UInt32 is in place before vertices and
                // triangles are set. The 16-bit default would cap the mesh at 65535 vertices.
                UnityEngine.Mesh unityMesh = new UnityEngine.Mesh()
                {
                    name = meshObject.name,
                    indexFormat = IndexFormat.UInt32,
                    vertices = vertices,
                    triangles = elements,
                    colors = colors
                };
                // Only the Unity copy is mirrored, because the mesh setters copy the arrays. The
                // vertices and elements arrays keep the library's order and handedness and later
                // feed transformedMeshPtr.
                MeshUtility.FlipElementOrder(unityMesh);
                MeshUtility.FlipHandednessXY(unityMesh);

                // The tetra data is read out here because the tetra handle is deleted further
                // down.
                Vector3[] vertices2 = DMeshLibrary.GetVertices(tetraMeshPtr);
                int[] elements2 = DMeshLibrary.GetTetraElements(tetraMeshPtr);
                int[] regions = DMeshLibrary.GetElementRegions(tetraMeshPtr);

                // The main axis and the owned axes are found in two passes over the same dmeshAxes
                // array, and measurementAxes is only another name for it.
                DMesh.Axis[] measurementAxes = dmeshAxes;
                string mainAxisName = unityMesh.name + "_axis_0";
                Axis mainAxis = null;
                List<DMesh.Axis> measurementAxes2 = new List<DMesh.Axis>();
                List<DMesh.Axis> measurementAxes2Clones = new List<DMesh.Axis>();
                List<DMesh.Point> measurementPoints2 = new List<DMesh.Point>();
                List<DMesh.Point> measurementPoints2Clones = new List<DMesh.Point>();
                
                // The name is set to the mesh name, which was itself taken from meshObject.name.
                // index is stored so transformedMeshPtrs below is updated at this slot.
                meshObject.name = unityMesh.name;
                meshObject.index = index;
                for (int i = 0; i < measurementAxes.Length; i++)
                {
                    if (string.Equals(measurementAxes[i].name, mainAxisName))
                        mainAxis = measurementAxes[i].ToAxis();
                }
                for (int i = 0; i < dmeshAxes.Length; i++)
                {
                    if (string.Equals(dmeshAxes[i].parent, unityMesh.name))
                    {
                        measurementAxes2.Add(dmeshAxes[i]);
                        measurementAxes2Clones.Add(new DMesh.Axis(dmeshAxes[i]));
                    }
                }
                for (int i = 0; i < dmeshPoints.Length; i++)
                {
                    if (string.Equals(dmeshPoints[i].parent, unityMesh.name))
                    {
                        measurementPoints2.Add(dmeshPoints[i]);
                        measurementPoints2Clones.Add(new DMesh.Point(dmeshPoints[i]));
                    }
                }

                // Set up osteotomy plane visualization
                Quaternion rotation = Quaternion.Euler(0f, 0f, 0f);
                if (mainAxis != null)
                    rotation = Quaternion.LookRotation(mainAxis.direction, MathUtility.UnityToDicom(Vector3.up));

                // Normalize mesh position - move mesh to (0, 0, 0)
                Vector3[] normalVertices = unityMesh.vertices;
                Vector3[] normalNormals = unityMesh.normals;
                Vector3 centerPosition = Vector3.zero;
                foreach (Vector3 vertex in normalVertices)
                    centerPosition += vertex;
                // The centroid is taken after the flip, so both it and the object position are in
                // the mirrored frame the Unity mesh uses.
                centerPosition /= normalVertices.Length;
                Matrix4x4 normalizedTransform = Matrix4x4.TRS(centerPosition, rotation, Vector3.one).inverse;
                for (int i = 0; i < normalVertices.Length; i++)
                {
                    normalVertices[i] = normalizedTransform.MultiplyPoint(normalVertices[i]);
                    normalNormals[i] = normalizedTransform.MultiplyVector(normalNormals[i]).normalized;
                }
                for (int i = 0; i < vertices2.Length; i++)
                    vertices2[i] = normalizedTransform.MultiplyPoint(new Vector3(vertices2[i].y, vertices2[i].x, vertices2[i].z));
                if (mainAxis != null)
                {
                    mainAxis.start = normalizedTransform.MultiplyPoint(mainAxis.start);
                    mainAxis.end = normalizedTransform.MultiplyPoint(mainAxis.end);
                }
                foreach (DMesh.Axis a in measurementAxes2Clones)
                {
                    a.FlipHandednessXY();
                    a.start = normalizedTransform.MultiplyPoint(a.start);
                    a.end = normalizedTransform.MultiplyPoint(a.end);
                }
                foreach (DMesh.Point p in measurementPoints2Clones)
                {
                    p.FlipHandednessXY();
                    p.point = normalizedTransform.MultiplyPoint(p.point);
                }

                unityMesh.vertices = normalVertices;
                unityMesh.normals = normalNormals;
                unityMesh.RecalculateBounds();

                // Populate mesh pointers
                meshObject.meshPtr = DMeshLibrary.NewTriangleMesh(unityMesh.vertices, unityMesh.triangles);
                // transformedMeshPtr takes the refined arrays as returned by the library, neither
                // mirrored nor recentred.
                meshObject.transformedMeshPtr = DMeshLibrary.NewTriangleMesh(vertices, elements);
                DMeshLibrary.SetMeshName(meshObject.transformedMeshPtr, meshObject.name);
                DMeshLibrary.SetMeshBodyPart(meshObject.transformedMeshPtr, bodyPart);
                DMeshLibrary.SetMeshLaterality(meshObject.transformedMeshPtr, laterality);
                DMeshLibrary.SetMeshModelState(meshObject.transformedMeshPtr, modelState);
                DMeshLibrary.DeleteTetraMesh(ref tetraMeshPtr); // We will be using the tetra mesh with the transformed vertices to construct a new tetra mesh, so we don't need this tetra mesh
                // Each tetrahedron takes four indices, and swapping the first and third turns
                // [a,b,c,d] into [c,b,a,d]. Swapping x and y mirrors space and reverses every
                // tetrahedron's orientation, and exchanging two corners reverses it back.
                for (int i = 0; i < elements2.Length; i += 4)
                {
                    int swapElement = elements2[i];
                    elements2[i] = elements2[i + 2];
                    elements2[i + 2] = swapElement;
                }
                // The rebuilt tetra mesh holds the mirrored, normalized vertices with the original
                // regions, aligned with meshPtr.
                IntPtr tetraMeshPtr2 = DMeshLibrary.NewTetraMesh(vertices2, elements2, regions);
                // Landmarks, axes and points are attached as in SetupMesh: unchanged landmarks and
                // original items on transformedMeshPtr, the flipped and normalized clones on
                // meshPtr.
                if (dmeshMeshes[index].landmarks != null)
                {
                    for (int i = 0; i < dmeshMeshes[index].landmarks.Length; i++)
                    {
                        DMeshLibrary.AddMeshLandmark(meshObject.meshPtr, dmeshMeshes[index].landmarks[i]);
                        DMeshLibrary.AddMeshLandmark(meshObject.transformedMeshPtr, dmeshMeshes[index].landmarks[i]);
                    }
                }
                for (int i = 0; i < measurementAxes2.Count; i++)
                {
                    DMeshLibrary.AddMeshAxis(meshObject.meshPtr, measurementAxes2Clones[i]);
                    DMeshLibrary.AddMeshAxis(meshObject.transformedMeshPtr, measurementAxes2[i]);
                }
                for (int i = 0; i < measurementPoints2.Count; i++)
                {
                    DMeshLibrary.AddMeshPoint(meshObject.meshPtr, measurementPoints2Clones[i]);
                    DMeshLibrary.AddMeshPoint(meshObject.transformedMeshPtr, measurementPoints2[i]);
                }

                // Create a cloned mesh with normalized position for object collider
                meshObject.meshWithNormalizedPosition = unityMesh;

                // Create clones of the mesh for visual splitting of meshes
                meshObject.splitMesh0 = Instantiate(unityMesh);
                meshObject.splitMesh0.MarkDynamic();
                meshObject.splitMesh1.Clear();
                meshObject.splitMesh0.indexFormat = unityMesh.indexFormat;
                meshObject.splitMesh1.indexFormat = unityMesh.indexFormat;
                // The collider uses the normalized mesh, which the object transform set below puts
                // back at the centroid.
                meshObject.collider.sharedMesh = unityMesh;
                meshObject.centerPosition = centerPosition;
                meshObject.normalizedTransform = normalizedTransform;
                meshObject.meshObject0.GetComponent<MeshFilter>().sharedMesh = meshObject.splitMesh0;

                // Set object position to mesh center
                meshObject.gameObject.transform.rotation = rotation;
                meshObject.gameObject.transform.position = centerPosition;

                // Fresh empty native split meshes, plus the new tetra handle, replace the ones
                // deleted at the start.
                meshObject.splitMesh0Ptr = DMeshLibrary.NewTriangleMesh();
                meshObject.splitMesh1Ptr = DMeshLibrary.NewTriangleMesh();
                meshObject.tetraMeshPtr = tetraMeshPtr2;
                meshObject.tetraSplitMesh0Ptr = DMeshLibrary.NewTetraMesh();
                meshObject.tetraSplitMesh1Ptr = DMeshLibrary.NewTetraMesh();
                transformedMeshPtrs[meshObject.index] = meshObject.transformedMeshPtr;

                // As in SetupMesh, an object without a main axis is marked static, and one with an
                // axis keeps whatever isStatic value it already had.
                if (mainAxis != null)
                {
                    meshObject.mainAxis.start = mainAxis.start;
                    meshObject.splitAxis0.start = mainAxis.start;
                    meshObject.splitAxis1.start = mainAxis.start;
                    meshObject.mainAxis.end = mainAxis.end;
                    meshObject.splitAxis0.end = mainAxis.end;
                    meshObject.splitAxis1.end = mainAxis.end;
                    meshObject.distalTip.Move(meshObject.PointToWorldSpace(mainAxis.start));
                    meshObject.proximalEnd.Move(meshObject.PointToWorldSpace(mainAxis.end));
                    meshObject.mainAxis.SetVisible(false);
                    meshObject.splitAxis0.SetVisible(false);
                    meshObject.splitAxis1.SetVisible(false);
                    meshObject.distalTip.SetVisible(false);
                    meshObject.proximalEnd.SetVisible(false);
                }
                else
                    meshObject.isStatic = mainAxis == null;
            }
            else
            {
                // On failure the object keeps its previous meshes and state, and only the
                // notification is raised, with the formatted mesh name.
                NotificationUtility.IssueInformation("VolumeMeshingFail", StringUtility.FormatDMeshName(meshObjects[index].name));
            }

            // A thread that is still alive means more callbacks will follow, so the UI stays
            // locked. Only a callback that finds none alive clears correctedMeshesChanged, the
            // status and the panel disabler.
            foreach (Thread thread in volumeMeshingThreads)
            {
                if (thread.IsAlive)
                    return;
            }

            correctedMeshesChanged = false;
            StatusDisplay.SetStatus();
            osteotomyPanelDisabler.SetActive(false);
        }

        /// <summary>
        /// Builds native tetra meshes for mesh objects from volume meshes matched by name. Each
        /// object's normalizedTransform must already be set, because vertices are moved into that
        /// frame. Objects without a match are marked static and get no tetra data.
        /// </summary>
        public void SetupVolumeMeshes(VolumeMesh[] volumeMeshes)
        {
            for (int i = 0; i < meshObjects.Length; i++)
            {
                // The search runs twice, once with Exists and once with Find. A match is wrapped
                // in a new VolumeMesh before flipping, so the flips act on that new object.
                VolumeMesh volumeMesh = Array.Exists(volumeMeshes, x => x.name.Equals(meshObjects[i].name)) ? new VolumeMesh(Array.Find(volumeMeshes, x => x.name.Equals(meshObjects[i].name))) : null;
                if (volumeMesh == null)
                {
                    Debug.LogWarning("Volume mesh for mesh object \"" + meshObjects[i].name + "\" not found");
                    meshObjects[i].isStatic = true;
                    continue;
                }
                // Flip and then normalize, the same order SetupMesh uses.
                volumeMesh.FlipElementOrder();
                volumeMesh.FlipHandednessXY();
                Vector3[] vertices = volumeMesh.vertices;
                for (int j = 0; j < vertices.Length; j++)
                    vertices[j] = meshObjects[i].normalizedTransform.MultiplyPoint(vertices[j]);
                meshObjects[i].tetraMeshPtr = DMeshLibrary.NewTetraMesh(vertices, volumeMesh.elements, volumeMesh.regions);
                // Empty split tetra meshes are allocated alongside the full one, as in SetupMesh.
                meshObjects[i].tetraSplitMesh0Ptr = DMeshLibrary.NewTetraMesh();
                meshObjects[i].tetraSplitMesh1Ptr = DMeshLibrary.NewTetraMesh();
            }
        }

        /// <summary>
        /// Stores the templates and measurement values, then builds one AnalysisData per movable
        /// mesh object. Each holds the template measurements that involve the object's own axes or
        /// points, plus every axis and point those measurements reference. Static objects leave a
        /// null slot in analysisData.
        /// </summary>
        public void SetupAnalysisData(Dictionary<string, float> measurementValues, AnalysisTemplate[] analysisTemplates, string[] analysisTemplateNames)
        {
            this.analysisTemplates = analysisTemplates;
            this.analysisTemplateNames = analysisTemplateNames;
            foreach (KeyValuePair<string, float> kvp in measurementValues)
            {
                // Dictionary.Add throws on a key already present, so neither results dictionary
                // may already hold any of these labels. Both start with identical values.
                originalMeasurementResults.Add(kvp.Key, kvp.Value);
                measurementResults.Add(kvp.Key, kvp.Value);
            }

            analysisData = new AnalysisData[meshObjects.Length];
            for (int i = 0; i < meshObjects.Length; i++)
            {
                if (meshObjects[i].isStatic)
                    continue;

                analysisData[i] = new AnalysisData();
                List<string> axesScope = new List<string>();
                List<string> pointsScope = new List<string>();
                // An axis or point belongs to this object when its parent equals the object's
                // name.
                foreach (DMesh.Axis axis in this.measurementAxes.Values)
                {
                    if (string.Equals(meshObjects[i].name, axis.parent))
                    {
                        axesScope.Add(axis.name);
                        analysisData[i].axes.Add(axis.name, axis);
                    }
                }
                foreach (DMesh.Point point in this.measurementPoints.Values)
                {
                    if (string.Equals(meshObjects[i].name, point.parent))
                    {
                        pointsScope.Add(point.name);
                        analysisData[i].points.Add(point.name, point);
                    }
                }

                // Entries without a value in measurementValues are skipped, so templates may list
                // measurements this data set lacks.
                foreach (AnalysisTemplate template in analysisTemplates)
                {
                    foreach (List<AnalysisTemplate.Entry> sectionList in template.sections.Values)
                    {
                        foreach (AnalysisTemplate.Entry measurement in sectionList)
                        {
                            if (!measurementValues.ContainsKey(measurement.label))
                                continue;

                            // Parameter slots differ by type: Angle uses axes at 0, 1 and 4,
                            // DirectedDistance uses points at 0 and 1 and an axis at 4, and
                            // RelativeDistance uses points at 0, 1 and 2. Referenced items outside
                            // the object's scope come from this.measurementAxes and
                            // this.measurementPoints, whose indexers throw if a name is absent.
                            switch (measurement.type)
                            {
                                case MeasurementType.None:
                                    Debug.LogError("Measurement type missing or mistyped");
                                    break;
                                case MeasurementType.Angle:
                                    // An angle belongs to this object when either of its first two
                                    // axes is owned here. With A, B and C at slots 0, 1 and 4 and
                                    // the object owning B, the measurement is added together with
                                    // axes A and C.
                                    foreach (string axisLabel in axesScope)
                                    {
                                        if (axisLabel == measurement.parameters[0])
                                        {
                                            analysisData[i].measurements.Add(measurement);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[1]))
                                                analysisData[i].axes.Add(measurement.parameters[1], this.measurementAxes[measurement.parameters[1]]);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[4]))
                                                analysisData[i].axes.Add(measurement.parameters[4], this.measurementAxes[measurement.parameters[4]]);
                                        }
                                        else if (axisLabel == measurement.parameters[1])
                                        {
                                            analysisData[i].measurements.Add(measurement);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[0]))
                                                analysisData[i].axes.Add(measurement.parameters[0], this.measurementAxes[measurement.parameters[0]]);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[4]))
                                                analysisData[i].axes.Add(measurement.parameters[4], this.measurementAxes[measurement.parameters[4]]);
                                        }
                                    }
                                    break;
                                case MeasurementType.DirectedDistance:
                                    // A directed distance is picked up through its axis at slot 4
                                    // or through either of its two points.
                                    foreach (string axisLabel in axesScope)
                                    {
                                        if (axisLabel == measurement.parameters[4])
                                        {
                                            analysisData[i].measurements.Add(measurement);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[0]))
                                                analysisData[i].points.Add(measurement.parameters[0], this.measurementPoints[measurement.parameters[0]]);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[1]))
                                                analysisData[i].points.Add(measurement.parameters[1], this.measurementPoints[measurement.parameters[1]]);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[4]))
                                                analysisData[i].axes.Add(measurement.parameters[4], this.measurementAxes[measurement.parameters[4]]);
                                        }
                                    }
                                    foreach (string pointLabel in pointsScope)
                                    {
                                        if (pointLabel == measurement.parameters[0] || pointLabel == measurement.parameters[1])
                                        {
                                            analysisData[i].measurements.Add(measurement);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[0]))
                                                analysisData[i].points.Add(measurement.parameters[0], this.measurementPoints[measurement.parameters[0]]);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[1]))
                                                analysisData[i].points.Add(measurement.parameters[1], this.measurementPoints[measurement.parameters[1]]);
                                            if (!analysisData[i].axes.ContainsKey(measurement.parameters[4]))
                                                analysisData[i].axes.Add(measurement.parameters[4], this.measurementAxes[measurement.parameters[4]]);
                                        }
                                    }
                                    break;
                                case MeasurementType.RelativeDistance:
                                    // A relative distance involves three points and is picked up
                                    // when the object owns any of them.
                                    foreach (string pointLabel in pointsScope)
                                    {
                                        if (pointLabel == measurement.parameters[0] || pointLabel == measurement.parameters[1] || pointLabel == measurement.parameters[2])
                                        {
                                            analysisData[i].measurements.Add(measurement);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[0]))
                                                analysisData[i].points.Add(measurement.parameters[0], this.measurementPoints[measurement.parameters[0]]);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[1]))
                                                analysisData[i].points.Add(measurement.parameters[1], this.measurementPoints[measurement.parameters[1]]);
                                            if (!analysisData[i].points.ContainsKey(measurement.parameters[2]))
                                                analysisData[i].points.Add(measurement.parameters[2], this.measurementPoints[measurement.parameters[2]]);
                                        }
                                    }
                                    break;
                                default:
                                    // Unknown types are logged like None and skipped.
                                    Debug.LogError("Measurement type missing or mistyped");
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
