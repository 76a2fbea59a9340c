/*
 * Turns mouse drags into changes to the selected bone, the virtual saw, the two split mesh parts
 * and the cut opening, and writes each result into selectedOsteotomyState before refreshing the
 * text readouts. Straight drags share one mapping: a world direction is projected onto the screen
 * plane, expressed in camera axes, dotted with the mouse delta and scaled by the camera-to-bone
 * distance. Rotation drags intersect the mouse ray with a plane orthogonal to the rotation axis
 * and turn by the signed angle between the stored rotationDirection and the new hit direction,
 * then overwrite rotationDirection so the next frame adds only its own increment. After the saw
 * moves or turns, CalculateNewContactPoints runs before CalculateSawTiltAndPan, and in SawMovement
 * before ContainSawInBone, because both read the contact points it refreshes. Any handler that
 * acts calls osteotomyViewControls.Disable(), and the ref flags report to the caller whether
 * anything moved.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Rendering;
using System.Linq;
using Dicom;
namespace Oblevan
{
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        /// <summary>
        /// Rebuilds every readout from the selected state and transforms with one decimal place, or
        /// two for wedge width. Angles come from eulerAngles, which Unity reports in the range 0 to
        /// 360, so a small negative turn of the bone shows as a value near 360, for example 359.0°.
        /// </summary>
        private void UpdateOsteotomyInformation()
        {
            // Distances.
            float distanceFromAxisStart = Vector3.Distance(selectedOsteotomyState.axisCutPoint, selectedMeshObject.axisEnter);
            // Both distances are measured from the cut point where the saw plane crosses the bone
            // axis, as stored by UpdateAxisCutPoint.
            float distanceFromAxisEnd = Vector3.Distance(selectedOsteotomyState.axisCutPoint, selectedMeshObject.axisExit);

            // Display.
            distanceFromAxisStartValueText.text = String.Format("{0:0.0} MM", distanceFromAxisStart);
            distanceFromAxisEndValueText.text = String.Format("{0:0.0} MM", distanceFromAxisEnd);
            // The bone readouts use the parent object's local position and rotation, so they are
            // relative to that object's own parent and not to the world.
            boneXText.text = String.Format("{0:0.0} MM", selectedMeshObject.parentObject.transform.localPosition.x);
            boneYText.text = String.Format("{0:0.0} MM", selectedMeshObject.parentObject.transform.localPosition.y);
            boneZText.text = String.Format("{0:0.0} MM", selectedMeshObject.parentObject.transform.localPosition.z);
            boneTiltText.text = String.Format("{0:0.0}°", selectedMeshObject.parentObject.transform.localRotation.eulerAngles.x);
            bonePanText.text = String.Format("{0:0.0}°", selectedMeshObject.parentObject.transform.localRotation.eulerAngles.y);
            boneRollText.text = String.Format("{0:0.0}°", selectedMeshObject.parentObject.transform.localRotation.eulerAngles.z);
            // The chained assignment gives both text fields the same string. The value is 90 minus
            // the absolute tilt, so a tilt of -80 shows 10.0° and a tilt of 0 shows 90.0°.
            sawTiltText.text = tiltValueText.text = String.Format("{0:0.0}°", 90f - Mathf.Abs(selectedOsteotomyState.virtualSawTilt)); // Display tilt deviation from verticality.
            sawPanText.text = String.Format("{0:0.0}°", selectedOsteotomyState.virtualSawPan);
            sawRollText.text = String.Format("{0:0.0}°", selectedOsteotomyState.virtualSawRoll);
            // Stored opening angles are negated for display, so a stored opening angle of -12
            // shows as 12.0°.
            openingTiltAngleText.text = String.Format("{0:0.0}°", -selectedOsteotomyState.virtualSawCutOpeningAngle);
            openingPanAngleText.text = String.Format("{0:0.0}°", -selectedOsteotomyState.virtualSawCutPanAngle);
            openingRollAngleText.text = String.Format("{0:0.0}°", -selectedOsteotomyState.virtualSawCutRollAngle);
            depthValueText.text = String.Format("{0:0.0} MM", GetVirtualSawDepth());
            // The cut offset is meshObject1's local position minus the saw contact (exit) point,
            // which CalculateNewContactPoints stores in the selected mesh's local space.
            cutXText.text = String.Format("{0:0.0} MM", selectedMeshObject.meshObject1.transform.localPosition.x - selectedOsteotomyState.sawContactPoint.x);
            cutYText.text = String.Format("{0:0.0} MM", selectedMeshObject.meshObject1.transform.localPosition.y - selectedOsteotomyState.sawContactPoint.y);
            cutZText.text = String.Format("{0:0.0} MM", selectedMeshObject.meshObject1.transform.localPosition.z - selectedOsteotomyState.sawContactPoint.z);
            wedgeValueText.text = String.Format("{0:0.00} MM", selectedOsteotomyState.wedgeWidth);
            wedgeAngleText.text = String.Format("{0:0.0}°", selectedOsteotomyState.wedgeAngle);
        }

        // Axis
        private void UpdateAxisCutPoint()
        {
            // Get plane of cutting along y axis of saw.
            Plane sawCuttingPlane = new Plane(virtualSawObject.transform.up, virtualSawObject.transform.position);
            // Get ray a long bone axis.
            Ray ray = new Ray(selectedMeshObject.PointToWorldSpace(selectedMeshObject.axis.start), selectedMeshObject.axis.direction);

            // Get intersection of above-mentioned plane and ray.
            if (sawCuttingPlane.Raycast(ray, out float enter))
            {
                // Get local coordinates of intersection.
                Vector3 axisCutPosition = selectedMeshObject.PointToLocalSpace(ray.origin + ray.direction * enter);
                // The intersection is kept in the mesh's local space. When Plane.Raycast returns
                // false, because the axis is parallel to the saw plane or the crossing lies behind
                // the axis start, axisCutPoint keeps its previous value.
                selectedOsteotomyState.axisCutPoint = axisCutPosition;
            }
        }

        /// <summary>
        /// Shows the three split-part handles and applies the delta to whichever move flags are
        /// set. The flags are checked independently, so more than one offset can change in one
        /// call. The handles are placed at the midpoint of splitAxis1 on every call, even when
        /// nothing moved.
        /// </summary>
        private void MoveSplitMesh(ref bool hasSplitMeshMoved, Vector3 mouseChange)
        {
            // Activate buttons.
            splitMeshVerticalHandle.gameObject.SetActive(true);
            splitMeshHorizontalHandle.gameObject.SetActive(true);
            splitMeshDepthHandle.gameObject.SetActive(true);

            // Calculate orientation based on tilt angle.
            Quaternion sawRotation = selectedMeshObject.RotationToWorldSpace(selectedOsteotomyState.sawRotation);
            // The saw's local rotation is taken into world space and then turned by the negated
            // opening angle about the saw's own right axis. Multiplying on the left applies that
            // turn in world axes, so the movement frame follows the opened cut and not the
            // untilted saw.
            Quaternion mainRotation = Quaternion.AngleAxis(-selectedOsteotomyState.virtualSawCutOpeningAngle, sawRotation * Vector3.right) * sawRotation;
            Vector3 splitMeshFrontDirection = mainRotation * Vector3.forward;
            Vector3 splitMeshRightDirection = mainRotation * Vector3.right;
            Vector3 splitMeshUpDirection = mainRotation * Vector3.up;

            // Vertical moves follow the frame's forward axis, horizontal moves its right axis, and
            // depth moves its up axis. Each stored offset is updated before
            // SetSplitMeshTransformation, which places the part from the selected index.
            if (moveSplitMeshVertical) // Vertical movement.
            {
                float movementDelta = GetSplitMeshPartMovementDelta(mouseChange, splitMeshFrontDirection);
                selectedOsteotomyState.splitMeshVerticalPos += movementDelta;
                UpdateMeasurements();
                SetSplitMeshTransformation(selectedIndex);
                osteotomyViewControls.Disable();
                // The flag is only ever set to true here, so the caller must clear it between
                // drags.
                hasSplitMeshMoved = true;
            }
            if (moveSplitMeshHorizontal) // Horizontal movement.
            {
                float movementDelta = GetSplitMeshPartMovementDelta(mouseChange, splitMeshRightDirection);
                selectedOsteotomyState.splitMeshHorizontalPos += movementDelta;
                UpdateMeasurements();
                SetSplitMeshTransformation(selectedIndex);
                osteotomyViewControls.Disable();
                hasSplitMeshMoved = true;
            }
            if (moveSplitMeshDepth) // Depth
            {
                float movementDelta = GetSplitMeshPartMovementDelta(mouseChange, splitMeshUpDirection);
                selectedOsteotomyState.splitMeshDepth += movementDelta;
                UpdateMeasurements();
                SetSplitMeshTransformation(selectedIndex);
                osteotomyViewControls.Disable();
                hasSplitMeshMoved = true;
            }
            // The handles sit halfway between the start and end of splitAxis1, both converted to
            // world space.
            Vector3 center = (selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.start) + selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.end)) * 0.5f;
            splitMeshVerticalHandle.position = center;
            splitMeshHorizontalHandle.position = center;
            splitMeshDepthHandle.position = center;
        }

        /// <summary>
        /// Converts a mouse delta into a signed distance along moveDirection. The direction is
        /// flattened onto the screen plane, turned into camera axes so that x and y match screen
        /// right and up, normalized, and dotted with the mouse x and y. For example, a direction
        /// that maps to camera (1,0,0), a mouse delta of (10,5) and a camera 200 units from the
        /// bone give 10 × 200 × 0.0015 = 3. A direction pointing straight along the view flattens
        /// to zero and normalizes to zero, so it yields no movement.
        /// </summary>
        private float GetSplitMeshPartMovementDelta(Vector3 mouseChange, Vector3 moveDirection)
        {
            //move the line parallel to the screen
            Vector3 moveDirectionClean = Vector3.ProjectOnPlane(moveDirection, cameraController._camera.transform.forward);
            // Debug.DrawRay only draws in the editor's Scene view, so these lines have no effect
            // on the result.
            Debug.DrawRay(cameraController._camera.transform.position, moveDirectionClean);
            //move the line relative to the camera's rotation
            moveDirectionClean = Quaternion.Inverse(cameraController._camera.transform.rotation) * moveDirectionClean;
            moveDirectionClean = moveDirectionClean.normalized;
            Debug.DrawRay(Vector3.zero, moveDirectionClean);
            //constrain the mouse motion to the line
            float moveMagnitude = moveDirectionClean.x * mouseChange.x + moveDirectionClean.y * mouseChange.y;

            //make plane separation dependent on the distance of the camera and bone, so it moves with a fixed speed
            moveMagnitude *= (cameraController._camera.transform.position - selectedMeshObject.parentObject.transform.position).magnitude * 0.0015f;

            // Multiplying by the camera distance keeps the on-screen speed of the part roughly
            // steady when zooming, because a far camera needs a larger world step for the same
            // pixel delta.
            return moveMagnitude;
        }

        /// <summary>
        /// Shows the saw translation handles and moves the saw along its own axes for each active
        /// flag. Vertical uses the negated right axis, horizontal uses up, and depth uses forward.
        /// The handles are repositioned even when no flag is set.
        /// </summary>
        private void PositionSaw(Vector3 mouseChange, ref bool sawMoved)
        {
            // Activate buttons.
            sawVerticalHandle.gameObject.SetActive(true);
            sawHorizontalHandle.gameObject.SetActive(true);
            sawDepthHandle.gameObject.SetActive(true);

            if (moveSawVertical) // Vertical movement.
            {
                SawMovement(mouseChange, -virtualSawObject.transform.right);
                // hasCutChanged tells other code that the cut geometry depends on a new saw pose.
                // sawMoved reports the move to this call's caller.
                hasCutChanged = true;
                sawMoved = true;
            }
            if (moveSawHorizontal) // Horizontal movement.
            {
                SawMovement(mouseChange, virtualSawObject.transform.up);
                hasCutChanged = true;
                sawMoved = true;
            }
            if (moveSawDepth) // Depth
            {
                SawMovement(mouseChange, virtualSawObject.transform.forward);
                hasCutChanged = true;
                sawMoved = true;
            }
            SetSawTranslationHandles();
        }

        /// <summary>
        /// Uses the same screen-to-line mapping as GetSplitMeshPartMovementDelta, then shifts the
        /// saw's local position along the world direction converted into the selected mesh's local
        /// space.
        /// </summary>
        private void SawMovement(Vector3 mouseChange, Vector3 moveDirection)
        {
            //move the line parallel to the screen
            Vector3 moveDirectionClean = Vector3.ProjectOnPlane(moveDirection, cameraController._camera.transform.forward);
            Debug.DrawRay(cameraController._camera.transform.position, moveDirectionClean);
            //move the line relative to the camera's rotation
            moveDirectionClean = Quaternion.Inverse(cameraController._camera.transform.rotation) * moveDirectionClean;
            moveDirectionClean = moveDirectionClean.normalized;
            Debug.DrawRay(Vector3.zero, moveDirectionClean);
            //constrain the mouse motion to the line
            float moveMagnitude = moveDirectionClean.x * mouseChange.x + moveDirectionClean.y * mouseChange.y;
            //make onto bone separation dependent on the distance of the camera and bone, so it moves with a fixed speed
            moveMagnitude *= (cameraController._camera.transform.position - selectedMeshObject.parentObject.transform.position).magnitude * 0.0015f;
            // Update saw position based on movement delta.
            virtualSawObject.transform.localPosition += selectedMeshObject.DirectionToLocalSpace(moveDirection) * moveMagnitude;
            // The position must be stored before ContainSawInBone runs, because that method
            // compares the stored sawPosition, not the transform, against the contact points.
            selectedOsteotomyState.sawPosition = virtualSawObject.transform.localPosition;

            // The contact points are refreshed first, since both the tilt and pan calculation and
            // the containment check read them.
            CalculateNewContactPoints();
            CalculateSawTiltAndPan(selectedIndex);
            ContainSawInBone();

            osteotomyViewControls.Disable();
        }

        /// <summary>
        /// Keeps the saw on the stretch between the entry point and the exit (contact) point using
        /// only distances. With entry at 0 and exit at 10 on a line, a saw at -3 is 13 from the
        /// exit, more than the span of 10, so it snaps to the entry. A saw at 14 is 14 from the
        /// entry, so it snaps to the exit. A saw at 5 fails both tests and stays.
        /// </summary>
        private void ContainSawInBone()
        {
            float distToContactPoint = Vector3.Distance(selectedOsteotomyState.sawContactEntryPoint, selectedOsteotomyState.sawContactPoint);
            float sawDistToContactPoint = Vector3.Distance(selectedOsteotomyState.sawPosition, selectedOsteotomyState.sawContactPoint);
            float distToSaw = Vector3.Distance(selectedOsteotomyState.sawContactEntryPoint, selectedOsteotomyState.sawPosition);

            // The first test catches a saw lying beyond the entry side. Returning early stops the
            // second test from running on the position just snapped.
            if (distToContactPoint < sawDistToContactPoint)
            {
                virtualSawObject.transform.localPosition = selectedOsteotomyState.sawContactEntryPoint;
                selectedOsteotomyState.sawPosition = virtualSawObject.transform.localPosition;
                return;
            }

            if (distToContactPoint < distToSaw)
            {
                virtualSawObject.transform.localPosition = selectedOsteotomyState.sawContactPoint;
                selectedOsteotomyState.sawPosition = virtualSawObject.transform.localPosition;
            }
        }

        /// <summary>
        /// Shows the rotation handles and then returns early, with the handles still shown, when no
        /// axis is picked. Otherwise the mouse ray is intersected with the plane through the bone
        /// parent orthogonal to rotationAxisDirection. The bone turns by the signed angle from the
        /// stored rotationDirection to the new hit direction, for example from 10° to 25° gives a
        /// turn of 15°. Before the first call of a drag, rotationDirection has to hold the starting
        /// direction, or the first frame jumps by the gap.
        /// </summary>
        private void RotateBone()
        {
            boneRotationVerticalHandle.gameObject.SetActive(true);
            boneRotationHorizontalHandle.gameObject.SetActive(true);
            boneRotationDepthHandle.gameObject.SetActive(true);

            // Return if no bone axis is given.
            if (rotateBoneAxis == OsteotomyAxis.None)
            {
                return;
            }

            // Get local rotation axis.
            Vector3 boneRotationAxis = selectedOsteotomyState.rotationAxisDirection;
            // Disable controls.
            osteotomyViewControls.Disable();

            // Create plane at origin.
            Plane orthogonalPlane = new Plane(boneRotationAxis, selectedMeshObject.parentObject.transform.position);

            // Cast ray from mouse to 3D space.
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);
            if (orthogonalPlane.Raycast(ray, out float enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                // Take current direction and calculate relative direction from mouse.
                Vector3 mouseDirection = mousePosition - selectedMeshObject.parentObject.transform.position;

                // Calculate angle disparity.
                float angleDisparity = Vector3.SignedAngle(selectedOsteotomyState.rotationDirection, mouseDirection, boneRotationAxis);

                // Update saved direction.
                selectedOsteotomyState.rotationDirection = mousePosition - selectedMeshObject.parentObject.transform.position;
                // Rotate bone.
                selectedMeshObject.parentObject.transform.Rotate(boneRotationAxis, angleDisparity, Space.World);

                // Attached bones turn about the selected parent's position by the same angle, so
                // the group moves as one rigid body.
                foreach (BoneMeshObject boneMeshObject in selectedMeshObject.attachedBones)
                {
                    boneMeshObject.parentObject.transform.RotateAround(selectedMeshObject.parentObject.transform.position, boneRotationAxis, angleDisparity);
                }
            }

            // The triangle meshes are refreshed even when the raycast missed, so they always match
            // the current transforms after this call.
            TransformTriangleMesh(selectedIndex);

            foreach (BoneMeshObject boneMeshObject in selectedMeshObject.attachedBones)
            {
                TransformTriangleMesh(boneMeshObject.index);
            }

            UpdateOsteotomyInformation();
            UpdateMeasurements();
        }

        /// <summary>
        /// Rotates the saw about its own position with the same plane-and-signed-angle method as
        /// RotateBone. It also returns early on rotateBoneAxis being None, since the axis choice is
        /// shared with bone rotation. The previous world rotation is saved so that a turn which
        /// makes the saw face the wrong way along the bone can be undone.
        /// </summary>
        private void RotateSaw()
        {
            sawRotationVerticalHandle.gameObject.SetActive(true);
            sawRotationHorizontalHandle.gameObject.SetActive(true);
            sawRotationDepthHandle.gameObject.SetActive(true);

            // Return if no bone axis is given.
            if (rotateBoneAxis == OsteotomyAxis.None)
            {
                return;
            }

            // Get local rotation axis.
            Vector3 boneRotationAxis = selectedOsteotomyState.rotationAxisDirection;
            // Disable controls.
            osteotomyViewControls.Disable();

            // Create plane at origin.
            Plane orthogonalPlane = new Plane(boneRotationAxis, virtualSawObject.transform.position);

            // Cast ray from mouse to 3D space.
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);
            if (orthogonalPlane.Raycast(ray, out float enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                // Take current direction and calculate relative direction from mouse.
                Vector3 mouseDirection = mousePosition - virtualSawObject.transform.position;

                // Calculate angle disparity.
                float angleDisparity = Vector3.SignedAngle(selectedOsteotomyState.rotationDirection, mouseDirection, boneRotationAxis);

                // Update saved direction.
                selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;
                // Rotate saw.
                Quaternion holder = virtualSawObject.transform.rotation;
                // Applied in world axes, so rotationAxisDirection is treated as a world-space
                // direction here.
                virtualSawObject.transform.Rotate(boneRotationAxis, angleDisparity, Space.World);

                // Handle flip.
                if (Vector3.Angle(virtualSawObject.transform.up, selectedOsteotomyState.reversed ? -selectedMeshObject.axis.direction : selectedMeshObject.axis.direction) >= 90f)
                {
                    virtualSawObject.transform.rotation = holder;
                }
            }

            // Contact points and angles are recomputed even when the raycast missed, so they
            // always follow the current saw pose.
            CalculateNewContactPoints();
            CalculateSawTiltAndPan(selectedIndex);

            UpdateOsteotomyInformation();

            // The local rotation is stored after any undo, so the state never holds a rejected
            // pose.
            selectedOsteotomyState.sawRotation = virtualSawObject.transform.localRotation;
            hasCutChanged = true;
        }

        /// <summary>
        /// Computes the saw angles for the given index against a frame built from the bone axis and
        /// the contact normal. The axis is negated when the state is reversed, and the normal is
        /// taken into world space. The virtual saw is a single shared object, so the result only
        /// matches that index while the saw is placed for it.
        /// </summary>
        private void CalculateSawTiltAndPan(int index)
        {
            Vector3 meshObjectDirection = osteotomyStates[index].reversed ? -meshObjects[index].axis.direction : meshObjects[index].axis.direction;
            Vector3 contactNormal = meshObjects[index].DirectionToWorldSpace(osteotomyStates[index].sawContactNormal);

            // Plane holders
            var panPoint = Vector3.Cross(meshObjectDirection, contactNormal);
            var rollPoint = Vector3.Cross(meshObjectDirection, panPoint);

            // Projections. 
            var tiltProjection = Vector3.ProjectOnPlane(virtualSawObject.transform.up, panPoint).normalized;
            var panProjection = Vector3.ProjectOnPlane(virtualSawObject.transform.up, rollPoint).normalized;
            var rollProjection = Vector3.ProjectOnPlane(-virtualSawObject.transform.forward, meshObjectDirection).normalized;

            // Calculate angles.
            var tilt = -Vector3.SignedAngle(tiltProjection, meshObjectDirection, panPoint);
            var pan = Vector3.SignedAngle(panProjection, meshObjectDirection, contactNormal);
            // Roll measures the saw's backward direction, flattened across the axis, against the
            // mesh object's up vector about the bone axis.
            var roll = Vector3.SignedAngle(rollProjection, meshObjects[index].gameObject.transform.up, meshObjectDirection);

            // Assign angles.
            osteotomyStates[index].virtualSawTilt = tilt;
            osteotomyStates[index].virtualSawPan = pan;
            osteotomyStates[index].virtualSawRoll = roll;
        }

        // New contact points.
        private void CalculateNewContactPoints()
        {
            // Saves the collider's enabled state and enables the collider so the raycast can hit
            // it, then restores the saved state at the end.
            bool enabled = selectedMeshObject.collider.enabled;
            selectedMeshObject.collider.enabled = true;
            // Create new ray that goes through saw.
            Vector3 sawPosition = virtualSawObject.transform.position;
            Vector3 sawDirection = virtualSawObject.transform.forward;
            // The ray starts 5000 units behind the saw and reaches 10000 units, so it finds the
            // surface where the saw's forward line enters the bone even when the saw already sits
            // inside it.
            Ray ray = new Ray(sawPosition - sawDirection * 5000f, sawDirection);
            // Cast ray to calculate entry point.
            if (selectedMeshObject.collider.Raycast(ray, out RaycastHit hit, 10000f))
            {
                // Calculate cut normal.
                Vector3 cutNormal = Vector3.Cross(-Vector3.Cross(virtualSawObject.transform.forward, selectedMeshObject.axis.direction), selectedMeshObject.axis.direction).normalized;
                // Set contact entry and normal points.
                selectedOsteotomyState.sawContactEntryPoint = selectedMeshObject.PointToLocalSpace(hit.point);
                selectedOsteotomyState.sawContactNormal = selectedMeshObject.DirectionToLocalSpace(-cutNormal);

                // Repeat ray with modified origin to calculate exit point.
                Ray rayExit = new Ray(hit.point + sawDirection * 5000f, -sawDirection);
                // Cast ray to calculate exit point.
                if (selectedMeshObject.collider.Raycast(rayExit, out RaycastHit hitExit, 10000f))
                {
                    // Set contact point.
                    selectedOsteotomyState.sawContactPoint = selectedMeshObject.PointToLocalSpace(hitExit.point);
                }
            }
            // When either raycast misses, the matching state fields keep their previous values.
            selectedMeshObject.collider.enabled = enabled;
        }

        /// <summary>
        /// Moves the bone along the parent's own axes for each active flag. Vertical uses the
        /// negated right axis, horizontal uses up, and depth uses forward. After every individual
        /// move, the local helper refreshes the triangle meshes of the bone and its attached bones,
        /// the handles and the readouts.
        /// </summary>
        private void PositionBone(Vector3 mouseChange)
        {
            void OnBonePositionChanged()
            {
                TransformTriangleMesh(selectedIndex);
                foreach (BoneMeshObject boneMeshObject in selectedMeshObject.attachedBones)
                {
                    TransformTriangleMesh(boneMeshObject.index);
                }
                SetBoneTranslationHandlesPosition();

                UpdateOsteotomyInformation();
                UpdateMeasurements();
            }
            boneParentVerticalHandle.gameObject.SetActive(true);
            boneParentHorizontalHandle.gameObject.SetActive(true);
            boneParentDepthHandle.gameObject.SetActive(true);

            if (moveBoneParentVertical)
            {
                BoneParentMovement(mouseChange, -selectedMeshObject.parentObject.transform.right);
                OnBonePositionChanged();
            }

            if (moveBoneParentHorizontal)
            {
                BoneParentMovement(mouseChange, selectedMeshObject.parentObject.transform.up);
                OnBonePositionChanged();
            }

            if (moveBoneParentDepth)
            {
                BoneParentMovement(mouseChange, selectedMeshObject.parentObject.transform.forward);
                OnBonePositionChanged();
            }
        }

        /// <summary>
        /// Uses the same screen-to-line mapping as SawMovement. The world position moves by the
        /// unconverted world direction, and each attached bone gets the identical offset so the
        /// group stays together.
        /// </summary>
        private void BoneParentMovement(Vector3 mouseChange, Vector3 moveDirection)
        {
            //move the line parallel to the screen
            Vector3 moveDirectionClean = Vector3.ProjectOnPlane(moveDirection, cameraController._camera.transform.forward);

            //move the line relative to the camera's rotation
            moveDirectionClean = Quaternion.Inverse(cameraController._camera.transform.rotation) * moveDirectionClean;
            moveDirectionClean = moveDirectionClean.normalized;
            //constrain the mouse motion to the line
            float moveMagnitude = moveDirectionClean.x * mouseChange.x + moveDirectionClean.y * mouseChange.y;

            //make onto bone separation dependent on the distance of the camera and bone, so it moves with a fixed speed
            moveMagnitude *= (cameraController._camera.transform.position - selectedMeshObject.parentObject.transform.position).magnitude * 0.0015f;

            // Update bone.
            selectedMeshObject.parentObject.transform.position += moveDirection * moveMagnitude;
            foreach (BoneMeshObject boneMeshObject in selectedMeshObject.attachedBones)
            {
                boneMeshObject.parentObject.transform.position += moveDirection * moveMagnitude;
            }
            osteotomyViewControls.Disable();
        }

        /// <summary>
        /// Width drives the x scale and length the z scale. The y scale stays at 1, so the saw's
        /// thickness is set by its mesh.
        /// </summary>
        private void UpdateSawSize()
        {
            Vector3 sawScale = new Vector3(selectedOsteotomyState.virtualSawWidth, 1f, selectedOsteotomyState.virtualSawLength);
            virtualSawObject.gameObject.transform.localScale = sawScale;
        }

        /// <summary>
        /// Handles one of tilt, pan or roll per call, chosen in that order by else-if, unlike the
        /// independent flags in the other handlers. Each branch uses the same
        /// plane-and-signed-angle method and then refreshes the handles and measurements.
        /// </summary>
        private void EditOpening(ref bool hasSplitMeshMoved)
        {
            // Activate buttons.
            cutOpeningHandle.gameObject.SetActive(true);
            cutPanHandle.gameObject.SetActive(true);
            cutRollHandle.gameObject.SetActive(true);

            // Tilt.
            if (rotateCutOpening)
            {
                // Get plane of rotation axis.
                Vector3 rotationAxis = virtualSawObject.transform.right;
                // Disable controls.
                osteotomyViewControls.Disable();

                // Create plane at origin.
                Plane orthogonalPlane = new Plane(rotationAxis, virtualSawObject.transform.position);

                // Cast ray from mouse to 3D space.
                Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);
                if (orthogonalPlane.Raycast(ray, out float enter))
                {
                    Vector3 mousePosition = ray.origin + ray.direction * enter;
                    // Take current direction and calculate relative direction from mouse.
                    Vector3 mouseDirection = mousePosition - virtualSawObject.transform.position;

                    // Calculate angle disparity.
                    float angleDisparity = Vector3.SignedAngle(selectedOsteotomyState.rotationDirection, mouseDirection, rotationAxis);

                    // Clamp angle disparity.
                    angleDisparity = Mathf.Clamp(-angleDisparity, -90f - selectedOsteotomyState.virtualSawCutOpeningAngle, 90f - selectedOsteotomyState.virtualSawCutOpeningAngle);

                    // Update saved direction.
                    selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;

                    // Update virtual saw cut opening angle
                    selectedOsteotomyState.virtualSawCutOpeningAngle += angleDisparity;

                    // Calculate new virtual saw cut opening.
                    float virtualSawCutOpeningAngleRad = Mathf.Deg2Rad * selectedOsteotomyState.virtualSawCutOpeningAngle;
                    // The opening is the chord length 2·sin(θ/2)·depth. For example, 60° at a
                    // depth of 20 gives 2 × 0.5 × 20 = 20. Only the tilt branch recomputes it.
                    selectedOsteotomyState.virtualSawCutOpening = 2.0f * Mathf.Sin(virtualSawCutOpeningAngleRad / 2.0f) * GetVirtualSawDepth();

                    // Disable controls.
                    osteotomyViewControls.Disable();
                    hasSplitMeshMoved = true;
                }
                UpdateActiveHandles();
                UpdateMeasurements();
            }
            // Pan.
            else if (rotateCutPan)
            {
                // Get plane of rotation axis.
                Vector3 rotationAxis = cutPanHandle.transform.forward;
                // Disable controls.
                osteotomyViewControls.Disable();

                // Create plane at origin.
                Plane orthogonalPlane = new Plane(rotationAxis, virtualSawObject.transform.position);

                // Cast ray from mouse to 3D space.
                Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);
                if (orthogonalPlane.Raycast(ray, out float enter))
                {
                    Vector3 mousePosition = ray.origin + ray.direction * enter;
                    // Take current direction and calculate relative direction from mouse.
                    Vector3 mouseDirection = mousePosition - virtualSawObject.transform.position;

                    // Calculate angle disparity.
                    float angleDisparity = Vector3.SignedAngle(selectedOsteotomyState.rotationDirection, mouseDirection, rotationAxis);

                    // Clamp angle disparity.
                    angleDisparity = Mathf.Clamp(-angleDisparity, -90f - selectedOsteotomyState.virtualSawCutPanAngle, 90f - selectedOsteotomyState.virtualSawCutPanAngle);

                    // Update saved direction.
                    selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;

                    // Update virtual saw cut pan angle
                    selectedOsteotomyState.virtualSawCutPanAngle += angleDisparity;

                    // Disable controls.
                    osteotomyViewControls.Disable();
                    hasSplitMeshMoved = true;
                }
                UpdateActiveHandles();
                UpdateMeasurements();
            }
            // Roll.
            else if (rotateCutRoll)
            {
                // Get plane of rotation axis.
                Vector3 rotationAxis = cutRollHandle.transform.forward;
                // Disable controls.
                osteotomyViewControls.Disable();

                // Create plane at origin.
                Plane orthogonalPlane = new Plane(rotationAxis, selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter));

                // Cast ray from mouse to 3D space.
                Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);
                if (orthogonalPlane.Raycast(ray, out float enter))
                {
                    Vector3 mousePosition = ray.origin + ray.direction * enter;
                    // Take current direction and calculate relative direction from mouse.
                    Vector3 mouseDirection = mousePosition - selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter);

                    // Calculate angle disparity.
                    float angleDisparity = Vector3.SignedAngle(selectedOsteotomyState.rotationDirection, mouseDirection, rotationAxis);

                    // Clamp angle disparity.
                    angleDisparity = Mathf.Clamp(angleDisparity, -180f - selectedOsteotomyState.virtualSawCutRollAngle, 180f - selectedOsteotomyState.virtualSawCutRollAngle);

                    // Update saved direction.
                    selectedOsteotomyState.rotationDirection = mousePosition - selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter);

                    // Update virtual saw cut roll angle
                    selectedOsteotomyState.virtualSawCutRollAngle += angleDisparity;

                    // Disable controls.
                    osteotomyViewControls.Disable();
                    hasSplitMeshMoved = true;
                }
                UpdateActiveHandles();
                UpdateMeasurements();
            }
            // For each attached bone, draws rays and logs the angle between the bone's forward
            // direction and the split axis direction on every call. This loop changes no state.
            foreach (BoneMeshObject boneMeshObject in selectedMeshObject.attachedBones)
            {
                Vector3 dirBone = boneMeshObject.parentObject.transform.forward;
                Vector3 dirSplit = selectedMeshObject.DirectionToWorldSpace(selectedMeshObject.splitAxis1.localDirection);
                Debug.DrawRay(selectedMeshObject.gameObject.transform.position, dirBone * 30f, Color.blue);
                Debug.DrawRay(selectedMeshObject.gameObject.transform.position, dirSplit * 30f, Color.green);
                Debug.Log(boneMeshObject.name + ": " + Vector3.Angle(dirBone, dirSplit) + " | " + dirBone + " | " + dirSplit);
            }
        }

        /// <summary>
        /// Places the distal and proximal markers at the ends of the split axes in world space.
        /// Once the saw is positioned, the end on the cut side comes from splitAxis1 instead of
        /// splitAxis0: the proximal end when the state is not reversed, the distal end when it is.
        /// </summary>
        private void RefreshDistalAndProximalPoints(int index)
        {
            BoneMeshObject meshObject = meshObjects[index];
            OsteotomyState osteotomyState = osteotomyStates[index];
            // Both branches overwrite these zero values, so the initial values are never used.
            Vector3 distalPoint = Vector3.zero;
            Vector3 proximalPoint = Vector3.zero;

            if (!osteotomyState.reversed)
            {
                distalPoint = meshObject.PointToWorldSpace(meshObject.splitAxis0.start);
                proximalPoint = osteotomyState.isSawPositioned ? meshObject.PointToWorldSpace(meshObject.splitAxis1.end) : meshObject.PointToWorldSpace(meshObject.splitAxis0.end);
            }
            else
            {
                distalPoint = osteotomyState.isSawPositioned ? meshObject.PointToWorldSpace(meshObject.splitAxis1.start) : meshObject.PointToWorldSpace(meshObject.splitAxis0.start);
                proximalPoint = meshObject.PointToWorldSpace(meshObject.splitAxis0.end);
            }

            meshObject.distalTip.Move(distalPoint);
            meshObject.proximalEnd.Move(proximalPoint);
        }
    }
}
