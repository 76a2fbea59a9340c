/*
 * Restores saved osteotomy state into the scene, frames the camera, and computes where the cut
 * piece of a bone sits given the saw pose and the cut angles. It also runs the interactive handles
 * used to edit the bone, the saw and the cut. Each rotation drag follows the same pattern: a
 * *Started method records the rotation axis and the starting cursor direction in
 * selectedOsteotomyState, sets a mode flag and disables the handle colliders. The matching *Ended
 * method clears the flag, re-enables the colliders and re-places the handles. UpdateActiveHandles
 * picks which Set*Handles methods to run from osteotomyMode. Those methods read
 * selectedMeshObject, selectedOsteotomyState and virtualSawObject, so a selection must exist
 * before they are called.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan
{
    public partial class OsteotomyView : MonoBehaviour, ITabView
    {
        /// <summary>
        /// The loop runs over osteotomyStates.Length, so osteotomyData needs at least that many
        /// entries or indexing throws. The arrays at the same index in osteotomyStates and
        /// meshObjects describe the same osteotomy. SplitAllMeshesOnPlane runs once, after every
        /// state has been loaded.
        /// </summary>
        public void SetupOsteotomyData(OsteotomyData[] osteotomyData)
        {
            for (int i = 0; i < osteotomyStates.Length; i++)
            {
                // Entries whose modelType is Corrected are skipped entirely. Their state and bone
                // pose keep whatever values they already had.
                if (osteotomyData[i].modelType != ModelType.Corrected)
                {
                    osteotomyStates[i].reversed = osteotomyData[i].reversed;
                    osteotomyStates[i].isSawPositioned = osteotomyData[i].isSawPositioned;
                    meshObjects[i].useSecondaryAxis = osteotomyData[i].useSecondaryAxis;

                    osteotomyStates[i].modelType = osteotomyData[i].modelType;

                    // Saved vectors are plain arrays read as [x, y, z], and rotations as [x, y, z,
                    // w] in the Quaternion constructor's order. Each array must hold at least 3 or
                    // 4 elements. The quaternion is built from the raw values without normalizing.
                    osteotomyStates[i].sawPosition = new Vector3(osteotomyData[i].virtualSawPosition[0], osteotomyData[i].virtualSawPosition[1], osteotomyData[i].virtualSawPosition[2]);
                    osteotomyStates[i].sawRotation = new Quaternion(osteotomyData[i].virtualSawRotation[0], osteotomyData[i].virtualSawRotation[1], osteotomyData[i].virtualSawRotation[2], osteotomyData[i].virtualSawRotation[3]);

                    //Saw parameters
                    osteotomyStates[i].virtualSawDepth = osteotomyData[i].virtualSawDepth;
                    osteotomyStates[i].virtualSawCutOpening = osteotomyData[i].virtualSawCutOpening;
                    osteotomyStates[i].virtualSawCutOpeningAngle = osteotomyData[i].virtualSawCutOpeningAngle;
                    osteotomyStates[i].virtualSawCutPanAngle = osteotomyData[i].virtualSawCutPanAngle;
                    osteotomyStates[i].virtualSawCutRollAngle = osteotomyData[i].virtualSawCutRollAngle;
                    osteotomyStates[i].virtualSawWidth = osteotomyData[i].virtualSawWidth;
                    osteotomyStates[i].virtualSawThickness = osteotomyData[i].virtualSawThickness;
                    osteotomyStates[i].virtualSawLength = osteotomyData[i].virtualSawLength;

                    //SplitMesh parameters
                    osteotomyStates[i].splitMeshPosition = new Vector3(osteotomyData[i].splitMeshPosition[0], osteotomyData[i].splitMeshPosition[1], osteotomyData[i].splitMeshPosition[2]);
                    osteotomyStates[i].splitMeshVerticalPos = osteotomyData[i].splitMeshVerticalPos;
                    osteotomyStates[i].splitMeshHorizontalPos = osteotomyData[i].splitMeshHorizontalPos;
                    osteotomyStates[i].splitMeshDepth = osteotomyData[i].splitMeshDepth;

                    osteotomyStates[i].wedgeWidth = osteotomyData[i].wedgeWidth;
                    osteotomyStates[i].wedgeAngle = osteotomyData[i].wedgeAngle;

                    //Saw collision points
                    osteotomyStates[i].sawContactEntryPoint = new Vector3(osteotomyData[i].sawContactEntryPoint[0], osteotomyData[i].sawContactEntryPoint[1], osteotomyData[i].sawContactEntryPoint[2]);
                    osteotomyStates[i].sawContactPoint = new Vector3(osteotomyData[i].sawContactPoint[0], osteotomyData[i].sawContactPoint[1], osteotomyData[i].sawContactPoint[2]);
                    osteotomyStates[i].sawContactNormal = new Vector3(osteotomyData[i].sawContactNormal[0], osteotomyData[i].sawContactNormal[1], osteotomyData[i].sawContactNormal[2]);
                    osteotomyStates[i].axisCutPoint = new Vector3(osteotomyData[i].axisCutPoint[0], osteotomyData[i].axisCutPoint[1], osteotomyData[i].axisCutPoint[2]);

                    // The bone pose is not copied into the state. It is written straight onto the
                    // parent object's local transform, which later code reads back as the bone's
                    // pose.
                    meshObjects[i].parentObject.transform.localPosition = new Vector3(osteotomyData[i].bonePosition[0], osteotomyData[i].bonePosition[1], osteotomyData[i].bonePosition[2]);
                    meshObjects[i].parentObject.transform.localRotation = new Quaternion(osteotomyData[i].boneRotation[0], osteotomyData[i].boneRotation[1], osteotomyData[i].boneRotation[2], osteotomyData[i].boneRotation[3]);
                }
            }

            // The split runs after the loop, so every state, including the saw pose and split
            // offsets, is in place before any mesh is cut.
            SplitAllMeshesOnPlane();
        }

        /// <summary>
        /// The aligned transform is placed at the centre of the bounds with the given rotation. The
        /// camera is then bounded with a 1.5 factor and oriented with angles (45, -45) at its base
        /// zoom. The bounds centre is kept in cameraDefaultCenterPosition.
        /// </summary>
        public void SetCameraBoundsAndTransform(Bounds bounds, Quaternion rotation)
        {
            alignedTransform.position = bounds.center;
            alignedTransform.rotation = rotation;

            cameraController.InitializeBounds(bounds, 1.5f);
            cameraDefaultCenterPosition = bounds.center;
            cameraController.OrientCamera(Vector3.zero, new Vector2(45f, -45f), cameraController.baseZoom);
        }


        /// <summary>
        /// Poses meshObject1, the cut piece, from the saved saw and cut values. Its local position
        /// is splitMeshPosition plus the offset from GetSplitMeshTranslation. Its rotation applies
        /// the opening rotation first and then the pan rotation, because the right-hand quaternion
        /// of a product acts first. The roll is applied last, with RotateAround about the split
        /// axis in world space. RotateAround moves the position as well as the rotation, so it must
        /// come after both are set or it would be overwritten.
        /// </summary>
        private void SetSplitMeshTransformation(int index)
        {
            Vector3 sawOffsetPosition = osteotomyStates[index].splitMeshPosition + GetSplitMeshTranslation(index);
            // Both cut axes come from the saw's rotation. Opening turns about the saw's negative
            // right axis, and pan turns about its forward axis.
            Vector3 cutOpeningAxis = (osteotomyStates[index].sawRotation * -Vector3.right).normalized;
            Vector3 cutPanAxis = (osteotomyStates[index].sawRotation * Vector3.forward).normalized;

            Quaternion cutOpeningRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutOpeningAngle, cutOpeningAxis);
            Quaternion cutPanRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutPanAngle, cutPanAxis);

            meshObjects[index].meshObject1.transform.localPosition = sawOffsetPosition;
            meshObjects[index].meshObject1.transform.localRotation = (cutPanRotation * cutOpeningRotation);
            meshObjects[index].meshObject1.transform.RotateAround(
                meshObjects[index].PointToWorldSpace(meshObjects[index].splitAxis1.localCenter),
                meshObjects[index].DirectionToWorldSpace(meshObjects[index].splitAxis1.localDirection),
                osteotomyStates[index].virtualSawCutRollAngle);

            // Once the cut piece has moved, RefreshAttachedBones is called for the same index.
            RefreshAttachedBones(index);
        }


        #region Local to World Space Transformation Methods

        /// <summary>
        /// Gives the split mesh offset in a frame made from the saw rotation, turned by minus the
        /// opening angle about the saw's right axis. AngleAxis(-a, r) equals AngleAxis(a, -r), so
        /// this frame is turned by the same opening rotation used in SetSplitMeshTransformation.
        /// The components map as x = horizontal, y = depth, z = vertical. With an identity saw
        /// rotation and zero opening, horizontal 2, depth 0 and vertical 3 give (2, 0, 3).
        /// </summary>
        private Vector3 GetSplitMeshTranslation(int index)
        {
            return (Quaternion.AngleAxis(-osteotomyStates[index].virtualSawCutOpeningAngle, osteotomyStates[index].sawRotation * Vector3.right) * osteotomyStates[index].sawRotation) *
                new Vector3(osteotomyStates[index].splitMeshHorizontalPos, osteotomyStates[index].splitMeshDepth, osteotomyStates[index].splitMeshVerticalPos);
        }

        /// <summary>
        /// Builds the parent's local pose as a matrix with unit scale, then left-multiplies it by
        /// the inverse of normalizedTransform. A point is first moved by the bone pose and then by
        /// that inverse.
        /// </summary>
        private Matrix4x4 LocalToWorldBoneTransformation(int index)
        {
            Matrix4x4 mat = Matrix4x4.TRS(meshObjects[index].parentObject.transform.localPosition, meshObjects[index].parentObject.transform.localRotation, Vector3.one);
            return meshObjects[index].normalizedTransform.inverse * mat;
        }

        /// <summary>
        /// Gives the same placement as SetSplitMeshTransformation, but as one matrix. Read right to
        /// left, a point gets the cut matrix built from sawContactPoint with pan times opening,
        /// then the split mesh translation, then the roll matrix built at the split axis centre,
        /// then the bone pose, then the inverse normalizedTransform.
        /// </summary>
        private Matrix4x4 LocalToWorldSplitMeshTransformation(int index)
        {
            Matrix4x4 mat = Matrix4x4.TRS(meshObjects[index].parentObject.transform.localPosition, meshObjects[index].parentObject.transform.localRotation, Vector3.one);

            Matrix4x4 normalizadMatInv = meshObjects[index].normalizedTransform.inverse;

            Vector3 cutOpeningAxis = (osteotomyStates[index].sawRotation * -Vector3.right).normalized;
            Vector3 cutPanAxis = (osteotomyStates[index].sawRotation * Vector3.forward).normalized;

            Quaternion cutOpeningRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutOpeningAngle, cutOpeningAxis);
            Quaternion cutPanRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutPanAngle, cutPanAxis);
            // The roll axis here is splitAxis1.localDirection as it is, in the bone's local frame.
            // SetSplitMeshTransformation converts the same axis to world space, because
            // RotateAround works in world space.
            Quaternion cutRollRotation = Quaternion.AngleAxis(osteotomyStates[index].virtualSawCutRollAngle, meshObjects[index].splitAxis1.localDirection);

            return (normalizadMatInv * mat *
                   MathUtility.TransformationMatrix(meshObjects[index].splitAxis1.localCenter, cutRollRotation) *
                   Matrix4x4.Translate(GetSplitMeshTranslation(index)) *
                   MathUtility.TransformationMatrix(osteotomyStates[index].sawContactPoint, cutPanRotation * cutOpeningRotation));
        }

        #endregion

        #region Rotation Handles

        /// <summary>
        /// Starts a bone rotation drag. The axis comes from the parent's orientation: Vertical uses
        /// right, Horizontal uses up, and Depth uses forward. The same mapping is used by
        /// SetBoneRotationHandles to orient the handles. Any other value leaves the axis at zero
        /// and sets rotateBoneAxis to None.
        /// </summary>
        private void BoneRotationStarted(OsteotomyAxis axis)
        {
            Vector3 rotationAxis = Vector3.zero;

            switch (axis)
            {
                case OsteotomyAxis.Vertical:
                    rotationAxis = selectedMeshObject.parentObject.transform.right;
                    rotateBoneAxis = OsteotomyAxis.Vertical;
                    break;
                case OsteotomyAxis.Horizontal:
                    rotationAxis = selectedMeshObject.parentObject.transform.up;
                    rotateBoneAxis = OsteotomyAxis.Horizontal;
                    break;
                case OsteotomyAxis.Depth:
                    rotationAxis = selectedMeshObject.parentObject.transform.forward;
                    rotateBoneAxis = OsteotomyAxis.Depth;
                    break;
                default:
                    rotateBoneAxis = OsteotomyAxis.None;
                    break;
            }

            selectedOsteotomyState.rotationAxisDirection = rotationAxis;

            // The rotation plane goes through the bone's world position, with the chosen axis as
            // its normal. The cursor's hit point on that plane, measured from the pivot, becomes
            // the starting rotationDirection.
            Plane rotationPlane = new Plane(rotationAxis, selectedMeshObject.parentObject.transform.position);
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            float enter;
            // Raycast returns false when the ray is parallel to the plane or the plane lies behind
            // the camera. In that case rotationDirection keeps its previous value.
            if (rotationPlane.Raycast(ray, out enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                selectedOsteotomyState.rotationDirection = mousePosition - selectedMeshObject.parentObject.transform.position;
            }

            // All three bone rotation handle colliders stay off until BoneRotationEnded turns them
            // back on.
            boneRotationVerticalHandle.GetComponent<Collider>().enabled = false;
            boneRotationHorizontalHandle.GetComponent<Collider>().enabled = false;
            boneRotationDepthHandle.GetComponent<Collider>().enabled = false;
        }

        /// <summary>
        /// Clears the active axis, re-enables the three colliders and re-places the handles so they
        /// match the bone's new orientation.
        /// </summary>
        private void BoneRotationEnded()
        {
            rotateBoneAxis = OsteotomyAxis.None;

            boneRotationVerticalHandle.GetComponent<Collider>().enabled = true;
            boneRotationHorizontalHandle.GetComponent<Collider>().enabled = true;
            boneRotationDepthHandle.GetComponent<Collider>().enabled = true;

            SetBoneRotationHandles();
        }

        /// <summary>
        /// Starts a saw rotation drag. It follows the same steps as the bone version, but the axis
        /// mapping differs: Vertical uses the saw's up and Horizontal uses its right. It writes the
        /// same rotateBoneAxis field, so bone and saw rotation share one active-axis value.
        /// </summary>
        private void SawRotationStarted(OsteotomyAxis axis)
        {
            Vector3 rotationAxis = Vector3.zero;

            switch (axis)
            {
                case OsteotomyAxis.Vertical:
                    rotationAxis = virtualSawObject.transform.up;
                    rotateBoneAxis = OsteotomyAxis.Vertical;
                    break;
                case OsteotomyAxis.Horizontal:
                    rotationAxis = virtualSawObject.transform.right;
                    rotateBoneAxis = OsteotomyAxis.Horizontal;
                    break;
                case OsteotomyAxis.Depth:
                    rotationAxis = virtualSawObject.transform.forward;
                    rotateBoneAxis = OsteotomyAxis.Depth;
                    break;
                default:
                    rotateBoneAxis = OsteotomyAxis.None;
                    break;
            }

            selectedOsteotomyState.rotationAxisDirection = rotationAxis;

            Plane rotationPlane = new Plane(rotationAxis, virtualSawObject.transform.position);
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            float enter;
            if (rotationPlane.Raycast(ray, out enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;
            }

            sawRotationVerticalHandle.GetComponent<Collider>().enabled = false;
            sawRotationHorizontalHandle.GetComponent<Collider>().enabled = false;
            sawRotationDepthHandle.GetComponent<Collider>().enabled = false;
        }

        /// <summary>
        /// Ends a saw rotation drag and re-places the saw handles around the saw's current pose.
        /// </summary>
        private void SawRotationEnded()
        {
            rotateBoneAxis = OsteotomyAxis.None;

            sawRotationVerticalHandle.GetComponent<Collider>().enabled = true;
            sawRotationHorizontalHandle.GetComponent<Collider>().enabled = true;
            sawRotationDepthHandle.GetComponent<Collider>().enabled = true;

            SetSawRotationHandles();
        }

        /// <summary>
        /// Starts a drag of the cut opening angle. The axis and the plane normal are both the saw's
        /// right axis, and the plane passes through the saw's position. This matches how
        /// SetCutOpeningRotationHandle orients its handle.
        /// </summary>
        private void CutOpeningRotationStarted()
        {
            selectedOsteotomyState.rotationAxisDirection = virtualSawObject.transform.right;
            rotateCutOpening = true;

            Plane rotationPlane = new Plane(virtualSawObject.transform.right, virtualSawObject.transform.position);
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            float enter;
            if (rotationPlane.Raycast(ray, out enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;
            }

            cutOpeningHandle.GetComponent<Collider>().enabled = false;
        }

        private void CutOpeningRotationEnded()
        {
            rotateCutOpening = false;
            cutOpeningHandle.GetComponent<Collider>().enabled = true;

            SetCutOpeningRotationHandle();
        }

        /// <summary>
        /// The plane normal for a pan drag is the pan handle's forward, which
        /// SetCutPanRotationHandle aims along the saw's negative forward. The plane passes through
        /// the saw's position.
        /// </summary>
        private void CutPanRotationStarted()
        {
            selectedOsteotomyState.rotationAxisDirection = virtualSawObject.transform.right;
            rotateCutPan = true;

            Plane rotationPlane = new Plane(cutPanHandle.transform.forward, virtualSawObject.transform.position);
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            float enter;
            if (rotationPlane.Raycast(ray, out enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                selectedOsteotomyState.rotationDirection = mousePosition - virtualSawObject.transform.position;
            }

            cutPanHandle.GetComponent<Collider>().enabled = false;
        }

        private void CutPanRotationEnded()
        {
            rotateCutPan = false;
            cutPanHandle.GetComponent<Collider>().enabled = true;

            SetCutPanRotationHandle();
        }


        /// <summary>
        /// The roll pivot is the split axis centre converted to world space. The same world point
        /// is used for the plane and for the starting direction, so the two are measured from one
        /// pivot. The plane normal is the roll handle's forward, which SetCutRollRotationHandle
        /// aims along the split axis.
        /// </summary>
        private void CutRollRotationStarted()
        {
            selectedOsteotomyState.rotationAxisDirection = selectedMeshObject.splitAxis1.direction;
            rotateCutRoll = true;

            Plane rotationPlane = new Plane(cutRollHandle.transform.forward, selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter));
            Ray ray = cameraController._camera.ScreenPointToRay(Input.mousePosition);

            float enter;
            if (rotationPlane.Raycast(ray, out enter))
            {
                Vector3 mousePosition = ray.origin + ray.direction * enter;
                selectedOsteotomyState.rotationDirection = mousePosition - selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter);
            }

            cutRollHandle.GetComponent<Collider>().enabled = false;
        }

        /// <summary>
        /// Ends a roll drag and re-places the roll handle at the split axis.
        /// </summary>
        private void CutRollRotationEnded()
        {
            rotateCutRoll = false;
            cutRollHandle.GetComponent<Collider>().enabled = true;

            SetCutRollRotationHandle();
        }

        #endregion

        #region VirtualSawObject Properties

        /// <summary>
        /// Depth is the signed distance from a plane to the saw. The plane's normal is the saw's
        /// forward converted to the mesh's local space, and it passes through sawContactEntryPoint.
        /// The saw's localPosition is measured in the same space as that entry point. For example,
        /// with the entry point at the origin and a normal of (0, 0, 1), a saw at (0, 0, 4) gives 4
        /// and one at (0, 0, -4) gives -4.
        /// </summary>
        private void UpdateVirtualSawDepth()
        {
            Plane plane = new Plane(selectedMeshObject.DirectionToLocalSpace(virtualSawObject.transform.forward), selectedOsteotomyState.sawContactEntryPoint);
            selectedOsteotomyState.virtualSawDepth = plane.GetDistanceToPoint(virtualSawObject.transform.localPosition);
        }

        /// <summary>
        /// Calling this getter also writes the recomputed depth into selectedOsteotomyState.
        /// </summary>
        private float GetVirtualSawDepth()
        {
            UpdateVirtualSawDepth();
            return selectedOsteotomyState.virtualSawDepth;
        }

        #endregion
        /// <summary>
        /// Modes that show no handles fall through to the empty branch. EditOpening places all
        /// three cut handles at once, because opening, pan and roll are all edited together in that
        /// mode.
        /// </summary>
        private void UpdateActiveHandles()
        {
            switch (osteotomyMode)
            {
                case OsteotomyMode.PositionBone:
                    SetBoneTranslationHandles();
                    break;
                case OsteotomyMode.RotateBone:
                    SetBoneRotationHandles();
                    break;
                case OsteotomyMode.MoveSaw:
                    SetSawTranslationHandles();
                    break;
                case OsteotomyMode.RotateSaw:
                    SetSawRotationHandles();
                    break;
                case OsteotomyMode.EditOpening:
                    SetCutOpeningRotationHandle();
                    SetCutPanRotationHandle();
                    SetCutRollRotationHandle();
                    break;
                case OsteotomyMode.MoveSplitMesh:
                    SetSplitMeshTranslationHandles();
                    break;
                case OsteotomyMode.None:
                case OsteotomyMode.FreeLook:
                case OsteotomyMode.Select:
                case OsteotomyMode.AttachBones:
                case OsteotomyMode.InitialSawPosition:
                default:
                    break;
            }
        }

        //Determining handles for bone and virtual saw
        #region Determining Handles for Bone and SAW Editing

        #region Translation Handles

        private void SetBoneTranslationHandles()
        {
            // All three translation handles share the offset of 15. The vertical handle runs along
            // the parent's negative right axis, the horizontal one along up, and the depth one
            // along forward.
            float offset = 15f;

            boneParentVerticalHandle.parallelAxis = -selectedMeshObject.parentObject.transform.right;
            boneParentVerticalHandle.parallelOffset = offset;

            boneParentHorizontalHandle.parallelAxis = selectedMeshObject.parentObject.transform.up;
            boneParentHorizontalHandle.parallelOffset = offset;

            boneParentDepthHandle.parallelAxis = selectedMeshObject.parentObject.transform.forward;
            boneParentDepthHandle.parallelOffset = offset;

            SetBoneTranslationHandlesPosition();
        }

        /// <summary>
        /// All three bone translation handles sit at the bone parent's world position.
        /// </summary>
        private void SetBoneTranslationHandlesPosition()
        {
            Vector3 position = selectedMeshObject.parentObject.transform.position;

            boneParentVerticalHandle.position = position;
            boneParentHorizontalHandle.position = position;
            boneParentDepthHandle.position = position;
        }

        #endregion

        #region Rotation Handles

        private void SetBoneRotationHandles()
        {
            // The handle scale is the smallest extent of splitMesh0's bounds divided by 12.5. For
            // example, bounds of (50, 80, 25) give a minimum of 25 and a uniform scale of 2.
            Vector3 bounds = selectedMeshObject.splitMesh0.bounds.size;
            float min = Mathf.Min(bounds.x, bounds.y, bounds.z);
            min /= 12.5f;

            bounds = new Vector3(min, min, min);

            boneRotationVerticalHandle.gameObject.transform.position = selectedMeshObject.parentObject.transform.position;
            // LookRotation points each handle's forward along the axis that BoneRotationStarted
            // uses for the same direction.
            boneRotationVerticalHandle.gameObject.transform.rotation = Quaternion.LookRotation(selectedMeshObject.parentObject.transform.right.normalized);
            boneRotationVerticalHandle.gameObject.transform.localScale = bounds;

            boneRotationHorizontalHandle.gameObject.transform.position = selectedMeshObject.parentObject.transform.position;
            boneRotationHorizontalHandle.gameObject.transform.rotation = Quaternion.LookRotation(selectedMeshObject.parentObject.transform.up.normalized);
            boneRotationHorizontalHandle.gameObject.transform.localScale = bounds;

            boneRotationDepthHandle.gameObject.transform.position = selectedMeshObject.parentObject.transform.position;
            boneRotationDepthHandle.gameObject.transform.rotation = Quaternion.LookRotation(selectedMeshObject.parentObject.transform.forward.normalized);
            boneRotationDepthHandle.gameObject.transform.localScale = bounds;
        }

        #endregion

        #region Saw Handles

        private void SetSawTranslationHandles()
        {
            float offset = 15f;

            // All three saw translation handles sit behind the saw position, along its negative
            // forward, by virtualSawLength minus 5. A length of 30 puts them 25 units back. A
            // length under 5 puts them in front of the saw instead.
            sawHorizontalHandle.position = virtualSawObject.transform.position + (-virtualSawObject.transform.forward * (selectedOsteotomyState.virtualSawLength - 5f));
            sawHorizontalHandle.perpendicularAxis = -virtualSawObject.transform.up;
            sawHorizontalHandle.perpendicularOffset = offset;
            sawHorizontalHandle.parallelAxis = -virtualSawObject.transform.up;

            sawVerticalHandle.position = virtualSawObject.transform.position + (-virtualSawObject.transform.forward * (selectedOsteotomyState.virtualSawLength - 5f));
            sawVerticalHandle.perpendicularAxis = virtualSawObject.transform.right;
            sawVerticalHandle.perpendicularOffset = offset;
            sawVerticalHandle.parallelAxis = virtualSawObject.transform.right;
            sawVerticalHandle.parallelOffset = 0f;

            sawDepthHandle.position = virtualSawObject.transform.position + (-virtualSawObject.transform.forward * (selectedOsteotomyState.virtualSawLength - 5f));
            sawDepthHandle.perpendicularAxis = -virtualSawObject.transform.forward;
            sawDepthHandle.perpendicularOffset = offset;
            sawDepthHandle.parallelAxis = -virtualSawObject.transform.forward;
            sawDepthHandle.parallelOffset = 0f;
        }

        private void SetSawRotationHandles()
        {
            // Saw rotation handles scale with the saw length divided by 12.5, so a length of 25
            // gives a uniform scale of 2.
            float length = selectedOsteotomyState.virtualSawLength;
            length /= 12.5f;

            Vector3 bounds = new Vector3(length, length, length);

            sawRotationVerticalHandle.gameObject.transform.position = virtualSawObject.transform.position;
            // Each handle faces the axis that SawRotationStarted uses for the same direction: up
            // for Vertical, right for Horizontal and forward for Depth.
            sawRotationVerticalHandle.gameObject.transform.rotation = Quaternion.LookRotation(virtualSawObject.transform.up.normalized);
            sawRotationVerticalHandle.gameObject.transform.localScale = bounds;

            sawRotationHorizontalHandle.gameObject.transform.position = virtualSawObject.transform.position;
            sawRotationHorizontalHandle.gameObject.transform.rotation = Quaternion.LookRotation(virtualSawObject.transform.right.normalized);
            sawRotationHorizontalHandle.gameObject.transform.localScale = bounds;

            sawRotationDepthHandle.gameObject.transform.position = virtualSawObject.transform.position;
            sawRotationDepthHandle.gameObject.transform.rotation = Quaternion.LookRotation(virtualSawObject.transform.forward.normalized);
            sawRotationDepthHandle.gameObject.transform.localScale = bounds;
        }

        #endregion

        #region Cut Volume Handles

        private void SetCutOpeningRotationHandle()
        {
            float length = selectedOsteotomyState.virtualSawLength;
            length /= 12.5f;

            Vector3 bounds = new Vector3(length, length, length);

            // sawContactPoint is stored in the mesh's local space, so it is converted to world
            // space before the handle is placed. The handle faces the saw's right axis, which is
            // the axis CutOpeningRotationStarted rotates about.
            cutOpeningHandle.gameObject.transform.position = selectedMeshObject.PointToWorldSpace(selectedOsteotomyState.sawContactPoint);
            cutOpeningHandle.gameObject.transform.rotation = Quaternion.LookRotation(virtualSawObject.transform.right.normalized);
            cutOpeningHandle.gameObject.transform.localScale = bounds;
        }

        private void SetCutPanRotationHandle()
        {
            float length = selectedOsteotomyState.virtualSawLength;
            length /= 12.5f;

            Vector3 bounds = new Vector3(length, length, length);

            cutPanHandle.gameObject.transform.position = selectedMeshObject.PointToWorldSpace(selectedOsteotomyState.sawContactPoint);
            // The handle faces the saw's negative forward. CutPanRotationStarted takes this
            // handle's forward as its plane normal.
            cutPanHandle.gameObject.transform.rotation = Quaternion.LookRotation(-virtualSawObject.transform.forward.normalized);
            cutPanHandle.gameObject.transform.localScale = bounds;
        }
        
        private void SetCutRollRotationHandle()
        {
            float length = selectedOsteotomyState.virtualSawLength;
            length /= 12.5f;

            Vector3 bounds = new Vector3(length, length, length);

            // The roll handle sits on the split axis centre and faces the axis in world space.
            // CutRollRotationStarted builds its plane from these two values.
            cutRollHandle.gameObject.transform.position = selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.localCenter);
            cutRollHandle.gameObject.transform.rotation = Quaternion.LookRotation(selectedMeshObject.DirectionToWorldSpace(selectedMeshObject.splitAxis1.localDirection));
            cutRollHandle.gameObject.transform.localScale = bounds;
        }

        #endregion

        private void SetSplitMeshTranslationHandles()
        {
            // The handles sit at the midpoint of the split axis end points in world space, not at
            // the stored sawContactPoint.
            Vector3 sawContactPoint = (selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.start) + selectedMeshObject.PointToWorldSpace(selectedMeshObject.splitAxis1.end)) * 0.5f;
            float offset = 15f;

            // This builds the same frame as GetSplitMeshTranslation, the saw rotation turned by
            // minus the opening angle about the saw's right axis, but in world space.
            Quaternion sawRotation = selectedMeshObject.RotationToWorldSpace(selectedOsteotomyState.sawRotation);
            Quaternion cutOpeningRotation = Quaternion.AngleAxis(-selectedOsteotomyState.virtualSawCutOpeningAngle, sawRotation * Vector3.right);
            Quaternion modifiedRotation = cutOpeningRotation * sawRotation;

            // The vertical, horizontal and depth handles follow that frame's z, x and y axes, the
            // axes the saved offsets use. The vertical and horizontal handles point along the
            // negative directions.
            Vector3 parallel = (modifiedRotation * -Vector3.forward);
            splitMeshVerticalHandle.position = sawContactPoint;
            splitMeshVerticalHandle.parallelAxis = parallel;
            splitMeshVerticalHandle.parallelOffset = offset;

            Vector3 perpendicular = (modifiedRotation * -Vector3.right);
            splitMeshHorizontalHandle.position = sawContactPoint;
            splitMeshHorizontalHandle.parallelAxis = perpendicular;
            splitMeshHorizontalHandle.parallelOffset = offset;

            Vector3 depth = (modifiedRotation * Vector3.up);
            splitMeshDepthHandle.position = sawContactPoint;
            splitMeshDepthHandle.parallelAxis = depth;
            splitMeshDepthHandle.parallelOffset = offset;
        }

        #endregion
    }
}
