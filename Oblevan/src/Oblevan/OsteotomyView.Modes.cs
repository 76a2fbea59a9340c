/*
 * Runs the osteotomy editing view each frame and switches its interaction modes. Update reads the
 * mouse and runs only the handler for the current mode, and only when a bone is selected; it hides
 * every other mode's handles. A drag on the selected bone becomes a saw contact point, normal and
 * length. Local change flags and the shared hasCutChanged field then decide whether to re-pose the
 * virtual saw, re-cut the bone on the saw plane, or only refresh the split axes, transforms and
 * measurements. SetOsteotomyMode sets the mode, buttons, colliders and handles, and
 * SplitAllMeshesOnPlane replays the stored saw of every positioned bone through SplitMeshOnPlane.
 */
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Oblevan
{
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        /// <summary>
        /// The three local flags are set by the mode handlers through ref and read later in the
        /// same frame, so they never carry over to the next frame. hasCutChanged is a field, so a
        /// cut requested during a drag waits until the left button is released.
        /// </summary>
        private void Update()
        {
            // Adds this frame's elapsed seconds to the running measurement timer.
            measurementUpdateTimer += Time.deltaTime;

            bool hasSawChanged                  = false;
            bool hasSawPlanePositionChanged     = false;
            bool hasOsteotomyOpeningChanged     = false;

            // The flag is cleared before the rect is pushed, so the view rect is only resent after
            // the target changes again.
            if (viewTarget.hasChanged)
            {
                viewTarget.hasChanged = false;
                osteotomyViewControls.SetViewRect(viewTarget);
            }

            if (selectedIndex >= 0 && isEditViewActive)
            {
                // Keeps the saw shader's UV scale equal to the saw's width and length, so the
                // texture stretches with the saw.
                virtualSawMaterial.SetVector("_UvScale", new Vector2(selectedOsteotomyState.virtualSawWidth, selectedOsteotomyState.virtualSawLength));
            }
            
            // Because lastMousePosition is reset to the press point, the drag delta is zero on the
            // press frame and the saw or bone does not jump.
            if (Input.GetMouseButtonDown(0))
            {
                lastMousePosition = Input.mousePosition;
            }
            
            // Releasing the button gives the camera back its controls and ends any drag on the
            // bone.
            if (Input.GetMouseButtonUp(0))
            {
                osteotomyViewControls.Enable();
                dragMouseOnBone = false;
            }
            
            Vector3 mousePosition       = Input.mousePosition;
            // The screen-space movement since the previous frame. For example, a move from
            // (100,200) to (110,195) gives (10,-5,0).
            Vector3 mousePositionDelta  = mousePosition - lastMousePosition;

            // Each mode block below follows the same rule: the mode's handler runs only with a
            // bone selected, and otherwise its three handles are hidden. A mode switch or
            // deselection therefore clears stale handles on the next frame.
            if (
                osteotomyMode == OsteotomyMode.MoveSaw 
                && selectedIndex >= 0
            ) {
                // PositionSaw can raise hasSawPlanePositionChanged, which triggers the axis cut
                // point refresh near the end of Update.
                PositionSaw(mousePositionDelta, ref hasSawPlanePositionChanged);
            }
            else {
                sawHorizontalHandle.gameObject.SetActive(false);
                sawVerticalHandle.gameObject.SetActive(false);
                sawDepthHandle.gameObject.SetActive(false);
            }
            
            if (
                osteotomyMode == OsteotomyMode.RotateSaw 
                && selectedIndex >= 0
            ) {
                RotateSaw();
            }
            else {
                sawRotationVerticalHandle.gameObject.SetActive(false);
                sawRotationHorizontalHandle.gameObject.SetActive(false);
                sawRotationDepthHandle.gameObject.SetActive(false);
            }
            
            if (
                osteotomyMode == OsteotomyMode.EditOpening 
                && selectedIndex >= 0
            ) {
                // EditOpening reports through hasOsteotomyOpeningChanged, which triggers the axis
                // and transform refresh without a new cut.
                EditOpening(ref hasOsteotomyOpeningChanged);
            }
            else {
                cutOpeningHandle.gameObject.SetActive(false);
                cutPanHandle.gameObject.SetActive(false);
                cutRollHandle.gameObject.SetActive(false);
            }
            
            if (
                osteotomyMode == OsteotomyMode.PositionBone 
                && selectedIndex >= 0
            ) {
                PositionBone(mousePositionDelta);
            }
            else {
                boneParentVerticalHandle.gameObject.SetActive(false);
                boneParentHorizontalHandle.gameObject.SetActive(false);
                boneParentDepthHandle.gameObject.SetActive(false);
            }
            
            if (
                osteotomyMode == OsteotomyMode.RotateBone 
                && selectedIndex >= 0
            ) {
                RotateBone();
            }
            else {
                boneRotationVerticalHandle.gameObject.SetActive(false);
                boneRotationHorizontalHandle.gameObject.SetActive(false);
                boneRotationDepthHandle.gameObject.SetActive(false);
            }
            
            // After a length has been measured, bones whose first child has no "Virtual Saw" child
            // are ghosted, and those that have one get their two bone materials back. Before a
            // measurement, both halves of every bone use boneMaterial1. Axes stay hidden either
            // way. GetChild(0) requires every mesh object to have at least one child.
            if (
                osteotomyMode == OsteotomyMode.MeasureLength
            ) {
                if (measurementToolForOsteotomy.IsMeasured) {
                    foreach (var meshObject in meshObjects)  {
                        if (meshObject.gameObject.transform.GetChild(0).Find("Virtual Saw") == null) {
                            meshObject.meshObject0
                                .GetComponent<MeshRenderer>()
                                .material = ghostMaterial;
                            meshObject.meshObject1
                                .GetComponent<MeshRenderer>()
                                .material = ghostMaterial;
                        }
                        else {
                            meshObject.meshObject0
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial0;
                            meshObject.meshObject1
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial1;
                        }

                        if (meshObject.axis != null) {
                            meshObject.axis.SetVisible(false);
                        }
                    }
                }
                else  {
                    foreach (var meshObject in meshObjects)  {
                        meshObject.meshObject0
                            .GetComponent<MeshRenderer>()
                            .material = meshObject.boneMaterial1;
                        meshObject.meshObject1
                            .GetComponent<MeshRenderer>()
                            .material = meshObject.boneMaterial1;
                        if (meshObject.axis != null) {
                            meshObject.axis.SetVisible(false);
                        }
                    }
                }
            }
            else {
                // Measuring is switched off on every frame outside MeasureLength. Only
                // meshObject0's instanced material name is tested, and when it matches, both
                // halves get their normal materials back.
                measurementToolForOsteotomy.IsMeasurable = false;
                foreach (var meshObject in meshObjects) {
                    if (meshObject.meshObject0.GetComponent<MeshRenderer>().material.name == "OsteotomyMaterial2(Clone) (Instance)")  {
                        if (meshObject.gameObject.transform.GetChild(0).Find("Virtual Saw") == null) {
                            meshObject.meshObject0
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial0;
                            meshObject.meshObject1
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial0;
                        }
                        else {
                            meshObject.meshObject0
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial0;
                            meshObject.meshObject1
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial1;
                        }
                    }
                }
            }
            
            // Angle measurement takes clicks on the screen, so the camera controls are off in that
            // mode and switched back on every frame in all other modes.
            if (
                osteotomyMode == OsteotomyMode.MeasureAngle
            ) {
                osteotomyViewControls.Disable();
            }
            else {
                osteotomyViewControls.Enable();
            }
            
            if (
                osteotomyMode == OsteotomyMode.MoveSplitMesh 
                && selectedIndex >= 0
            ) {
                // Moving a split half reports through the same opening flag, so it takes the same
                // refresh path as an opening edit.
                MoveSplitMesh(ref hasOsteotomyOpeningChanged, mousePositionDelta);
            }
            else {
                splitMeshVerticalHandle.gameObject.SetActive(false);
                splitMeshHorizontalHandle.gameObject.SetActive(false);
                splitMeshDepthHandle.gameObject.SetActive(false);
            }

            // While dragging on the bone, the cursor ray against the selected bone's collider sets
            // the saw's contact data.
            if (dragMouseOnBone) {
                var ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

                // When the pointer is over UI, this return skips the rest of Update, including the
                // lastMousePosition update. The next frame's delta then spans both frames.
                if (EventSystem.current.IsPointerOverGameObject()) {
                    return;
                }

                // Only the selected bone's collider is tested, with a 10000-unit reach.
                if (selectedMeshObject.collider.Raycast(ray, out var hit, 10000.0f)) {

                    // When the world axis direction has unit length, this double cross product is
                    // the part of the hit normal at right angles to the bone axis. Example: axis
                    // (0,1,0) and hit normal (0.6,0.8,0) give (0.6,0,0). The result is not
                    // normalized.
                    var normal = Vector3.Cross(
                        -Vector3.Cross(
                            hit.normal,
                            selectedMeshObject.DirectionToWorldSpace(
                                selectedMeshObject.axis.localDirection
                            )
                        ),
                        selectedMeshObject.DirectionToWorldSpace(
                            selectedMeshObject.axis.localDirection
                        )
                    );
                    // The contact data is kept in bone-local space, so it stays attached to the
                    // bone when the bone moves.
                    selectedOsteotomyState.sawContactNormal = selectedMeshObject.DirectionToLocalSpace(normal);
                    selectedOsteotomyState.sawContactEntryPoint = selectedMeshObject.PointToLocalSpace(hit.point);

                    // The ray starts 5000 times the normal's length behind the hit point and is
                    // cast back along the normal. Its first hit is on the bone's far side from the
                    // entry point. If nothing is hit, the entry point is used and the contact
                    // range becomes zero.
                    var contactRay = new Ray(hit.point + (-normal * 5000.0f), normal);
                    var result = selectedMeshObject.collider.Raycast(contactRay, out var contactHit, 10000.0f);
                   
                    selectedOsteotomyState.sawContactPoint =
                        (result) ?
                        selectedMeshObject.PointToLocalSpace(contactHit.point) :
                        selectedMeshObject.PointToLocalSpace(hit.point);

                    float contactRange = Vector3.Distance(
                        selectedOsteotomyState.sawContactEntryPoint,
                        selectedOsteotomyState.sawContactPoint
                    );

                    // The saw length is the distance through the bone plus a 10-unit margin. For
                    // example, entry and contact points 25 apart give a length of 35.
                    selectedOsteotomyState.virtualSawLength = contactRange + 10.0f;

                    UpdateSawSize();
                    
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                    if (useBetterNormalBehaviour) {
                        var axisPoint   = Vector3.Dot(hit.point - selectedMeshObject.axis.start, selectedMeshObject.axis.direction) * selectedMeshObject.axis.direction;
                        var linePoint   = (selectedMeshObject.axis.start + axisPoint);
                        var rOffset     = hit.point - linePoint;
                        var nOffset     = Vector3.Cross(
                            Vector3.Cross(hit.normal, selectedMeshObject.axis.direction),
                            hit.normal
                        );
                        var myNormal    = Vector3.Cross(rOffset, selectedMeshObject.axis.direction);
                        
                        normal = Vector3.Cross(nOffset, myNormal);
                        
                        selectedOsteotomyState.sawContactNormal = normal;
                    }
                    
                    // Runs on the first placement only. isSawPositioned ensures the axis swap,
                    // panel unlock and the two tree entries are added once for this bone's state.
                    if (!selectedOsteotomyState.isSawPositioned) {
                        selectedMeshObject.axis.SetVisible(false);
                        selectedMeshObject.splitAxis0.SetVisible(true);
                        selectedMeshObject.splitAxis1.SetVisible(true);
                        selectedMeshObject.distalTip.SetVisible(true);
                        selectedMeshObject.proximalEnd.SetVisible(true);

                        selectedMeshObject.meshObject1.GetComponent<MeshRenderer>().material = boneMaterial1;
                        virtualSawObject.gameObject.SetActive(true);
                        SetSawOptionsPanelVisible(true, true);
                        selectedOsteotomyState.isSawPositioned = true;
                        
                        sawControlsGroupDisabler.SetActive(false);
                        excisionGroupDisabler.SetActive(false);

                        var item = boneObjectsTreeView.GetItem(selectedMeshObject.name);
                        var sibling0 = item.AddChildItem("Cut Bone 1", UI.ItemType.Mesh, null, true, false);
                        var sibling1 = item.AddChildItem("Cut Bone 2", UI.ItemType.Mesh, null, true, false);
                        
                        // The delegates capture this mesh object rather than the selection, so the
                        // toggles keep acting on this bone's halves after the selection changes.
                        // Each toggle sets both renderer and collider, so a hidden half cannot be
                        // hit by raycasts.
                        var meshObject = meshObjects[selectedIndex];
                        sibling0.VisibilityToggled += delegate(bool value) {
                            meshObject.meshObject0.GetComponent<MeshRenderer>().enabled = value;
                            meshObject.meshObject0.GetComponent<MeshCollider>().enabled = value;
                        };
                        sibling1.VisibilityToggled += delegate(bool value) {
                            meshObject.meshObject1.GetComponent<MeshRenderer>().enabled = value;
                            meshObject.meshObject1.GetComponent<MeshCollider>().enabled = value;
                        };
                    }
                    
                    // Setting the shared hasCutChanged queues a re-cut, which runs once the mouse
                    // button is up.
                    hasCutChanged = true;
                    hasSawChanged = true;
                }
            }

            // The saw looks along the reversed contact normal, with the bone axis (flipped when
            // reversed) as its up hint. It is then tilted by virtualSawTilt degrees about the axis
            // perpendicular to both.
            if (
                hasSawChanged
                && 0 <= selectedIndex
            ) {
                var normal          = -selectedOsteotomyState.sawContactNormal;
                // With zero tilt, the saw's up vector is the bone axis made perpendicular to the
                // contact normal. The cut plane built from it below is then perpendicular to the
                // bone.
                var forward         = selectedOsteotomyState.reversed ? -selectedMeshObject.axis.localDirection : selectedMeshObject.axis.localDirection;
                var rotationAxis    = Vector3.Cross(forward, selectedOsteotomyState.sawContactNormal);
                var tilt            = Quaternion.AngleAxis(selectedOsteotomyState.virtualSawTilt, rotationAxis);
                var rotation        = tilt * Quaternion.LookRotation(normal, forward);
                normal              = tilt * normal;
                var position        = selectedOsteotomyState.sawContactPoint;

                virtualSawObject.transform.localPosition    = position;
                virtualSawObject.transform.localRotation    = rotation;
                // The pose is read back from the transform and stored, so SplitAllMeshesOnPlane
                // can restore it for this bone later.
                selectedOsteotomyState.sawPosition          = virtualSawObject.transform.localPosition;
                selectedOsteotomyState.sawRotation          = virtualSawObject.transform.localRotation;
                
                virtualSawObject.SetSize(
                    selectedOsteotomyState.virtualSawWidth,
                    selectedOsteotomyState.virtualSawLength
                );
                
                // Passes the saw depth to the saw shader.
                virtualSawMaterial.SetFloat("_Depth", selectedOsteotomyState.virtualSawDepth);
                CalculateSawTiltAndPan(selectedIndex);
                hasCutChanged = true;
            }
            
            // The costly cut runs only when the left button is not held, so a drag moves only the
            // saw and the cut happens once after release. The cut runs first and the plane point
            // is stored before the axis, transform, handle and measurement updates that follow.
            if (
                hasCutChanged
                && 0 <= selectedIndex
                && !Input.GetKey(KeyCode.Mouse0))
            {
                var planePoint  = virtualSawObject.transform.localPosition;
                
                // The cut plane passes through the stored contact point, not the saw object's
                // position.
                planePoint = selectedOsteotomyState.sawContactPoint;
                
                // The saw's world up becomes the plane normal in the bone's local space.
                var planeNormal = selectedMeshObject.DirectionToLocalSpace(virtualSawObject.transform.up);
                SplitMeshOnPlane(selectedIndex, planePoint, planeNormal, selectedOsteotomyState.virtualSawThickness);
                selectedOsteotomyState.splitMeshPosition = planePoint;
                SplitAxis(selectedIndex);
                SetSplitMeshTransformation(selectedIndex);
                TransformTriangleMesh(selectedIndex);
                CalculateSawTiltAndPan(selectedIndex);
                UpdateActiveHandles();
                UpdateOsteotomyInformation();
                UpdateMeasurements();
                
                // The flag is cleared only after a cut has run, so a cut requested during a drag
                // survives until release.
                hasCutChanged = false;
            }

            // An opening change does not re-cut. It re-derives the split axes and transforms for
            // the selected bone, and then re-transforms each attached bone so they follow it.
            if (
                hasOsteotomyOpeningChanged 
                && selectedIndex >= 0
            ) {
                SplitAxis(selectedIndex);
                SetSplitMeshTransformation(selectedIndex);
                TransformTriangleMesh(selectedIndex);
                foreach (var meshObject in selectedMeshObject.attachedBones)  {
                    TransformTriangleMesh(meshObject.index);
                }
                UpdateOsteotomyInformation();
                UpdateMeasurements();
            }

            // A saw plane position change triggers this refresh even without the selectedIndex
            // check.
            if ((hasSawChanged && (selectedIndex >= 0)) || hasSawPlanePositionChanged) {
                UpdateAxisCutPoint();
                UpdateOsteotomyInformation();
            }
            
            // In InitialSawPosition, a ghost copy of the mesh is drawn at the parent's position
            // and rotation with unit scale. Graphics.DrawMesh draws for one frame only, so it has
            // to be called every frame.
            if (isEditViewActive && selectedIndex >= 0) {
                var matrix = Matrix4x4.TRS(
                    selectedMeshObject.parentObject.transform.position,
                    selectedMeshObject.parentObject.transform.rotation,
                    Vector3.one
                );
                
                if (osteotomyMode == OsteotomyMode.InitialSawPosition) {
                    Graphics.DrawMesh(
                        selectedMeshObject.meshWithNormalizedPosition,
                        matrix,
                        ghostMaterial2,
                        0
                    );
                }
            }
            
            // The saw object's x and z scale follow the saw's width and length.
            if (isEditViewActive && selectedIndex >= 0 && selectedOsteotomyState.isSawPositioned) {
                var scale = new Vector3(selectedOsteotomyState.virtualSawWidth, 1.0f, selectedOsteotomyState.virtualSawLength);
                virtualSawObject.gameObject.transform.localScale = scale;
            }

            // Stored for the next frame's delta; the early return above skips this line.
            lastMousePosition = mousePosition;
        }

        /// <summary>
        /// Changes osteotomyMode and sets up the buttons, colliders, handles and materials for it.
        /// A mode that needs a selected bone relies on selectedMeshObject being valid.
        /// </summary>
        private void SetOsteotomyMode(OsteotomyMode mode) {
            void SetButtonColors(Button button, bool active) {
                button.colors = active ? buttonSelectedColors : buttonDefaultColors;
            }

            // Hides the selected bone's axes unless the bone is static, clears the selection,
            // locks the edit groups, and empties the overlay. The saw is then hidden and
            // re-parented under this view, so it stops following a bone.
            void ResetUI() {
                if (selectedIndex >= 0 && !selectedMeshObject.isStatic) {
                    selectedMeshObject.axis.SetVisible(false);
                    selectedMeshObject.splitAxis0.SetVisible(false);
                    selectedMeshObject.splitAxis1.SetVisible(false);
                    selectedMeshObject.distalTip.SetVisible(false);
                    selectedMeshObject.proximalEnd.SetVisible(false);
                }
                isEditViewActive = false;
                selectedIndex = -1;
                resetOsteotomyStateButtonDisabler.SetActive(true);
                sawGroupDisabler.SetActive(true);
                boneGroupDisabler.SetActive(true);
                
                sawControlsGroupDisabler.SetActive(false);
                excisionGroupDisabler.SetActive(true);
                
                measurementsOverlay.text = "";

                virtualSawObject.gameObject.SetActive(false);
                virtualSawObject.gameObject.transform.parent = transform;
                SetSawOptionsPanelVisible(false, true);
            }

            // Pressing the active measurement mode again toggles it off to FreeLook. Re-pressing
            // any other active mode does nothing.
            if (mode == osteotomyMode) {
                if (osteotomyMode == OsteotomyMode.MeasureAngle || osteotomyMode == OsteotomyMode.MeasureLength) {
                    mode = OsteotomyMode.FreeLook;
                }
                else {
                    return;
                }
            }

            osteotomyMode = mode;

            typeOfValueTmPro.text = "SELECT MODE TO BEGIN";

            // Every change clears the length measurement, hides the angle canvas and enables
            // camera controls. The MeasureAngle case turns the last two back around.
            measurementToolForOsteotomy.Clear();

            canvasAngleMeasurementTool.SetActive(false);
            cameraControlsForOsteotomy.SetActive(true);

            SetButtonColors(freeLookButton,             mode == OsteotomyMode.FreeLook);
            SetButtonColors(selectBoneButton,           mode == OsteotomyMode.Select);
            SetButtonColors(positionBoneButton,         mode == OsteotomyMode.PositionBone);
            SetButtonColors(attachBonesButton,          mode == OsteotomyMode.AttachBones);
            SetButtonColors(rotateBoneButton,           mode == OsteotomyMode.RotateBone);
            
            SetButtonColors(sawPlacementButton,         mode == OsteotomyMode.InitialSawPosition);
            SetButtonColors(moveSawButton,              mode == OsteotomyMode.MoveSaw);
            SetButtonColors(rotateSawButton,            mode == OsteotomyMode.RotateSaw);
            SetButtonColors(editOpeningButton,          mode == OsteotomyMode.EditOpening);
            
            SetButtonColors(moveSplitMeshButton,        mode == OsteotomyMode.MoveSplitMesh);
            SetButtonColors(measureAngleButton,         mode == OsteotomyMode.MeasureAngle);
            SetButtonColors(measureLengthButton,        mode == OsteotomyMode.MeasureLength);

            // Turns off the half colliders on every bone that has already been cut (its second
            // half has vertices). The MeasureLength case turns them back on for visible halves.
            // The GetComponent test uses Unity's boolean conversion to check that a collider
            // exists.
            if (meshObjects != null) {
                foreach (var t in meshObjects)
                {
                    if (t.splitMesh1.vertexCount > 0 && t.meshObject0.GetComponent<MeshCollider>()) {
                        t.meshObject0.GetComponent<MeshCollider>().enabled = false;
                        t.meshObject1.GetComponent<MeshCollider>().enabled = false;
                    }
                }
            }

            // For the first saw placement, only the selected bone keeps its collider. The method
            // returns before the switch, so no handles are built and no UI is reset.
            if (osteotomyMode == OsteotomyMode.InitialSawPosition) {
                selectedMeshObject.collider.enabled = true;
                ToggleUnselectedMeshObjectColliders(false);
                return;
            }

            // Every other mode starts with the selected bone's whole-bone collider off.
            if (selectedIndex >= 0) {
                selectedMeshObject.collider.enabled = false;
            }
            
            switch (osteotomyMode) {
                // FreeLook clears the selection, turns all colliders off and gives both halves of
                // every bone boneMaterial0.
                case OsteotomyMode.FreeLook:
                    ResetUI();
                    if (meshObjects != null) {
                        foreach (var meshObject in meshObjects) {
                            meshObject.collider.enabled = false;
                            meshObject.meshObject0.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;
                            meshObject.meshObject1.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;
                        }
                    }
                    break;
                // Select turns every whole-bone collider on so any bone can be picked.
                case OsteotomyMode.Select:
                    ResetUI();
                    foreach (var meshObject in meshObjects) {
                        meshObject.collider.enabled = true;
                        meshObject.meshObject0.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;
                        meshObject.meshObject1.GetComponent<MeshRenderer>().material = meshObject.boneMaterial0;
                    }
                    break;
                case OsteotomyMode.InitialSawPosition:
                    selectedMeshObject.collider.enabled = true;
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                // Each handle-based edit mode builds its handles and turns off the colliders of
                // the other bones.
                case OsteotomyMode.MoveSplitMesh:
                    SetSplitMeshTranslationHandles();
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                case OsteotomyMode.PositionBone:
                    SetBoneTranslationHandles();
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                case OsteotomyMode.RotateBone:
                    SetBoneRotationHandles();
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                case OsteotomyMode.RotateSaw:
                    SetSawRotationHandles();
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                case OsteotomyMode.EditOpening:
                    SetCutOpeningRotationHandle();
                    SetCutPanRotationHandle();
                    SetCutRollRotationHandle();
                    ToggleUnselectedMeshObjectColliders(false);
                    break;
                // AttachBones turns the other bones' colliders on so they can be clicked; the
                // selected bone's collider stays off.
                case OsteotomyMode.AttachBones:
                    ToggleUnselectedMeshObjectColliders(true);
                    break;
                // For cut bones, the whole-bone collider is off and each half's collider follows
                // its renderer, so only visible halves can be measured. Uncut bones use their
                // whole-bone collider. osteotomyStates is indexed in step with meshObjects.
                case OsteotomyMode.MeasureLength:
                    typeOfValueTmPro.text = "CLICK ON MODEL";
                    
                    measurementToolForOsteotomy.IsMeasurable = true;
                    
                    for (var index = 0; index < meshObjects.Length; index++) {
                        var meshObject = meshObjects[index];
                        if (meshObject.gameObject.transform.GetChild(0).Find("Virtual Saw") == null) {
                            meshObject.meshObject0
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial1;
                            meshObject.meshObject1
                                .GetComponent<MeshRenderer>()
                                .material = meshObject.boneMaterial1;
                        }

                        if (meshObject.axis != null) {
                            meshObject.axis.SetVisible(false);
                        }

                        if (osteotomyStates[index].isSawPositioned && meshObject.splitMesh1.vertexCount > 0) {
                            meshObject.collider.enabled = false;
                            meshObject.meshObject0.GetComponent<MeshCollider>().enabled = meshObject.meshObject0.GetComponent<MeshRenderer>().enabled ? true : false;
                            meshObject.meshObject1.GetComponent<MeshCollider>().enabled = meshObject.meshObject1.GetComponent<MeshRenderer>().enabled ? true : false;
                        }
                        else {
                            meshObject.collider.enabled = true;
                        }
                    }

                    break;
                // Bones still showing the instanced material named here get their normal materials
                // back, and the screen-space angle tool replaces the camera controls.
                case OsteotomyMode.MeasureAngle:
                    typeOfValueTmPro.text = "CLICK ON SCREEN";
                    foreach (var meshObject in meshObjects)  {
                        if (meshObject.meshObject0.GetComponent<MeshRenderer>().material.name == "OsteotomyMaterial2(Clone) (Instance)")  {
                            if (meshObject.gameObject.transform.GetChild(0).Find("Virtual Saw") == null) {
                                meshObject.meshObject0
                                    .GetComponent<MeshRenderer>()
                                    .material = meshObject.boneMaterial0;
                                meshObject.meshObject1
                                    .GetComponent<MeshRenderer>()
                                    .material = meshObject.boneMaterial0;
                            }
                            else {
                                meshObject.meshObject0
                                    .GetComponent<MeshRenderer>()
                                    .material = meshObject.boneMaterial0;
                                meshObject.meshObject1
                                    .GetComponent<MeshRenderer>()
                                    .material = meshObject.boneMaterial1;
                            }
                        }
                    }

                    canvasAngleMeasurementTool.SetActive(true);
                    cameraControlsForOsteotomy.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Sets the collider of every bone except the selected one; the selected bone's collider is
        /// left as it is.
        /// </summary>
        private void ToggleUnselectedMeshObjectColliders(bool value) {
            foreach (var meshObject in meshObjects) {
                if (meshObject != selectedMeshObject) {
                    meshObject.collider.enabled = value;
                }
            }
        }
        
        /// <summary>
        /// If the same model type is confirmed again, only Corrected meshes are requested again,
        /// and only when correctedMeshesChanged is set. A new type is stored, and meshes are
        /// requested for Corrected or Analyzed. Any other type is only stored.
        /// </summary>
        private void OnModelChangeConfirmed(ModelType selectedModels) {
            if (selectedModels == activeModels) {
                if (activeModels == ModelType.Corrected && correctedMeshesChanged) {
                    GetMeshes.Invoke(ModelType.Corrected);
                }
                return;
            }

            activeModels = selectedModels;

            if (activeModels == ModelType.Corrected) {
                GetMeshes.Invoke(ModelType.Corrected);
                return;
            }

            if (activeModels == ModelType.Analyzed) {
                GetMeshes.Invoke(ModelType.Analyzed);
                return;
            }
        }

        /// <summary>
        /// Asks the native library to cut the surface and tetra meshes along a slab of the given
        /// thickness into the four split pointers. On success, the two Unity split meshes are
        /// rebuilt from the results; on failure, an error is logged and the old split meshes stay.
        /// </summary>
        private void SplitMeshOnPlane(int index, Vector3 planePoint, Vector3 planeNormal, float planeThickness) {
            var meshObject = meshObjects[index];
            
            if (DMeshLibrary.MeshPlaneCut(
                    planePoint,
                    planeNormal,
                    planeThickness,
                    meshObject.meshPtr,
                    meshObject.tetraMeshPtr,
                    meshObject.splitMesh0Ptr,
                    meshObject.splitMesh1Ptr,
                    meshObject.tetraSplitMesh0Ptr,
                    meshObject.tetraSplitMesh1Ptr
                )
            ) {
                // Clear comes before the new vertices are assigned. Otherwise Unity rejects the
                // assignment when the old triangles index past the new vertex count.
                meshObject.splitMesh0.Clear();
                meshObject.splitMesh0.vertices = DMeshLibrary.GetVertices(meshObject.splitMesh0Ptr);
                meshObject.splitMesh0.triangles = DMeshLibrary.GetElements(meshObject.splitMesh0Ptr);
                meshObject.splitMesh0.RecalculateNormals();

                var vertices = DMeshLibrary.GetVertices(meshObject.splitMesh1Ptr);
                
                // Shifts the second half's vertices so they are relative to the plane point rather
                // than the bone's origin. Each index is independent, so Parallel.For is safe here.
                Parallel.For(0, vertices.Length, i => {
                    vertices[i] -= planePoint;
                });

                meshObject.splitMesh1.Clear();
                meshObject.splitMesh1.vertices = vertices;
                meshObject.splitMesh1.triangles = DMeshLibrary.GetElements(meshObject.splitMesh1Ptr);
                meshObject.splitMesh1.RecalculateNormals();

                // Every vertex of the second half gets Color.clear, which is (0,0,0,0).
                Color[] colors = new Color[meshObject.splitMesh1.vertices.Length];
                
                Parallel.For(0, colors.Length, i => {
                    colors[i] = Color.clear;
                });
                
                meshObject.splitMesh1.colors = colors;

                // Colliders are reassigned only when the cut produced a non-empty second half.
                // They are enabled only in MeasureLength and only for visible halves.
                if (meshObject.splitMesh1.vertexCount > 0) {
                    meshObject.meshObject0.GetComponent<MeshCollider>().sharedMesh = meshObject.splitMesh0;
                    meshObject.meshObject0.GetComponent<MeshCollider>().enabled =
                        meshObject.meshObject0.GetComponent<MeshRenderer>().enabled &&
                        osteotomyMode == OsteotomyMode.MeasureLength;
                    meshObject.meshObject1.GetComponent<MeshCollider>().sharedMesh = meshObject.splitMesh1;
                    meshObject.meshObject1.GetComponent<MeshCollider>().enabled =
                        meshObject.meshObject1.GetComponent<MeshRenderer>().enabled &&
                        osteotomyMode == OsteotomyMode.MeasureLength;
                }
            }
            else {
                Debug.LogError("Failed to cut the mesh \"" + meshObject.name + "\"");
            }
        }

        /// <summary>
        /// Re-cuts every bone that has a positioned saw. The single shared saw object is
        /// re-parented to each bone in turn and given that bone's stored pose, so its up vector
        /// gives that bone's plane normal. Afterwards, the saw stays parented to the last
        /// positioned bone.
        /// </summary>
        private void SplitAllMeshesOnPlane() {
            for (var index = 0; index < meshObjects.Length; index++) {
                if (osteotomyStates[index].isSawPositioned) {
                    virtualSawObject.transform.parent = meshObjects[index].parentObject.transform;
                    virtualSawObject.transform.localPosition = osteotomyStates[index].sawPosition;
                    virtualSawObject.transform.localRotation = osteotomyStates[index].sawRotation;

                    osteotomyStates[index].sawPosition = virtualSawObject.transform.localPosition;
                    // The plane point is the stored contact point, the same one the interactive
                    // cut uses.
                    var planePoint = osteotomyStates[index].sawContactPoint;

                    var planeNormal = meshObjects[index].DirectionToLocalSpace(virtualSawObject.transform.up);
                    SplitMeshOnPlane(
                        index,
                        planePoint,
                        planeNormal,
                        osteotomyStates[index].virtualSawThickness
                    );

                    osteotomyStates[index].splitMeshPosition = planePoint;
                    SplitAxis(index);
                    SetSplitMeshTransformation(index);
                    TransformTriangleMesh(index);
                    CalculateSawTiltAndPan(index);
                }
            }
            
            // Measurements are refreshed once, after all bones have been cut.
            UpdateMeasurements();
        }
    }
}
