/*
 * Handles bone selection and attachment, resets a bone's osteotomy, and keeps measurements current
 * for the osteotomy view. Clicks reach OnBoneClicked through BoneClickEmitter callbacks. Selecting
 * a bone recolours the scene, parents the virtual saw to that bone, and either restores a placed
 * saw or shows the bone's axis. After a cut or reset, SplitAxis and TransformTriangleMesh rebuild
 * a bone's native transformed mesh, and UpdateMeasurements reads axes and points back from those
 * meshes, reruns the remeasurement on a throttle and lists changed values in the overlay.
 * GetOsteotomyData and GetCorrectedVolumeMeshes export state indexed in step with meshObjects,
 * while Clear and OnDestroy release the Unity objects and native meshes each bone holds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Oblevan.DMesh;
using Oblevan.UI;

namespace Oblevan
{
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        /// <summary>
        /// Backed by int with None first, so the default value of this enum is None.
        /// </summary>
        private enum OsteotomyAxis : int
        {
            None, Vertical, Horizontal, Depth
        }

        /// <summary>
        /// OnBoneClicked opens the edit view only when the mode is not MeasureLength, and in
        /// AttachBones mode it toggles attachment instead. Clear returns to FreeLook, and a reset
        /// passes through Select before reopening the bone.
        /// </summary>
        private enum OsteotomyMode : int
        {
            None,
            FreeLook,
            Select,
            AttachBones,
            PositionBone,
            RotateBone,
            InitialSawPosition,
            MoveSaw,
            RotateSaw,
            EditOpening,
            MoveSplitMesh,
            MeasureLength,
            MeasureAngle
        }

        /// <summary>
        /// Forwards mouse press and release on the saw's collider to onMouseGrab and
        /// onMouseRelease. Both callbacks must be assigned before the saw can be clicked, because
        /// they are invoked directly.
        /// </summary>
        class VirtualSaw : MonoBehaviour
        {
            public BoxCollider boxCollider;
            public Action onMouseGrab, onMouseRelease;

            /// <summary>
            /// The box uses half the width and half the length, with a fixed thickness of 0.05, and
            /// its centre is moved back by half the length on local z. For example, width 20 and
            /// length 40 give a size of (10, 0.05, 20) centred at (0, 0, -20).
            /// </summary>
            public void SetSize(float width, float length)
            {
                boxCollider.size = new Vector3(width / 2, 0.05f, length / 2);
                boxCollider.center = new Vector3(0, 0, -length / 2);
            }

            void OnMouseUp()
            {
                onMouseRelease();
            }

            void OnMouseDown()
            {
                onMouseGrab();
            }
        }

        /// <summary>
        /// Sits on a bone's object. Every press calls onMouseDown, but onClickRelease receives
        /// boneIndex only for a short click, so a press held longer than clickTime, such as a drag,
        /// is not treated as a click.
        /// </summary>
        class BoneClickEmitter : MonoBehaviour
        {
            public int boneIndex;
            /// <summary>
            /// Seconds allowed between press and release. A press at 3.00 s released at 3.15 s
            /// counts as a click; a release at 3.25 s does not.
            /// </summary>
            private const float clickTime = 0.2f;
            private float mouseDownTime;

            internal bool isStatic;

            public Action onMouseDown;
            public Action<int> onClickRelease;

            void OnMouseDown()
            {
                onMouseDown();
                mouseDownTime = Time.time;
            }

            /// <summary>
            /// Unity calls OnMouseUpAsButton only when the release happens over the same collider
            /// that was pressed, so both that condition and the time limit must hold.
            /// </summary>
            void OnMouseUpAsButton()
            {
                if (Time.time - mouseDownTime < clickTime)
                    onClickRelease(boneIndex);
            }
        }

        float axisMargin = 7.5f;

        /// <summary>
        /// Index into meshObjects and osteotomyStates of the bone shown in the edit view. The value
        /// -1 means no bone, which OnBoneClicked checks before hiding the previous bone's helpers.
        /// </summary>
        int selectedIndex = -1;

        /// <summary>
        /// Clear sets this back to Analyzed.
        /// </summary>
        ModelType activeModels = ModelType.Analyzed;

        /// <summary>
        /// Minimum seconds between remeasurement runs. UpdateMeasurements compares
        /// measurementUpdateTimer against it and resets the timer to 0 after each run.
        /// </summary>
        float measurementUpdateInterval = 0.1f;
        /// <summary>
        /// Keyed by the names the native library reports for each axis or point. Entries persist
        /// between UpdateMeasurements calls and are emptied by Clear.
        /// </summary>
        Dictionary<string, DMesh.Axis> measurementAxes = new Dictionary<string, DMesh.Axis>();
        Dictionary<string, DMesh.Point> measurementPoints = new Dictionary<string, DMesh.Point>();
        /// <summary>
        /// measurementResults holds the latest remeasurement values. originalMeasurementResults is
        /// the baseline the overlay compares against, and it is indexed by every key of an
        /// analysis's global section.
        /// </summary>
        Dictionary<string, float> measurementResults = new Dictionary<string, float>();
        Dictionary<string, float> originalMeasurementResults = new Dictionary<string, float>();

        List<Thread> volumeMeshingThreads = new List<Thread>();
        readonly object tetraMeshLock = new object();

        /// <summary>
        /// Handles a click on bone boneIndex. Outside the edit view, and when not measuring length,
        /// it makes that bone the selected one. In AttachBones mode it instead toggles the clicked
        /// bone in the selected bone's attachedBones. In any other case only the view controls are
        /// disabled.
        /// </summary>
        private void OnBoneClicked(int boneIndex)
        {
            // Runs for every click, whichever branch follows.
            osteotomyViewControls.Disable();

            if (!isEditViewActive && osteotomyMode != OsteotomyMode.MeasureLength)
            {
                SetOsteotomyMode(OsteotomyMode.None);

                // Hides the axis and end markers of the previously selected bone, if there is one.
                if (selectedIndex >= 0)
                {
                    meshObjects[selectedIndex].axis.SetVisible(false);
                    meshObjects[selectedIndex].splitAxis0.SetVisible(false);
                    meshObjects[selectedIndex].splitAxis1.SetVisible(false);
                    meshObjects[selectedIndex].distalTip.SetVisible(false);
                    meshObjects[selectedIndex].proximalEnd.SetVisible(false);
                }

                // Once this is set, later clicks skip this branch, and only the AttachBones branch
                // can still react.
                isEditViewActive = true;
                // selectedIndex is assigned before the first read of selectedMeshObject and
                // selectedOsteotomyState below.
                selectedIndex = boneIndex;

                // Turns the camera along the direction from its base position to the selected
                // bone's centre.
                cameraController.OrientCamera(selectedMeshObject.centerPosition - cameraController.baseTransform.position);
                virtualSawObject.gameObject.transform.parent = selectedMeshObject.parentObject.transform;

                resetOsteotomyStateButtonDisabler.SetActive(false);
                // For static bones the saw group stays disabled, so static bones get no saw
                // controls here.
                if (!selectedMeshObject.isStatic)
                    sawGroupDisabler.SetActive(false);
                boneGroupDisabler.SetActive(false);

                // Find ray line segment defined by mesh bounding box and axis direction
                if (!selectedMeshObject.isStatic)
                {
                    // Each ray starts at one axis end point, converted to world space, and runs
                    // toward the other end. The first collider hit, converted back to local space,
                    // becomes axisEnter or axisExit. If the collider is missed within 10000 units,
                    // the axis end point itself is kept.
                    Ray enterRay = new Ray(selectedMeshObject.PointToWorldSpace(selectedMeshObject.axis.start), selectedMeshObject.axis.direction);
                    selectedMeshObject.axisEnter = selectedMeshObject.collider.Raycast(enterRay, out RaycastHit enterHit, 10000f) ? selectedMeshObject.PointToLocalSpace(enterHit.point) : selectedMeshObject.axis.start;

                    Ray exitRay = new Ray(selectedMeshObject.PointToWorldSpace(selectedMeshObject.axis.end), -selectedMeshObject.axis.direction);
                    selectedMeshObject.axisExit = selectedMeshObject.collider.Raycast(exitRay, out RaycastHit exitHit, 10000f) ? selectedMeshObject.PointToLocalSpace(exitHit.point) : selectedMeshObject.axis.end;
                }

                // Recolours every visible bone. The selected bone keeps its own two materials,
                // bones attached to it get attachedBoneMaterial, and all others get ghostMaterial.
                // Hidden bones keep their current materials.
                for (int i = 0; i < meshObjects.Length; i++)
                {
                    if (!meshObjects[i].isVisible)
                        continue;

                    bool isSelectedBone = selectedIndex == i;

                    if (selectedMeshObject.attachedBones.Contains(meshObjects[i]))
                    {
                        Material material0 = isSelectedBone ? meshObjects[i].boneMaterial0 : attachedBoneMaterial;
                        Material material1 = isSelectedBone ? meshObjects[i].boneMaterial1 : attachedBoneMaterial;

                        meshObjects[i].meshObject0.GetComponent<MeshRenderer>().material = material0;
                        meshObjects[i].meshObject1.GetComponent<MeshRenderer>().material = material1;
                    }
                    else
                    {
                        Material material0 = isSelectedBone ? meshObjects[i].boneMaterial0 : ghostMaterial;
                        Material material1 = isSelectedBone ? meshObjects[i].boneMaterial1 : ghostMaterial;

                        meshObjects[i].meshObject0.GetComponent<MeshRenderer>().material = material0;
                        meshObjects[i].meshObject1.GetComponent<MeshRenderer>().material = material1;
                    }
                }

                // The sliders show the saw dimensions stored in this bone's state.
                virtualSawWidthSlider.value = selectedOsteotomyState.virtualSawWidth;
                virtualSawThicknessSlider.value = selectedOsteotomyState.virtualSawThickness;

                virtualSawObject.transform.parent = selectedMeshObject.parentObject.transform;

                // A saw that is already placed is restored from the stored local position and
                // rotation relative to the bone's parent object. The split axes and end markers
                // are then shown, and the information and measurements are refreshed for that saw.
                if (selectedOsteotomyState.isSawPositioned)
                {
                    selectedMeshObject.splitAxis0.SetVisible(true);
                    selectedMeshObject.splitAxis1.SetVisible(true);
                    selectedMeshObject.distalTip.SetVisible(true);
                    selectedMeshObject.proximalEnd.SetVisible(true);

                    virtualSawObject.transform.localPosition = selectedOsteotomyState.sawPosition;
                    virtualSawObject.transform.localRotation = selectedOsteotomyState.sawRotation;
                    
                    virtualSawObject.gameObject.SetActive(true);

                    sawControlsGroupDisabler.SetActive(false);
                    excisionGroupDisabler.SetActive(false);
                    // The second flag is true here and false in the branch below, where no saw is
                    // placed.
                    SetSawOptionsPanelVisible(true, true);

                    UpdateOsteotomyInformation();
                    UpdateMeasurements();
                }
                else
                {
                    // No saw is placed yet. The options panel opens with its second flag false,
                    // and for movable bones the full axis and end markers are shown while the
                    // saw-control and excision groups are disabled.
                    SetSawOptionsPanelVisible(true, false);

                    if (!selectedMeshObject.isStatic)
                    {
                        selectedMeshObject.axis.SetVisible(true);
                        selectedMeshObject.distalTip.SetVisible(true);
                        selectedMeshObject.proximalEnd.SetVisible(true);

                        sawControlsGroupDisabler.SetActive(true);
                        excisionGroupDisabler.SetActive(true);
                    }
                }

            }
            else if (osteotomyMode == OsteotomyMode.AttachBones)
            {
                // In attach mode, clicking a bone that is already attached ghosts it and removes
                // it. Otherwise the bone is tinted and added. Because Contains is checked before
                // Add, this path adds each bone at most once.
                BoneMeshObject toAttachMeshObject = meshObjects[boneIndex];

                if (selectedMeshObject.attachedBones.Contains(toAttachMeshObject))
                {
                    toAttachMeshObject.meshObject0.GetComponent<MeshRenderer>().material = ghostMaterial;
                    toAttachMeshObject.meshObject1.GetComponent<MeshRenderer>().material = ghostMaterial;
                    selectedMeshObject.attachedBones.Remove(toAttachMeshObject);
                    return;
                }

                toAttachMeshObject.meshObject0.GetComponent<MeshRenderer>().material = attachedBoneMaterial;
                toAttachMeshObject.meshObject1.GetComponent<MeshRenderer>().material = attachedBoneMaterial;

                selectedMeshObject.attachedBones.Add(toAttachMeshObject);
            }
        }

        /// <summary>
        /// Returns the selected bone to its uncut form. It installs a new state and a fresh copy of
        /// the first mesh, empties the second half and makes both split axes equal to the full
        /// axis. It then rebuilds the native meshes and measurements, removes the cut-bone tree
        /// entries and reopens the bone. Requires selectedIndex &gt;= 0.
        /// </summary>
        void ResetSelectedOsteotomyState()
        {
            osteotomyStates[selectedIndex] = new OsteotomyState();

            string name = meshObjects[selectedIndex].name;

            // The old Unity mesh is destroyed and replaced with a new instance of the unsplit mesh
            // that keeps the bone's name. MarkDynamic tells Unity the mesh will be updated often.
            Destroy(meshObjects[selectedIndex].splitMesh0);
            meshObjects[selectedIndex].splitMesh0 = Instantiate(meshObjects[selectedIndex].meshWithNormalizedPosition);
            meshObjects[selectedIndex].splitMesh0.name = name;
            meshObjects[selectedIndex].splitMesh0.MarkDynamic();

            meshObjects[selectedIndex].meshObject0.GetComponent<MeshFilter>().mesh = meshObjects[selectedIndex].splitMesh0;

            // The second half is emptied rather than destroyed, so the objects that reference it
            // stay in place.
            meshObjects[selectedIndex].splitMesh1.Clear();

            meshObjects[selectedIndex].meshObject1.GetComponent<MeshFilter>().mesh.Clear();

            // Both split axes start from the full axis again, matching the uncut bone.
            meshObjects[selectedIndex].splitAxis0.start = meshObjects[selectedIndex].axis.start;
            meshObjects[selectedIndex].splitAxis0.end = meshObjects[selectedIndex].axis.end;

            meshObjects[selectedIndex].splitAxis1.start = meshObjects[selectedIndex].axis.start;
            meshObjects[selectedIndex].splitAxis1.end = meshObjects[selectedIndex].axis.end;

            RefreshDistalAndProximalPoints(selectedIndex);
            RefreshAttachedBones(selectedIndex);

            // The bone and each attached bone get their transformed native meshes rebuilt before
            // UpdateMeasurements reads them.
            TransformTriangleMesh(selectedIndex);
            foreach (BoneMeshObject attachedBone in selectedMeshObject.attachedBones)
                TransformTriangleMesh(attachedBone.index);

            UpdateOsteotomyInformation();
            UpdateMeasurements();

            SetSawOptionsPanelVisible(false, true);

            sawControlsGroupDisabler.SetActive(true);
            excisionGroupDisabler.SetActive(true);

            // The tree item is found by the bone's name, and its two cut-bone children are
            // removed.
            TreeItem item = boneObjectsTreeView.GetItem(name);

            item.DeleteChildItem("Cut Bone 1");
            item.DeleteChildItem("Cut Bone 2");

            meshObjects[selectedIndex].meshObject0.GetComponent<MeshRenderer>().enabled = true;
            meshObjects[selectedIndex].meshObject1.GetComponent<MeshRenderer>().enabled = true;

            // The index is copied before switching to Select, and that copy is what OnBoneClicked
            // receives, so the same bone is reopened.
            int selected = selectedIndex;
            SetOsteotomyMode(OsteotomyMode.Select);
            OnBoneClicked(selected);
        }

        /// <summary>
        /// For example, abc becomes "abc". Quotes already inside the text are left unescaped.
        /// </summary>
        internal static void WrapInQuotes(ref string text)
        {
            text = "\"" + text + "\"";
        }

        /// <summary>
        /// For example, 1,234.5 becomes 1234.5.
        /// </summary>
        internal static void StripCommas(ref string text)
        {
            text = text.Replace(",", "");
        }

        /// <summary>
        /// Rotates a transform in world space about pivotPoint. The offset from the pivot is
        /// rotated and added back, and rot is applied on top of the existing rotation. With the
        /// pivot at the origin, position (1, 0, 0) and 90 degrees about up, the position becomes
        /// (0, 0, -1).
        /// </summary>
        internal static void RotateAroundPivot(Transform transform, Vector3 pivotPoint, Quaternion rot)
        {
            transform.position = rot * (transform.position - pivotPoint) + pivotPoint;
            transform.rotation = rot * transform.rotation;
        }

        /// <summary>
        /// Recomputes the two split axes of bone index for its cut and records where the axis meets
        /// the saw plane. If the axis ray does not reach the plane, nothing changes.
        /// </summary>
        void SplitAxis(int index)
        {
            OsteotomyState osteotomyState = osteotomyStates[index];
            BoneMeshObject meshObject = meshObjects[index];

            // Derives the saw's horizontal and depth directions from the stored saw rotation. The
            // opening angle turns about the horizontal direction and the pan angle about the depth
            // direction.
            Vector3 sawPlaneHorizontalAxisNormal = (osteotomyStates[index].sawRotation * -Vector3.right).normalized;
            Vector3 sawPlaneDepthAxisNormal = (osteotomyStates[index].sawRotation * Vector3.forward).normalized;

            Quaternion cutOpeningAngleRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutOpeningAngle, sawPlaneHorizontalAxisNormal);
            Quaternion cutPanAngleRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutPanAngle, sawPlaneDepthAxisNormal);

            // Find contact point between axis and plane of the single cut saw

            Plane sawPlane = new Plane(virtualSawObject.transform.up, virtualSawObject.transform.position);

            // The ray starts at the axis start point in world space and runs along axis.direction.
            Ray axisEnterRay = new Ray(meshObject.PointToWorldSpace(meshObject.axis.start), meshObject.axis.direction);

            // Plane.Raycast returns false when the ray is parallel to the plane or meets it behind
            // the ray's origin. In that case the split axes and axisCutPoint keep their previous
            // values.
            if (sawPlane.Raycast(axisEnterRay, out float axisEnterRayDist))
            {
                // The contact point is origin + direction * distance. It is then converted to bone
                // local space for axisCutPoint.
                Vector3 axisEnterContactPoint = axisEnterRay.origin + (axisEnterRay.direction * axisEnterRayDist);

                Vector3 axisEntryIntersectionPoint = meshObject.PointToLocalSpace(axisEnterContactPoint);

                // Find transformation matrix mapping point on the blade to its transformed counterpart

                Matrix4x4 T = MathUtility.TransformationMatrix(osteotomyState.sawContactPoint, cutPanAngleRotation * cutOpeningAngleRotation);

                // Modify axes by modifying axis points and recording cut point

                nint axis0Ptr = DMeshLibrary.GetMeshAxis(meshObject.splitMesh0Ptr, 0);
                // T, built just above from the saw contact point and pan * opening, applies the
                // opening rotation to a point first and the pan second. Here the first axis of
                // each native half mesh is fetched.
                nint axis1Ptr = DMeshLibrary.GetMeshAxis(meshObject.splitMesh1Ptr, 0);

                DMeshLibrary.GetAxisCoordinates(axis0Ptr, out var axis0Coordinates);
                DMeshLibrary.GetAxisCoordinates(axis1Ptr, out var axis1Coordinates);

                // The first half's axis is taken as is. The second half's axis end points go
                // through T and are then shifted by the split mesh translation.
                meshObject.splitAxis0.start = axis0Coordinates.Item1;
                meshObject.splitAxis0.end = axis0Coordinates.Item2;

                meshObject.splitAxis1.start = T.MultiplyPoint(axis1Coordinates.Item1) + GetSplitMeshTranslation(index);
                meshObject.splitAxis1.end = T.MultiplyPoint(axis1Coordinates.Item2) + GetSplitMeshTranslation(index);

                // Refreshed only after both split axes have been set.
                RefreshDistalAndProximalPoints(index);

                osteotomyState.axisCutPoint = axisEntryIntersectionPoint;
            }
        }

        /// <summary>
        /// Rebuilds transformedMeshPtr for bone index in the frame the native library measures in.
        /// A cut bone has both halves placed, its wedge angle and width updated, and the halves
        /// unioned. An uncut bone gets a transformed copy of its whole mesh.
        /// </summary>
        void TransformTriangleMesh(int index)
        {
            BoneMeshObject meshObject = meshObjects[index];
            OsteotomyState osteotomyState = osteotomyStates[index];

            if (osteotomyState.isSawPositioned)
            {
                // The matrix product applies LocalToWorldBoneTransformation first and
                // PermutationMatrix second. The copy is transformed, so splitMesh0Ptr itself is
                // never modified.
                Matrix4x4 vt = MathUtility.PermutationMatrix * LocalToWorldBoneTransformation(index); // virtual triangle transformation matrix
                nint virtualTrianglePtr = DMeshLibrary.NewTriangleMesh();
                DMeshLibrary.CopyTriangleMesh(meshObject.splitMesh0Ptr, virtualTrianglePtr);
                DMeshLibrary.TransformTriangleMeshWithAffine(virtualTrianglePtr, vt);

                // The second half uses the split mesh transformation, so its opening and
                // translation are carried into the result.
                Matrix4x4 st = MathUtility.PermutationMatrix * LocalToWorldSplitMeshTransformation(index); // split triangle transformation matrix 
                nint splitTrianglePtr = DMeshLibrary.NewTriangleMesh();
                DMeshLibrary.CopyTriangleMesh(meshObject.splitMesh1Ptr, splitTrianglePtr);
                DMeshLibrary.TransformTriangleMeshWithAffine(splitTrianglePtr, st);

                nint vtAxis = DMeshLibrary.GetMeshAxis(virtualTrianglePtr, 0);
                nint stAxis = DMeshLibrary.GetMeshAxis(splitTrianglePtr, 0);
                // The wedge angle is the total angle between axis 0 of the two placed halves.
                bool calculateWedgeAngle = DMeshLibrary.TotalAngleBetweenAxes(vtAxis, stAxis, out float wedgeAngle);

                // The saw plane normal in bone local space, carried through vt. MultiplyVector
                // ignores translation, so only the linear part of vt moves the normal.
                Vector3 planePosNormal = (osteotomyState.sawRotation * Vector3.up).normalized;
                planePosNormal = vt.MultiplyVector(planePosNormal);
                bool calculateWedgeWidth = DMeshLibrary.MeshPlaneCutWidth(virtualTrianglePtr, splitTrianglePtr, planePosNormal, out float wedgeWidth);

                // A stored value is replaced only when its calculation succeeds. On failure, the
                // previous wedge angle or width remains.
                if (calculateWedgeAngle)
                    osteotomyState.wedgeAngle = wedgeAngle;
                if (calculateWedgeWidth)
                    osteotomyState.wedgeWidth = wedgeWidth;

                // Both temporary meshes are deleted before the union result is checked, so they
                // are freed whether or not the union succeeds.
                bool unionValid = DMeshLibrary.TriangleMeshUnion(virtualTrianglePtr, splitTrianglePtr, meshObject.transformedMeshPtr);

                DMeshLibrary.DeleteTriangleMesh(ref virtualTrianglePtr);
                DMeshLibrary.DeleteTriangleMesh(ref splitTrianglePtr);

                if (!unionValid)
                {
                    Debug.LogError($"Failed to form an union of the mesh \"{meshObject.name}\"");
                    return;
                }
            }
            else
            {
                // For an uncut bone, a copy of the whole mesh is transformed by the same bone
                // matrix and copied into transformedMeshPtr. meshPtr itself stays untouched.
                Matrix4x4 t = MathUtility.PermutationMatrix * LocalToWorldBoneTransformation(index);
                nint tempPtr = DMeshLibrary.NewTriangleMesh();
                DMeshLibrary.CopyTriangleMesh(meshObject.meshPtr, tempPtr);
                DMeshLibrary.TransformTriangleMeshWithAffine(tempPtr, t);
                DMeshLibrary.CopyTriangleMesh(tempPtr, meshObject.transformedMeshPtr);
                DMeshLibrary.DeleteTriangleMesh(ref tempPtr);
            }
        }

        /// <summary>
        /// Collects every named axis and point from the transformed meshes and the shared axis map.
        /// Then, in the edit view and only when the timer exceeds the interval, it writes them with
        /// the analysis templates to a file, runs the remeasurement and lists the changed values in
        /// the overlay.
        /// </summary>
        void UpdateMeasurements()
        {
            // The native data is redefined from all transformed meshes before any of their axes or
            // points are queried below.
            DMeshLibrary.RedefineTriangleMeshData(transformedMeshPtrs, axisMapPtr, optionsPtr);

            foreach (BoneMeshObject meshObject in meshObjects)
            {
                long axisCount = DMeshLibrary.NumberOfAxes(meshObject.transformedMeshPtr);

                for (int i = 0; i < axisCount; i++)
                {
                    nint axisPtr = DMeshLibrary.GetMeshAxis(meshObject.transformedMeshPtr, i);
                    bool valid = DMeshLibrary.GetAxisValidity(axisPtr);
                    string name = DMeshLibrary.GetAxisName(axisPtr);
                    DMeshLibrary.GetAxisCoordinates(axisPtr, out var coordinates);

                    // A name already present is not added again; the found entry is given the new
                    // coordinates and validity instead. Axes with the same name on different bones
                    // therefore share one dictionary key.
                    if (measurementAxes.TryGetValue(name, out DMesh.Axis dAxis))
                    {
                        dAxis.start = coordinates.Item1;
                        dAxis.end = coordinates.Item2;
                        dAxis.valid = valid; 
                    }
                    else
                    {
                        measurementAxes.Add(name, new DMesh.Axis
                        {
                            name = name,
                            start = coordinates.Item1,
                            end = coordinates.Item2,
                            valid = valid
                        });
                    }
                }

                long pointCount = DMeshLibrary.NumberOfPoints(meshObject.transformedMeshPtr);

                for (int i = 0; i < pointCount; i++)
                {
                    nint pointPtr = DMeshLibrary.GetMeshPoint(meshObject.transformedMeshPtr, i);
                    bool valid = DMeshLibrary.GetPointValidity(pointPtr);
                    string name = DMeshLibrary.GetPointName(pointPtr);
                    DMeshLibrary.GetPointCoordinates(pointPtr, out Vector3 point);

                    if (measurementPoints.TryGetValue(name, out DMesh.Point dPoint))
                    {
                        dPoint.point = point;
                        dPoint.valid = valid;
                    }
                    else
                    {
                        measurementPoints.Add(name, new DMesh.Point
                        {
                            name = name,
                            point = point,
                            valid = valid
                        });
                    }
                }
            }

            // The shared map's axes are read after the per-bone axes and go into the same
            // dictionary, keyed by name.
            long count = DMeshLibrary.NumberOfAxisMapElements(axisMapPtr);

            for (int i = 0; i < count; i++)
            {
                nint axisPtr = DMeshLibrary.GetAxisFromMap(axisMapPtr, i);
                bool valid = DMeshLibrary.GetAxisValidity(axisPtr);
                string name = DMeshLibrary.GetAxisName(axisPtr);
                DMeshLibrary.GetAxisCoordinates(axisPtr, out var coordinates);

                if (measurementAxes.TryGetValue(name, out DMesh.Axis dAxis))
                {
                    dAxis.start = coordinates.Item1;
                    dAxis.end = coordinates.Item2;
                    dAxis.valid = valid;
                }
                else
                {
                    measurementAxes.Add(name, new DMesh.Axis
                    {
                        name = name,
                        start = coordinates.Item1,
                        end = coordinates.Item2,
                        valid = valid
                    });
                }
            }

            if (isEditViewActive)
            {
                if (measurementUpdateTimer > measurementUpdateInterval)
                {
                    measurementUpdateTimer = 0;

                    // The array is sized for every axis, point and template, and the three loops
                    // fill exactly that many slots in that order. For example, 5 axes, 3 points
                    // and 2 templates give 10 objects, with the templates at indices 8 and 9.
                    DMeshObject[] dMeshObjects = new DMeshObject[measurementAxes.Count + measurementPoints.Count + analysisTemplateNames.Length];

                    int k = 0;

                    // With nothing to write, no remeasurement runs and the overlay keeps its
                    // previous text.
                    if (dMeshObjects.Length > 0)
                    {
                        foreach (DMesh.Axis axis in measurementAxes.Values)
                            dMeshObjects[k++] = axis.ToDMeshObject();

                        foreach (DMesh.Point point in measurementPoints.Values)
                            dMeshObjects[k++] = point.ToDMeshObject();

                        foreach (string name in analysisTemplateNames)
                            dMeshObjects[k++] = new DMeshObject("analysisTemplate", new DMeshField[] { DMeshField.StringField("content", jsonFiles[name]) });

                        // The objects are written to remeasurement.dmesh in the local working
                        // directory, and that path is passed to Remeasurement.Run.
                        string file = PathUtility.GetLocalWorkingDirectory() + "/remeasurement.dmesh";

                        DMesh.Writer.Write(file, dMeshObjects);

                        Dictionary<string, float> results = Remeasurement.Run(file);

                        // Results are merged by key. Keys missing from the results keep their
                        // previous values, and a null result leaves every value unchanged.
                        if (results != null)
                            foreach (var result in results)
                                measurementResults[result.Key] = result.Value;

                        // The overlay is rebuilt from scratch on each run.
                        measurementsOverlay.text = string.Empty;

                        foreach (AnalysisTemplate analysisTemplate in analysisTemplates)
                        {
                            var analysis = Analysis.FromTemplate(analysisTemplate, measurementResults);

                            // Only the global section, stored under the empty-string key, is
                            // shown. An entry is listed when MathUtility.Approximately with
                            // tolerance 0.0001 reports it differs from the original. Each such
                            // line shows the original value, an arrow (U+2192) and the new value
                            // in cyan, both to two decimals with the unit shorthand, and starts
                            // after a <br> break.
                            var globalSection = analysis.sections[string.Empty];

                            foreach (var measurement in globalSection)
                                if (!MathUtility.Approximately(originalMeasurementResults[measurement.Key], measurement.Value.value, 0.0001f))
                                    measurementsOverlay.text += $"<br>{measurement.Key}    {originalMeasurementResults[measurement.Key].ToString("f2")}{UnitHelper.GetShorthand(measurement.Value.unit)}" +
                                        $"<font=\"LiberationSans SDF - Symbols - Outline\"><size=25>{char.ConvertFromUtf32(0x2192)}</size></font><#00ffff> {measurement.Value.value.ToString("f2")}{UnitHelper.GetShorthand(measurement.Value.unit)} </color> ";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one entry per osteotomy state, pairing osteotomyStates[i] with meshObjects[i], so
        /// the two arrays must line up index by index. Quaternions are stored as x, y, z, w. The
        /// bone pose is the parent object's local position and rotation.
        /// </summary>
        public OsteotomyData[] GetOsteotomyData()
        {
            OsteotomyData[] osteotomyData = new OsteotomyData[osteotomyStates.Length];

            for (int i = 0; i < osteotomyStates.Length; i++)
            {
                osteotomyData[i] = new OsteotomyData();

                osteotomyData[i].name = meshObjects[i].name;
                osteotomyData[i].reversed = osteotomyStates[i].reversed;
                osteotomyData[i].isSawPositioned = osteotomyStates[i].isSawPositioned;
                osteotomyData[i].useSecondaryAxis = meshObjects[i].useSecondaryAxis;
                osteotomyData[i].modelType = osteotomyStates[i].modelType;

                osteotomyData[i].virtualSawPosition = osteotomyStates[i].sawPosition.ToFloatArray();
                osteotomyData[i].virtualSawRotation = new float[] { osteotomyStates[i].sawRotation.x, osteotomyStates[i].sawRotation.y, osteotomyStates[i].sawRotation.z, osteotomyStates[i].sawRotation.w };

                osteotomyData[i].virtualSawDepth = osteotomyStates[i].virtualSawDepth;
                osteotomyData[i].virtualSawCutOpening = osteotomyStates[i].virtualSawCutOpening;
                osteotomyData[i].virtualSawCutOpeningAngle = osteotomyStates[i].virtualSawCutOpeningAngle;
                osteotomyData[i].virtualSawCutPanAngle = osteotomyStates[i].virtualSawCutPanAngle;
                osteotomyData[i].virtualSawCutRollAngle = osteotomyStates[i].virtualSawCutRollAngle;

                osteotomyData[i].virtualSawWidth = osteotomyStates[i].virtualSawWidth;
                osteotomyData[i].virtualSawThickness = osteotomyStates[i].virtualSawThickness;
                osteotomyData[i].virtualSawLength = osteotomyStates[i].virtualSawLength;

                osteotomyData[i].splitMeshPosition = osteotomyStates[i].splitMeshPosition.ToFloatArray();
                osteotomyData[i].splitMeshVerticalPos = osteotomyStates[i].splitMeshVerticalPos;
                osteotomyData[i].splitMeshHorizontalPos = osteotomyStates[i].splitMeshHorizontalPos;
                osteotomyData[i].splitMeshDepth = osteotomyStates[i].splitMeshDepth;

                osteotomyData[i].wedgeWidth = osteotomyStates[i].wedgeWidth;
                osteotomyData[i].wedgeAngle = osteotomyStates[i].wedgeAngle;

                osteotomyData[i].sawContactEntryPoint = osteotomyStates[i].sawContactEntryPoint.ToFloatArray();
                osteotomyData[i].sawContactPoint = osteotomyStates[i].sawContactPoint.ToFloatArray();
                osteotomyData[i].sawContactNormal = osteotomyStates[i].sawContactNormal.ToFloatArray();
                osteotomyData[i].axisCutPoint = osteotomyStates[i].axisCutPoint.ToFloatArray();

                osteotomyData[i].bonePosition = meshObjects[i].parentObject.transform.localPosition.ToFloatArray();
                osteotomyData[i].boneRotation = new float[] { meshObjects[i].parentObject.transform.localRotation.x, meshObjects[i].parentObject.transform.localRotation.y, meshObjects[i].parentObject.transform.localRotation.z, meshObjects[i].parentObject.transform.localRotation.w };
            }

            return osteotomyData;
        }

        /// <summary>
        /// Builds volume meshes only for bones whose state has model type Corrected, in state
        /// order, with k packing them without gaps. Returns an empty array when no bone is
        /// Corrected.
        /// </summary>
        public VolumeMesh[] GetCorrectedVolumeMeshes()
        {
            int correctedCount = osteotomyStates.Count(x => x.modelType == ModelType.Corrected);

            if (correctedCount < 1)
                return new VolumeMesh[0];

            VolumeMesh[] correctedVolumeMeshes = new VolumeMesh[correctedCount];

            for (int i = 0, k = 0; i < osteotomyStates.Length; i++)
            {
                if (osteotomyStates[i].modelType != ModelType.Corrected)
                    continue;

                Vector3[] vertices = DMeshLibrary.GetVertices(meshObjects[i].tetraMeshPtr);
                int[] elements = DMeshLibrary.GetTetraElements(meshObjects[i].tetraMeshPtr);
                int[] regions = DMeshLibrary.GetElementRegions(meshObjects[i].tetraMeshPtr);

                // Vertices are moved from bone local space with the same bone matrix used for the
                // triangle meshes.
                for (int j = 0; j < vertices.Length; j++)
                    vertices[j] = LocalToWorldBoneTransformation(i).MultiplyPoint(vertices[j]);

                var volumeMesh = new VolumeMesh { name = meshObjects[i].name, vertices = vertices, elements = elements, regions = regions };

                // A mirroring flip reverses the orientation of each tetrahedron, and the element
                // order is flipped right after the handedness flip.
                volumeMesh.FlipHandednessXY();
                volumeMesh.FlipElementOrder();

                correctedVolumeMeshes[k++] = volumeMesh;
            }

            return correctedVolumeMeshes;
        }

        /// <summary>
        /// Sets every bone, saw, cut and wedge readout to the placeholder: a word joiner (U+2060)
        /// followed by an en dash.
        /// </summary>
        void ResetTextFields()
        {
            boneXText.text = "\u2060–";
            boneYText.text = "\u2060–";
            boneZText.text = "\u2060–";
            boneTiltText.text = "\u2060–";
            bonePanText.text = "\u2060–";
            boneRollText.text = "\u2060–";
            distanceFromAxisStartValueText.text = "\u2060–";
            distanceFromAxisEndValueText.text = "\u2060–";
            tiltValueText.text = "\u2060–";
            rollValueText.text = "\u2060–";
            depthValueText.text = "\u2060–";
            sawTiltText.text = "\u2060–";
            sawPanText.text = "\u2060–";
            sawRollText.text = "\u2060–";
            openingTiltAngleText.text = "\u2060–";
            openingPanAngleText.text = "\u2060–";
            cutXText.text = "\u2060–";
            cutYText.text = "\u2060–";
            cutZText.text = "\u2060–";
            wedgeValueText.text = "\u2060–";
            wedgeAngleText.text = "\u2060–";
        }

        /// <summary>
        /// Unity calls this when the view's object is destroyed. It releases the shared meshes,
        /// then, for each bone, its Unity meshes, axes, materials, game object and native meshes.
        /// </summary>
        void OnDestroy()
        {
            Destroy(axisMesh);
            Destroy(dicomSamplePlaneMeshSawVersion);
            Destroy(virtualSawMesh);

            if (meshObjects != null)
            {
                foreach (var obj in meshObjects)
                {
                    Destroy(obj.meshWithNormalizedPosition);
                    Destroy(obj.splitMesh0);
                    Destroy(obj.splitMesh1);

                    // Axes are destroyed only for non-static bones, matching how static bones skip
                    // axis handling elsewhere in this class.
                    if (!obj.isStatic)
                    {
                        obj.axis.Destroy(true);
                        obj.splitAxis0.Destroy(true);
                        obj.splitAxis1.Destroy(true);
                    }

                    Destroy(obj.boneMaterial0);
                    Destroy(obj.boneMaterial1);
                    Destroy(obj.gameObject);

                    // The native triangle and tetrahedral meshes are freed through DMeshLibrary,
                    // because Unity's Destroy does not release them.
                    DMeshLibrary.DeleteTriangleMesh(ref obj.meshPtr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.splitMesh0Ptr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.splitMesh1Ptr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraMeshPtr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraSplitMesh0Ptr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraSplitMesh1Ptr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.transformedMeshPtr);
                }
            }
        }

        /// <summary>
        /// Returns the view to an empty state. It switches to FreeLook, resets the model type to
        /// Analyzed, deletes the axis map and releases each bone as OnDestroy does. It sets
        /// meshObjects to null so a repeated call skips the release, then resets the tree, the
        /// readouts and all measurement dictionaries.
        /// </summary>
        public void Clear()
        {
            SetOsteotomyMode(OsteotomyMode.FreeLook);

            activeModels = ModelType.Analyzed;

            DMeshLibrary.DeleteAxisMap(ref axisMapPtr);

            if (meshObjects != null)
            {
                foreach (var obj in meshObjects)
                {
                    Destroy(obj.meshWithNormalizedPosition);
                    Destroy(obj.splitMesh0);
                    Destroy(obj.splitMesh1);

                    if (!obj.isStatic)
                    {
                        obj.axis.Destroy(true);
                        obj.splitAxis0.Destroy(true);
                        obj.splitAxis1.Destroy(true);
                    }

                    Destroy(obj.boneMaterial0);
                    Destroy(obj.boneMaterial1);
                    Destroy(obj.gameObject);

                    DMeshLibrary.DeleteTriangleMesh(ref obj.meshPtr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.splitMesh0Ptr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.splitMesh1Ptr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraMeshPtr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraSplitMesh0Ptr);
                    DMeshLibrary.DeleteTetraMesh(ref obj.tetraSplitMesh1Ptr);
                    DMeshLibrary.DeleteTriangleMesh(ref obj.transformedMeshPtr);
                }

                meshObjects = null;
            }

            boneObjectsTreeView.DeleteAllItems();

            ResetTextFields();
            measurementAxes.Clear();
            measurementPoints.Clear();
            originalMeasurementResults.Clear();
            measurementResults.Clear();
        }
    }
}
